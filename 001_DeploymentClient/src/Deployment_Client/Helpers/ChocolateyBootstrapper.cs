/*
 * Installs Chocolatey from a 1.4.0 nupkg that is found locally or downloaded, and can force an
 * existing install back to that version. CleanInstall moves a package left in the program folder
 * into the nugets folder and downloads it if it is absent. It then checks the package's SHA512
 * against a fixed base64 value, unzips it to a temp folder, runs the package's own PowerShell
 * install script and appends the bin folder to the machine PATH. IsInstalled and ShouldDowngrade
 * query the installed tool with "-v", and DowngradeChoco reinstalls from the verified nugets
 * folder. All of these share the static paths, which are fixed when the type initialises.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using Deployment_Client.Components;
using Microsoft.Win32;

namespace Deployment_Client.Helpers
{
    public static class ChocolateyBootstrapper
    {
        /// <summary>
        /// The same file name is looked for in the program folder and in the nugets folder, so
        /// CleanInstall picks up a package placed next to the executable.
        /// </summary>
        private const string FileName = "chocolatey.1.4.0.nupkg";
        /// <summary>
        /// Base64 SHA512 digest that the package must match; IsChocoFileHashValid compares it
        /// case-insensitively.
        /// </summary>
        private const string ExpectedSha512 = "mrRypYHhglm0S8eZXBYgv9wqK+fvsSpTW2RjSVrdg6lFzIxTQEawsY5hiZagfLJ7JWDnEKt8VV0uP5v076Kn2g==";

        /// <summary>
        /// Machine-wide install root under the common application data folder; only its bin
        /// subfolder is used, for PATH.
        /// </summary>
        private static readonly string InstallRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "chocolatey");
        /// <summary>
        /// Temporary extraction folder; ExtractPackage deletes it first so files from an earlier
        /// extraction never mix with the new package.
        /// </summary>
        private static readonly string InstallDir = Path.Combine(Path.GetTempPath(), "chocolatey_extract");
        /// <summary>
        /// DowngradeChoco passes this folder as the install --source, so the verified nupkg must be
        /// here.
        /// </summary>
        private static readonly string ChocolateyNugetDir = Path.Combine(Settings.GetProgramFolderPath(), "nugets");
        private static readonly string ChocolateyNugetFile = Path.Combine(ChocolateyNugetDir, FileName);
        private static readonly string BinPath = Path.Combine(InstallRoot, "bin");

        /// <summary>
        /// Used only by BroadcastEnvironmentChange, which tells running windows that the
        /// environment changed.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessageTimeout(
            IntPtr hWnd, int Msg, IntPtr wParam, string lParam, SendMessageTimeoutFlags flags, int timeout, out IntPtr lpdwResult);

        private enum SendMessageTimeoutFlags : uint
        {
            /// <summary>
            /// Only this flag is passed: the call returns for a hung receiver instead of waiting
            /// for the timeout.
            /// </summary>
            SMTO_ABORTIFHUNG = 0x2
        }

        /// <summary>
        /// Returns true only if every step completes; any exception is logged and becomes false,
        /// including a hash mismatch after a fresh download. packageUrl is used only when the
        /// package is missing or fails the hash check.
        /// </summary>
        public static bool CleanInstall(string packageUrl)
        {
            try
            {
                // TLS 1.2 is enabled before any download so that the WebClient calls can reach
                // servers that require it.
                EnableTls12();

                var programFolderPackage = Path.Combine(Settings.GetProgramFolderPath(), FileName);
                if (File.Exists(programFolderPackage))
                {
                    // The nugets folder must exist first, because File.Move does not create the
                    // destination directory.
                    PrepareInstallDirectory();
                    File.Move(programFolderPackage, ChocolateyNugetFile);
                }   
                
                if (!File.Exists(ChocolateyNugetFile))
                {
                    Log.Write("Chocolatey package not found locally, proceeding to download.");
                    DownloadPackage(packageUrl);
                }
                
                // A corrupt or stale file gets one redownload over the same path; a second
                // mismatch throws and CleanInstall returns false.
                if (!IsChocoFileHashValid(ChocolateyNugetFile, ExpectedSha512))
                {
                    Log.Write("Choco package hash is invalid. Downloading from source.");
                    DownloadPackage(packageUrl);
                    if (!IsChocoFileHashValid(ChocolateyNugetFile, ExpectedSha512))
                    {
                        throw new InvalidDataException("Choco package hash is invalid even after download.");
                    }
                }

                // Order matters: the script runs from the extracted tools folder, and PATH is
                // changed only after the script has succeeded.
                ExtractPackage(ChocolateyNugetFile, InstallDir);
                RunInternalInstallScript();
                EnsureBinOnMachinePath();

                Log.Write("Chocolatey was installed successfully.");
                return true;
            }
            catch (Exception e)
            {
                Log.Write("Choco installation error: "+ e.Message);
                return false;
            }
        }

        internal static bool IsInstalled()
        {
            try
            {
                // Counts as installed when "-v" reports success; output is discarded and any
                // exception means not installed.
                return Choco.ExecuteChocoCommand("-v", (logLine) => { }).successful;
            }
            catch
            {

            }
            return false;
        }

        internal static bool ShouldDowngrade()
        {
            try
            {
                Log.Write("Checking choco version compatibility");
                var status = Choco.ExecuteChocoCommand("-v", (logLine) => { });
                if (status.successful)
                {
                    // Any output line not starting with "1.4" triggers a downgrade: a line "2.2.2"
                    // gives true, a lone "1.4.0" gives false. A failed or throwing query gives
                    // false.
                    if (status.infoOutput.Any(l => !l.StartsWith("1.4")))
                    {
                        Log.Write("Choco version not compatible with Talvelix");
                        return true;
                    }
                }
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Reinstalls 1.4.0 from the local nugets folder with --allow-downgrade --force. Unlike
        /// CleanInstall, a hash mismatch is not retried with a download; it just returns false.
        /// </summary>
        internal static bool DowngradeChoco(string packageUrl)
        {
            try
            {
                Log.Write("Downgrading choco version");
                if (!File.Exists(ChocolateyNugetFile))
                {
                    Log.Write("Chocolatey package not found locally, proceeding to download.");
                    DownloadPackage(packageUrl);
                }

                if (!IsChocoFileHashValid(ChocolateyNugetFile, ExpectedSha512))
                {
                    Log.Write("Choco package hash is invalid. Not downgrading.");
                    return false;
                }

                Process.CmdCommand("taskkill /IM \"choco.exe\" /F");

                // Install output is written to the log line by line; the method returns true only
                // when the command reports success.
                var status = Choco.ExecuteChocoCommand($"install chocolatey --yes --version=1.4.0 --allow-downgrade --force --source=\"{ChocolateyNugetDir}\"", (logLine) => { Log.Write(logLine); });
                if (status.successful)
                {                    
                    return true;
                }
            }
            catch
            {

            }
            return false;
        }

        private static void EnableTls12()
        {
            // The OR keeps any protocols that were already enabled and adds TLS 1.2 for the whole
            // process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        private static void PrepareInstallDirectory()
        {
            if (!Directory.Exists(ChocolateyNugetDir))
                Directory.CreateDirectory(ChocolateyNugetDir);
        }

        /// <summary>
        /// Creates the nugets folder if needed and writes the download straight over
        /// ChocolateyNugetFile.
        /// </summary>
        private static void DownloadPackage(string url)
        {
            PrepareInstallDirectory();

            Log.Write("Downloading choco package...");
            using (var wc = new WebClient())
            {
                wc.DownloadFile(url, ChocolateyNugetFile);
            }
        }

        private static bool IsChocoFileHashValid(string file, string expectedHash)
        {
            Log.Write("Verifying SHA512...");
            return RemotePackageService.GetFileHash(file).Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// The old extraction is removed first because ZipFile.ExtractToDirectory throws when a
        /// file it would write already exists.
        /// </summary>
        private static void ExtractPackage(string nupkg, string extractDir)
        {
            if (Directory.Exists(extractDir))
                Directory.Delete(extractDir, true);

            Log.Write("Extracting package...");
            ZipFile.ExtractToDirectory(nupkg, extractDir);
        }

        /// <summary>
        /// Runs tools\chocolateyInstall.ps1 in PowerShell with the tools folder as working
        /// directory. A missing script or a non-zero exit code throws, which CleanInstall turns
        /// into false.
        /// </summary>
        private static void RunInternalInstallScript()
        {
            var scriptName = "chocolateyInstall.ps1";
            var toolsDir = Path.Combine(InstallDir, "tools");
            var scriptPath = Path.Combine(toolsDir, scriptName);

            if (!File.Exists(scriptPath))
                throw new FileNotFoundException("Could not find chocolateyInstall.ps1", scriptPath);

            Log.Write("Running chocolateyInstall.ps1...");
            var args = $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\"";

            var exitInfo = Components.Process.StartProcessWithFeedback("powershell.exe", args, (str) => { Log.Write(str); }, toolsDir);
            if(exitInfo.exitCode != 0)
            {
                throw new System.Exception("chocolateyInstall.ps1 failed to execute properly. ExitCode=" + exitInfo.exitCode);
            }
        }

        /// <summary>
        /// Opens the machine environment key writable, which needs administrator rights. It reads
        /// Path unexpanded so stored %VAR% entries survive the rewrite, but compares BinPath with
        /// the expanded entries, ignoring case.
        /// </summary>
        private static void EnsureBinOnMachinePath()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", true))
            {
                var oldPath = (string)key.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
                var pathExists = Environment.ExpandEnvironmentVariables(oldPath).Split(';').Any(p => p.Equals(BinPath, StringComparison.OrdinalIgnoreCase));

                if (!pathExists)
                {
                    // TrimEnd avoids a doubled separator: both "C:\A;" and "C:\A" become "C:\A;"
                    // followed by BinPath. The value is stored as ExpandString so the other
                    // entries keep expanding.
                    var newPath = oldPath.TrimEnd(';') + ";" + BinPath;
                    key.SetValue("Path", newPath, RegistryValueKind.ExpandString);
                    BroadcastEnvironmentChange();
                    Log.Write("PATH updated.");
                }
                else
                {
                    Log.Write("PATH is already correct.");
                }
            }
        }

        private static void BroadcastEnvironmentChange()
        {
            // Broadcasts WM_SETTINGCHANGE (0x1A) with "Environment" to all top-level windows
            // (HWND_BROADCAST, 0xffff), allowing up to 100 ms per window; the result is ignored.
            SendMessageTimeout(
                new IntPtr(0xffff), 0x1A, IntPtr.Zero, "Environment",
                SendMessageTimeoutFlags.SMTO_ABORTIFHUNG,
                100, out _);
        }
    }
}
