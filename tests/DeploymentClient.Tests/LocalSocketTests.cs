using Deployment_Client;
using Deployment_Client.Components;
using Deployment_Client.Fluent;
using Deployment_Client.Helpers;
using Deployment_Client.Models;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace DeploymentClient.Tests
{
    public class LocalSocketTests
    {
        [Fact]
        public void DoesPackageExist_finds_a_package_installed_here_through_the_local_nuget_server()
        {
            string bin = Path.GetDirectoryName(typeof(LocalSocketTests).Assembly.Location);
            // No domain: the service's own Settings then make no connection check.
            File.WriteAllText(Settings.GetProgramFolderPath() + "domainName", "");
            string dir = Path.Combine(bin, "lan");
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(Path.Combine(dir, "pkg"));
            File.WriteAllText(Path.Combine(dir, "pkg", "lanpkg.nuspec"), "<package><metadata><id>lanpkg</id><version>1.0.0</version></metadata></package>");
            ZipFile.CreateFromDirectory(Path.Combine(dir, "pkg"), Path.Combine(dir, "lanpkg.1.0.0.nupkg"));
            string hash = RemotePackageService.GetFileHash(Path.Combine(dir, "lanpkg.1.0.0.nupkg"));
            Assert.True(Process.StartProcess("choco", "install lanpkg --version=1.0.0 --source=\"" + dir + "\" -y"));

            Choco choco = new Choco();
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
            var server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", Path.Combine(bin, "LocalNugetServer.exe")) { UseShellExecute = false, WorkingDirectory = dir });
            try
            {
                Settings settings = new Settings(true) { nugetServerStarted = true };
                ServiceFixture.WaitFor(() => new LocalSocket(choco, settings, new Security(settings) { DomainKey = "lan" }) { InternalIp = "127.0.0.1" }.DoesPackageExist("lanpkg", "1.0.0", hash));
                Assert.False(new LocalSocket(choco, settings, new Security(settings) { DomainKey = "other" }) { InternalIp = "127.0.0.1" }.DoesPackageExist("lanpkg", "1.0.0", hash));
            }
            finally
            {
                server.Kill();
            }
        }
    }
}
