using Deployment_Client.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Deployment_Client.Components
{
    internal static class StringHelper
    {
        /// <summary>
        /// SHA-512 of the UTF-8 text as lowercase hex
        /// </summary>
        internal static string GetHash512(string text)
        {
            using (var sha = SHA512.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Only the letters of the text, ex "C:\" gives "C"
        /// </summary>
        internal static string GetLettersFromString(string text)
        {
            return new string(text.Where(char.IsLetter).ToArray());
        }

        /// <summary>
        /// True if the text can be parsed as JSON
        /// </summary>
        internal static bool ValidateJSON(string text)
        {
            try
            {
                JToken.Parse(text);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// The first version number in the text with at most the given number of parts, ex "10.2.1.4455 (x64)" gives "10.2.1.4455".
        /// The text is returned as it is when it has no number.
        /// </summary>
        internal static string GetVersionFromString(string text, int parts = 3)
        {
            Match match = Regex.Match(text, @"\d+(\.\d+)*");
            if (match.Success)
            {
                return string.Join(".", match.Value.Split('.').Take(parts));
            }
            return text;
        }

        /// <summary>
        /// A copy of the source whose Url carries this computer's time-salted auth key; an external source keeps its own Url.
        /// </summary>
        internal static Source GetAuthenticatedSource(Source source, Settings settings, Security security)
        {
            Source authenticated = JsonConvert.DeserializeObject<Source>(JsonConvert.SerializeObject(source));
            if (authenticated.External == true)
            {
                if (!authenticated.Url.EndsWith("/"))
                    authenticated.Url += "/";
                return authenticated;
            }
            authenticated.Url = (authenticated.Version == 2 ? settings.FeedBaseURLV2 : settings.FeedBaseURL) + authenticated.Uid + "/" + settings.ComputerUID + "/" + security.SaltSecretWithTime(security.AuthKey, Settings.repoAuthKeyChangeInSeconds) + "/";
            return authenticated;
        }

        /// <summary>
        /// The local network source url with the domain's time-salted key, which the LocalNugetServer of a peer checks.
        /// </summary>
        internal static string CheckAndAuthLocalSource(string url, Settings settings, Security security)
        {
            return url.TrimEnd('/') + "/" + security.SaltSecretWithTime(security.DomainKey, Settings.localRepoAuthKeyChangeInSeconds) + "/";
        }

        internal static class VersionFunctions
        {
            /// <summary>
            /// Compare versions part by part as numbers, a missing part counts as 0
            /// </summary>
            /// <returns>-1 if a is lower, 0 if equal, 1 if a is higher</returns>
            internal static int Compare(string a, string b)
            {
                string[] partsA = a.Split('.');
                string[] partsB = b.Split('.');

                for (int i = 0; i < Math.Max(partsA.Length, partsB.Length); i++)
                {
                    long numA = 0;
                    long numB = 0;

                    if (i < partsA.Length)
                    {
                        long.TryParse(partsA[i], out numA);
                    }
                    if (i < partsB.Length)
                    {
                        long.TryParse(partsB[i], out numB);
                    }

                    if (numA != numB)
                    {
                        return numA < numB ? -1 : 1;
                    }
                }
                return 0;
            }

            /// <summary>
            /// Orders packages by name, then by version
            /// </summary>
            internal class PackageComparer : IComparer<IServerPackage>
            {
                public int Compare(IServerPackage x, IServerPackage y)
                {
                    int byName = StringComparer.OrdinalIgnoreCase.Compare(x.Package.Name, y.Package.Name);
                    if (byName != 0)
                    {
                        return byName;
                    }
                    return VersionFunctions.Compare(x.Version.version, y.Version.version);
                }
            }
        }
    }
}
