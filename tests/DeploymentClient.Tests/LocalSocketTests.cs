using Deployment_Client;
using Deployment_Client.Components;
using Deployment_Client.Fluent;
using Deployment_Client.Helpers;
using Deployment_Client.Models;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace DeploymentClient.Tests
{
    public class LocalSocketTests
    {
        [Fact]
        public void DoesPackageExist_finds_a_package_installed_here_through_the_local_nuget_server()
        {
            // The test's bin folder also holds LocalNugetServer.exe.
            string bin = Path.GetDirectoryName(typeof(LocalSocketTests).Assembly.Location);
            // No domain: the service's own Settings then make no connection check.
            File.WriteAllText(Settings.GetProgramFolderPath() + "domainName", "");
            string dir = Path.Combine(bin, "lan");
            // Cleared so that a package or authKey from an earlier run does not linger.
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(Path.Combine(dir, "pkg"));
            File.WriteAllText(Path.Combine(dir, "pkg", "lanpkg.nuspec"), "<package><metadata><id>lanpkg</id><version>1.0.0</version></metadata></package>");
            ZipFile.CreateFromDirectory(Path.Combine(dir, "pkg"), Path.Combine(dir, "lanpkg.1.0.0.nupkg"));
            string hash = RemotePackageService.GetFileHash(Path.Combine(dir, "lanpkg.1.0.0.nupkg"));
            // This installs through the real choco, so the test needs choco on PATH and the rights
            // to install.
            Assert.True(Process.StartProcess("choco", "install lanpkg --version=1.0.0 --source=\"" + dir + "\" -y"));

            Choco choco = new Choco();
            // The remote entry carries the hash by which the local list is matched after
            // UpdateChocoPackageList.
            choco._lists.InstalledRemote.AddSync(new ServerPackageExtended(new ServerPackage
            {
                Package = new Package { Name = "lanpkg" },
                Version = new Version { version = "1.0.0", PackageHash = hash },
                Source = new Source { Uid = "source" },
                Command = new Command { Name = "install", Status = "done" }
            }));
            choco.UpdateChocoPackageList();
            Assert.True(choco._lists.InstalledLocal.Exists(hash));

            // The LocalNugetServer, started as the service starts it: in the program folder, whose authKey holds the domain key.
            File.WriteAllText(Path.Combine(dir, "authKey"), "{\"authKey\":\"auth\",\"domainKey\":\"lan\"}");
            // Run under mono with dir as the working directory, which makes dir its program
            // folder.
            var server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", Path.Combine(bin, "LocalNugetServer.exe")) { UseShellExecute = false, WorkingDirectory = dir });
            try
            {
                // nugetServerStarted is set by hand because the server was started here rather
                // than by the service.
                Settings settings = new Settings(true) { nugetServerStarted = true };
                // WaitFor retries until the server is up. The matching domain key must then find
                // the package.
                ServiceFixture.WaitFor(() => new LocalSocket(choco, settings, new Security(settings) { DomainKey = "lan" }) { InternalIp = "127.0.0.1" }.DoesPackageExist("lanpkg", "1.0.0", hash));
                // With another domain's key the server must refuse the same package.
                Assert.False(new LocalSocket(choco, settings, new Security(settings) { DomainKey = "other" }) { InternalIp = "127.0.0.1" }.DoesPackageExist("lanpkg", "1.0.0", hash));
            }
            finally
            {
                // Killed in finally, so a failed assertion does not leave the server running.
                server.Kill();
            }
        }

        // Sends the file command with the given key and some content, and waits until the listener has handled it.
        private static void SendFile(int port, string key)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(((int)LocalSocket.Commands.SendFile) + "\n" + key + "\ncontent");
                client.GetStream().Write(bytes, 0, bytes.Length);
                // Shutting down the send side marks the end of the content for the listener.
                client.Client.Shutdown(SocketShutdown.Send);
                client.GetStream().ReadTimeout = 10000;
                // The one-byte read blocks until the listener answers or closes, for at most 10
                // seconds. The file check that follows then sees the outcome.
                client.GetStream().Read(new byte[1], 0, 1);
            }
        }

        [Fact]
        public void The_file_command_is_taken_only_with_the_domain_key_of_the_other_commands()
        {
            File.WriteAllText(Settings.GetProgramFolderPath() + "domainName", "");
            // A fixed port: the test fails if anything else holds 45447.
            Settings settings = new Settings(true) { internalSocketPort = 45447 };
            Security security = new Security(settings) { DomainKey = "lan" };
            // Started without the test's context, which would otherwise wait for the listener's loop to end.
            LocalSocket socket = new LocalSocket(null, settings, security);
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            socket.StartListnerTask();
            SynchronizationContext.SetSynchronizationContext(context);
            // The file lands in the current folder.
            string dir = Path.Combine(Path.GetTempPath(), "lanfile");
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            string cwd = System.Environment.CurrentDirectory;
            System.Environment.CurrentDirectory = dir;
            try
            {
                // Keys are salted with the default window, as the listener does.
                SendFile(settings.internalSocketPort, security.SaltSecretWithTime("other"));
                Assert.Empty(Directory.GetFiles(dir));
                SendFile(settings.internalSocketPort, security.SaltSecretWithTime("lan"));
                Assert.Single(Directory.GetFiles(dir));
            }
            finally
            {
                System.Environment.CurrentDirectory = cwd;
                // Stopped in finally so the port is freed for other tests.
                socket.StopListnerTask();
            }
        }

        [Fact]
        public void TestClient_drops_the_computer_that_no_longer_answers_and_keeps_the_others()
        {
            File.WriteAllText(Settings.GetProgramFolderPath() + "domainName", "");
            Settings settings = new Settings(true);
            LocalSocket socket = new LocalSocket(null, settings, new Security(settings)) { InternalIp = "127.0.0.1" };
            // Reflection reads a private field, so renaming _computersOnline breaks this test.
            var online = (BlockingCollection<Computer>)typeof(LocalSocket).GetField("_computersOnline", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(socket);
            // Addresses that nothing in the test run's network namespace answers: the connect times out.
            online.Add(new Computer { Ip = "192.0.2.1" });
            online.Add(new Computer { Ip = "192.0.2.2" });

            // Only the given address is tested; the other entry is left as it is.
            socket.TestClient(IPAddress.Parse("192.0.2.2"));

            Assert.Equal(new[] { "192.0.2.1" }, online.Select(x => x.Ip));
        }
    }
}
