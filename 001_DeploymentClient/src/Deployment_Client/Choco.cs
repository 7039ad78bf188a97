using Deployment_Client.Components;
using Deployment_Client.Fluent;
using Deployment_Client.Helpers;
using Deployment_Client.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Semver;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Deployment_Client
{
    /// <summary>
    /// Drives the client: startup checks, the server connection loop, inventory, the working queue
    /// that runs choco commands, and the schedule loop that feeds it.
    /// </summary>
    class Choco
    {
        internal readonly List<Source> packageSources = new List<Source>();
        private readonly Settings _settings = new Settings(false);

        internal readonly Packages _lists = new Packages();

        private Updater _updater;
        internal SocketService socketFunc;
        private Security _security;

        internal Components.LocalSocket intSocketFunc;

        internal Task workingQueTask;
        internal Task scheduleQueLoopTask;
        internal Task socketConnectTask;
        internal CancellationTokenSource connectTaskTokenSource;

        /// <summary>
        /// DoInventory replaces this collection, so keep no long-lived reference to an instance.
        /// After CompleteAdding, TryAdd and Add on the old instance throw
        /// InvalidOperationException.
        /// </summary>
        internal BlockingCollection<ServerPackageExtended> workingQue = new BlockingCollection<ServerPackageExtended>();

        private UserDeployClient userDeployHelper;
        private LocalNugetServerHelper nugetServerHelper;


        /// <summary>
        /// Order matters. The first update check must finish, then CheckSettings may install choco
        /// and end this run. Only after that are choco configured and the sockets started.
        /// InitSystemInfo and InitInventoryUpdater are not awaited and keep running in the
        /// background.
        /// </summary>
        internal async Task Start()
        {
            try
            {
                _security = new Security(_settings);
                _updater = new Updater(_settings);
                socketFunc = new SocketService(_settings, _security, this);
                intSocketFunc = new Components.LocalSocket(this, _settings, _security);
                userDeployHelper = new UserDeployClient(this, _settings);
                nugetServerHelper = new LocalNugetServerHelper(_settings);

                Log.Write("Starting update task.");
                _updater.StartCheckUpdateTask();

                // Blocks until isFirstProgramUpdateDone is set. If it never is, startup does not
                // go past this point.
                await WaitForFirstProgramUpdateToFinish();

                if (await CheckSettings())
                {
                    ConfigChoco();
                    InitSystemInfo();
                    Log.Write("Starting network socket.");
                    intSocketFunc.StartListnerTask();
                    intSocketFunc.multicastServer.Start();
                    intSocketFunc.multicastClient.SendIp();
                    StartSocketTask();
                    // Never returns; being unawaited, Start's catch does not see its exceptions.
                    InitInventoryUpdater();
                }
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
        }

        internal void StartSocketTask()
        {
            try
            {
                // A new connection loop is created only when none exists or the previous one ended
                // (completed, faulted or cancelled). A running loop is left alone and only its
                // state is logged.
                if (socketConnectTask == null || socketConnectTask.Status == TaskStatus.RanToCompletion || socketConnectTask.Status == TaskStatus.Faulted || socketConnectTask.Status == TaskStatus.Canceled)
                {
                    // Each loop gets its own token source. Cancelling it stops only the loop
                    // started here.
                    connectTaskTokenSource = new CancellationTokenSource();
                    Log.Write("Starting new socketConnectTask.");
                    socketConnectTask = Task.Run(async () => await ConnectionLoop(connectTaskTokenSource.Token), connectTaskTokenSource.Token);
                }
                else
                {
                    Log.Write("SocketConnect task is already started:");
                    Log.Write("Socket task status:", socketConnectTask == null ? "null" : socketConnectTask.Status.ToString());
                    Log.Write("Socket task cancellation token cancelled: " + (connectTaskTokenSource?.IsCancellationRequested.ToString() ?? "null"));
                    Log.Write("socketConnected:", _settings.socketConnected);
                    Log.Write("socketConnecting:", _settings.socketConnecting);
                    Log.Write("abortInventory:", _settings.abortInventory);
                }
            }
            catch (Exception e)
            {
                if (!(e is TaskCanceledException))
                {
                    Log.Write("ERROR: StartSocketTask:", e.ToString());
                }
            }
        }

        /// <summary>
        /// Runs until the token is cancelled. Each round pairs the client, connects if settings are
        /// OK and no connection is open or being opened, and runs a full inventory after a
        /// successful connect. It then waits 10 s.
        /// </summary>
        internal async Task ConnectionLoop(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Ensure client is paired before connecting
                        if (!_security.PairClient(false))
                        {
                            // The wait below is 60 s. Cancellation during it lands in the catch,
                            // and continue then re-tests the token and ends the loop.
                            Log.Write("PairClient failed, will retry in 10s.");
                            try
                            {
                                await Task.Delay(60000, token);
                                continue;
                            }
                            catch
                            {
                                continue;
                            }
                        }

                        // Skips connecting while a connection exists or is in progress, so only
                        // one connect attempt runs at a time.
                        if (_settings.settingsOK && !_settings.socketConnected && !_settings.socketConnecting)
                        {
                            bool socketConnected = await socketFunc.ConnectToSocket(token);

                            if (socketConnected)
                            {
                                // A running inventory reads abortInventory to stop early. The flag
                                // is cleared only after that inventory has finished.
                                await WaitForInventoryToBeDone();
                                _settings.abortInventory = false;
                                // DoInventory catches its own exceptions, so AllowSleep is reached
                                // after it.
                                SleepControl.PreventSleep();
                                await DoInventory();
                                SleepControl.AllowSleep();
                            }

                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write("ERROR: ConnectionLoop (inner): " + e.Message);
                    }

                    try
                    {
                        // A cancelled delay throws TaskCanceledException, which is not logged; the
                        // while condition then ends the loop.
                        await Task.Delay(10000, token);
                    }
                    catch (Exception e)
                    {
                        if (!(e is TaskCanceledException))
                        {
                            Log.Write("ERROR: ConnectionLoop: could not sleep task:", e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("ERROR: ConnectionLoop: before WHILE: " + e.ToString());
            }
        }

        /// <summary>
        /// Returns false only when choco had to be installed, which ends this run. A failed
        /// downgrade still returns true, with chocoInstallationOK cleared.
        /// </summary>
        internal async Task<bool> CheckSettings()
        {
            if (await CheckChocoInstallation())
            {
                if (ChocolateyBootstrapper.ShouldDowngrade())
                {
                    if (ChocolateyBootstrapper.DowngradeChoco(_settings.BaseURL + "chocolatey/download/"))
                    {
                        Log.Write("Downgrade was successful");
                    }
                    else
                    {
                        Log.Write("Downgrade failed.");
                        _settings.chocoInstallationOK = false;
                    }
                }

                return true;
            }

            return false;
        }

        internal void ConfigChoco()
        {
            Log.Write("Setting commandExecutionTimeoutSeconds to 8 hours.");
            // 28800 s = 8 h. The value is wrapped in single quotes inside double quotes for
            // choco's parser. A failure is only logged and startup continues.
            var configChange = ExecuteChocoCommand("config set --name=\"'commandExecutionTimeoutSeconds'\" --value=\"'28800'\"", (string logLine) =>
            {
            });

            if (!configChange.successful)
            {
                Log.Write("Setting commandExecutionTimeoutSeconds failed.");
            }

        }

        /// <summary>
        /// Every 15 s, rescans the registry and sends changes, but only after the first full local
        /// app inventory and while neither inventory nor the working queue is busy. The loop has no
        /// exit.
        /// </summary>
        internal async Task InitInventoryUpdater()
        {
            while (true)
            {
                if (!_settings.processingInventory && !_settings.processingWorkingQue && _settings.firstLocalAppsInventoryDone)
                {
                    LocalRegistryInventory(true, false);
                }
                else
                {
                    Log.Write("Inverntory updater not ready");
                }
                await Task.Delay(15000);
            }

        }

        /// <summary>
        /// Counts entries with the same name, compared case-insensitively. With both lists it
        /// counts distinct (name, version) pairs across them: foo 1.0 and 2.0 in one list plus foo
        /// 1.0 in the other gives 2. Both lists null gives 0.
        /// </summary>
        internal int CountMatchingPackages(
    IServerPackage pkg,
    List<IServerPackage> list,
    List<IServerPackage> pkgList
)
        {
            string strName = "";
            List<IServerPackage> pkgListChocoInstalled = new List<IServerPackage>();
            List<IServerPackage> pkgListAssignedInstalled = new List<IServerPackage>();

            try
            {
                // A null or empty name leaves strName empty, so only entries with an empty name
                // match.
                if (pkg.Package.Name != null && pkg.Package.Name != "")
                {
                    strName = pkg.Package.Name;
                }

                int count = 0;

                if (list != null)
                    pkgListChocoInstalled = list.Where(x => x.Package.Name.ToString().ToLower() == strName.ToString().ToLower()).ToList();

                if (pkgList != null)
                    pkgListAssignedInstalled = pkgList.Where(x => x.Package.Name.ToString().ToLower() == strName.ToString().ToLower()).ToList();

                if (list != null && pkgList == null)
                {
                    return pkgListChocoInstalled.Count();
                }
                else if (pkgList != null && list == null)
                {
                    return pkgListAssignedInstalled.Count();
                }
                else if (pkgList != null && list != null)
                {
                    return pkgListChocoInstalled
                        .Select(x => new Tuple<string, string>(
                                     x.Package.Name.ToString().ToLower(),
                                     x.Version.version.ToString()
                               ))
                        .Concat(
                            pkgListAssignedInstalled.Select(x => new Tuple<string, string>(
                                                            x.Package.Name.ToString().ToLower(),
                                                            x.Version.version.ToString()
                                                        ))
                        )
                        .Distinct()
                        .Count();
                }

                return count;
            }
            catch (Exception e)
            {
                // An entry with a null name or version throws inside the lambdas and ends here
                // with 0.
                Log.Write("CountMatchingPackages: " + e.Message);
            }

            Log.Write("CountMatchingPackages: returning 0 ");
            return 0;
        }

        internal void StartWorkingQue()
        {
            if (workingQueTask != null)
            {
                Log.Write("WorkingQueLoopTask status: " + workingQueTask.Status.ToString());
            } else
            {
                Log.Write("WorkingQueLoopTask is null");
            }

            // Same restart rule as the socket task: only a missing or finished task is replaced.
            if (workingQueTask == null || (workingQueTask != null && workingQueTask.Status == TaskStatus.RanToCompletion) || (workingQueTask != null && workingQueTask.Status == TaskStatus.Faulted) || (workingQueTask != null && workingQueTask.Status == TaskStatus.Canceled))
            {
                workingQueTask = Task.Run(async () =>
                {
                    try
                    {
                        Log.Write("WorkingQueTask is started.");
                        // GetConsumingEnumerable is taken once. The loop stays bound to this
                        // collection and ends only after CompleteAdding is called on it and it is
                        // drained. DoInventory then swaps in a new collection and starts a new
                        // task.
                        foreach (var item in workingQue.GetConsumingEnumerable())
                        {
                            try
                            {
                                // After CompleteAdding, items still in the old collection are
                                // taken but not processed. This is how DoInventory empties the
                                // queue.
                                if (!workingQue.IsAddingCompleted)
                                {
                                    if (!_settings.processingWorkingQue)
                                    {
                                        _settings.processingWorkingQue = true;
                                    }

                                    // The flag is reset on every pass, so an ignore set on an
                                    // earlier run of the same item does not carry over.
                                    item.Temp.ignore = false;

                                    _lists.CheckAndSetItem(item);

                                    bool isAutoUpdate = item.IsAutoUpdate();

                                    // Auto update
                                    if (isAutoUpdate)
                                    {
                                        // A LastVersionChecked value marks a copy that this loop
                                        // queued itself, so it is not checked online a second
                                        // time.
                                        if (!item.Temp.LastVersionChecked.HasValue)
                                        {
                                            ServerPackageExtended onlineItem = GetLatestUpgradeVersion(item);
                                            if (onlineItem != null)
                                            {
                                                if (item.Version.version != onlineItem.Version.version)
                                                {
                                                    bool onlineInstalled = _lists.InstalledRemote.IsLatestVersion(onlineItem, false);
                                                    bool isFailed = _lists.FailedLocal.Exists(onlineItem);

                                                    // The online version replaces the queued one only
                                                    // when InstalledRemote.IsLatestVersion accepts it
                                                    // and it has not already failed locally. In every
                                                    // other outcome the current item is ignored for this
                                                    // pass.
                                                    if (onlineInstalled == true && isFailed == false)
                                                    {
                                                        item.Temp.ignore = true;
                                                        onlineItem.Temp.LastVersionChecked = DateTime.UtcNow;
                                                        onlineItem.Temp.LastRun = null;
                                                        onlineItem.Temp.ignore = false;
                                                        // A fresh TimeAdded makes the queued copy a distinct
                                                        // entry, since schedule entries are told apart by
                                                        // PackageHash together with TimeAdded.
                                                        onlineItem.Temp.TimeAdded = DateTime.Now.Ticks;
                                                        onlineItem.Command.Added = DateTime.UtcNow;
                                                        onlineItem.Command.Locked = true;
                                                        onlineItem.Command.ExecStart = null;
                                                        onlineItem.Command.ExecDone = null;
                                                        onlineItem.Command.ExecFailed = null;
                                                        onlineItem.Command.ExecLog = "";
                                                        onlineItem.Command.ExecUser = "";
                                                        // Command and schedule state are reset so the new
                                                        // version runs as a fresh, immediate command.
                                                        onlineItem.Schedule = new Models.Schedule();
                                                        onlineItem.Command.Override = false;

                                                        Log.Write("Newer version found, adding to working que: " + onlineItem.Package.Name + " " + onlineItem.Version.version);
                                                        workingQue.Add(new ServerPackageExtended(onlineItem));
                                                        Log.Write("Ignoring old package: " + item.Package.Name + " " + item.Version.version);

                                                    }
                                                    else if (isFailed == true)
                                                    {
                                                        item.Temp.ignore = true;
                                                        Log.Write("The new version found online has already failed, ignoring: " + onlineItem.Package.Name + " " + onlineItem.Version.version);
                                                        item.SetLastRun(null);
                                                    }
                                                    else
                                                    {
                                                        item.Temp.ignore = true;
                                                        Log.Write(string.Format("Newer or same version as online auto update package found in local list, (ignoring: {0}): {1} {2}", item.Temp.ignore, item.Package.Name, item.Version.version));
                                                        // The item is only put into the schedule if it has
                                                        // never run and nothing newer is already there, so
                                                        // the check can repeat on a later pass.
                                                        if (!item.Temp.LastRun.HasValue && !_lists.Schedule.HasLatestTimestamp(item))
                                                        {
                                                            Log.Write("Adding package to Schedule: " + item.Package.Name);
                                                            _lists.Schedule.AddSync(item);
                                                        }
                                                        item.SetLastRun(null);
                                                    }

                                                }
                                                else
                                                {
                                                    Log.Write(string.Format("No newer version of auto update package found, (ignoring: {0}): {1} {2} (online: {3})", item.Temp.ignore, item.Package.Name, item.Version.version, onlineItem.Version.version));
                                                }

                                            }
                                            else
                                            {
                                                // If the feed gives no answer, the installed version
                                                // is kept and the auto-update entry is parked in the
                                                // schedule for a later check.
                                                item.Temp.ignore = true;
                                                Log.Write(string.Format("Could not get latest version of auto update package(ignoring: {0}): {1} {2}", item.Temp.ignore, item.Package.Name, item.Version.version));
                                                if (!item.Temp.LastRun.HasValue && !_lists.Schedule.HasLatestTimestamp(item))
                                                {
                                                    Log.Write("Adding package to Schedule: " + item.Package.Name);
                                                    _lists.Schedule.AddSync(item);
                                                }
                                                item.SetLastRun(null);
                                            };
                                        }

                                    }


                                    if (item.Temp.LastVersionChecked.HasValue)
                                    {
                                        // Cleared after one pass, so a later run of this item
                                        // checks online again.
                                        item.Temp.LastVersionChecked = null;
                                    }


                                    if (!item.Temp.ignore)
                                    {
                                        // Items that are not the newest by timestamp are only
                                        // logged and then dropped.
                                        if (_lists.Schedule.HasLatestTimestamp(item) && RemotePackageService.HavePackageLatestTimestamp(item, workingQue.ToList()))
                                        {
                                            var schedule = item.GetSchedule();

                                            Log.Write("Current schedule after check: " + schedule.ToString() + " | " + item.Package.Name);

                                            bool isGroupPackage = item.IsGroupPackage();
                                            bool packageExistWithSameTimeStamp = RemotePackageService.DoesPackageExistWithSameTimeStamp(item, _lists.Schedule);
                                            // In the schedule condition below, && binds tighter
                                            // than ||. It reads as (never run && group && schedule
                                            // not Now && no same-timestamp entry) OR (auto-update
                                            // && no same-timestamp entry).
                                            bool packageAutoUpdateExistsInScheduleQue = _lists.Schedule.HasAutoUpdate(item);

                                            // Add to schedule
                                            if (!item.Temp.LastRun.HasValue && isGroupPackage && schedule != Schedule.Now && packageExistWithSameTimeStamp == false || (isAutoUpdate && packageExistWithSameTimeStamp == false))
                                            {
                                                Log.Write("Adding package to Schedule: " + item.Package.Name);
                                                _lists.Schedule.AddSync(item);
                                            }

                                            // The condition below lets a group package through
                                            // always. A non-group package passes when it is not in
                                            // the schedule, or when it is there and ShouldOverride
                                            // holds. A scheduled non-group package without
                                            // override is skipped.
                                            bool packageExistsInScheduleQue = _lists.Schedule.Exists(item);

                                            // Remove from scheduleQue if not auto update
                                            if ((!isGroupPackage && packageExistsInScheduleQue && item.ShouldOverride()) || (!isGroupPackage && !packageExistsInScheduleQue) || isGroupPackage)
                                            {
                                                // Schedule entries are removed only for a non-group
                                                // override when no auto-update entry exists for the
                                                // package.
                                                if (!packageAutoUpdateExistsInScheduleQue && !isGroupPackage && packageExistsInScheduleQue && item.ShouldOverride())
                                                {
                                                    RemoveMatchingFromScheduleQue(item);
                                                }

                                                // A package that already failed is retried only for
                                                // an uninstall or an override.
                                                if (!_lists.FailedLocal.Exists(item) || item.HasCommand("uninstall") || item.ShouldOverride())
                                                {
                                                    await CheckAndHandlePackage(item, schedule);
                                                }
                                                else
                                                {
                                                    item.SetLastRun(null);
                                                    Log.Write("Ignoring already failed package: " + item.Package.Name + " | " + item.Command.Name + " | " + item.Command.Status + " | " + item.Version.version);
                                                }

                                            }
                                            else
                                            {
                                                item.SetLastRun(null);
                                                Log.Write("Ignoring non-group package (override with override): " + item.Package.Name + " | " + item.Command.Name + " | " + item.Command.Status + " | " + item.Version.version);
                                            }




                                        }
                                        else
                                        {
                                            Log.Write("Ignoring old timestamp: " + item.Package.Name + " " + item.Temp.TimeAdded);
                                        }
                                    }

                                    Log.Write("Workingque count: " + workingQue.Count().ToString());

                                    // Count is read after the current item was taken, so 0 means
                                    // this was the last queued item. Only then are the lists
                                    // refreshed and the busy flag cleared.
                                    if (workingQue.Count() == 0)
                                    {
                                        if (!_settings.processingInventory)
                                        {
                                            Log.Write("Running UpdateChocoAppsList.");
                                            UpdateChocoPackageList(false);
                                            LocalRegistryInventory(false, false);
                                            Log.Write("Running UpdateChocoAppsList is done.");
                                        }

                                        // Path.GetTempPath is the temp folder of the account this
                                        // process runs under.
                                        IoHelper.ClearFolder(Path.GetTempPath());

                                        if (_settings.processingWorkingQue)
                                        {
                                            _settings.processingWorkingQue = false;
                                        }

                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Write("WorkingQueLoop: " + e.ToString());
                            }

                        }

                        // Cleared again on exit, so WaitForWorkingQue returns even if the last
                        // item threw before reaching the clear above.
                        if (_settings.processingWorkingQue)
                        {
                            _settings.processingWorkingQue = false;
                        }

                        Log.Write("Exiting workingQue.");

                    }
                    catch (Exception e)
                    {
                        Log.Write("WorkingQueLoopTask: " + e.ToString());
                    }
                });
            } else
            {
                Log.Write("WorkingQueLoopTask is already started.");
            }

        }

        /// <summary>
        /// Returns false only when the command ran and failed. An exception is logged and the
        /// method still stores packageCopy and returns true. Status and exec fields are set on
        /// packageCopy, not on item.
        /// </summary>
        internal async Task<bool> PackageHandeling(ServerPackageExtended item, string additionalSwitch = "")
        {
            SleepControl.PreventSleep();

            ServerPackageExtended packageCopy = item.Clone(false);

            // Exec fields from an earlier run are cleared before the "working" status is sent.
            packageCopy.ClearExec();

            try
            {
                packageCopy.SetStatus("working");

                packageCopy.Command.ExecStart = DateTime.UtcNow;
                socketFunc.Send("packageChange", packageCopy.GetStrippedJsonObject());

                // An empty list when the package is assigned to this computer alone; see
                // PackageChange.
                List<string> assignedSystemUIDs = item.Temp.ComputerUIDs;

                // Only installs look for a peer on the local network; an uninstall runs without
                // --source.
                if (!packageCopy.HasCommand("uninstall"))
                {
                    Source matchingLocalSource = await intSocketFunc.CheckLocalNetworkSource(packageCopy, assignedSystemUIDs);

                    if (matchingLocalSource != null)
                    {
                        packageCopy.Source = matchingLocalSource;
                    }
                }

                string sourceArgs = "";
                Package package = packageCopy.Package;
                Deployment_Client.Models.Version version = packageCopy.Version;
                Command command = packageCopy.Command;
                Source source = Components.StringHelper.GetAuthenticatedSource(packageCopy.Source, _settings, _security);


                if (!packageCopy.HasCommand("uninstall"))
                {
                    sourceArgs = "--source=" + source.Url;
                }

                // This gives, for example, "install foo --yes --version=1.2.3 <params> <switch>
                // --source=<url>". Empty parts leave extra spaces, which choco ignores.
                string cmd = command.Name + " " + package.Name + " " + "--yes" + " " + "--version=" + version.version + " " + item.GetExecutionParameters() + " " + additionalSwitch + " " + sourceArgs;

                // The log shows the source name in place of the source argument, so the URL built
                // by GetAuthenticatedSource is not written to the log.
                if (packageCopy.Source != null && sourceArgs != "")
                {
                    Log.Write("Running command: " + cmd.Replace(sourceArgs, "[" + packageCopy.Source.Name + "-source]"));
                }
                else
                {
                    Log.Write("Running command: " + cmd);
                }

                ExeInfo execCmd = await ExecuteCommand(packageCopy, cmd);

                Log.Write("Running command is done.");

                packageCopy.Command.ExecDone = DateTime.UtcNow;
                packageCopy.Command.ExitCode = execCmd.exitCode;
                packageCopy.Command.ExecUser = execCmd.user;
                packageCopy.Command.ExecLog = string.Join(Environment.NewLine, execCmd.infoOutput);
                packageCopy.Command.StreamLog = false;
                packageCopy.Command.Override = false;
                item.Command.Override = false;

                if (execCmd.successful)
                {
                    // Multiple-version data is corrected only after a successful run.
                    packageCopy.CorrectMultipleVersions();
                    packageCopy.SetStatus("done");
                    socketFunc.Send("packageChange", packageCopy.GetStrippedJsonObject());
                }
                else
                {
                    packageCopy.Command.ExecFailed = DateTime.UtcNow;
                    Log.Write(package.Name + " " + version.version + " " + command.Name + " failed.");
                    packageCopy.SetStatus("failed");
                    socketFunc.Send("packageChange", packageCopy.GetStrippedJsonObject());
                    // The failed copy is stored here because the method returns before the shared
                    // store at the end.
                    _lists.CheckAndSetItem(packageCopy);
                    SleepControl.AllowSleep();
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Write("PackageCommand: " + e.ToString());
                if (packageCopy != null)
                {
                    Log.Write(JsonConvert.SerializeObject(packageCopy));
                }
            }

            _lists.CheckAndSetItem(packageCopy);
            SleepControl.AllowSleep();
            return true;
        }

        /// <summary>
        /// User installs go through the pipe service; all others run choco in this process.
        /// Streamed log lines are sent in batches no closer than 600 ms apart, and whatever remains
        /// is flushed once the command ends.
        /// </summary>
        internal async Task<ExeInfo> ExecuteCommand(ServerPackageExtended item, string command)
        {
            ExeInfo exeInfo = new ExeInfo();
            string lines = "";
            DateTime lastSent = DateTime.Now;
            // lastSent starts at the call time. Lines arriving at 100, 400 and 900 ms are sent
            // together at 900 ms. A line at 1200 ms waits for a line after 1500 ms or for the
            // final flush.
            int debounceTime = 600; // ms

            Action<string> onLog = (string logLine) =>
            {
                // StreamLog is read on every line, so switching it during a run takes effect at
                // once.
                if (item.Command.StreamLog.HasValue && item.Command.StreamLog.Value == true)
                {
                    if (String.IsNullOrEmpty(lines))
                    {
                        lines += logLine;
                    }
                    else
                    {
                        lines += Environment.NewLine + logLine;
                    }

                    if (DateTime.Now > lastSent.AddMilliseconds(debounceTime))
                    {
                        lastSent = DateTime.Now;
                        var log = new PackageExecLog(item, _settings.ComputerUID, lines);
                        lines = "";
                        socketFunc.Send("packageExecLog", PackageExecLog.GetJObject(log));
                    }


                }
            };

            if (item.IsUserInstall())
            {
                exeInfo = await PipeService.SendCocoCommand(command, onLog);
            }
            else
            {
                exeInfo = ExecuteChocoCommand(command, onLog);
            }


            // Sends any lines that were held back by the debounce.
            if (!String.IsNullOrEmpty(lines))
            {
                var log = new PackageExecLog(item, _settings.ComputerUID, lines);
                lines = "";
                socketFunc.Send("packageExecLog", PackageExecLog.GetJObject(log));
            }


            return exeInfo;
        }

        /// <summary>
        /// Deep copy by JSON round trip, so only serialisable members survive. Replace makes
        /// deserialisation overwrite collections created by constructors instead of appending to
        /// them.
        /// </summary>
        internal T CloneObject<T>(T item)
        {
            JsonSerializerSettings jsonSettings = new JsonSerializerSettings();
            jsonSettings.ObjectCreationHandling = ObjectCreationHandling.Replace;
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(item), jsonSettings);
        }

        internal JObject GetBaseObj()
        {
            return new JObject();
        }

        /// <summary>
        /// -1 and empty strings mean "leave out". A real free-space value of exactly -1 therefore
        /// cannot be sent.
        /// </summary>
        internal Object CreateSystemInfoObject(double freeSystemDiskSpace = -1, string dpLog = "", string internalIp = "")
        {
            JObject obj = new JObject();

            if (freeSystemDiskSpace != -1)
                obj.Add(new JProperty("freeSystemDiskSpace", freeSystemDiskSpace));

            if (!string.IsNullOrEmpty(dpLog))
                obj.Add(new JProperty("dpLog", dpLog));

            if (!string.IsNullOrEmpty(internalIp))
                obj.Add(new JProperty("localIp", internalIp));

            return obj;
        }
        /// <summary>
        /// Output text overrides the exit code. A "newer than the most recent" line forces failure,
        /// a "non-existent package" uninstall line forces success, and failure wins when both
        /// appear. Matching ignores case.
        /// </summary>
        internal static bool CheckExecuteCommandStatus(ExeInfo exeInfo)
        {
            // Check for outdated version failed dependency
            if (exeInfo.infoOutput.Where(x => x.ToLower().Contains("is newer than the most recent")).Any())
            {
                return false;
            }

            // Check id application is configured with latest version to trick choco
            if (exeInfo.infoOutput.Where(x => x.ToLower().Contains("cannot uninstall a non-existent package")).Any())
            {
                return true;
            }

            return exeInfo.successful;
        }

        /// <summary>
        /// Output only. The exit code and success flag are dropped and no per-line callback is
        /// used.
        /// </summary>
        internal List<string> RunChocoCommand(string command)
        {
            var outpuInfo = Components.Process.StartProcessWithFeedback("choco", command, (string str) =>
            {
            });

            return outpuInfo.infoOutput;
        }

        /// <summary>
        /// Acts only when this computer's UID is among computerUIDs. Packages with a working status
        /// are skipped. Before the first inventory, packages go to the inventory list. After it,
        /// they go to Temp while an inventory runs, to the schedule when they are group packages
        /// with a valid schedule, and otherwise to CheckAndAdd.
        /// </summary>
        internal void PackageChange(dynamic data)
        {
            try
            {
                if (data != null && data.computerUIDs != null && data.packages != null)
                {
                    string computerUID = _settings.ComputerUID;

                    List<string> assigneduids = data.computerUIDs.ToObject<List<string>>();
                    if (assigneduids.Any(x => x == computerUID))
                    {
                        bool isGroupPackageChange = false;
                        // The mere presence of groupPackages marks this as a group change,
                        // whatever it contains.
                        if (data.groupPackages != null)
                        {
                            isGroupPackageChange = true;
                        }

                        Log.Write("ComputerUID is matching");
                        PackageList packages = new PackageList(data.packages.ToObject<List<ServerPackage>>());

                        foreach (ServerPackageExtended item in packages)
                        {
                            if (item.ComputerUID == computerUID)
                            {
                                if (item.IsGroupPackage())
                                {
                                    Log.Write("Got group package: " + item.Package.Name + " | " + item.Command.Name + " | " + item.Command.Status + " | " + item.Version.version);
                                }
                                else
                                {
                                    Log.Write("Got package: " + item.Package.Name + " | " + item.Command.Name + " | " + item.Command.Status + " | " + item.Version.version);
                                }

                                item.Temp.TimeAdded = DateTime.Now.Ticks;
                                // Stays empty unless the package is shared with other computers;
                                // PackageHandeling passes this list on for the local network
                                // source lookup.
                                item.Temp.ComputerUIDs = new List<string>();
                                if (assigneduids.Count > 1)
                                {
                                    item.Temp.ComputerUIDs = assigneduids;
                                }

                                if (!item.HasStatusWorking())
                                {
                                    if (_settings.inventoryPackageChangeDone)
                                    {
                                        if (_settings.processingInventory)
                                        {
                                            _lists.Temp.AddSync(item);
                                        }
                                        else if (item.IsGroupPackage() && item.IsScheduleValid())
                                        {
                                            _lists.Schedule.AddSync(item);
                                        }
                                        else
                                        {
                                            userDeployHelper.CheckAndAdd(item);
                                        }
                                    }
                                    else
                                    {
                                        // A failed package is kept out of the inventory. Unless it
                                        // is an uninstall, it is still recorded through
                                        // CheckAndSetItem.
                                        if (!item.HasStatusFailed())
                                        {
                                            _lists.Inventory.AddSync(item);
                                        }
                                        else
                                        {
                                            if (!item.HasCommand("uninstall"))
                                            {
                                                _lists.CheckAndSetItem(item);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    Log.Write("Package has working command, skipping.");
                                }
                            }
                        }

                        // Each flag is set by the first change of its kind. WaitReceiveAllData
                        // needs both.
                        if (!_settings.firstGroupPackageChangeDone && isGroupPackageChange)
                        {
                            Log.Write("Setting firstGroupPackageChangeDone to true");
                            _settings.firstGroupPackageChangeDone = true;
                        }

                        if (!_settings.firstPackageChangeDone && !isGroupPackageChange)
                        {
                            Log.Write("Setting firstPackageChangeDone to true");
                            _settings.firstPackageChangeDone = true;
                        }
                    }

                }

            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                Log.Write(data.ToString());
            }
        }

        internal void AddToWorkingQue(ServerPackageExtended Item)
        {
            // A -1 timeout means no timeout, but this collection has no bound, so the call returns
            // at once. After CompleteAdding it throws.
            workingQue.TryAdd(Item, -1);
        }

        internal async Task WaitForSocketTaskToFinnish()
        {
            Log.Write("Waiting for socket task to finish...");
            while (socketConnectTask != null && socketConnectTask.Status != TaskStatus.RanToCompletion && socketConnectTask.Status != TaskStatus.Faulted && socketConnectTask.Status != TaskStatus.Canceled)
            {
                await Task.Delay(1000);
            }
            Log.Write("Waiting for socket task to finish is done.");
        }

        internal async Task WaitForFirstProgramUpdateToFinish()
        {
            Log.Write("Waiting for first update check to finish...");
            while (!_settings.isFirstProgramUpdateDone)
            {
                await Task.Delay(1000);
            }
            Log.Write("Waiting for first update check to finish is done.");
        }

        internal async Task WaitForWorkingQue()
        {
            Log.Write("Waiting for working que to finish...");
            while (_settings.processingWorkingQue)
            {
                await Task.Delay(3000);
            }
            Log.Write("Waiting for working que to finish is done.");
        }

        internal async Task WaitForChocoAppListUpdateToFinish()
        {
            Log.Write("Waiting for choco list to finish update...");
            while (_settings.updatingChocoAppList && !_settings.abortInventory)
            {
                await Task.Delay(3000);
            }
            Log.Write("Waiting for choco list to finish update is done.");
        }

        /// <summary>
        /// sec is divided as an integer. 120 gives 2 minutes and 90 gives 1, while anything under
        /// 60 gives 0, so it returns false after the first 500 ms wait.
        /// </summary>
        internal async Task<bool> WaitForSocketConnection(bool breakIfTooLong = false, int sec = 120)
        {
            DateTime started = DateTime.Now;
            Log.Write("Waiting for socket to connect...");
            while (!_settings.socketConnected || _settings.socketConnecting)
            {
                await Task.Delay(500);

                if (breakIfTooLong)
                {
                    double totalMin = DateHelper.GetMinutesBetweenDates(started, DateTime.Now);
                    if (totalMin >= (sec / 60))
                    {
                        Log.Write("Limit reached for waiting for socket to connect, breaking.");
                        return false;
                    }
                }

            }
            Log.Write("Waiting for socket to connect is done.");
            return true;
        }

        /// <summary>
        /// Also returns when the socket drops, not only when the change arrives.
        /// </summary>
        internal async Task WaitForFirstLocalInventoryChange()
        {
            Log.Write("Waiting for firstLocalInventoryChange...");
            while (!_settings.firstLocalInventoryChangeDone && _settings.socketConnected)
            {
                await Task.Delay(3000);
            }
            Log.Write("Waiting firstLocalInventoryChange is done.");
        }

        internal async Task WaitForInventoryToBeDone()
        {
            Log.Write("Waiting for processingInventory...");
            while (_settings.processingInventory)
            {
                await Task.Delay(3000);
            }
            Log.Write("Waiting for processingInventory is done.");
        }

        /// <summary>
        /// Waits for the first package, group package, source and local inventory changes. On abort
        /// it returns without setting inventoryPackageChangeDone, and that flag is set only while
        /// connected.
        /// </summary>
        internal async Task WaitReceiveAllData()
        {
            Log.Write("Waiting for receiving all server data...");
            while (!_settings.firstPackageChangeDone || !_settings.firstGroupPackageChangeDone || !_settings.firstSourceChangeDone || !_settings.firstLocalInventoryChangeDone)
            {
                if (_settings.abortInventory)
                {
                    Log.Write("Breaking for receiving all server data (abort).");
                    return;
                }
                await Task.Delay(3000);
            }

            if (_settings.socketConnected)
            {
                Log.Write("Setting inventoryPackageChangeDone to true.");
                _settings.inventoryPackageChangeDone = true;
            }

            Log.Write("Waiting for receiving all server data is done.");
        }

        /// <summary>
        /// Steps run in a set order. The working queue is stopped and replaced, remote state is
        /// cleared and reloaded from the server, the choco list is read and synced, the first
        /// registry inventory is taken, and the queues are restarted. Packages received meanwhile
        /// in Temp are handed on at the end.
        /// </summary>
        internal async Task DoInventory()
        {
            try
            {
                Log.Write("Starting inventory...");
                // While this is set, PackageChange parks incoming packages in Temp instead of
                // scheduling or queueing them.
                _settings.processingInventory = true;
                socketFunc.SendComputerStatus();

                if (workingQueTask != null)
                {
                    try
                    {
                        // CompleteAdding makes the consumer drain the old collection without
                        // running anything and exit, which clears processingWorkingQue.
                        if (!workingQue.IsAddingCompleted)
                        {
                            Log.Write("Running: workingQue.CompleteAdding()");
                            workingQue.CompleteAdding();
                        }

                        await WaitForWorkingQue();
                        // A collection cannot accept items after CompleteAdding, so a new one is
                        // created. The old consumer task ends and StartWorkingQue later starts a
                        // new one.
                        workingQue = new BlockingCollection<ServerPackageExtended>();
                    }
                    catch (Exception e)
                    {
                        Log.Write("WaitForWorkingQue(): " + e.ToString());
                    }
                }

                // Emptied before the server data is awaited. Its count is logged only after the
                // inventory has been applied through CheckAndSetItem.
                _lists.InstalledRemote.RemoveAllSync(x => true);

                await WaitReceiveAllData();

                if (!_settings.abortInventory)
                {
                    _lists.Inventory.ToList().ForEach(x => _lists.CheckAndSetItem(x));
                    Log.Write("Total received installed packages: " + _lists.InstalledRemote.Count().ToString());

                    if (!_settings.updatingChocoAppList && !_settings.abortInventory)
                    {
                        Log.Write("Getting choco local packages...");
                        // The default syncTempList = true adds local choco packages to the
                        // inventory list, so SyncChocoPackages sees them too.
                        UpdateChocoPackageList();
                        Log.Write("Getting choco local packages is done.");
                    }

                    Log.Write("Syncing Inventory list...");
                    await SyncChocoPackages();
                    Log.Write("Syncing Inventory list is done.");

                    if (!_settings.firstLocalAppsInventoryDone && !_settings.abortInventory)
                    {
                        // The registry scan waits for the choco list and the server's local
                        // inventory, so SyncApps compares against the current remoteApps.
                        await WaitForChocoAppListUpdateToFinish();
                        await WaitForFirstLocalInventoryChange();
                        Log.Write("Getting local applications...");
                        Log.Write("Full sync");
                        LocalRegistryInventory(true, true);
                        Log.Write("Getting local applications is done.");

                        // Not marked done after an abort, so the full registry sync is repeated on
                        // the next inventory.
                        if (!_settings.abortInventory)
                        {
                            _settings.firstLocalAppsInventoryDone = true;
                        }
                    }

                    _lists.Inventory.RemoveAllSync(x => true);

                    if (!_settings.abortInventory)
                    {
                        Log.Write("Starting working ques.");
                        StartWorkingQue();
                        StartScheduleQueLoop();
                        Log.Write("Inventory is done.");
                    }
                }

                if (_settings.abortInventory)
                {
                    Log.Write("Inventory aborted.");
                }

                _lists.Inventory.RemoveAllSync(x => true);

                // Cleared before Temp is flushed, so changes arriving during the flush bypass
                // Temp.
                _settings.processingInventory = false;

                // Packages received during the inventory are now scheduled or queued as
                // PackageChange would have done.
                _lists.Temp.ForEach(x =>
                {
                    if (x.IsGroupPackage() && x.IsScheduleValid())
                    {
                        _lists.Schedule.AddSync(x);
                    }
                    else
                    {
                        userDeployHelper.CheckAndAdd(x);
                    }
                });
                _lists.Temp.RemoveAllSync(x => true);

                socketFunc.SendComputerStatus();
            }
            catch (Exception e)
            {
                Log.Write("ERROR: DoInventory: " + e.Message);
                // On an exception Temp is not flushed here; it is handled by the next inventory.
                _settings.processingInventory = false;
            }
        }

        /// <summary>
        /// Rebuilds the app list from both the 64-bit and 32-bit registry views, since each view
        /// holds its own Uninstall key. SyncApps then compares the result with remoteApps.
        /// </summary>
        internal void LocalRegistryInventory(bool sendInventoryToServer, bool isFullSync)
        {
            // A new list each call, so apps are not carried over from an earlier scan.
            _installedLocalApplications = new List<Application>();

            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey uninstallKey = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false))
                GetInstalledApps(uninstallKey);

            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey uninstallKey = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false))
                GetInstalledApps(uninstallKey);

            SyncApps(sendInventoryToServer, isFullSync);
        }

        /// <summary>
        /// Drops the last word: "Foo Bar Pro" gives "Foo Bar". A single word gives null. Repeated
        /// spaces create empty parts, which the Trim absorbs at the start.
        /// </summary>
        internal string GetLocalAppSearchName(string name)
        {
            string newName = "";
            var split = name.Split(' ').ToList();
            if (split.Count > 1)
            {
                int count = 1;
                int endCount = split.Count - 1;
                split.ForEach(x =>
                {
                    if (count <= endCount)
                    {
                        newName += " " + x;
                        newName = newName.Trim();
                    }

                    count += 1;
                });
                return newName;
            }

            return null;
        }

        /// <summary>
        /// Up to three searches: name with the raw version, name with the normalised version, then
        /// the name without its last word with the normalised version.
        /// </summary>
        internal void SearchAndSyncFromNameAndVersion(Application app, bool installedUninstalled)
        {
            try
            {
                var normVer = app.GetNormalizedVersion();

                Log.Write("Searching for program (1): " + app.name + " " + app.version);
                ServerPackageExtended foundPkg = SearchRemoteChocoPackages(app.name, app.version);

                if (foundPkg == null)
                {
                    foundPkg = SearchRemoteChocoPackages(app.name, normVer);

                    if (foundPkg == null)
                    {
                        string searchName = GetLocalAppSearchName(app.name);
                        if (searchName != null && searchName != app.name)
                        {
                            Log.Write("Searching for program (2): " + app.name + " " + normVer);
                            foundPkg = SearchRemoteChocoPackages(searchName, normVer);
                        }
                    }
                }

                // Set whether or not a package is found. SyncApps sends the app afterwards, so
                // this time is part of that message.
                app.syncedAt = DateTime.UtcNow;

                if (foundPkg != null)
                {
                    Log.Write("Found program in source ('" + foundPkg.Source.Name + "') " + foundPkg.Package.Name);

                    foundPkg.AddParameter("-n");

                    if (installedUninstalled == true)
                    {
                        foundPkg.CorrectMultipleVersions();
                    }

                    // A match already held remotely by a group package is marked locked.
                    if (_lists.InstalledRemote.GetAll(foundPkg).Any(x => x.IsGroupPackage()))
                    {
                        Log.Write("Existing pkg is group locked");
                        foundPkg.Command.Locked = true;
                    }

                    SyncPackage(foundPkg, installedUninstalled);
                } else
                {
                    Log.Write("No package found for: " + app.name + " " + app.version);
                }
            }
            catch (Exception e)
            {
                Log.Write("SearchAndSync: " + e.Message);
            }
        }



        /// <summary>
        /// For each inventory entry, skipping conflicts, the entry is scheduled if it is
        /// auto-update, synced without a command if an auto-update sibling exists, or else synced
        /// as a plain or group package. An override goes straight to CheckAndAdd.
        /// </summary>
        internal async Task SyncChocoPackages()
        {
            try
            {
                // The pass follows the order given by PackageComparer.
                _lists.Inventory.SetFromGeneric(_lists.Inventory.OrderBy(x => x, new Components.StringHelper.VersionFunctions.PackageComparer()));

                _lists.Inventory.ForEach(item =>
                {
                    try
                    {
                        if (!(_settings.abortInventory))
                        {
                           
                            bool forceCommand = item.ShouldOverride();
                            // An override on any entry of the same package holds back the
                            // non-override entries. Only the override entry itself is acted on.
                            bool packageExistsInInventory = _lists.Inventory.GetAll(item).Any(x => x.ShouldOverride());
                            bool isGroupPackage = item.IsGroupPackage();
                            bool existChoco = _lists.InstalledLocal.Exists(item);
                            bool existRemote = _lists.InstalledRemote.Exists(item);
                            bool existInFailed = _lists.FailedLocal.Exists(item);
                            bool otherHashesExistInGroups = _lists.Inventory.HasGroup(item);
                            bool isAutoUpdate = item.IsAutoUpdate();
                            bool packageAutoUpdateExistsInList = _lists.Inventory.HasAutoUpdate(item);

                            if (!IsPackageConflicting(item, _lists.Inventory))
                            {
                                if (!forceCommand && !packageExistsInInventory)
                                {
                                    if (isAutoUpdate)
                                    {
                                        Log.Write("Adding package to Schedule: " + item.Package.Name + " | " + item.Version.version);
                                        _lists.Schedule.AddSync(item);
                                    }
                                    else if (!isAutoUpdate && packageAutoUpdateExistsInList)
                                    {
                                        Log.Write("Syncing package without command action: " + item.Command.Name + " | " + item.Package.Name + " | " + item.Command.Name + " | " + item.Command.Status + " | " + item.Version.version);
                                        item = SyncPkgCurrentInstallStatus(item);
                                    }
                                    else if (!isGroupPackage && !otherHashesExistInGroups)
                                    {
                                        Log.Write("Syncing package: " + item.Command.Name + " | " + item.Package.Name + " | " + item.Command.Name + " | " + item.Command.Status + " | " + item.Version.version);
                                        item = SyncPackageSimple(item);
                                    }
                                    else if (isGroupPackage || !otherHashesExistInGroups)
                                    {
                                        if (isGroupPackage)
                                        {
                                            Log.Write("Syncing group package: " + item.Command.Name + " | " + item.Package.Name + " | " + item.Command.Name + " | " + item.Command.Status + " | " + item.Version.version);
                                            item = SyncPackageSimple(item);
                                        }
                                        else
                                        {
                                            Log.Write("No sync criteria matched: " + item.Command.Name + " | " + item.Package.Name + " | " + item.Command.Name + " | " + item.Command.Status + " | " + item.Version.version);
                                        }

                                    }

                                }
                                else if (forceCommand)
                                {
                                    Log.Write("Adding force package to working que: " + item.Command.Name + " | " + item.Package.Name + " | " + item.Command.Name + " | " + item.Command.Status + " | " + item.Version.version);
                                    userDeployHelper.CheckAndAdd(item);
                                }

                            }
                            else
                            {
                                Log.Write("Aborting package action due to package conflict.");
                            }


                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write("SyncChocoPackages: Temp.foreach: " + e.Message);
                    }
                });
            }
            catch (Exception e)
            {
                Log.Write("Error in SyncChocoPackages: " + e.ToString());
            }
        }


        /// <summary>
        /// Corrections are reported as-is only when remote and local agree. Otherwise an install or
        /// uninstall report is sent instead.
        /// </summary>
        internal ServerPackageExtended SyncPkgCurrentInstallStatus(ServerPackageExtended pkg)
        {
            bool isSyncComplete = false;

            bool existChoco = _lists.InstalledLocal.Exists(pkg);
            bool existRemote = _lists.InstalledRemote.Exists(pkg);
            bool isGroupPackage = pkg.IsGroupPackage();

            if (!isGroupPackage)
            {
                if (pkg.CorrectExecDone())
                {
                    isSyncComplete = true;
                }
                if (pkg.CorrectMultipleVersions())
                {
                    isSyncComplete = true;
                }
            }

            // Remote lists the package but choco does not, so it is reported as uninstalled.
            if (existRemote != existChoco && !existChoco)
            {
                SendUninstallPackageToServer(pkg);
                isSyncComplete = false;
            }
            else if (!(existRemote == existChoco) && existChoco)
            {
                SendInstallPackageToServer(pkg);
                isSyncComplete = false;
            }

            if (isSyncComplete)
            {
                SendPackageToServer(pkg);
            }

            return pkg;
        }

        /// <summary>
        /// Checks run in this order. A non-group package reported done whose choco state
        /// contradicts its command is reported with the opposite state. A command that choco has
        /// not carried out yet is queued. Remote/local mismatches are reported. Metadata
        /// corrections are sent last.
        /// </summary>
        internal ServerPackageExtended SyncPackageSimple(ServerPackageExtended item)
        {
            bool existChoco = _lists.InstalledLocal.Exists(item);
            bool existRemote = _lists.InstalledRemote.Exists(item);
            bool isGroupPackage = item.IsGroupPackage();
            bool isSyncComplete = false;

            if (!isGroupPackage)
            {
                if (item.CorrectExecDone() || item.CorrectMultipleVersions())
                {
                    Log.Write("Package is updated with new metadata.");
                    isSyncComplete = true;
                }
            }

            if (!isGroupPackage && !existChoco && !item.HasCommand("uninstall") && item.HasStatus("done"))
            {
                item.AddParameter("-n");
                SendUninstallPackageToServer(item, true);
            }
            else if (!isGroupPackage && existChoco && item.HasCommand("uninstall") && item.HasStatus("done"))
            {
                item.AddParameter("-n");
                SendInstallPackageToServer(item, true);
            }
            else if (item.HasCommand("uninstall") && existChoco)
            {
                Log.Write("Package is not uninstalled, adding to working que: " + item.Package.Name + " | " + item.Version.version + " | " + item.Command.Name + " | " + item.Command.Status);
                userDeployHelper.CheckAndAdd(item);
            }
            else if (!item.HasCommand("uninstall") && !existChoco)
            {
                Log.Write("Package is not installed, adding to working que: " + item.Package.Name + " | " + item.Version.version + " | " + item.Command.Name + " | " + item.Command.Status);
                userDeployHelper.CheckAndAdd(item);
            }
            else if ((existRemote != existChoco && item.HasCommand("uninstall")) || (!isGroupPackage && existRemote == existChoco && item.HasCommand("uninstall") && item.HasStatus("pending")))
            {
                // Reached with choco not holding the package and remote still listing it, or with
                // a pending non-group uninstall that neither side lists.
                item.AddParameter("-n");
                SendUninstallPackageToServer(item, true);
            }
            else if ((existRemote != existChoco && !item.HasCommand("uninstall")) || (!isGroupPackage && existRemote != existChoco && !item.HasCommand("uninstall") && item.HasStatus("pending")))
            {
                // Reached when choco holds the package but remote does not.
                item.AddParameter("-n");
                SendInstallPackageToServer(item, true);
            }
            else if (isSyncComplete)
            {
                SendPackageToServer(item);
            }
            else
            {
                Log.Write("Package is already installed/uninstalled: " + item.Package.Name + " | " + item.Version.version + " | " + item.Command.Name + " | " + item.Command.Status + " | existChoco: " + existChoco + " | existRemote: " + existRemote);
            }

            return item;
        }

        /// <summary>
        /// A conflict is the same name and version under a different PackageHash, with names
        /// compared case-sensitively. The package is reported with its choco state and true is
        /// returned when its own hash is missing from every source, or when any of the other hashes
        /// is also found. Otherwise the result is false.
        /// </summary>
        internal bool IsPackageConflicting(ServerPackageExtended pkg, List<ServerPackageExtended> list)
        {
            var found = list.Where(x => x.Package.Name.ToString() == pkg.Package.Name.ToString() && x.Version.PackageHash.ToString() != pkg.Version.PackageHash.ToString() && x.Version.version.ToString() == pkg.Version.version.ToString());

            if (!found.Any())
            {
                return false;
            }

            bool existInChoco = _lists.InstalledLocal.Exists(pkg);

            Log.Write("Found conflicting packages for: " + pkg.Package.Name + " | " + pkg.Version.version + " | " + pkg.Source.Name + " | " + pkg.Version.PackageHash);

            foreach (var pkgItem in found)
            {
                Log.Write("Other hash: " + pkgItem.Package.Name + " | " + pkgItem.Version.version + " | " + pkgItem.Source.Name + " | " + pkgItem.Version.PackageHash);
            }


            if (GetRemoteChocoPackageByIdAndVersion(pkg.Package.Name, pkg.Version.version, pkg.Version.PackageHash) == null)
            {
                Log.Write("Sending conflicting package that was not found in repo to server: " + pkg.Package.Name + " " + pkg.Version.version + " " + pkg.Source.Name + " " + pkg.Version.PackageHash);
                pkg.AddParameter("-n");
                if (existInChoco)
                {
                    SendInstallPackageToServer(pkg);
                }
                else
                {
                    SendUninstallPackageToServer(pkg);
                }
                return true;
            }
            else
            {
                // Each conflicting hash costs a lookup across all sources.
                if (found.Where(cp => GetRemoteChocoPackageByIdAndVersion(pkg.Package.Name, pkg.Version.version, cp.Version.PackageHash) != null).Count() != 0)
                {
                    Log.Write("Package was found in repo, but but other packages with other packagehash was found too: " + pkg.Package.Name + " " + pkg.Source.Name + " " + pkg.Version.version);
                    Log.Write("Sending conflicting package to server: " + pkg.Version.PackageHash);
                    pkg.AddParameter("-n");
                    if (existInChoco)
                    {
                        SendInstallPackageToServer(pkg);
                    }
                    else
                    {
                        SendUninstallPackageToServer(pkg);
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds InstalledLocal from the choco list output. Each line is resolved by file hash
        /// against the previous local list, the remote list, the inventory and then the sources.
        /// Only when syncTempList is false are changes since the previous list reported to the
        /// server.
        /// </summary>
        internal void UpdateChocoPackageList(bool syncTempList = true)
        {
            // Held while the list is rebuilt; WaitForChocoAppListUpdateToFinish waits on it.
            _settings.updatingChocoAppList = true;
            var installedChocoPackagesBefore = _lists.InstalledLocal.Clone();
            // Emptied before the rebuild. An abort in the middle leaves it partial.
            _lists.InstalledLocal.RemoveAllSync(x => true);

            var choco_lines = RunChocoCommand("list -l -allversions");

            // The first line is skipped, and lines without a dot are skipped because package lines
            // carry a version.
            foreach (var chocoLine in choco_lines.Skip(1).Where(x => x.Contains(".")))
            {
                if (_settings.abortInventory)
                {
                    break;
                }

                try
                {
                    // Only "id version" lines pass. Summary lines with more words are dropped, and
                    // so are ids with a colon.
                    if (chocoLine.Split(' ').Count() == 2)
                    {
                        string package_id = chocoLine.Split(' ').First();
                        string package_version = chocoLine.Split(' ').Last();

                        if (!String.IsNullOrEmpty(package_id) && !String.IsNullOrEmpty(package_version) && !chocoLine.Split(' ').First().Contains(" ") && !chocoLine.Split(' ').Last().Contains(" ") && !chocoLine.Split(' ').First().Contains(":"))
                        {
                            string packageDir = RemotePackageService.GetPackageNupkgDir(package_id, package_version);
                            // Matching is by nupkg file hash, not by id and version. A package
                            // whose hash cannot be read is skipped.
                            string packageHash = RemotePackageService.GetFileHash(packageDir);

                            if (String.IsNullOrEmpty(packageHash))
                            {
                                Log.Write("Package hash was null or empty for: " + chocoLine + ".");
                                continue;
                            }

                            ServerPackageExtended pkg = installedChocoPackagesBefore.FirstOrDefault(x => x.Version.PackageHash == packageHash);
                            if (pkg != null)
                            {
                                AddToLocal(pkg);

                                if (syncTempList)
                                {
                                    HandleTempListPkg(package_id, package_version, packageHash, pkg);
                                }

                                continue;
                            }

                            pkg = _lists.InstalledRemote.FirstOrDefault(x => Equals(x.Version.PackageHash, packageHash));
                            if (pkg != null)
                            {
                                AddToLocal(pkg);

                                if (syncTempList)
                                {
                                    HandleTempListPkg(package_id, package_version, packageHash, pkg);
                                }

                                continue;
                            }

                            pkg = _lists.Inventory.FirstOrDefault(x => Equals(x.Version.PackageHash, packageHash));

                            if (pkg != null)
                            {
                                // install/done are set on the result of Clone(false), not on the
                                // inventory entry.
                                pkg = pkg.Clone(false);
                                pkg.SetCommand("install");
                                pkg.SetStatus("done");
                                AddToLocal(pkg);

                                if (syncTempList)
                                {
                                    HandleTempListPkg(package_id, package_version, packageHash, pkg);
                                }

                                continue;
                            }

                            pkg = GetRemoteChocoPackageByIdAndVersion(package_id, package_version, packageHash);

                            if (pkg != null)
                            {
                                AddToLocal(pkg);

                                if (syncTempList)
                                {
                                    HandleTempListPkg(package_id, package_version, packageHash, pkg);
                                }

                                continue;
                            }

                            Log.Write("Package was not found in any source or list: " + package_id + " " + package_version + " " + packageHash);

                            // A blank source, with an empty Uid, so the diff below looks this
                            // package up instead of reporting it directly.
                            Source dummySource = new Source();
                            dummySource.Description = "";
                            dummySource.Name = "";
                            dummySource.Url = "";
                            dummySource.Uid = "";

                            var dummyPkg = RemotePackageService.CreatePackageObject(package_id, packageHash, package_version, "install", "done", dummySource);

                            AddToLocal(dummyPkg);
                        }
                    }

                }
                catch (Exception e)
                {
                    Log.Write(string.Format("UpdateChocoPackageList ({0}): {1}", chocoLine, e.ToString()));
                    continue;
                }
            }

            // Runs after working-queue jobs. Comparing with the previous list reports packages
            // added or removed outside the queue: foo 1.0 in the old list but absent now is sent
            // as uninstalled.
            if (!_settings.abortInventory && !syncTempList)
            {
                IEnumerable<ServerPackageExtended> unsyncedUninstalled = installedChocoPackagesBefore
                    .Where(x => _lists.InstalledLocal.Exists(x) == false); // UNINSTALLED
                IEnumerable<ServerPackageExtended> unsyncedInstalled = _lists.InstalledLocal.Where(x => installedChocoPackagesBefore.Exists(x) == false); // INSTALLED

                if (unsyncedUninstalled.Any())
                    Log.Write("Found " + unsyncedUninstalled.Count().ToString() + " unsynced uninstalled choco package(s).");
                if (unsyncedInstalled.Any())
                    Log.Write("Found " + unsyncedInstalled.Count().ToString() + " unsynced installed choco package(s).");

                unsyncedUninstalled.ToList().ForEach((pkg) =>
                {
                    string package_id = pkg.Package.Name;
                    string package_version = pkg.Version.version;
                    string packageHash = pkg.Version.PackageHash;

                    // A package with a known source Uid is reported directly, with no lookup.
                    if (!String.IsNullOrEmpty(pkg.Source.Uid))
                    {
                        SendUninstallPackageToServer(pkg, true);
                        return;
                    }

                    var found = _lists.InstalledRemote.FirstOrDefault(y => Equals(y.Version.PackageHash, packageHash));

                    if (found == null)
                    {
                        Log.Write("Searching for " + package_id + " " + package_version + " in source with strict Id.");
                        found = GetRemoteChocoPackageByIdAndVersion(package_id, package_version, packageHash);
                    }

                    if (found != null)
                    {
                        found = found.Clone(false);
                        found.AddParameter("-n");
                        Log.Write("Syncing uninstalled choco package " + package_id + " " + package_version);
                        SyncPackage(found, false, true);
                    }
                    else
                    {
                        Log.Write("Could not find " + package_id + " " + package_version + " in source.");
                    }
                });

                unsyncedInstalled.ToList().ForEach((pkg) =>
                {
                    string package_id = pkg.Package.Name;
                    string package_version = pkg.Version.version;
                    string packageHash = pkg.Version.PackageHash;

                    if (!String.IsNullOrEmpty(pkg.Source.Uid))
                    {
                        SendInstallPackageToServer(pkg, true);
                        return;
                    }

                    var found = _lists.InstalledRemote.FirstOrDefault(y => Equals(y.Version.PackageHash, packageHash));

                    if (found == null)
                    {
                        Log.Write("Searching for " + package_id + " " + package_version + " in source with strict PackageHash.");
                        found = GetRemoteChocoPackageByIdAndVersion(package_id, package_version, packageHash);
                    }

                    if (found != null)
                    {
                        found = found.Clone(false);
                        found.AddParameter("-n");
                        found.CorrectMultipleVersions();
                        Log.Write("Syncing installed choco package " + package_id + " " + package_version);
                        SyncPackage(found, true, true);
                    }
                    else
                    {
                        Log.Write("Could not find " + package_id + " " + package_version + " in source.");
                    }
                });
            }

            _settings.updatingChocoAppList = false;
        }


        /// <summary>
        /// Adds to _lists.Inventory unless an install/done entry with the same hash is already
        /// there.
        /// </summary>
        internal void HandleTempListPkg(string id, string version, string packageHash, ServerPackageExtended pkg)
        {
            bool exists = _lists.Inventory.Any(x => x.HasCommand("uninstall") == false && x.HasStatus("done") && x.Version.PackageHash == packageHash);

            if (exists == false)
            {
                Log.Write("Adding to Temp: " + id + " | " + version);
                _lists.Inventory.AddSync(pkg);
            }

        }

        /// <summary>
        /// Stores Clone(true) of item, not item itself; a null item returns false.
        /// </summary>
        internal bool AddToLocal(ServerPackageExtended item)
        {
            if (item != null)
            {
                _lists.InstalledLocal.AddSync(item.Clone(true));
                return true;
            }

            return false;
        }

        /// <summary>
        /// With installedUninstalled true, a package missing from choco is queued for install
        /// unless skipChocoAction is set. Otherwise it is reported installed when remote lacks it,
        /// when multiple versions were corrected, or when its command changed. The uninstall side
        /// mirrors this. The return value is always true.
        /// </summary>
        internal bool SyncPackage(ServerPackageExtended item, bool installedUninstalled = true, bool skipChocoAction = false)
        {
            if (item != null)
            {
                bool foundInRemote = false;

                bool existRemote = _lists.InstalledRemote.Exists(item);

                bool existChoco = _lists.InstalledLocal.Exists(item);

                bool isMultipleVersions = item.CorrectMultipleVersions();

                if (installedUninstalled == true)
                {
                    if (existChoco == false && !skipChocoAction)
                    {
                        item.SetStatus("pending");
                        Log.Write("Adding to working que: " + item.Package.Name + " | " + item.Command.Name + " | " + item.Command.Status + " | " + item.Version.version);
                        userDeployHelper.CheckAndAdd(item);
                    }
                    else if (!existRemote && !foundInRemote || (isMultipleVersions == true && existChoco || item.Temp.CommandChanged.HasValue))
                    {
                        item.Command.Status = "done";
                        SendInstallPackageToServer(item);
                    }
                }
                else
                {
                    if (existChoco == true && !skipChocoAction)
                    {
                        item.SetCommand("uninstall");
                        item.SetStatus("pending");
                        Log.Write("Adding to working que: " + item.Package.Name + " | " + item.Command.Name + " | " + item.Command.Status + " | " + item.Version.version);
                        userDeployHelper.CheckAndAdd(item);
                    }
                    else if (existRemote && !foundInRemote || (item.Command.Status.ToString() == "pending" && !foundInRemote))
                    {
                        SendUninstallPackageToServer(item);
                    }
                }
            }
            else
            {
                Log.Write("SyncPackage: package is null");
            }

            return true;
        }


        /// <summary>
        /// Changes item in place to uninstall/done with ExecDone set to now, sends it, and stores
        /// it in the lists.
        /// </summary>
        internal void SendUninstallPackageToServer(ServerPackageExtended item, bool clearExec = false)
        {
            if (clearExec)
            {
                item.ClearExec();
            }

            item.Command.ExecDone = DateTime.UtcNow;

            item.Command.StreamLog = false;
            item.SetCommand("uninstall");
            item.SetStatus("done");
            item.CorrectMultipleVersions();
            item.CorrectExecDone();

            Log.Write("Sending to server: " + item.Package.Name + " | " + item.Command.Name + " | " + item.Command.Status + " | " + item.Version.version);
            socketFunc.Send("packageChange", item.GetStrippedJsonObject());
            _lists.CheckAndSetItem(item);
        }

        /// <summary>
        /// Only an "uninstall" command is renamed to install; any other command name is kept.
        /// Status is set to done.
        /// </summary>
        internal void SendInstallPackageToServer(ServerPackageExtended item, bool clearExec = false)
        {
            if (clearExec)
            {
                item.ClearExec();
            }

            item.Command.ExecDone = DateTime.UtcNow;

            item.Command.StreamLog = false;
            item.CorrectExecDone();
            item.CorrectMultipleVersions();

            if (item.HasCommand("uninstall"))
            {
                item.Command.Name = "install";
            }

            item.Command.Status = "done";

            Log.Write("Sending to server: " + item.Package.Name + " | " + item.Command.Name + " | " + item.Command.Status + " | " + item.Version.version);
            socketFunc.Send("packageChange", item.GetStrippedJsonObject());
            _lists.CheckAndSetItem(item);
        }

        internal void SendPackageToServer(ServerPackageExtended item)
        {
            Log.Write("Sending to server: " + item.Package.Name + " | " + item.Command.Name + " | " + item.Command.Status + " | " + item.Version.version);
            socketFunc.Send("packageChange", item.GetStrippedJsonObject());
            _lists.CheckAndSetItem(item);
        }

        /// <summary>
        /// Loops until choco is found. Each failed clean install is retried after 5 s with no upper
        /// limit.
        /// </summary>
        internal async Task<bool> CheckChocoInstallation()
        {

            while (true)
            {
                Log.Write("Checking choco installation...");

                bool hasChocoInstallation = ChocolateyBootstrapper.IsInstalled();
                _settings.chocoInstallationOK = hasChocoInstallation;

                if (hasChocoInstallation)
                {
                    break;
                }

                Log.Write("Installing choco...");

                if (ChocolateyBootstrapper.CleanInstall(_settings.BaseURL + "chocolatey/download/"))
                {
                    Log.Write("Installing choco is done.");
                    Log.Write("Restarting to update env. variables...");
                    // After a clean install, Restart is requested and false is returned, so Start
                    // skips the rest of its setup in this run.
                    _updater.Restart();
                    return false;
                }

                await Task.Delay(5000);
            }

            Log.Write("Checking choco installation is done.");

            return true;
        }

        /// <summary>
        /// Sources are tried in packageSources order and the first match wins. Entries without a
        /// hash are skipped. A given matchingPackageHash must match exactly; without one any hash
        /// is accepted. Errors other than WebException move on to the next source without a log.
        /// </summary>
        internal ServerPackageExtended GetRemoteChocoPackageByIdAndVersion(string id, string version, string matchingPackageHash = null)
        {
            foreach (Source packageSource in packageSources)
            {
                try
                {
                    Source authenticatedSource = Components.StringHelper.GetAuthenticatedSource(packageSource, _settings, _security);

                    string requestUrl = authenticatedSource.Url.ToString();

                    // UrlEncode turns spaces into "+", which a path key would read literally, so
                    // they become %20. A real "+" is already %2B.
                    string encodedId = WebUtility.UrlEncode(id).Replace("+", "%20");

                    // The version goes into the key literal unencoded.
                    requestUrl += "Packages(Id='" + encodedId + "',Version='" + version + "')";

                    NugetPackage pkgRemote = RemotePackageService.GetRemoteNugetPackage(requestUrl, _settings.proxy).FirstOrDefault();

                    if (pkgRemote != null && pkgRemote.PackageHash != null)
                    {
                        if (matchingPackageHash != null)
                        {
                            if (pkgRemote.PackageHash != matchingPackageHash)
                            {
                                continue;
                            }
                        }

                        return RemotePackageService.CreatePackageObject(pkgRemote.Id, pkgRemote.PackageHash, pkgRemote.Version, "install", "done", authenticatedSource);
                    }




                } catch (Exception e)
                {
                    if (e is WebException wex)
                    {
                        if (wex != null && wex.Response != null)
                        {
                            HttpWebResponse response = (HttpWebResponse)wex.Response;
                            Log.Write(string.Format("FindChocoPackageInSource: statusCode: {0} for {1} {2} | {3}", (int)response.StatusCode, id, version, packageSource.Name));
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// At most `top` search hits per source, default 2, latest stable only. Each hit is then
        /// looked up by exact id and matchingVersion across all sources, so a hit from one source
        /// can resolve in another.
        /// </summary>
        internal ServerPackageExtended SearchRemoteChocoPackages(string searchTerm, string matchingVersion = null, int top = 2, int skip = 0)
        {
            foreach (Source packageSource in packageSources)
            {
                try
                {
                    Source authenticatedSource = Components.StringHelper.GetAuthenticatedSource(packageSource, _settings, _security);

                    string requestUrl = authenticatedSource.Url.ToString();

                    // Spaces stay "+" here because this is a query-string value.
                    string encodedSearchTerm = WebUtility.UrlEncode(searchTerm);

                    List<NugetPackage> packagesRemote = RemotePackageService.GetRemoteNugetPackage(requestUrl + String.Format("Search()?searchTerm='{0}'&targetFramework=''&includePrerelease=false&$skip={1}&$top={2}&semVerLevel=2.0.0&$filter=IsLatestVersion", encodedSearchTerm, skip, top), _settings.proxy);

                    if (packagesRemote == null)
                        continue;

                    foreach (var pkgRemote in packagesRemote)
                    {
                        var foundPkg = GetRemoteChocoPackageByIdAndVersion(pkgRemote.Id, matchingVersion);
                        if (foundPkg != null)
                        {
                            return foundPkg;
                        }
                    }
                }
                catch (Exception e)
                {
                    if (e is WebException wex)
                    {
                        if (wex != null && wex.Response != null)
                        {
                            HttpWebResponse response = (HttpWebResponse)wex.Response;
                            Log.Write(string.Format("FindChocoPackageInSource: statusCode: {0} for {1} {2}", (int)response.StatusCode, searchTerm, packageSource.Name));
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Queries only the item's own source and ignores prereleases. The result is built from
        /// item.Clone(false), so only version and PackageHash come from the feed. Null means no
        /// stable version with a hash, or an error.
        /// </summary>
        internal ServerPackageExtended GetLatestUpgradeVersion(ServerPackageExtended item)
        {
            try
            {

                Source currentSource = Components.StringHelper.GetAuthenticatedSource(item.Source, _settings, _security);

                string requestUrl = currentSource.Url.ToString();

                string encodedId = WebUtility.UrlEncode(item.Package.Name.ToString()).Replace("+", "%20");

                IEnumerable<ServerPackageExtended> serverPackages = RemotePackageService.GetRemoteNugetPackage(requestUrl + "FindPackagesById()?id='" + encodedId + "'&IsLatestVersion=true", _settings.proxy).Where(p => !p.IsPrerelease).Select(
                    p =>
                    {
                        return RemotePackageService.CreatePackageObject(p.Id, p.PackageHash, p.Version, "install", "done", currentSource);
                    }
                );

                PackageList serverPackagesExtended = new PackageList(serverPackages);

                ServerPackageExtended found = serverPackagesExtended.FirstOrDefault(x => serverPackagesExtended.IsLatestVersion(x, true));

                if (found != null && found.Version.PackageHash != null)
                {
                    ServerPackageExtended newItem = item.Clone(false);
                    newItem.Version.version = found.Version.version;
                    newItem.Version.PackageHash = found.Version.PackageHash;
                    return newItem;
                }
            }
            catch (Exception e)
            {
                if (e is WebException wex)
                {
                    if (wex != null && wex.Response != null)
                    {
                        HttpWebResponse response = (HttpWebResponse)wex.Response;
                        Log.Write("GetLatestUpgradeVersion: statusCode: " + ((int)response.StatusCode).ToString() + " for " + item.Package.Name.ToString() + " " + item.Version.version.ToString() + " " + item.Source.Name.ToString());
                    }
                }
                else
                {
                    Log.Write("GetLatestUpgradeVersion: ERROR for " + item.Package.Name + " " + item.Version.version + e.ToString());
                }
            }

            return null;
        }

        /// <summary>
        /// url must end with "/" because "Packages" is appended. id and version are not encoded.
        /// The package is returned only when the response JSON carries a "d" object whose
        /// PackageHash equals hash.
        /// </summary>
        internal NugetPackage GetLocalChocoPackage(string url, string id, string version, string hash)
        {
            string urlSuffix = "";
            try
            {
                using (WebClient wc = new WebClient())
                {
                    if (_settings.proxy != null)
                    {
                        wc.Proxy = _settings.proxy;
                    }

                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    wc.Headers[HttpRequestHeader.Accept] = "application/json";

                    url = url + "Packages";

                    urlSuffix = "(Id='" + id + "',Version='" + version + "')";

                    string result = wc.DownloadString(url + urlSuffix);

                    if (Components.StringHelper.ValidateJSON(result))
                    {
                        dynamic resultData = JsonConvert.DeserializeObject(result);
                        NugetPackage pkgRemote = resultData.d.ToObject<NugetPackage>();

                        if (pkgRemote != null)
                        {
                            if (Equals(pkgRemote.PackageHash, hash))
                            {
                                return pkgRemote;
                            }
                            else
                            {
                                Log.Write("Package found but hash does not match:");
                                Log.Write(pkgRemote.PackageHash);
                                Log.Write(hash);
                            }
                        }
                    }
                    else
                    {
                        Log.Write("string returned from website was not valid JSON format: " + result);
                    }


                }
            }
            catch (Exception e)
            {
                if (e is WebException wex)
                {
                    if (wex != null && wex.Response != null)
                    {
                        HttpWebResponse response = (HttpWebResponse)wex.Response;
                        Log.Write("GetLocalChocoPackage: statusCode: " + ((int)response.StatusCode).ToString() + " for " + id + " " + version + " " + url + urlSuffix);
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// Filled by GetInstalledApps during a registry scan.
        /// </summary>
        List<Application> _installedLocalApplications = new List<Application>();
        List<Application> _localApps = new List<Application>();
        /// <summary>
        /// The server-side app list used for comparison. After each send SyncApps replaces it with
        /// the local list.
        /// </summary>
        internal List<Application> remoteApps = new List<Application>();

        // This method retrieves a list of installed software from a Windows operating system
        public void GetInstalledApps(RegistryKey key)
        {
            // Subkeys without both DisplayName and DisplayVersion are skipped. Errors skip only
            // the subkey that caused them.
            if (key != null)
            {
                // Get a list of the subkeys of the provided key
                foreach (string subkeyName in key.GetSubKeyNames())
                {
                    using (RegistryKey subkey = key.OpenSubKey(subkeyName))
                    {
                        try
                        {
                            // Get the DisplayName, DisplayVersion, and InstallDate values from the subkey
                            object displayName = subkey.GetValue("DisplayName");
                            object displayVersion = subkey.GetValue("DisplayVersion");
                            object installDate = subkey.GetValue("InstallDate");

                            // If the DisplayName and DisplayVersion values exist, add the software to the list
                            if (displayName != null && displayVersion != null)
                            {
                                string name = displayName.ToString();
                                string version = Components.StringHelper.GetVersionFromString(displayVersion.ToString(), 4);

                                string nameClear = name;
                                string installTime = "";


                                // Removes the version text from the name. With "Foo 1.2 (x64)" and
                                // version "1.2", the steps give "Foo  (x64)", then "Foo  ", then
                                // "Foo". An empty or null version makes Replace throw, and the
                                // subkey is skipped.
                                nameClear = nameClear.Replace(version, "");

                                // Greedy: "A (x) B (y)" loses everything from the first "(" to the
                                // last ")".
                                nameClear = Regex.Replace(nameClear, @"\((.*)\)", "");

                                nameClear = nameClear.TrimEnd();

                                // InstallDate is read as a local yyyyMMdd date and sent as a UTC
                                // ISO 8601 string. A missing or unparsable date leaves it empty.
                                if (installDate != null && DateTime.TryParseExact(installDate.ToString(), "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out DateTime date))
                                {
                                    installTime = date.ToUniversalTime().ToString("o");
                                }

                                Application inventoryApp = new Application
                                {
                                    installed = true,
                                    name = nameClear,
                                    version = version,
                                    timeChanged = installTime,
                                    key = ""
                                };

                                _installedLocalApplications.Add(inventoryApp);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Write("Error GetInstalledApps: " + e.Message);
                        }
                    }
                }

                // Both registry views can list the same app; Distinct removes duplicates.
                _installedLocalApplications = _installedLocalApplications.Distinct().ToList();
            }
        }

        /// <summary>
        /// Syncs local apps inventory with backend and searches for changed applications from the configured sources
        /// </summary>
        /// <param name="searchAnSyncChangedFromSource">If true, searches changed applications from the configured sources</param>
        internal void SyncApps(bool searchAnSyncChangedFromSource, bool isFullSync)
        {
            // Matches local and remote apps by name and version. Changes and a yearly resync are
            // sent, remote apps missing locally are sent as uninstalled, and remoteApps is
            // replaced only after a send.
            try
            {
                // Same list instance as _installedLocalApplications, so the Windows entry is added
                // to it too.
                _localApps = _installedLocalApplications;

                Application windowsApp = new Application
                {
                    installed = true,
                    name = SystemInfo.GetOsName(),
                    version = SystemInfo.GetOsVersion(),
                    timeChanged = "",
                    key = KeyDecoder.GetWindowsProductKeyFromRegistry()
                };

                _localApps.Add(windowsApp);

                List<Application> appsToSendToRemote = new List<Application>();

                foreach (var localApp in _localApps)
                {
                    try
                    {
                        if (_settings.abortInventory) { break; }

                        Application remoteApp = remoteApps.Where(x => x.name == localApp.name && x.version == localApp.version).FirstOrDefault();


                        if (remoteApp != null)
                        {
                            // Registry apps are always installed = true, so an installed mismatch
                            // means the remote copy is marked uninstalled.
                            if (remoteApp.key != localApp.key || remoteApp.installed != localApp.installed || remoteApp.timeChanged == null)
                            {
                                if (localApp.key != "" && remoteApp.key == "")
                                {
                                    Log.Write("Adding application due to license change: " + localApp.name + " " + localApp.version + " installed: " + localApp.installed);
                                    appsToSendToRemote.Add(localApp);
                                }
                                else if (localApp.key == "" && remoteApp.key != "")
                                {
                                    Log.Write("Adding application due to install change (keeping remote license): " + localApp.name + " " + localApp.version + " " + localApp.key + " installed: " + localApp.installed);
                                    remoteApp.installed = true;
                                    appsToSendToRemote.Add(remoteApp);
                                }
                                else if (localApp.key != remoteApp.key)
                                {
                                    Log.Write("Adding application due to added license: " + localApp.name + " " + localApp.version + " installed: " + localApp.installed);
                                    appsToSendToRemote.Add(localApp);
                                }
                                else if (localApp.key == remoteApp.key && localApp.installed != remoteApp.installed)
                                {
                                    Log.Write("Adding application due to install change (no license change): " + localApp.name + " " + localApp.version + " installed: " + localApp.installed);
                                    appsToSendToRemote.Add(localApp);
                                }

                                // An empty remote time stamps the local app with now. This can add
                                // the same app a second time in this batch.
                                if (remoteApp.timeChanged == null || remoteApp.timeChanged == "")
                                {
                                    localApp.timeChanged = DateTime.UtcNow.ToString("o");
                                    Log.Write("Adding application due to install date change: " + localApp.name + " " + localApp.version + " installed: " + localApp.installed);
                                    appsToSendToRemote.Add(localApp);
                                }
                            }
                            else
                            {
                                // Apps that are unchanged are resent only if never synced or last
                                // synced 365 days ago or more; the Windows entry is excluded.
                                if (!remoteApp.syncedAt.HasValue || (DateTime.UtcNow - remoteApp.syncedAt.Value).TotalDays >= 365)
                                {
                                    // Do not resync windows app
                                    if (remoteApp.name == windowsApp.name)
                                    {
                                        continue;
                                    }

                                    // Sync applications that are older than 365 days without a sync.
                                    Log.Write("Adding application due to sync date older than 30 days: " + localApp.name + " " + localApp.version + " " + localApp.key + " installed: " + localApp.installed);
                                    appsToSendToRemote.Add(localApp);
                                }
                            }
                        }
                        else
                        {
                            // On a full sync an empty install time stays empty; otherwise it
                            // becomes now.
                            if (localApp.timeChanged == null || (!isFullSync && localApp.timeChanged == ""))
                            {
                                localApp.timeChanged = DateTime.UtcNow.ToString("o");
                            }

                            Log.Write("Adding application, does not exist in remote: " + localApp.name + " " + localApp.version + " " + localApp.key + " installed: " + localApp.installed);
                            appsToSendToRemote.Add(localApp);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write("SyncApps: localApp: " + e.Message);
                    }
                }

                foreach (var remoteApp in remoteApps.Where(x => x.installed == true))
                {
                    try
                    {
                        if (_settings.abortInventory) { break; }

                        var app = _localApps.Where(x => x.name == remoteApp.name && x.version == remoteApp.version).FirstOrDefault();
                        if (app == null)
                        {
                            // Changes the remoteApps entry itself, which is part of the batch
                            // being sent.
                            remoteApp.timeChanged = DateTime.UtcNow.ToString("o");

                            Log.Write("Adding application due to uninstalled: " + remoteApp.name + " " + remoteApp.version);

                            remoteApp.installed = false;
                            appsToSendToRemote.Add(remoteApp);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write("SyncApps: remoteApp: " + e.Message);
                    }
                }

                // Runs before the send so syncedAt set by the search is included.
                if (searchAnSyncChangedFromSource)
                {
                    SearchLocalAppsOnlineAndSyncStateWithLocalChoco(appsToSendToRemote);
                }

                if (appsToSendToRemote.Any() && !_settings.abortInventory)
                {
                    JArray apps = new JArray();

                    Log.Write("Sending application info.");
                    appsToSendToRemote.ToList().ForEach(x =>
                    {
                        JObject app = new JObject()
                            {
                                new JProperty("name", x.name),
                                new JProperty("version", x.version),
                                new JProperty("installed", x.installed),
                                new JProperty("timeChanged", x.timeChanged),
                                new JProperty("syncedAt", x.syncedAt),
                                new JProperty("key", x.key)
                            };

                        apps.Add(app);
                    });

                    socketFunc.Send("localInventoryChange", apps);

                    remoteApps = _localApps;
                }
            }
            catch (Exception e)
            {
                Log.Write("SyncApps: " + e.Message);
            }
        }

        /// <summary>
        /// Stops searching once abortInventory is set; an error on one app does not stop the rest.
        /// </summary>
        internal void SearchLocalAppsOnlineAndSyncStateWithLocalChoco(List<Application> list)
        {
            foreach (var app in list)
            {
                try
                {
                    if (!_settings.abortInventory)
                    {
                        Log.Write("Searching local application online: " + app.name + " " + app.version);
                        SearchAndSyncFromNameAndVersion(app, app.installed);
                    }
                }
                catch (Exception e)
                {
                    Log.Write("SyncApps: app: " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Sends a full snapshot once connected, then polls every 60 s and sends only changed disk
        /// space or IP. WaitForSocketConnection is called without a time limit, so this waits for
        /// StartSocketTask's connection.
        /// </summary>
        internal async Task InitSystemInfo()
        {
            await WaitForSocketConnection();

            Log.Write("Collecting and sending MAC addresses and other system info...");

            JObject obj = GetBaseObj();

            IEnumerable<string> macAddresses = SystemInfo.GetMacAddresses();
            double freeDiskSpace = SystemInfo.GetFreeDiskSpace();
            string localIp = SystemInfo.GetLocalIPAddress();

            obj.Add(new JProperty("macAddresses", macAddresses));
            obj.Add(new JProperty("systemDiskType", SystemInfo.GetDiskType()));
            obj.Add(new JProperty("osVersion", SystemInfo.GetOsVersion()));
            obj.Add(new JProperty("ramTotal", SystemInfo.GetTotalRAM()));
            obj.Add(new JProperty("localIp", localIp));
            obj.Add(new JProperty("freeSystemDiskSpace", freeDiskSpace));
            socketFunc.Send("systemInfoChange", obj);

            Log.Write("Sending MAC addresses and other system info is done.");

            await WaitForFirstLocalInventoryChange();

            while (true)
            {

                string newLocalIp = SystemInfo.GetLocalIPAddress();
                double newFreeDiskSpace = SystemInfo.GetFreeDiskSpace();

                // Free space moving by 0.1 or less, in GetFreeDiskSpace's units, is not reported.
                if (Math.Abs(newFreeDiskSpace - freeDiskSpace) > 0.1)
                {
                    var infoObj = CreateSystemInfoObject(newFreeDiskSpace);
                    socketFunc.Send("systemInfoChange", infoObj);
                    freeDiskSpace = newFreeDiskSpace;
                }

                // An empty IP result keeps the previous value.
                if (!String.IsNullOrEmpty(newLocalIp) && newLocalIp != localIp)
                {
                    intSocketFunc.InternalIp = newLocalIp;
                    var infoObj = CreateSystemInfoObject(-1, null, newLocalIp);
                    socketFunc.Send("systemInfoChange", infoObj);
                    localIp = newLocalIp;
                    // multicastServer is restarted after InternalIp has been updated.
                    await intSocketFunc.multicastServer.Stop();
                    intSocketFunc.multicastServer.Start();
                }

                await Task.Delay(60000);
            }
        }



        /// <summary>
        /// Acts only when the schedule is Now. Old does nothing and Future is only logged. Pending
        /// uninstalls and installs are run or reported according to choco's state. Non-pending
        /// packages only have their override or remote state reconciled.
        /// </summary>
        async Task CheckAndHandlePackage(ServerPackageExtended item, Schedule currentSchedule)
        {
            try
            {
                if (currentSchedule == Schedule.Now)
                {
                    item.SetLastRun(null);

                    ServerPackageExtended extended = item;
                    var version = extended.Version;

                    if (extended.HasStatus("pending"))
                    {
                        bool existChoco = _lists.InstalledLocal.Exists(extended);

                        // An uninstall runs when choco holds the package or an override is set. On
                        // success it is taken out of InstalledLocal.
                        if ((extended.HasCommand("uninstall") && existChoco == true) || (extended.HasCommand("uninstall") && extended.ShouldOverride()))
                        {

                            bool result = await PackageHandeling(extended);

                            if (result == true)
                            {
                                _lists.InstalledLocal.Remove(extended);
                                intSocketFunc.CheckAssignedPackageWait(extended, false);
                            }
                        }
                        else if (extended.HasCommand("uninstall") && existChoco == false)
                        {
                            // Package is already uninstalled
                            Log.Write("Package is already uninstalled.");

                            bool existInFailedPackagesRemote = _lists.FailedLocal.Exists(extended);
                            bool existInInstalledPackagesRemote = _lists.InstalledRemote.Exists(extended);
                            bool existInInstalledChocoPackages = _lists.InstalledLocal.Exists(extended);
                            bool isAutoUpdate = extended.IsAutoUpdate();
                            bool isGroupPackage = extended.IsGroupPackage();


                            Log.Write("Exist in failedPackagesRemote: " + existInFailedPackagesRemote.ToString());
                            Log.Write("Exist in installedPackagesRemote: " + existInInstalledPackagesRemote.ToString());
                            Log.Write("Exist in installedChocoPackages: " + existInInstalledChocoPackages.ToString());
                            Log.Write("Is isAutoUpdateSchedule: " + isAutoUpdate.ToString());
                            Log.Write("Is isGroupPackage: " + isGroupPackage.ToString());

                            // Group packages are not reported here.
                            if (!isGroupPackage)
                            {
                                extended.AddParameter("-n");
                                SendUninstallPackageToServer(extended, true);
                            }

                            intSocketFunc.CheckAssignedPackageWait(extended, false);

                        }
                        else if (existChoco == false || extended.ShouldOverride())
                        {
                            // Any non-uninstall command installs when choco lacks the package or
                            // an override is set. It is skipped while an entry with the same id
                            // (case-insensitive) and exact version is in PackageWaitingList.
                            bool packageWaiting;
                            lock (intSocketFunc.PackageWaitingList) packageWaiting = intSocketFunc.PackageWaitingList.Where(x => x.PackageId.ToLower() == extended.Package.Name.ToLower() && x.PackageVersion == version.version).Any();
                            if (!packageWaiting)
                            {
                                bool result = await PackageHandeling(extended);

                                if (result == true)
                                {
                                    // Added to InstalledLocal only on success.
                                    _lists.InstalledLocal.AddSync(extended.Clone(false));
                                    intSocketFunc.CheckAssignedPackageWait(extended, true);
                                }
                                else
                                {
                                    intSocketFunc.CheckAssignedPackageWait(extended, false);
                                }


                                // A local .nupkg file used as the source is deleted after the
                                // attempt, whether it succeeded or failed.
                                if (extended.Source.Url.EndsWith(".nupkg") && File.Exists(extended.Source.Url))
                                {
                                    Log.Write("Deleting " + extended.Source.Url + ".");
                                    File.Delete(extended.Source.Url);
                                }

                            }
                            else
                            {
                                Log.Write("Package exist in waiting list, skipping.");
                            }

                        }
                        else if (existChoco == true)
                        {
                            // Package is already installed
                            Log.Write("Package is already installed.");

                            bool existInInstalledPackagesRemote = _lists.InstalledRemote.Exists(extended);
                            bool existInInstalledChocoPackages = _lists.InstalledLocal.Exists(extended);
                            bool isAutoUpdate = extended.IsAutoUpdate();
                            bool isGroupPackage = extended.IsGroupPackage();

                            Log.Write("Exist in installedPackagesRemote: " + existInInstalledPackagesRemote.ToString());
                            Log.Write("Exist in installedChocoPackages: " + existInInstalledChocoPackages.ToString());
                            Log.Write("Is isAutoUpdateSchedule: " + isAutoUpdate.ToString());
                            Log.Write("Is isGroupPackage: " + isGroupPackage.ToString());

                            // An installed package is reported only when remote and local
                            // disagree.
                            if (existInInstalledPackagesRemote != existInInstalledChocoPackages)
                            {
                                extended.AddParameter("-n");
                                SendInstallPackageToServer(extended, true);
                            }


                        }
                        else
                        {
                            Log.Write("Package did not match any conditions: " + item.Package.Name + " | " + item.Command.Name + " | " + item.Command.Status + " | " + item.Version.version + " is done.");
                        }
                    }
                    else
                    {
                        bool existInInstalledPackagesRemote = _lists.InstalledRemote.Exists(extended);
                        bool existInInstalledChocoPackages = _lists.InstalledLocal.Exists(extended);
                        bool isAutoUpdate = extended.IsAutoUpdate();
                        bool isGroupPackage = extended.IsGroupPackage();

                        // The override is cleared and the package sent back without being run.
                        if (extended.ShouldOverride())
                        {
                            extended.Command.Override = false;
                            socketFunc.Send("packageChange", extended.GetStrippedJsonObject());
                        }
                        else if (existInInstalledPackagesRemote != existInInstalledChocoPackages && !isAutoUpdate && !isGroupPackage)
                        {
                            // Non-auto-update, non-group packages that disagree between remote and
                            // local are reported as uninstalled.
                            SendUninstallPackageToServer(extended);
                        }
                    }

                    Log.Write("Working with " + item.Package.Name + " | " + item.Command.Name + " | " + item.Command.Status + " | " + item.Version.version + " is done.");
                    return;
                }
                else if (currentSchedule == Schedule.Old)
                {
                
                }
                else
                {
                    Log.Write("Not triggering due to schedule: " + item.Package.Name + " | " + item.Version.version);
                    Log.Write("CurrentTime: " + DateTime.UtcNow.ToString());
                }
            }
            catch (Exception e)
            {
                Log.Write("CheckAndHandlePackage: " + e.ToString());
                Log.Write("CheckAndHandlePackage: " + JsonConvert.SerializeObject(item).ToString());
            }
        }

        /// <summary>
        /// successful ends up equal to CheckExecuteCommandStatus. When that is false and there is
        /// no output, it already equals the process result. An exception returns a fresh ExeInfo.
        /// </summary>
        internal static ExeInfo ExecuteChocoCommand(string command, Action<string> onLog)
        {
            try
            {
                Log.Write("Running command: choco " + command);

                ExeInfo exeInfo = Components.Process.StartProcessWithFeedback("choco", command, onLog);

                Log.Write("ExitCode: " + exeInfo.exitCode);

                bool statusIsOk = CheckExecuteCommandStatus(exeInfo);

                if (statusIsOk)
                {
                    exeInfo.successful = true;
                }
                else if (!statusIsOk && exeInfo.infoOutput.Any())
                {
                    if (!statusIsOk && exeInfo.infoOutput.Any())
                    {
                        exeInfo.successful = false;
                    }
                }

                // stderr is only logged; it does not change successful.
                if (exeInfo.errorOutput.Any())
                {
                    Log.Write(String.Join("\r\n", exeInfo.errorOutput));
                }

                return exeInfo;
            }
            catch (Exception e)
            {
                Log.Write("ExecuteChocoCommand: " + e.ToString());
            }

            return new ExeInfo();
        }

        




        /// <summary>
        /// A new loop starts only when there is no task or the previous one finished in a terminal
        /// state, so repeated calls do not stack loops. The loop runs every 10 s and never leaves
        /// its while on its own.
        /// </summary>
        internal void StartScheduleQueLoop()
        {

            if (scheduleQueLoopTask == null || (scheduleQueLoopTask != null && scheduleQueLoopTask.Status == TaskStatus.RanToCompletion) || (scheduleQueLoopTask != null && scheduleQueLoopTask.Status == TaskStatus.Faulted) || (scheduleQueLoopTask != null && scheduleQueLoopTask.Status == TaskStatus.Canceled))
            {
                scheduleQueLoopTask = Task.Run(async () =>
                {
                    Log.Write("Schedule task is started.");

                    while (true)
                    {
                        try
                        {
                            if (_lists.Schedule.Count != 0)
                            {
                                PackageList validDone = new PackageList();
                                // Entries are removed from _lists.Schedule during the pass, so the
                                // pass walks the result of Clone rather than the live list.
                                PackageList clonedScheduleQue = _lists.Schedule.Clone();

                                foreach (var item in clonedScheduleQue)
                                {

                                    // Only the newest entry of a package, judged both in the
                                    // schedule and among items still waiting in workingQue, is
                                    // considered. Older ones go to validDone and are removed.
                                    if (clonedScheduleQue.HasLatestTimestamp(item) && RemotePackageService.HavePackageLatestTimestamp(item, workingQue.ToList()))
                                    {
                                        // Identity here is TimeAdded plus LastRun, so a different
                                        // copy of the same package still counts as not queued.
                                        bool existInWorkingQueAlready = workingQue.Any(x => x.Temp.TimeAdded == item.Temp.TimeAdded && x.Temp.LastRun == item.Temp.LastRun);

                                        bool isAutoUpdate = item.IsAutoUpdate();

                                        // Other entries with this PackageHash but another
                                        // TimeAdded are dropped now, so only this entry can
                                        // trigger.
                                        RemoveAllOtherVersionsFromScheduleQue(item);

                                        Schedule scheduleValidation = item.GetSchedule();


                                        // An entry is eligible when it is not already queued and
                                        // it is either auto-update or a valid schedule of Type 0
                                        // that has never run.
                                        if (!existInWorkingQueAlready && (isAutoUpdate || (item.IsScheduleValid() && item.Schedule.Type.Value == 0 && !item.Temp.LastRun.HasValue)))
                                        {
                                            if (scheduleValidation == Schedule.Now)
                                            {
                                                bool isUserInstall = item.IsUserInstall();
                                                // User installs go through the pipe service. When
                                                // the pipe is offline nothing is triggered, the
                                                // entry stays, and it is retried on the next 10 s
                                                // pass.
                                                bool pipeIsAvailable = await PipeService.IsServerOnline();

                                                bool triggerd = false;

                                                if (isUserInstall && pipeIsAvailable)
                                                {
                                                    Log.Write("Schedule matching for (user install): " + item.Package.Name + " " + (item.Temp.TimeAdded.HasValue ? item.Temp.TimeAdded.ToString() : "") + " " + JsonConvert.SerializeObject(item.Schedule).ToString());
                                                    userDeployHelper.CheckAndAdd(item);
                                                    triggerd = true;
                                                }
                                                else if (!isUserInstall)
                                                {
                                                    Log.Write("Schedule matching for: " + item.Package.Name + " " + (item.Temp.TimeAdded.HasValue ? item.Temp.TimeAdded.ToString() : "") + " " + JsonConvert.SerializeObject(item.Schedule).ToString());
                                                    userDeployHelper.CheckAndAdd(item);
                                                    triggerd = true;
                                                }

                                                // Auto-update entries are kept in the schedule after
                                                // triggering so they are checked again on later
                                                // passes. Other entries are removed once handed to
                                                // CheckAndAdd.
                                                if (!item.IsAutoUpdate() && triggerd)
                                                {
                                                    validDone.AddSync(item);
                                                }

                                            }
                                            else if (scheduleValidation == Schedule.Old)
                                            {
                                                // Expired schedules are removed without running.
                                                validDone.AddSync(item);
                                            }
                                            else if (existInWorkingQueAlready)
                                            {
                                                Log.Write("Schedule matching but is already in working que (skipping): " + item.Package.Name + " " + (item.Temp.TimeAdded.HasValue ? item.Temp.TimeAdded.ToString() : ""));
                                            }
                                        }
                                        else if (!existInWorkingQueAlready)
                                        {
                                            // Entries that are not eligible and not queued are
                                            // removed. Entries that are not eligible but already
                                            // queued stay until a later pass.
                                            validDone.AddSync(item);
                                        }

                                    }
                                    else
                                    {
                                        // Superseded by a newer timestamp, so removed.
                                        validDone.AddSync(item);
                                    }
                                }


                                // Removal matches PackageHash together with TimeAdded. A newer
                                // entry for the same hash, with a different TimeAdded, survives.
                                validDone.ForEach((x) =>
                                {
                                    _lists.Schedule.RemoveAllSync((y) =>
                                    {
                                        if (Equals(x.Version.PackageHash, y.Version.PackageHash) && Equals(y.Temp.TimeAdded, x.Temp.TimeAdded))
                                        {
                                            return true;
                                        }
                                        return false;
                                    });

                                });


                            }
                        }
                        catch (Exception e)
                        {
                            Log.Write("StartScheduleQue: " + e.Message);
                        }

                        // The delay sits outside the try, so a failed pass still waits 10 s before
                        // the next one.
                        await Task.Delay(10000);
                    }
                });
            }
        }

        public enum Schedule { Future, Now, Old };

        /// <summary>
        /// The order of checks decides the result. First, a recent last run gives Future even
        /// inside an open window. Next, an end date already past gives Old. Then an open day, date
        /// and time window gives Now. Anything else gives Future. A schedule that fails
        /// IsScheduleValid counts as Now, and so does any exception.
        /// </summary>
        public static Schedule GetSchedule(IServerPackage item)
        {
            try
            {

                if (RemotePackageService.IsScheduleValid(item))
                {
                    // This blocks an immediate rerun. With a limit of 60 and a last run 45 minutes
                    // ago (by DateHelper.GetMinutesBetweenDates), the result is Future even though
                    // the window is open.
                    if (item.Temp.LastRun.HasValue && DateHelper.GetMinutesBetweenDates(item.Temp.LastRun.Value, DateTime.UtcNow) <= Settings.allowScheduledPackageRerunAfterXMinutes)
                    {
                        return Schedule.Future;
                    }

                    DateTime startDate = item.Schedule.StartDate.Value;
                    DateTime endDate = item.Schedule.EndDate.Value;
                    int type = item.Schedule.Type.Value;
                    DateTime startTime = item.Schedule.StartTime.Value;
                    DateTime endTime = item.Schedule.EndTime.Value;

                    bool dayFound = false;

                    dayFound = MatchWeekDays(item.Schedule.RepeatWeekDays.Split('|'));


                    // This check comes before the window check, so an expired schedule is reported
                    // as Old. The schedule loop then drops it instead of waiting on it.
                    if (endDate.Date < DateTime.UtcNow.Date)
                    {
                        return Schedule.Old;
                    }
                    
                    // All three must hold: a listed weekday, today's UTC date between start and
                    // end date, and the current UTC time of day inside the start/end time range.
                    if (dayFound && (startDate.ToUniversalTime().Date <= DateTime.UtcNow.Date && endDate.ToUniversalTime().Date >= DateTime.UtcNow.Date) && IsTimeWithinRange(startTime.ToUniversalTime().TimeOfDay, endTime.ToUniversalTime().TimeOfDay, DateTime.UtcNow.TimeOfDay))
                    {
                        return Schedule.Now;
                    }


                }
                else
                {
                    // A package with no valid schedule is due immediately.
                    return Schedule.Now;
                }
            }
            catch (Exception e)
            {
                Log.Write("CheckPackageSchedule: " + e.ToString());
                return Schedule.Now;
            }

            // Reached when the schedule is valid but not yet due, or not due today or at this
            // hour.
            return Schedule.Future;
        }

        /// <summary>
        /// Empty entries are skipped, so "1||3" or a trailing "|" still works. A non-numeric entry
        /// makes Int32.Parse throw, and GetSchedule then catches it and returns Schedule.Now.
        /// </summary>
        internal static bool MatchWeekDays(String[] weekDays)
        {
            foreach (string dayNum in weekDays)
            {
                if (dayNum != "")
                {
                    if (IsWeekDayToday(Int32.Parse(dayNum)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Both bounds are inclusive. A start after the end is read as a window across midnight:
        /// 22:00–02:00 matches 23:30 and 01:00 but not 03:00. Equal bounds match only that exact
        /// time of day.
        /// </summary>
        internal static bool IsTimeWithinRange(TimeSpan startTime, TimeSpan endTime, TimeSpan currentTime)
        {
            if (startTime <= endTime)
            {
                // Interval within same day (e.g. 10:00 - 21:00)
                return currentTime >= startTime && currentTime <= endTime;
            }
            else
            {
                // Interval crossing over midnight (e.g. 10:00 - 02:00)
                return currentTime >= startTime || currentTime <= endTime;
            }
        }

        internal static bool IsWeekDayToday(int day)
        {


            // DayOfWeek counts Sunday as 0. Moving Sunday to 7 gives the numbering the schedule
            // uses: 1 = Monday through 7 = Sunday. The day is taken from the local clock.
            int currentWeekDay = DateTime.Now.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)DateTime.Now.DayOfWeek;

            if (day == currentWeekDay)
            {
                return true;
            }

            return false;
        }

        internal void RemoveAllOtherVersionsFromScheduleQue(ServerPackageExtended item)
        {
            try
            {
                // The name says "other versions", but the match is on PackageHash: entries of the
                // same build added at another time. Entries without TimeAdded are kept.
                var itemsToRemove = _lists.Schedule
                    .Where(x => x.Temp.TimeAdded.HasValue && x.Version.PackageHash == item.Version.PackageHash && x.Temp.TimeAdded.Value != item.Temp.TimeAdded.Value);

                if (itemsToRemove.Any())
                {
                    Log.Write("Deleting all other versions in schedule que: " + item.Package.Name);
                    // ToList materialises the matches before any removal, because the Where is
                    // deferred over _lists.Schedule.
                    itemsToRemove.ToList().ForEach(x =>
                    {
                        _lists.Schedule.RemoveSync(x);
                    });
                }
            }
            catch (Exception e)
            {
                Log.Write("Could not remove items from scheduleQue: " + e.ToString());
            }
        }


        internal bool DoesItemExistInScheduleQue(ServerPackageExtended item, bool specificVersion, bool autoUpdate)
        {
            IEnumerable<ServerPackageExtended> packageFound = new List<ServerPackageExtended>();

            if (specificVersion == true)
            {
                // This parses as (hash match && Locked has value) ? Locked : false. Only locked
                // entries count, and a null Locked counts as unlocked.
                packageFound = _lists.Schedule.Where(x => x.Version.PackageHash == item.Version.PackageHash && x.Command.Locked.HasValue ? x.Command.Locked.Value : false);
            }
            else
            {
                packageFound = _lists.Schedule.Where(x => x.Package.Name.ToLower() == item.Package.Name.ToLower() && x.Command.Locked.HasValue ? x.Command.Locked.Value : false);
            }


            // With autoUpdate set, only auto-update entries among the matches count.
            if (autoUpdate)
            {
                return packageFound.Where(x => x.IsAutoUpdate()).Any();
            }

            return packageFound.Any();
        }

        internal void RemoveMatchingFromScheduleQue(ServerPackageExtended item)
        {
            try
            {
                // The auto-update check by name comes first. When it hits, every auto-update entry
                // of that name is removed, whatever the version. Only otherwise are entries with
                // the exact PackageHash removed.
                if (DoesItemExistInScheduleQue(item, false, true) == true)
                {
                    Log.Write("REMOVING SCHEDULE (auto update) for " + item.Package.Name + " " + item.Version.version);
                    _lists.Schedule.RemoveAllSync(x => x.Package.Name.ToLower() == item.Package.Name.ToLower() && x.IsAutoUpdate());
                }
                else if (DoesItemExistInScheduleQue(item, true, false) == true)
                {
                    // Hashes are compared case-insensitively here, unlike the lookup just above.
                    Log.Write("REMOVING SCHEDULE for " + item.Package.Name + " " + item.Version.version);
                    _lists.Schedule.RemoveAllSync(x => x.Version.PackageHash.ToLower() == item.Version.PackageHash.ToLower());
                }
            }
            catch (Exception e)
            {
                Log.Write("RemoveMatchingFromScheduleQue: " + e.ToString());
            }
        }




    }
}
