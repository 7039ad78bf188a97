using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DeploymentClient.Tests
{
    /// <summary>
    /// The service started by mono-service, against the deployment server stand-in (stubs/server)
    /// with its sample state, inside the test run's network namespace where api.deploy.localhost is 127.0.0.1.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        internal const string ComputerUID = "1a2b3c4d-5e6f-4a7b-8c9d-0e1f2a3b4c5d";
        internal readonly string ServerUrl;
        private readonly System.Diagnostics.Process _server;
        private readonly System.Diagnostics.Process _service;
        private readonly HttpClient _http = new HttpClient();

        public ServiceFixture()
        {
            string bin = Path.GetDirectoryName(typeof(ServiceFixture).Assembly.Location);
            string top = bin;
            while (!File.Exists(Path.Combine(top, "stubs", "server", "server.js")))
                top = Path.GetDirectoryName(top);
            string sample = Path.Combine(top, "stubs", "server", "sample");
            string data = Path.Combine(bin, "server");
            if (Directory.Exists(data))
                Directory.Delete(data, true);
            foreach (string package in Directory.GetDirectories(Path.Combine(sample, "feeds"), "*", SearchOption.AllDirectories).Where(x => Directory.GetFiles(x, "*.nuspec").Any()))
            {
                string feed = Path.Combine(data, "feeds", Path.GetFileName(Path.GetDirectoryName(package)));
                Directory.CreateDirectory(feed);
                ZipFile.CreateFromDirectory(package, Path.Combine(feed, Path.GetFileName(package) + ".nupkg"));
            }
            File.Copy(Path.Combine(sample, "state.json"), Path.Combine(data, "state.json"));

            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            ServerUrl = "http://api.deploy.localhost:" + port + "/";
            _server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("node", "\"" + Path.Combine(top, "stubs", "server", "server.js") + "\" " + port + " \"" + data + "\"") { UseShellExecute = false });
            WaitFor(() => _http.GetAsync(ServerUrl).Result.IsSuccessStatusCode);

            // The program folder: the built service, as mono-service starts it (README).
            string programFolder = Path.Combine(data, "prog");
            Directory.CreateDirectory(programFolder);
            foreach (string file in Directory.GetFiles(bin).Where(x => x.EndsWith(".dll") || Path.GetFileName(x).StartsWith("DeploymentClient.exe")))
                File.Copy(file, Path.Combine(programFolder, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(programFolder, "domainName"), "deploy.localhost:" + port);
            File.WriteAllText(Path.Combine(programFolder, "guid"), ComputerUID);
            var service = new System.Diagnostics.ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(data, "service.lock") + " DeploymentClient.exe") { UseShellExecute = false, WorkingDirectory = programFolder };
            // The service empties its temp folder.
            service.EnvironmentVariables["TMPDIR"] = Directory.CreateDirectory(Path.Combine(data, "tmp")).FullName;
            _service = System.Diagnostics.Process.Start(service);
        }

        internal static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 240; i++)
            {
                try
                {
                    if (condition())
                        return;
                }
                catch (Exception)
                {
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException();
        }

        /// <summary>Waits for the first event the client sent that matches, and returns its data.</summary>
        internal JToken WaitForReceived(string eventName, Func<JToken, bool> match)
        {
            JToken found = null;
            WaitFor(() => (found = JArray.Parse(_http.GetStringAsync(ServerUrl + "received").Result)
                .Where(x => (string)x["event"] == eventName).Select(x => x["data"]).FirstOrDefault(match)) != null);
            return found;
        }

        internal void Emit(string eventName, JToken data)
        {
            JObject body = new JObject(new JProperty("event", eventName), new JProperty("data", data));
            _http.PostAsync(ServerUrl + "emit", new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }

        public void Dispose()
        {
            _service.Kill();
            _server.Kill();
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _service;

        public ServiceTests(ServiceFixture service)
        {
            _service = service;
        }

        private static bool HasPackage(JToken data, string name, string command, string status)
        {
            return data["packages"].Any(x => (string)x["package"]["name"] == name && (string)x["command"]["name"] == command && (string)x["command"]["status"] == status);
        }

        [Fact]
        public void Service_installs_the_assigned_package_and_uninstalls_it_when_the_server_says()
        {
            string lib = Path.Combine(Environment.GetEnvironmentVariable("programdata"), "chocolatey", "lib", "hello");

            _service.WaitForReceived("packageChange", x => HasPackage(x, "hello", "install", "working"));
            JToken installed = _service.WaitForReceived("packageChange", x => HasPackage(x, "hello", "install", "done"))["packages"][0];
            Assert.True(File.Exists(Path.Combine(lib, "hello.nupkg")));

            installed["command"]["name"] = "uninstall";
            installed["command"]["status"] = "pending";
            ((JObject)installed).Remove("temp");
            _service.Emit("packageChange", new JObject(new JProperty("computerUIDs", new JArray(ServiceFixture.ComputerUID)), new JProperty("packages", new JArray(installed))));

            _service.WaitForReceived("packageChange", x => HasPackage(x, "hello", "uninstall", "done"));
            Assert.False(Directory.Exists(lib));
        }

        [Fact]
        public void Service_streams_a_PowerShell_command_back_to_the_server()
        {
            _service.WaitForReceived("computerChange", x => true);
            _service.Emit("psCommand", "Write-Output 'ps test'; Write-Error 'ps failure'");

            _service.WaitForReceived("psStream", x => (string)x["status"] == "failed");
            _service.WaitForReceived("psStream", x => (string)x["type"] == "output" && (string)x["value"] == "ps test");
            _service.WaitForReceived("psStream", x => (string)x["type"] == "error" && ((string)x["value"]).Contains("ps failure"));
        }

        [Fact]
        public void Service_sends_its_log_when_the_server_asks()
        {
            _service.WaitForReceived("computerChange", x => true);
            _service.Emit("logRequest", new JObject(new JProperty("computerUIDs", new JArray(ServiceFixture.ComputerUID))));

            Assert.Contains("Sending log...", (string)_service.WaitForReceived("systemInfoChange", x => x["dpLog"] != null)["dpLog"]);
        }
    }
}
