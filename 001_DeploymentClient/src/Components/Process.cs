using Deployment_Client.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace Deployment_Client.Components
{
    internal static class Process
    {
        /// <summary>
        /// Execute command with cmd.exe
        /// </summary>
        /// <param name="command"></param>
        /// <returns>True if succeeded</returns>
        internal static bool CmdCommand(string command)
        {
            return StartProcess("cmd.exe", "/c " + command);
        }

        private static ProcessStartInfo CreateStartInfo(string application, string command, string workingDir)
        {
            ProcessStartInfo procStartInfo = new ProcessStartInfo(application, command);

            procStartInfo.CreateNoWindow = true;
            procStartInfo.UseShellExecute = false;

            if (workingDir != null)
            {
                // Callers join paths with backslashes, which Process.Start does not map off Windows.
                procStartInfo.WorkingDirectory = workingDir.Replace('\\', Path.DirectorySeparatorChar);
            }

            return procStartInfo;
        }

        /// <summary>
        /// Start a process and wait for it to exit
        /// </summary>
        /// <param name="application"></param>
        /// <param name="command"></param>
        /// <param name="workingDir"></param>
        /// <returns>true if succeeded</returns>
        internal static bool StartProcess(string application, string command, string workingDir = null)
        {
            try
            {
                // Start process
                using (var process = System.Diagnostics.Process.Start(CreateStartInfo(application, command, workingDir)))
                {
                    process.WaitForExit();

                    // succeeded
                    if (process.ExitCode == 0)
                    {
                        return true;
                    }

                    // The arguments may hold a password, so they are not logged.
                    Log.Write("Command failed:", application, "exit code", process.ExitCode);
                }
            }
            catch (Exception ex)
            {
                // The exception's message may quote the command line.
                Log.Write("Command failed:", application, ex.GetType().Name);
            }

            return false;
        }

        /// <summary>
        /// Start a process with command, provide feedback
        /// </summary>
        /// <param name="application"></param>
        /// <param name="command"></param>
        /// <param name="onLog">Called for each output line</param>
        /// <param name="workingDir"></param>
        /// <returns>ExeInfo</returns>
        internal static ExeInfo StartProcessWithFeedback(string application, string command, Action<string> onLog, string workingDir = null)
        {
            ExeInfo exeInfo = new ExeInfo();
            exeInfo.user = WindowsIdentity.GetCurrent().Name;

            try
            {
                ProcessStartInfo procStartInfo = CreateStartInfo(application, command, workingDir);
                procStartInfo.RedirectStandardOutput = true;
                procStartInfo.RedirectStandardError = true;

                using (var process = System.Diagnostics.Process.Start(procStartInfo))
                {
                    process.ErrorDataReceived += (object sender, DataReceivedEventArgs args) =>
                    {
                        if (args.Data != null)
                        {
                            exeInfo.errorOutput.Add(args.Data);
                        }
                    };

                    process.OutputDataReceived += (object sender, DataReceivedEventArgs args) =>
                    {
                        if (args.Data != null)
                        {
                            exeInfo.infoOutput.Add(args.Data);
                            onLog(args.Data);
                        }
                    };

                    process.BeginErrorReadLine();
                    process.BeginOutputReadLine();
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
                Log.Write("StartProcessWithFeedback:", application, ex.GetType().Name);
            }

            return exeInfo;
        }
    }
}
