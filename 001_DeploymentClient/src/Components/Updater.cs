/*
 * Keeps the running client current by polling the server for a version string. When that string
 * differs from the local file's product version, the class downloads a new executable and a helper
 * program, then starts the helper to replace the file and restart. The constructor derives every
 * URL and local path once, from Settings and the executing assembly's location, and one WebClient
 * with the optional proxy performs all requests. StartCheckUpdateTask drives the cycle of
 * IsUpdateAvailable then Update, and Restart uses the same helper in a restart-only mode.
 */
using Semver;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace Deployment_Client.Components

{
    class Updater
    {
        private readonly Settings _settings;
        private readonly string _remoteUrl;
        private readonly string _remoteFile;
        private readonly string _localFile;
        private readonly string _updateHelperFile;
        private readonly string _localTempFile;
        private readonly string _remoteUpdateHelperFile;
        private readonly string _remoteVersionUrl;
        /// <summary>
        /// This WebClient is shared by every version check and download. WebClient does not support
        /// overlapping operations, so these methods must not run concurrently.
        /// </summary>
        private readonly WebClient _client = new WebClient();
        private readonly string _currentVersion;

        internal Updater(Settings settings)
        {
            _settings = settings;
            // Every endpoint hangs off BaseURL plus "dpc/". Local paths sit in the executable's
            // folder, so update.exe and serviceupdatehelper.exe land beside the running program.
            _remoteUrl = settings.BaseURL + "dpc/";
            _remoteVersionUrl = _remoteUrl + "/version";
            _remoteFile = _remoteUrl + "/download";
            _remoteUpdateHelperFile = _remoteUrl + "/updater/download";
            _localFile = GetProgramFolderPath() + GetProgramFileName();
            _localTempFile = GetProgramFolderPath() + "update.exe";
            _updateHelperFile = GetProgramFolderPath() + "serviceupdatehelper.exe";
            // Read once, so the value stays fixed for this instance even if the file on disk is
            // later replaced.
            _currentVersion = GetCurrentVersion();
            if (settings.proxy != null)
            {
                _client.Proxy = settings.proxy;
            }
        }

        /// <summary>
        /// Never returns and checks once a minute. isFirstProgramUpdateDone becomes true after the
        /// first check whether or not an update ran. Update only starts the helper, so polling
        /// continues afterwards.
        /// </summary>
        internal async Task StartCheckUpdateTask()
        {
            while (true)
            {
                if (IsUpdateAvailable())
                {
                    Update();
                }
                _settings.isFirstProgramUpdateDone = true;
                await Task.Delay(60000);
            }
        }

        /// <summary>
        /// The trailing backslash lets file names be appended directly. On failure, the empty
        /// string leaves the derived paths relative to the working directory.
        /// </summary>
        internal string GetProgramFolderPath()
        {
            try
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\";
            }
            catch (Exception ex)
            {
                Log.Write(ex.Message);
            }
            return "";
        }

        internal string GetProgramFileName()
        {
            try
            {
                return new FileInfo(Assembly.GetExecutingAssembly().Location).Name;
            }
            catch (Exception ex)
            {
                Log.Write(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Old helper and update files are deleted first, so that DownloadFile's existence check
        /// reflects the fresh download rather than a leftover. The helper is fetched before the
        /// update, and a failed download of either returns before anything is started.
        /// </summary>
        internal void Update()
        {
            try
            {
                Log.Write("Deleting updatehelper.exe...");
                if (File.Exists(_updateHelperFile))
                {
                    File.Delete(_updateHelperFile);
                }

                Log.Write("Deleting update.exe...");
                if (File.Exists(_localTempFile))
                {
                    File.Delete(_localTempFile);
                }

                Log.Write("Downloading updatehelper.exe...");
                if (!DownloadFile(_remoteUpdateHelperFile, _updateHelperFile))
                    return;

                Log.Write("Downloading update.exe...");
                if (!DownloadFile(_remoteFile, _localTempFile))
                    return;

                Log.Write("Setting variables for helperfile...");
                // The paths are quoted so that a folder containing spaces stays one token. The
                // helper receives from=<update.exe>, to=<running executable> and restart=true.
                var fromArg = "from=\"" + _localTempFile + "\"";
                Log.Write(fromArg);
                var toArg = "to=\"" + _localFile + "\"";
                Log.Write(toArg);
                var restartArg = "restart=true";
                Log.Write(restartArg);
                var extraArgs = "";
                Log.Write("Starting " + _updateHelperFile + "... " + extraArgs);
                // A failure to start the helper falls to the catch below and is only logged,
                // leaving the current version running.
                System.Diagnostics.Process.Start(_updateHelperFile, fromArg + " " + toArg + " " + extraArgs + " " + restartArg);
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
        }

        /// <summary>
        /// Downloads the helper only when it is missing and ignores whether that succeeds. The
        /// service name comes from the executable name, lowercased without its extension, so
        /// Deployment_Client.exe gives service=deployment_client.
        /// </summary>
        internal void Restart()
        {
            try
            {
                if (!File.Exists(_updateHelperFile))
                {
                    Log.Write("Downloading updatehelper.exe...");
                    DownloadFile(_remoteUpdateHelperFile, _updateHelperFile);
                }

                Log.Write("Setting variables for helperfile...");
                var serviceArg = "service=" + Path.GetFileNameWithoutExtension(_localFile).ToLower();
                var onlyRestartArg = "onlyrestart=true";
                Log.Write("Starting: " + _updateHelperFile + " " + onlyRestartArg + " " + serviceArg);
                System.Diagnostics.Process.Start(_updateHelperFile, onlyRestartArg + " " + serviceArg);
            }
            catch (Exception ex)
            {
                Log.Write("Restart: " + ex?.ToString());
            }
        }

        /// <summary>
        /// Uses plain string inequality rather than a semantic version comparison, so any different
        /// non-empty reply counts as an update, including an older version.
        /// </summary>
        internal bool IsUpdateAvailable()
        {
            try
            {
                string remoteVersion = GetUpdateVersion();

                if (remoteVersion != "" && remoteVersion != _currentVersion)
                {
                    Log.Write("Current version: " + _currentVersion);
                    Log.Write("Online version: " + remoteVersion);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// The raw response body is returned untrimmed. A failed request gives an empty string,
        /// which IsUpdateAvailable treats as no update.
        /// </summary>
        private string GetUpdateVersion()
        {
            try
            {
                return _client.DownloadString(_remoteVersionUrl);
            }
            catch (Exception ex)
            {
                Log.Write("GetUpdateVersion: " + ex.Message);
            }
            return "";
        }

        internal string GetCurrentVersion()
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            }
            catch (Exception ex)
            {
                Log.Write(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Returns true only when the download did not throw and the target file exists afterwards.
        /// Errors are logged with just their message.
        /// </summary>
        private bool DownloadFile(string url, string downloadPathAndFilename)
        {
            try
            {
                _client.DownloadFile(url, downloadPathAndFilename);
                if (File.Exists(downloadPathAndFilename))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Write(ex.Message);
                return false;
            }
        }
    }
}
