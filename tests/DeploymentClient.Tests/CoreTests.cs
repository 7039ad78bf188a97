using Deployment_Client.Components;
using Deployment_Client.Helpers;
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace DeploymentClient.Tests
{
    public class CoreTests
    {
        [Fact]
        public void LogWritesValuesAsOneLineAndRestartsPastTheSize()
        {
            // The log file is filled past its size limit, so the next write has to start a fresh
            // file. A single line afterwards proves that restart.
            File.WriteAllText(Path.Combine(Settings.GetProgramFolderPath(), "dplog.txt"), new string('x', 1548576));

            // Values of any type are joined with spaces after the line's prefix. The exception is
            // written through its ToString.
            Log.Write("Write:", 2, false, new Exception("boom"));

            string[] lines = Log.GetLogText().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Single(lines);
            Assert.EndsWith(" Write: 2 False System.Exception: boom", lines[0]);
        }

        // Bytes 52 to 66 hold 31 + 24^24 (24^24 = 3^24 * 2^72, 3^24 = 0x41C21CB8E1 from byte 52 + 9):
        // base 24 digits 1, twenty-two 0s, 1, 7 = "C", "B"..., "C", "K" (digits "BCDFGHJKMPQRTVWXY2346789"). In the newer format (bit 3 of byte 66)
        // the first digit, 1, is dropped and places "N" at index 1.
        [Theory]
        [InlineData(0x00, "CBBBB-BBBBB-BBBBB-BBBBB-BBBCK")]
        [InlineData(0x08, "BNBBB-BBBBB-BBBBB-BBBBB-BBBCK")]
        public void KeyDecoderDecodesDigitalProductId(byte byte66, string expected)
        {
            byte[] id = new byte[164];
            id[52] = 31;
            new byte[] { 0xE1, 0xB8, 0x1C, 0xC2, 0x41 }.CopyTo(id, 61);
            // Only byte 66 changes between the two cases.
            id[66] = byte66;

            // This writes under HKLM, so the test needs rights to that key. The previous value is
            // put back in finally.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                object before = key.GetValue("DigitalProductId");
                try
                {
                    key.DeleteValue("DigitalProductId", false);
                    // With no value present, the decoder returns "" rather than throwing.
                    Assert.Equal("", KeyDecoder.GetWindowsProductKeyFromRegistry());

                    key.SetValue("DigitalProductId", id, RegistryValueKind.Binary);
                    Assert.Equal(expected, KeyDecoder.GetWindowsProductKeyFromRegistry());
                }
                finally
                {
                    if (before != null) key.SetValue("DigitalProductId", before, RegistryValueKind.Binary);
                    else key.DeleteValue("DigitalProductId", false);
                }
            }
        }

        // A domainName file ends with a line break; the proxy file carries a uri and a port; the
        // connection check is skipped, so https is taken.
        [Fact]
        public void SettingsReadTheDomainNameAndProxyFiles()
        {
            string folder = Settings.GetProgramFolderPath();
            // The domainName file belongs to the shared program folder, so its content is saved
            // here and restored afterwards.
            string before = File.Exists(folder + "domainName") ? File.ReadAllText(folder + "domainName") : null;
            File.WriteAllText(folder + "domainName", "deploy.example\r\n");
            File.WriteAllText(folder + "proxy", "{\"uri\":\"127.0.0.1\",\"port\":3128}");
            try
            {
                Settings settings = new Settings(true);

                Assert.Equal("https://api.deploy.example/", settings.BaseURL);
                // A proxy uri without a scheme comes out as http, with the port taken from the
                // file.
                Assert.Equal(new Uri("http://127.0.0.1:3128/"), settings.proxy?.Address);
            }
            finally
            {
                File.Delete(folder + "proxy");
                if (before != null) File.WriteAllText(folder + "domainName", before);
                else File.Delete(folder + "domainName");
            }
        }

        // The package in the nugets folder is a valid .nupkg, but not chocolatey 1.4.0's own.
        [Fact]
        public void DowngradeChocoInstallsNoPackageWithAWrongHash()
        {
            string nugets = Path.Combine(Settings.GetProgramFolderPath(), "nugets");
            Directory.CreateDirectory(nugets);
            using (ZipArchive zip = ZipFile.Open(Path.Combine(nugets, "chocolatey.1.4.0.nupkg"), ZipArchiveMode.Create))
            using (StreamWriter nuspec = new StreamWriter(zip.CreateEntry("chocolatey.nuspec").Open()))
                nuspec.Write("<package><metadata><id>chocolatey</id><version>1.4.0</version></metadata></package>");
            try
            {
                Assert.False(ChocolateyBootstrapper.DowngradeChoco("http://127.0.0.1:9/"));
                // This lib folder would exist if the rejected package had been installed.
                Assert.False(Directory.Exists(Path.Combine(Environment.GetEnvironmentVariable("programdata"), "chocolatey", "lib", "chocolatey")));
            }
            finally
            {
                Directory.Delete(nugets, true);
            }
        }
    }
}
