/*
 * Updates or restarts a Windows service from command-line arguments. With onlyrestart=true it
 * stops the service named by service, kills processes of that name and starts it again. Otherwise
 * it takes the service name from the to path, stops and kills likewise, copies from over to and,
 * if restart=true, starts the service with args. Start sets oldFile and newFile before CopyUpdate
 * reads them, and every path ends in Exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.IO;
using System.Text.RegularExpressions;
using Components;
using UpdaterHelper;

namespace UpdateHelper
{
    class UH
    {
        Args args = new Args();
        Logging log = new Logging();
        internal FileInfo oldFile;
        internal FileInfo newFile;

        internal void Start()
        {
            try
            {
                // Case-sensitive, unlike restart below.
                if (args.GetArgValue("onlyrestart") == "true")
                {
                    string serviceName = args.GetArgValue("service");
                    ServiceController currentService = new ServiceController(serviceName);

                    if (currentService != null)
                    {
                        // A failed stop is only logged; the kill and start still run.
                        StopService(currentService);

                        log.WriteToLog("Killing if still running...");
                        KillProcess(serviceName);
                        
                        if (StartService(currentService)) Exit(0);
                    }
                    else log.WriteToLog("Service does not exist: " + serviceName);
                }
                else
                {
                    oldFile = new FileInfo(args.GetArgValue("to"));
                    newFile = new FileInfo(args.GetArgValue("from"));
                    bool restart = args.GetArgValue("restart").ToLower() == "true";
                    string message = args.GetArgValue("message");
                    // Two single quotes stand for a double quote, e.g. args=''a b'' c becomes "a
                    // b" c, which StartService splits into a b and c.
                    string serviceArgs = args.GetArgValue("args").Replace("''", "\"");

                    //Use servicename
                    string serviceName = Path.GetFileNameWithoutExtension(oldFile.Name);
                    // The service name is the target file name without extension, e.g.
                    // to=C:\svc\Worker.exe gives Worker, which is also the process name killed
                    // below.
                    ServiceController currentService = new ServiceController(serviceName);

                    // Reading these throws when no such service exists, which lands in the catch
                    // below and exits with 1.
                    log.WriteToLog("Service: " + currentService.DisplayName);
                    log.WriteToLog("Current status:" + currentService.Status.ToString());

                    StopService(currentService);

                    log.WriteToLog("Killing if still running...");
                    // Runs even if the stop failed or timed out, ending processes of that name
                    // before the file is overwritten.
                    KillProcess(serviceName);

                    log.WriteToLog("Copying update...");
                    if (CopyUpdate())
                    {
                        log.WriteToLog("Copying update is done.");

                        if (restart)
                        {
                            log.WriteToLog("Starting updated service...");
                            if (StartService(currentService, serviceArgs)) Exit(0);
                        }
                        else Exit(0);
                    }
                    else log.WriteToLog("Was not able to copy update.");
                }
            }
            catch (Exception ex)
            {
                log.WriteToLog(ex.Message);
            }
            // Reached only when a step failed or threw; every success path has already exited with
            // 0.
            Exit(1);
        }

        /// <summary>
        /// Logs, then ends the process, so it never returns to the caller.
        /// </summary>
        void Exit(int exitCode)
        {
            log.WriteToLog("Exiting.");
            Environment.Exit(exitCode);
        }

        /// <summary>
        /// Overwrites the target with the new file; a failed delete of the source is ignored and
        /// still counts as success, while a failed copy returns false.
        /// </summary>
        bool CopyUpdate()
        {
            try
            {                
                newFile.CopyTo(oldFile.FullName, true);
                try
                {
                    newFile.Delete();
                }
                catch { }
                return true;
            }
            catch (Exception ex)
            {
                log.WriteToLog(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Requests a stop and waits up to 60 seconds; a timeout or a failed stop request throws
        /// and yields false, which callers do not check.
        /// </summary>
        bool StopService( ServiceController currentService)
        {
            try
            {
                TimeSpan timeOut = new TimeSpan(0, 0, 60);
                
                log.WriteToLog("Service status: " + currentService.Status.ToString());
                log.WriteToLog("Stopping " + currentService.DisplayName + "...");

                currentService.Stop();
                currentService.WaitForStatus(ServiceControllerStatus.Stopped, timeOut);

                log.WriteToLog("Stopping " + currentService.DisplayName + " is done.");
                return true;
            }
            catch (Exception ex)
            {
                log.WriteToLog("Could not stop service. Error message: " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Kills every process whose name matches, which excludes the extension; returns true also
        /// when none runs, and false at the first failed kill, leaving later processes untouched.
        /// </summary>
        internal bool KillProcess(string appName)
        {
            try
            {
                Process[] processes = Process.GetProcessesByName(appName);
                if (processes.Length > 0)
                {
                    foreach (Process p in processes)
                    {
                        p.Kill();
                        log.WriteToLog("Process was killed: " + p.ProcessName);
                    }
                }
                else
                {
                    log.WriteToLog("No running process was found.");
                }
            }
            catch (Exception ex)
            {
                log.WriteToLog("Could not kill process: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// With empty serviceArgs the regex finds no match and the service starts with no
        /// arguments; it then waits up to 60 seconds for Running, and a timeout or error returns
        /// false.
        /// </summary>
        bool StartService(ServiceController currentService, string serviceArgs = "")
        {
            try
            {
                TimeSpan timeOut = new TimeSpan(0, 0, 60);

                log.WriteToLog("Service status: " + currentService.Status.ToString());
                log.WriteToLog("Starting " + currentService.DisplayName + "...");
                
                // The arguments are split at spaces outside double quotes, and the quotes dropped.
                currentService.Start(Regex.Matches(serviceArgs, "\"[^\"]*\"|\\S+").Cast<Match>().Select(m => m.Value.Trim('"')).ToArray());
                currentService.WaitForStatus(ServiceControllerStatus.Running, timeOut);

                log.WriteToLog("Starting " + currentService.DisplayName + " is done.");
                return true;
            }
            catch (Exception ex)
            {
                log.WriteToLog("Could not start service. Error message: " + ex.Message);
            }
            return false;
        }
    }
}
