/*
 * Static helpers behind the package wrappers. They check schedules and locks, edit pipe-separated
 * parameter strings, find a package's directory and nupkg under the configured library directory,
 * hash files, clone by JSON and read a remote NuGet Atom feed. The schedule checks and the hashing
 * catch exceptions, log them through Components.Log, and return false or an empty string. The feed
 * reader lets download and parse errors propagate.
 */
using Deployment_Client.Fluent;
using Deployment_Client.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Deployment_Client.Helpers
{
    class RemotePackageService
    {
        /// <summary>
        /// Needs a valid schedule of type 1. With checkCommand false, a locked package qualifies.
        /// With it true, the command must be "upgrade" and either locked with status "pending" or,
        /// locked or not, with status "done". Any exception is logged and gives false.
        /// </summary>
        internal static bool IsAutoUpdateSchedule(IServerPackage item, bool checkCommand = true)
        {
            try
            {
                if (IsScheduleValid(item))
                {
                    // IsScheduleValid has already ensured that Type has a value.
                    int? type = item.Schedule.Type.Value;
                    string name = item.Command.Name;
                    string status = item.Command.Status;

                    if (!checkCommand)
                    {
                        if (item.Command.Locked.HasValue && (item.Command.Locked.Value && type == 1)) { return true; }
                    }
                    else
                    {
                        if ((item.Command.Locked.HasValue && (item.Command.Locked.Value && type == 1 && name == "upgrade" && status == "pending")) || (type == 1 && name == "upgrade" && status == "done")) { return true; }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Components.Log.Write("IsAutoUpdateSchedule: " + ex?.ToString());
                return false;
            }
        }

        internal static bool HavePackageLatestTimestamp(ServerPackageExtended item, List<ServerPackageExtended> list)
        {
            if (item != null)
            {
                if (item.Temp.TimeAdded.HasValue)
                {
                    return !list.Where(x =>
                    {
                        if (x.Version.PackageHash == item.Version.PackageHash)
                        {
                            if (x.Temp.TimeAdded.HasValue)
                            {
                                return x.Temp.TimeAdded.Value > item.Temp.TimeAdded.Value;
                            }
                        }
                        return false;
                    }).Any();
                }
            }
            return true;
        }

        /// <summary>
        /// Names are compared case-sensitively and TimeAdded must be equal, so an item that is
        /// itself in the list matches. A null item or a missing TimeAdded gives false.
        /// </summary>
        internal static bool DoesPackageExistWithSameTimeStamp(IServerPackage item, List<ServerPackageExtended> list)
        {
            if (item != null)
            {
                if (item.Temp.TimeAdded.HasValue)
                {
                    return list.Where(x =>
                    {
                        if (x.Package.Name == item.Package.Name)
                        {
                            if (x.Temp.TimeAdded.HasValue)
                            {
                                return x.Temp.TimeAdded.Value == item.Temp.TimeAdded.Value;
                            }
                        }
                        return false;
                    }).Any();
                }
            }
            return false;
        }

        /// <summary>
        /// The parameter loses any pipes and is trimmed. Then every segment equal to it after
        /// trimming is removed, along with blank segments. Example: "-y| -m||-n" minus "-m" gives
        /// "-y|-n". Null or empty input comes back unchanged.
        /// </summary>
        internal static string RemoveParameter(string parameters, string param)
        {
            if (!string.IsNullOrEmpty(parameters))
            {
                if (param.Contains("|")) { param = param.Replace("|", ""); }
                param = param.Trim();
                var arr = parameters.Split('|');
                return string.Join("|", arr.Where(x => x?.Trim() != param && !string.IsNullOrWhiteSpace(x)).ToArray());
            }
            return parameters;
        }

        /// <summary>
        /// A null string is treated as empty, and the parameter is appended only if no trimmed
        /// segment equals it. Blank segments are dropped on output. Example: "" plus "-m" splits to
        /// [""], gains "-m", and returns "-m".
        /// </summary>
        internal static string AddParameter(string parameters, string param)
        {
            if (param.Contains("|")) { param = param.Replace("|", ""); }
            param = param.Trim();
            if (string.IsNullOrEmpty(parameters)) { parameters = ""; }
            var list = parameters.Split('|').ToList();
            if (!list.Any(x => param == x?.Trim()))
            {
                list.Add(param);
            }
            return string.Join("|", list.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray());
        }

        /// <summary>
        /// Valid only when Schedule and all of Type, RepeatWeekDays (non-empty), StartDate,
        /// EndDate, StartTime and EndTime are set.
        /// </summary>
        internal static bool IsScheduleValid(IServerPackage item)
        {
            try
            {
                if (item.Schedule != null)
                {
                    if (item.Schedule.Type.HasValue)
                    {
                        if (item.Schedule.RepeatWeekDays != null && item.Schedule.RepeatWeekDays != "")
                        {
                            if (item.Schedule.StartDate.HasValue)
                            {
                                if (item.Schedule.EndDate.HasValue)
                                {
                                    if (item.Schedule.StartTime.HasValue)
                                    {
                                        if (item.Schedule.EndTime.HasValue)
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return false;
            }
            catch
            {
                Components.Log.Write("IsScheduleValid failed: " + item.Package.Name + " " + item.Version.version);
                return false;
            }
        }

        /// <summary>
        /// A null Command or an unset Locked counts as not locked.
        /// </summary>
        internal static bool IsPackageLocked(IServerPackage pkg)
        {
            if (pkg.Command != null)
            {
                if (pkg.Command.Locked.HasValue)
                {
                    return pkg.Command.Locked.Value;
                }
            }
            return false;
        }

        /// <summary>
        /// Normalizes the parameter the same way as AddParameter and RemoveParameter, then checks
        /// for an exact match against the trimmed segments.
        /// </summary>
        internal static bool DoesPackageContainParameter(IServerPackage package, string param)
        {
            if (!string.IsNullOrEmpty(package.Command.Parameters))
            {
                if (param.Contains("|")) { param = param.Replace("|", ""); }
                param = param.Trim();
                var list = package.Command.Parameters.Split('|').ToList();
                return list.Any(x => param == x?.Trim());
            }
            return false;
        }

        /// <summary>
        /// Prefers the versioned directory "&lt;lib&gt;\name.version" and falls back to
        /// "&lt;lib&gt;\name". Returns null when neither exists. Example: git 2.40.0 tries
        /// git.2.40.0 and then git.
        /// </summary>
        internal static string GetPackageDir(string name, string version)
        {
            string dir = Path.Combine(Components.Settings.chocoLibDir, name) + "." + version;
            string unversionedDir = Path.Combine(Components.Settings.chocoLibDir, name) ?? "";
            if (System.IO.Directory.Exists(dir))
            {
                return dir;
            }
            else if (System.IO.Directory.Exists(unversionedDir))
            {
                return unversionedDir;
            }
            return null;
        }

        /// <summary>
        /// Returns a file path inside the package directory. It tries "name.version.nupkg" first
        /// and then "name.nupkg", and returns null if neither exists.
        /// </summary>
        internal static string GetPackageNupkgDir(string name, string version)
        {
            string packageDir = GetPackageDir(name, version);
            if (!string.IsNullOrEmpty(packageDir))
            {
                string nupkgMetadata = Path.Combine(packageDir, name + "." + version + ".nupkg");
                string nupkg = Path.Combine(packageDir, name + ".nupkg");
                if (System.IO.File.Exists(nupkgMetadata))
                {
                    return nupkgMetadata;
                }
                else if (System.IO.File.Exists(nupkg))
                {
                    return nupkg;
                }
            }
            return null;
        }

        /// <summary>
        /// True only when the versioned directory, the one GetPackageDir prefers, exists.
        /// </summary>
        internal static bool IsPackageMultipleVersion(IServerPackage package)
        {
            string dir = Path.Combine(Components.Settings.chocoLibDir, package.Package.Name) + "." + package.Version.version;
            if (System.IO.Directory.Exists(dir))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// ObjectCreationHandling.Replace makes the deserializer build new objects and collections
        /// instead of adding to ones a constructor already created, so lists are not doubled in the
        /// copy.
        /// </summary>
        internal static T CloneObject<T>(T item)
        {
            var serializerSettings = new JsonSerializerSettings() { ObjectCreationHandling = ObjectCreationHandling.Replace };
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(item), serializerSettings);
        }

        /// <summary>
        /// Hashes the whole file with SHA-512 and returns base64. A missing file or any exception
        /// is logged and gives "".
        /// </summary>
        internal static string GetFileHash(string filePath)
        {
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    using (var sha = System.Security.Cryptography.SHA512.Create())
                    {
                        using (var stream = System.IO.File.OpenRead(filePath))
                        {
                            return Convert.ToBase64String(sha.ComputeHash(stream));
                        }
                    }
                }
                else
                {
                    Components.Log.Write("Could not get file hash, file does not exist: " + filePath);
                }
            }
            catch (Exception ex)
            {
                Components.Log.Write("GetFileHash: " + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Builds a fresh wrapper with an empty ComputerUIDs list, empty Parameters, Added set to
        /// the current UTC time and an empty Schedule.
        /// </summary>
        internal static ServerPackageExtended CreatePackageObject(string name, string hash, string version, string commandName, string commandStatus, Models.Source source)
        {
            return new ServerPackageExtended()
            {
                Temp = new Models.Temp() { ComputerUIDs = new List<string>() },
                Package = new Models.Package() { Name = name },
                Version = new Models.Version() { PackageHash = hash, version = version },
                Command = new Models.Command()
                {
                    Parameters = "",
                    Name = commandName,
                    Status = commandStatus,
                    Added = DateTime.UtcNow,
                },
                Schedule = new Models.Schedule(),
                Source = source,
            };
        }

        /// <summary>
        /// Downloads an OData Atom feed, asking for Atom XML through the Accept header and using
        /// the proxy if one is given. Each entry becomes a NugetPackage, with its title as Id and
        /// its updated time as LastUpdated.
        /// </summary>
        internal static List<NugetPackage> GetRemoteNugetPackage(string url, WebProxy proxy = null)
        {
            var result = new List<NugetPackage>();

            using (var wc = new WebClient())
            {
                if (proxy != null)
                {
                    wc.Proxy = proxy;
                }
                wc.Headers.Add("Accept", "application/atom+xml");
                wc.Headers.Add("User-Agent", "Mozilla/5.0 (Windows NT; Windows NT 10.0; en-US) PowerShell/7.3.0");
                XDocument doc = XDocument.Parse(wc.DownloadString(url));
                XNamespace atom = "http://www.w3.org/2005/Atom";
                XNamespace d = "http://schemas.microsoft.com/ado/2007/08/dataservices";
                XNamespace m = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

                foreach (var entry in doc.Descendants(atom + "entry"))
                {
                    var id = entry.Element(atom + "title")?.Value;
                    // The explicit DateTime conversion throws when the updated element is missing.
                    var updated = (DateTime)entry.Element(atom + "updated");
                    var nugetPackage = MapXmlPackage(entry.Element(m + "properties"), d);
                    nugetPackage.Id = id;
                    nugetPackage.LastUpdated = updated;
                    result.Add(nugetPackage);
                }
            }

            return result;
        }

        /// <summary>
        /// The string casts yield null for a missing element, while the int, bool and DateTime
        /// casts throw for a missing element.
        /// </summary>
        private static NugetPackage MapXmlPackage(XElement props, XNamespace d)
        {
            return new NugetPackage()
            {
                PackageHash = (string)props.Element(d + "PackageHash"),
                PackageHashAlgorithm = (string)props.Element(d + "PackageHashAlgorithm"),
                Version = (string)props.Element(d + "Version"),
                Dependencies = (string)props.Element(d + "Dependencies"),
                DownloadCount = (int)props.Element(d + "DownloadCount"),
                VersionDownloadCount = (int)props.Element(d + "VersionDownloadCount"),
                IsLatestVersion = (bool)props.Element(d + "IsLatestVersion"),
                IsAbsoluteLatestVersion = (bool)props.Element(d + "IsAbsoluteLatestVersion"),
                IsPrerelease = (bool)props.Element(d + "IsPrerelease"),
                Published = (DateTime)props.Element(d + "Published"),
                PackageSize = (int)props.Element(d + "PackageSize"),
            };
        }

    }
}
