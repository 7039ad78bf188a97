// Stand-in for LocalNugetServer.exe, the LAN package server that the service's LocalNugetServerHelper
// downloads from the server and starts in the program folder. It serves the packages installed in
// %programdata%\chocolatey\lib (as the choco stand-in lays them out) to peers on port 44445
// (Settings.internalNugetServerPort), under the path StringHelper.CheckAndAuthLocalSource builds:
// http://<ip>:44445/<SaltSecretWithTime(domainKey, 3600)>/, checked against the domainKey in the
// authKey file of the folder it runs in, the program folder (current and previous hour accepted). Under that path:
//   Packages(Id='x',Version='y')   JSON {"d": {...}} as Choco.GetLocalChocoPackage reads it,
//                                  PackageHash = Base64 SHA-512 of the .nupkg
//   package/x/y                    the .nupkg bytes
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace LocalNugetServer
{
    class Program
    {
        static readonly string LibDir = Path.Combine(Environment.ExpandEnvironmentVariables("%programdata%"), "chocolatey", "lib");
        // The service starts this program in its program folder, where the authKey file lies.
        static readonly string AuthKeyFile = Path.Combine(Environment.CurrentDirectory, "authKey");

        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://+:44445/");
            listener.Start();
            Console.WriteLine("LocalNugetServer serving " + LibDir + " on port 44445.");
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Answer(context));
            }
        }

        static void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                var slash = path.IndexOf('/');
                if (slash < 0 || !IsValidKey(path.Substring(0, slash)))
                {
                    response.StatusCode = 401;
                    return;
                }
                path = path.Substring(slash + 1);

                var packages = Regex.Match(path, @"^Packages\(Id='([^']+)',Version='([^']+)'\)$");
                var package = Regex.Match(path, @"^package/([^/]+)/([^/]+)$");
                var match = packages.Success ? packages : package;
                var nupkg = match.Success ? FindNupkg(match.Groups[1].Value, match.Groups[2].Value) : null;
                if (nupkg == null)
                {
                    response.StatusCode = 404;
                    return;
                }

                byte[] body;
                if (packages.Success)
                {
                    var file = new FileInfo(nupkg);
                    string hash;
                    using (var sha = SHA512.Create())
                    using (var stream = file.OpenRead())
                    {
                        hash = Convert.ToBase64String(sha.ComputeHash(stream));
                    }
                    var version = match.Groups[2].Value;
                    var d = new Dictionary<string, object>
                    {
                        { "Id", match.Groups[1].Value },
                        { "Version", version },
                        { "PackageHash", hash },
                        { "PackageHashAlgorithm", "SHA512" },
                        { "PackageSize", file.Length },
                        { "IsPrerelease", version.Contains("-") },
                        { "Published", file.LastWriteTimeUtc.ToString("o") },
                        { "LastUpdated", file.LastWriteTimeUtc.ToString("o") },
                    };
                    body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "d", d } }));
                    response.ContentType = "application/json";
                }
                else
                {
                    body = File.ReadAllBytes(nupkg);
                    response.ContentType = "application/octet-stream";
                }
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        // The key is lowercase hex SHA-256 of UTF-8 "domainKey:floor(unix seconds / 3600)", this hour or the one before.
        static bool IsValidKey(string key)
        {
            if (!File.Exists(AuthKeyFile))
            {
                return false;
            }
            var domainKey = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(AuthKeyFile))["domainKey"];
            var window = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 3600;
            using (var sha = SHA256.Create())
            {
                return new[] { window, window - 1 }.Any(w =>
                    key == string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(domainKey + ":" + w)).Select(b => b.ToString("x2"))));
            }
        }

        // Like RemotePackageService.GetPackageNupkgDir: lib\<id>.<version>\<id>.<version>.nupkg, then
        // lib\<id>\<id>.nupkg, the one whose kept .nuspec carries that version.
        static string FindNupkg(string id, string version)
        {
            foreach (var name in new[] { id + "." + version, id })
            {
                var nupkg = Path.Combine(LibDir, name, name + ".nupkg");
                var nuspec = Path.Combine(LibDir, name, name + ".nuspec");
                if (File.Exists(nupkg) && File.Exists(nuspec) &&
                    XDocument.Load(nuspec).Descendants().First(e => e.Name.LocalName == "version").Value == version)
                {
                    return nupkg;
                }
            }
            return null;
        }
    }
}
