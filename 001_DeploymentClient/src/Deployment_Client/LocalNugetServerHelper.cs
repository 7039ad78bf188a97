/*
 * Keeps a local NuGet server executable next to the program up to date and runs it in the
 * background. The constructor builds the download URL and file paths from the settings and then
 * calls InitNugetServer, which runs UpdateExe first. UpdateExe downloads only when the stored
 * version text differs from the hard-coded patch level, and it stops running copies before
 * replacing the file. The server then runs on a thread-pool task that sets
 * settings.nugetServerStarted and clears it when StartProcess returns.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Deployment_Client.Components;
using Deployment_Client.Models;

namespace Deployment_Client
{
    internal class LocalNugetServerHelper
    {
        private readonly Settings _settings;
        private readonly string _remoteNugetServerUrl;
        private readonly string _localNugetServerNameAndPath;
        private readonly string _localNugetServerNameAndPathTemp;
        private readonly string _patchLevelFileAndPath;
        /// <summary>
        /// Compared by exact string equality with the version file's text, so raising this value
        /// makes each client download once more.
        /// </summary>
        private readonly string _currentPatchLevel = "5";

        internal LocalNugetServerHelper(Settings settings)
        {
            // Paths are built by plain concatenation and rely on GetProgramFolderPath ending in a
            // backslash; if that method fails, they become bare relative names.
            _remoteNugetServerUrl = settings.BaseURL + "localnugetserver/download/";
            _localNugetServerNameAndPath = GetProgramFolderPath() + "LocalNugetServer.exe";
            _localNugetServerNameAndPathTemp = GetProgramFolderPath() + "LocalNugetServerUpdate.exe";
            _patchLevelFileAndPath = GetProgramFolderPath() + "localNugetServerVersion";
            _settings = settings;

            InitNugetServer();
        }

        internal void InitNugetServer()
        {
            Log.Write("Initing LocalNugetServer.");

            // Runs before the existence check, so a first download can create the executable that
            // File.Exists then finds.
            UpdateExe(_localNugetServerNameAndPath, _localNugetServerNameAndPathTemp);

            if (File.Exists(_localNugetServerNameAndPath))
            {
                Task.Run(() =>
                {
                    // Any server left from an earlier run is killed before the new one starts.
                    KillLocalNugetServer();

                    // Set before the process starts and cleared after StartProcess returns,
                    // whether it reported success or failure.
                    _settings.nugetServerStarted = true;
                    if (Deployment_Client.Components.Process.StartProcess(_localNugetServerNameAndPath, "",
                        GetProgramFolderPath()))
                        Log.Write("LocalNugetServer has exited.");
                    else
                        Log.Write("Error: LocalNugetServer.");

                    _settings.nugetServerStarted = false;
                });
                // Logged as soon as the task is queued, before the process has actually started.
                Log.Write("LocalNugetServer.exe is started.");
            }
            else
            {
                Log.Write("Could not start LocalNugetServer, the file does not exist.");
            }
        }

        internal string GetProgramFolderPath()
        {
            try
            {
                // Folder of the running assembly with a trailing backslash; an empty string on
                // error.
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
            }
            catch (System.Exception e)
            {
                Log.Write(e.Message);
            }

            return "";
        }

        /// <summary>
        /// Kills each process named LocalNugetServer and waits for it to exit; errors for a single
        /// process are ignored so the rest are still handled.
        /// </summary>
        private void KillLocalNugetServer()
        {
            System.Diagnostics.Process.GetProcessesByName("LocalNugetServer").ToList().ForEach(x =>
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
        }

        /// <summary>
        /// Gives an empty string when the file is missing or unreadable; that never equals the
        /// patch level, so a download follows.
        /// </summary>
        private string ReadPatchLevel()
        {
            try
            {
                if (File.Exists(_patchLevelFileAndPath))
                    return File.ReadAllText(_patchLevelFileAndPath);
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Write errors are ignored and the method always returns an empty string.
        /// </summary>
        private string WritePatchLevel(string level)
        {
            try
            {
                File.WriteAllText(_patchLevelFileAndPath, level);
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Returns true only when a new file was downloaded and swapped in. The download goes to
        /// tempFile first, so a failed download leaves the current executable in place. The version
        /// file is written only after the move succeeds.
        /// </summary>
        private bool UpdateExe(string destinationFile, string tempFile)
        {
            try
            {
                var patchLvl = ReadPatchLevel();
                if (patchLvl == _currentPatchLevel)
                {
                    Log.Write("LocalNugetServer is already downloaded.");
                    return false;
                }

                Log.Write("Downloading LocalNugetServer.");
                using (var wc = new WebClient())
                {
                    if (_settings.proxy != null) wc.Proxy = _settings.proxy;
                    wc.DownloadFile(_remoteNugetServerUrl, tempFile);


                    if (File.Exists(tempFile))
                    {
                        KillLocalNugetServer();
                        // File.Delete does nothing when the file is missing, so a first install
                        // still reaches File.Move, which needs the destination to be gone.
                        File.Delete(destinationFile);
                        File.Move(tempFile, destinationFile);
                        WritePatchLevel(_currentPatchLevel);
                        return true;
                    }


                    return false;
                }
            }
            catch (System.Exception e)
            {
                Log.Write("DownloadExe: LocalNugetServer: " + e.Message);
                return false;
            }
        }
    }
}
