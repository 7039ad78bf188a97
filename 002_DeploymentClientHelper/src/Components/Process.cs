using DeploymentClientHelper.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;

namespace Components
{
    /// <summary>
    /// Runs external programs synchronously. Exceptions and failures are written to the log and
    /// never propagate; success means exit code 0.
    /// </summary>
    class Process
    {
        private Logging log = new Logging();

        /// <summary>
        /// Execute process
        /// </summary>
        /// <param name="command"></param>
        /// <returns>True if succeeded</returns>
        internal bool CmdCommand(string command)
        {
            // The command text follows "/c", so cmd.exe interprets any quoting and operators in
            // it.
            try
            {
                // Start the process with the info we specified.
                ProcessStartInfo procStartInfo = new ProcessStartInfo("cmd.exe", "/c " + command);
                procStartInfo.CreateNoWindow = true;
                procStartInfo.UseShellExecute = false;

                // Start process
                using var process = System.Diagnostics.Process.Start(procStartInfo);

                // Blocks the calling thread until the child exits, however long that takes.
                process.WaitForExit();

                // succeeded
                if (process.ExitCode == 0)
                {
                    process.Close();
                    return true;
                }
                else
                {
                    log.WriteToLog("Command failed: " + command);
                }
            }
            catch (Exception ex)
            {
                log.WriteToLog(ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Start a process 
        /// </summary>
        /// <param name="command"></param>
        /// <returns>true if succeeded</returns>
        internal bool StartProcess(string application, string command)
        {
            try
            {
                // Start the process with the info we specified.
                ProcessStartInfo procStartInfo = new ProcessStartInfo(application, command);

                procStartInfo.CreateNoWindow = true;
                procStartInfo.UseShellExecute = false;

                // Start process
                using var process = System.Diagnostics.Process.Start(procStartInfo);
                process.WaitForExit();

                // succeeded
                if (process.ExitCode == 0)
                {
                    process.Close();
                    return true;
                }
                else
                {
                    log.WriteToLog("Command failed: " + command);
                }
            }
            catch (Exception ex)
            {
                log.WriteToLog(ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Start a process with command, provide feedback 
        /// </summary>
        /// <param name="application"></param>
        /// <param name="command"></param>
        /// <returns>ExeInfo</returns>
        internal ExeInfo StartProcessWithFeedback(string application, string command, Action<string> onLog)
        {
            ExeInfo exeInfo = new ExeInfo();
            exeInfo.successful = false;
            exeInfo.errorOutput = new List<string>();
            exeInfo.infoOutput = new List<string>();
            exeInfo.exitCode = 1;
            // The identity of this helper, which the child process also runs as.
            exeInfo.user = WindowsIdentity.GetCurrent().Name;

            // Shared with the output handler. Only a line equal to the one just before it is
            // dropped; a repeated line that is not adjacent is kept.
            string lastLine = "";

            try
            {
                // Start the process with the info we specified.
                ProcessStartInfo procStartInfo = new ProcessStartInfo(application, command);

                procStartInfo.CreateNoWindow = true;
                procStartInfo.UseShellExecute = false;
                procStartInfo.RedirectStandardOutput = true;
                procStartInfo.RedirectStandardError = true;

                using (var process = System.Diagnostics.Process.Start(procStartInfo))
                {
                    // Stderr lines are collected but not passed to onLog.
                    DataReceivedEventHandler errorDataReceivedEvents = (object sender, DataReceivedEventArgs args) =>
                    {
                        // Null Data marks the end of the stream, not an empty line.
                        if (args.Data != null)
                        {
                            exeInfo.errorOutput.Add(args.Data);
                        }
                    };

                    DataReceivedEventHandler outputDataReceivedEvents = (object sender, DataReceivedEventArgs args) =>
                    {
                        if (args.Data != null)
                        {
                            // call this delegate for each log line
                            if (lastLine != args.Data)
                            {
                                exeInfo.infoOutput.Add(args.Data);
                                // Runs on the thread that reads output, not on the caller's
                                // thread.
                                onLog(args.Data);
                            }
                            lastLine = args.Data;

                        }
                    };

                    process.ErrorDataReceived += errorDataReceivedEvents;
                    process.OutputDataReceived += outputDataReceivedEvents;
                    // Reading starts before WaitForExit so that a full redirected pipe cannot
                    // stall the child.
                    process.BeginErrorReadLine();
                    process.BeginOutputReadLine();
                    // The parameterless overload also waits until the asynchronous readers reach
                    // end of stream, so both lists are complete afterwards.
                    process.WaitForExit();

                    exeInfo.exitCode = process.ExitCode;
                }

                if (exeInfo.exitCode == 0)
                {
                    exeInfo.successful = true;
                }
            }
            catch (Exception ex)
            {
                // The exception's message may quote the command line, so only its type is logged.
                log.WriteToLog("StartProcessWithFeedback: " + application + " " + ex.GetType().Name);
            }

            return exeInfo;
        }

        /// <summary>
        /// Execute choco command ex, choco install/uninstall "package" -y -source "packageSource" --force
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        internal ExeInfo ExecuteChocoCommand(string command, Action<string> onLog)
        {
            try
            {
                ExeInfo resp = StartProcessWithFeedback("choco", command, onLog);

                // Check execution status
                bool exeStatus = CheckExecuteCommandStatus(resp);

                if (exeStatus)
                {
                    // This also covers the non-existent-package uninstall case, where a non-zero
                    // exit code is treated as success.
                    resp.successful = true;
                }
                else
                {
                    // If execution failed. sometimes choco sends wrong exit code, so we need to check for some common cases
                    if (!exeStatus && resp.infoOutput.Any())
                    {
                        // set to false, easier to check in service
                        resp.successful = false;
                    }
                }

                // Stderr is logged locally and also stays in errorOutput for the caller.
                if (resp.errorOutput.Any())
                {
                    log.WriteToLog(String.Join("\r\n", resp.errorOutput));
                }

                return resp;
            }
            catch (Exception ex)
            {
                log.WriteToLog("ExecuteChocoCommand: " + ex.ToString());
            }
            return null;

        }

        /// <summary>
        /// Execute choco command and return status
        /// </summary>
        /// <param name="command"></param>
        /// <returns>true = succeded, false = failed</returns>
        internal bool CheckExecuteCommandStatus(ExeInfo exeInfo)
        {
            // This is for those who uses cmdlets in choco 
            if (exeInfo.infoOutput.Where(x => x.ToLower().Contains("is newer than the most recent")).Any())
            {
                return false;
            }

            // This is for those who does not exsist in choco and try to uninstall - no need in error message for that? Error will be logged in service.
            if (exeInfo.infoOutput.Where(x => x.ToLower().Contains("cannot uninstall a non-existent package")).Any())
            {
                return true;
            }


            return exeInfo.successful;
        }
    }
}
