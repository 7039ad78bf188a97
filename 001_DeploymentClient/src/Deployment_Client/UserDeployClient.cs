/*
 * Routes packages to the Choco working queue and holds back user-install packages until a pipe
 * server answers. The constructor downloads a fresh DeploymentClientHelper executable, runs it
 * with "install", starts its scheduled task and starts a background loop. CheckAndAdd queues other
 * packages directly and parks user-install packages in a PackageList that the loop shares. Every
 * three seconds the loop asks PipeService whether the server is online and, if so, moves every
 * parked package to the queue.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Deployment_Client.Components;
using Deployment_Client.Fluent;
using Deployment_Client.Models;

namespace Deployment_Client
{
    internal class UserDeployClient
    {
        private readonly Choco _choco;
        private readonly Settings _settings;
        private readonly string _remoteHelperUrl;
        private readonly string _localHelperNameAndPath;
        /// <summary>
        /// Parked user-install packages; CheckAndAdd fills it through AddSync and the loop drains
        /// it through RemoveSync.
        /// </summary>
        private readonly PackageList _packageList = new PackageList();
        /// <summary>
        /// Background loop task; StartPipeCheckLoop replaces it only when it is null or has
        /// completed, faulted or been cancelled, so repeated calls do not start a second loop.
        /// </summary>
        private Task _loopTask = null;
        /// <summary>
        /// Last result of the online check, written by the loop on each pass that has waiting
        /// packages.
        /// </summary>
        private bool _pipeAvailable = false;

        internal UserDeployClient(Choco choco, Settings settings)
        {
            _remoteHelperUrl = settings.BaseURL + "dpch/download/";
            _localHelperNameAndPath = GetProgramFolderPath() + "DeploymentClientHelper.exe";

            _choco = choco;
            _settings = settings;

            // Helper setup, including the download, runs synchronously in the constructor before
            // the loop starts.
            InitHelper();
            StartPipeCheckLoop();
        }


        /// <summary>
        /// IsUserInstall decides the route; StartPipeCheckLoop is called again after parking so a
        /// loop is running if the previous one has ended.
        /// </summary>
        internal void CheckAndAdd(ServerPackageExtended pkg)
        {
            if (pkg.IsUserInstall())
            {
                _packageList.AddSync(pkg);
                StartPipeCheckLoop();
            }
            else
            {
                _choco.AddToWorkingQue(pkg);
            }
        }


        /// <summary>
        /// Runs the helper with "uninstall"; returns false when the executable is missing or
        /// StartProcess reports failure.
        /// </summary>
        internal bool UninstallHelper()
        {
            if (File.Exists(_localHelperNameAndPath))
                if (Deployment_Client.Components.Process.StartProcess(_localHelperNameAndPath, "uninstall"))
                    return true;
            return false;
        }

        /// <summary>
        /// The old executable is deleted before downloading, so a failed download usually leaves no
        /// file and this returns false. On success the helper runs with "install", and then
        /// schtasks starts the DeploymentClientHelper task.
        /// </summary>
        internal bool InitHelper()
        {
            DownloadExeHelper(_localHelperNameAndPath);

            if (File.Exists(_localHelperNameAndPath))
                if (Deployment_Client.Components.Process.StartProcess(_localHelperNameAndPath, "install"))
                {
                    Deployment_Client.Components.Process.CmdCommand("schtasks /Run /TN \"DeploymentClientHelper\"");
                    return true;
                }

            return false;
        }

        private void StartPipeCheckLoop()
        {
            // Starts a loop when none exists or the previous one finished in any way; a task that
            // is still running or waiting is left alone.
            if (_loopTask == null ||
                (_loopTask != null && _loopTask.Status == TaskStatus.RanToCompletion ||
                 (_loopTask != null && _loopTask.Status == TaskStatus.Faulted) ||
                 (_loopTask != null && _loopTask.Status == TaskStatus.Canceled)))
                _loopTask = Task.Run(async () =>
                {
                    // The loop never exits on its own; an exception in one pass is logged and the
                    // next pass follows after the delay.
                    while (true)
                    {
                        try
                        {
                            // The pipe is probed only while packages are waiting.
                            if (_packageList.Count != 0)
                            {
                                _pipeAvailable =
                                    await PipeService.IsServerOnline();
                                if (_pipeAvailable)
                                {
                                    // ToList takes a snapshot so items can be removed during
                                    // iteration; each package is queued before it is removed.
                                    _packageList.ToList().ForEach(x => { _choco.AddToWorkingQue(x); _packageList.RemoveSync(x); });
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            Log.Write(ex.ToString());
                        }
                                

                        // A package parked while the pipe is offline is rechecked every 3 seconds
                        // until the server answers.
                        await Task.Delay(3000);
                    }
                });
        }

        internal string GetProgramFolderPath()
        {
            try
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
            }
            catch (System.Exception e)
            {
                Log.Write(e.Message);
            }

            return "";
        }

        /// <summary>
        /// Kills any running helper so its file can be deleted, then downloads through the
        /// configured proxy, if one is set. Returns true when the file exists after the download;
        /// any exception is logged and returns false.
        /// </summary>
        private bool DownloadExeHelper(string destinationFile)
        {
            try
            {
                System.Diagnostics.Process.GetProcessesByName("DeploymentClientHelper").ToList().ForEach(x =>
                {
                    try
                    {
                        x.Kill();
                        x.WaitForExit();
                    }
                    catch
                    {
                        // ignored
                    }
                });

                if (File.Exists(destinationFile))
                    File.Delete(destinationFile);

                using (var wc = new WebClient())
                {
                    if (_settings.proxy != null) wc.Proxy = _settings.proxy;
                    wc.DownloadFile(_remoteHelperUrl, destinationFile);

                    if (File.Exists(destinationFile))
                        return true;
                    return false;
                }
            }
            catch (System.Exception e)
            {
                Log.Write("DownloadExeHelper: " + e.Message);
                return false;
            }
        }
    }
}
