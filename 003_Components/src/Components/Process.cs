/*
 * Runs external programs in three ways: through cmd.exe with an optional wait, directly with a
 * wait for exit, or directly with stdout and stderr captured into an ExeInfo. Each method judges
 * success by exit code zero and writes exceptions to the console instead of throwing. InstallChoco
 * runs one fixed PowerShell command through cmd.exe in the same way. No state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;


namespace Components
{
    class Process
    {

        /// <summary>
        /// Result of StartProcessWithFeedback; successful is true only when exitCode is 0.
        /// </summary>
        internal class ExeInfo
        {
            internal List<string> infoOutput { get; set; }
            internal List<string> errorOutput { get; set; }
            internal int exitCode { get; set; }
            internal bool successful { get; set; }

        }

        internal bool CmdCommand(string app, string command, string workingDir = "", bool wait = false)
        {

            try

            {
                using var p = System.Diagnostics.Process.Start(new ProcessStartInfo()
                {
                    FileName = "cmd.exe",
                    Arguments = "/c " + app + " " + command,
                    CreateNoWindow = true,
                    UseShellExecute = true,
                    WorkingDirectory = workingDir

                });
                if (wait)
                {
                    p.WaitForExit();
                }


                // Without waiting the command may still be running, so its start counts as success.
                if (!wait || p.ExitCode == 0)
                {
                    // The short-circuit above reads ExitCode only after WaitForExit. Close here
                    // frees the handle of a still-running command without ending it.
                    if(!p.HasExited)
                    {
                        p.Close();
                    }
                    
                    return true;
                }else
                {
                    System.Console.WriteLine("Command failed: " + command);
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
            return false;

        }

        internal bool StartProcess(string application, string command)
        {

            try

            {
                using var p = System.Diagnostics.Process.Start(new ProcessStartInfo(application)
                {
                    
                    Arguments = command,
                    CreateNoWindow = true,
                    UseShellExecute = false
                    
                });
                
                // Blocks until exit; output is not redirected, so the caller gets only true or
                // false.
                p.WaitForExit();
                if (p.ExitCode == 0)
                {
                    p.Close();
                    return true;
                }
                else
                {
                    System.Console.WriteLine("Command failed: " + command);
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
            return false;

        }

        internal ExeInfo StartProcessWithFeedback(string application, string command, string workingDir = "")
        {
            // These defaults mean failure, so if Start or a later step throws, the caller still
            // gets empty lists and successful false.
            ExeInfo exe = new ExeInfo();
            exe.successful = false;
            exe.errorOutput = new List<string>();
            exe.infoOutput = new List<string>();
            exe.exitCode = 1;

            try

            {
                var startInfo = new ProcessStartInfo(application)
                {
                    
                    Arguments = command,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                // With no working directory given, the application's own folder is used, e.g.
                // "C:\tools\tool.exe" runs in "C:\tools".
                if (workingDir == "")
                {
                    startInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(application);
                }
                else
                {
                    startInfo.WorkingDirectory = workingDir;
                }

                using (var p = System.Diagnostics.Process.Start(startInfo))
                {
                    // Handlers are attached before the Begin...ReadLine calls and may run on other
                    // threads. A null Data marks the end of a stream and is skipped.
                    p.ErrorDataReceived += (sender, args) => {
                        if(args.Data != null) { exe.errorOutput.Add(args.Data); }
                    };

                    p.OutputDataReceived += (sender, args) => {
                        if (args.Data != null) { exe.infoOutput.Add(args.Data); }
                    };

                    p.BeginErrorReadLine();
                    p.BeginOutputReadLine();

                    // The parameterless WaitForExit also waits for the redirected streams to
                    // drain, so both lists are complete afterward.
                    p.WaitForExit();

                    // Read inside the using block, since a disposed Process no longer reports its
                    // exit code.
                    exe.exitCode = p.ExitCode;
                }
                
                if (exe.exitCode == 0)
                {
                    exe.successful = true;
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
            return exe;

        }

        internal bool InstallChoco()
        {


            try
            {
                // PowerShell runs without a profile and with the execution policy bypassed. The
                // PATH change applies only to that cmd.exe session.
                var startinfo = new ProcessStartInfo()
                {
                    FileName = "cmd.exe",
                    Arguments = "/c " + "@powershell -NoProfile -ExecutionPolicy Bypass -Command \"iex ((new-object net.webclient).DownloadString('https://chocolatey.org/install.ps1'))\" && SET PATH=%PATH%;%ALLUSERSPROFILE%\\chocolatey\\bin",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                
                using System.Diagnostics.Process p = System.Diagnostics.Process.Start(startinfo);
                p.WaitForExit();
                // A nonzero exit, or any exception, returns false with nothing logged.
                if (p.ExitCode == 0)
                {
                    p.Close();
                    return true;
                }
                

            }
            catch (Exception)
            {
                
            }
            return false;

        }
    }
}
