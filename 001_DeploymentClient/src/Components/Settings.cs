/*
 * Collects the client's runtime configuration: program folder, assembly name and version, a
 * per-machine identifier kept in a file, an optional proxy, and the server domain. The last three
 * are read from, or written to, small files beside the executable. The constructor runs everything
 * in a fixed order, because the file helpers depend on ProgramFolderPath and the connection probe
 * depends on the proxy already being loaded. Once a domain is known, it picks https or http by
 * probing the api host and builds every service URL from that scheme. Other components share its
 * fields, flags and constants, and settingsOK tells them whether URL setup completed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Deployment_Client.Components
{
    public class Settings
    {
        /// <summary>
        /// Stays null unless the proxy file parsed with both uri and port; CheckConnection applies
        /// it only when set.
        /// </summary>
        internal WebProxy proxy;
        internal string AssemblyName;
        internal string AssemblyFolder;
        public Settings(bool skipSSLConnectionCheck)
        {
            // Must be assigned first: the guid, domainName and proxy helpers build their paths
            // from it, and an empty value turns them into bare file names resolved against the
            // working directory.
            ProgramFolderPath = GetProgramFolderPath();
            AssemblyName = GetProgramFileName();
            AssemblyFolder = GetProgramFolderPath();
            CurrentProgramVersion = GetCurrentProgramVersion();
            // Create before read: CreateComputerUID writes the guid file only when it is absent,
            // so GetComputerUID then reads either the fresh value or the existing one.
            CreateComputerUID();
            ComputerUID = GetComputerUID();
            // Path.GetTempPath already ends in a separator, so this yields a per-machine subfolder
            // path that itself ends with a backslash.
            ChocoTempPath = Path.GetTempPath() + ComputerUID + "\\";
            // Loaded before the probe below, because CheckConnection reads the proxy field.
            GetAndSetProxy();
            GetDomainName();
            // DomainName is empty only when the domain file could not be read or written; then no
            // URLs are built and settingsOK stays false.
            if (DomainName != "")
            {
                if (!skipSSLConnectionCheck)
                {
                    // The loop exits only on success, so the constructor blocks, retrying every
                    // three seconds, until one scheme answers 200; https is tried first each
                    // round, so it wins when both answer.
                    while (true)
                    {
                        if (CheckConnection("https://api." + DomainName).Result)
                        {
                            HttpProtocol = "https://";
                            break;
                        }
                        if (CheckConnection("http://api." + DomainName).Result)
                        {
                            HttpProtocol = "http://";
                            break;
                        }
                        Log.Write("Could not connect to server.");
                        Thread.Sleep(3000);
                    }
                }
                Log.Write("Connection protocol: " + HttpProtocol);
                BaseURL = HttpProtocol + "api." + DomainName + "/";
                SocketBaseURL = HttpProtocol + "api." + DomainName + "/";
                ProduKeyURL = HttpProtocol + "app." + DomainName + "/";
                FeedBaseURL = HttpProtocol + "api." + DomainName + "/feed/";
                FeedBaseURLV2 = HttpProtocol + "api." + DomainName + "/feeds/";
                settingsOK = true;
            }
        }

        /// <summary>
        /// Reads Win32_ComputerSystem.DomainRole through WMI, where 4 and 5 mean backup and primary
        /// domain controller. Only the first instance is examined, and any WMI or parse error
        /// yields false.
        /// </summary>
        internal bool IsDC()
        {
            var isDC = false;
            try
            {
                ManagementScope scope = new ManagementScope(@"\\.\root\cimv2");
                scope.Connect();

                ObjectQuery query = new ObjectQuery("SELECT DomainRole FROM Win32_ComputerSystem");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject result in results)
                    {
                        var domainRole = int.Parse(result["DomainRole"].ToString());
                        if (domainRole >= 4)
                            isDC = true;
                        break;
                    }
                }
            }catch(Exception)
            {

            }
            return isDC;
        }

        /// <summary>
        /// Built once from the ProgramData variable when the instance is created.
        /// </summary>
        internal string refreshEnvFile = Environment.ExpandEnvironmentVariables("%programdata%") + "\\chocolatey\\bin\\RefreshEnv.cmd";
        internal string serviceUsername = "deploymentclient";
        internal int internalSocketPort = 44444;
        internal int internalNugetServerPort = 44445;
        internal int multicastPort = 44446;
        internal string multicastIp = "224.168.100.2";
        internal static string chocoLibDir = Environment.ExpandEnvironmentVariables("%programdata%") + "\\chocolatey\\lib\\";
        internal string DomainName { get; set; }
        internal string BaseURL { get; set; }
        internal string SocketBaseURL { get; set; }
        internal string ProduKeyURL { get; set; }
        internal string FeedBaseURL { get; set; }
        internal string FeedBaseURLV2 { get; set; }
        internal string ProgramFolderPath { get; set; }
        internal string CurrentProgramVersion { get; set; }
        internal string ComputerUID { get; set; }
        internal string ChocoTempPath { get; set; }
        internal string HttpProtocol { get; set; } = "https://";


        internal static readonly int socketConnectionTries = 0;
        internal static readonly int socketConnectionMaxTries = 3;

        internal bool socketConnected = false;
        internal bool firstPackageChangeDone = false;
        internal bool firstGroupPackageChangeDone = false;
        internal bool inventoryPackageChangeDone = false;
        internal bool firstSourceChangeDone = false;
        internal bool firstLocalInventoryChangeDone = false;
        internal bool processingWorkingQue = false;
        internal bool updatingChocoAppList = false;
        internal bool processingInventory = false;
        internal bool processingFirstInventory = false;
        internal bool firstLocalAppsInventoryDone = false;
        internal bool abortInventory = false;
        internal bool socketConnecting = false;
        internal bool netShareSuccess = false;
        internal bool nugetServerSuccess = false;
        internal bool chocoInstallationOK = false;
        internal bool isFirstProgramUpdateDone = false;
        internal bool nugetServerStarted = false;
        internal bool settingsOK = false;

        /// <summary>
        /// These intervals are in seconds, except the rerun allowance, which is in minutes.
        /// </summary>
        internal static readonly int repoAuthKeyChangeInSeconds = 120;
        internal static readonly int localRepoAuthKeyChangeInSeconds = 3600; //3600 seconds = 1 hour
        internal static readonly int socketAuthKeyChangeInSeconds = 120;
        internal static readonly int allowScheduledPackageRerunAfterXMinutes = 60;

        /// <summary>
        /// Static so it can run before any instance exists. It returns the folder with a trailing
        /// backslash, so callers append file names directly, or returns an empty string on failure.
        /// </summary>
        internal static string GetProgramFolderPath()
        {
            try
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
            }
            catch (Exception e)
            {
                Log.Write(e.Message);
            }
            return "";
        }

        /// <summary>
        /// Returns the executing assembly's file name, extension included, or an empty string on
        /// failure.
        /// </summary>
        internal string GetProgramFileName()
        {
            try
            {
                try
                {
                    return new FileInfo(Assembly.GetExecutingAssembly().Location).Name;
                }
                catch (Exception e)
                {
                    Log.Write(e.Message);
                }
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Only a status of exactly 200 returns true. Redirects are disabled, so a 301 or 302
        /// counts as failure, and any exception also returns false. It first sets
        /// ServicePointManager.SecurityProtocol process-wide to TLS 1.2 only, which affects later
        /// ServicePointManager-based connections in the process.
        /// </summary>
        public async Task<bool> CheckConnection(string url)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpClientHandler httpClientHandler = new HttpClientHandler();
                HttpClient httpClient;
                httpClientHandler.AllowAutoRedirect = false;
                if (proxy != null)
                    httpClientHandler.Proxy = proxy;
                using (httpClient = new HttpClient(httpClientHandler))
                {
                    var response = await httpClient.GetAsync(url);
                    if ((int)response.StatusCode == 200)
                        return true;
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Write(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Trims the file content and removes inner spaces, so " deploy-service .example\n" becomes
        /// "deploy-service.example". If the file is absent, it writes the default domain and uses
        /// it. Any I/O error sets DomainName to empty.
        /// </summary>
        internal string GetDomainName()
        {
            try
            {
                var folderFile = ProgramFolderPath + "domainName";
                if (File.Exists(folderFile))
                {
                    DomainName = File.ReadAllText(folderFile).Trim().Replace(" ", "");
                    return DomainName;
                }
                else
                {
                    File.WriteAllText(folderFile, "deploy-service.example");
                    DomainName = "deploy-service.example";
                    return DomainName;
                }
            }
            catch (Exception)
            {
                Log.Write("Could not read domainName");
            }
            DomainName = "";
            return "";
        }

        /// <summary>
        /// Expects a JSON object such as {"uri":"host","port":8080}, which becomes WebProxy(host,
        /// 8080). If either key is missing, proxy stays null; invalid JSON is logged and skipped.
        /// </summary>
        internal void GetAndSetProxy()
        {
            try
            {
                var folderFile = ProgramFolderPath + "proxy";
                if (File.Exists(folderFile))
                {
                    var data = File.ReadAllText(folderFile);
                    if (data != null && data != "")
                    {
                        try
                        {
                            dynamic proxyObj = JsonConvert.DeserializeObject(data);
                            if (proxyObj.uri != null && proxyObj.port != null)
                            {
                                Log.Write("Setting proxy settings is done.");
                                proxy = new WebProxy((string)proxyObj.uri, (int)proxyObj.port);
                            }
                        }
                        catch (Exception)
                        {
                            Log.Write("Could not parse proxy settings. Skipping proxy.");
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
                Log.Write("Could not read proxy settings.");
            }
        }

        /// <summary>
        /// Creates new computer UID (GUID) to file in program folder
        /// </summary>
        /// <returns>true if GUID could be created, else false</returns>
        internal bool CreateComputerUID()
        {
            try
            {
                var folderFile = ProgramFolderPath + "guid";
                // When the file already exists, the method returns false and leaves it untouched,
                // so the identifier is created only on first run.
                if (!File.Exists(folderFile))
                {
                    File.Delete(folderFile);
                    // The identifier concatenates three SystemInfo values, hashes them with
                    // StringHelper.GetHash512, then folds the result into a GUID through
                    // GetGUIDFromString.
                    File.WriteAllText(folderFile, GetGUIDFromString(StringHelper.GetHash512(SystemInfo.GetMID() + SystemInfo.GetCPUID() + SystemInfo.GetSystemUUID())).ToString());
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Write("Could not create computer UID (GUID): " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// MD5 produces exactly 16 bytes, the length the Guid(byte[]) constructor requires, so any
        /// string maps to a GUID. Encoding.Default makes the bytes of non-ASCII input depend on the
        /// system's default encoding. On error it logs and returns the default Guid.
        /// </summary>
        internal Guid GetGUIDFromString(string input)
        {
            try
            {
                using (var md5 = MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(Encoding.Default.GetBytes(input));
                    return new Guid(hash);
                }
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
            return new Guid();
        }

        /// <summary>
        /// Parses GUID from computer GUID file.
        /// </summary>
        /// <returns>GUID if successful, else an empty GUID</returns>
        internal string GetComputerUID()
        {
            // A missing file and unparseable content both return the string form of the default
            // Guid, since a failed TryParse also sets csguid to that value; only the parse failure
            // is logged.
            var folderFile = ProgramFolderPath + "guid";
            Guid csguid = new Guid();
            if (File.Exists(folderFile)
                &&
                !Guid.TryParse(File.ReadAllText(folderFile), out csguid))
            {
                Log.Write("Could not parse computer UID (GUID).");
            }
            return csguid.ToString();
        }

        /// <summary>
        /// Builds the status payload from the current version and from processingInventory as read
        /// at call time. It returns null if construction throws.
        /// </summary>
        internal JObject GetComputerInfoObj()
        {
            JObject baseObj = null;
            try
            {
                baseObj = new JObject(
                new JProperty("version", CurrentProgramVersion),
                   new JProperty("inventorying", processingInventory)
               );
            }
            catch
            {
                Log.Write("Could not define baseObj");
            }
            return baseObj;
        }

        /// <summary>
        /// Reads ProductVersion from the executing assembly's file version resource, or returns an
        /// empty string on exception.
        /// </summary>
        internal string GetCurrentProgramVersion()
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            }
            catch (Exception e)
            {
                Log.Write(e.Message);
            }
            return "";
        }

    }
}
