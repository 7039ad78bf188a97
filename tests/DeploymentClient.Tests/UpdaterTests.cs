using Deployment_Client.Components;
using System.IO;
using Xunit;

namespace DeploymentClient.Tests
{
    public class UpdaterTests
    {
        // The built service is version 1.0.0 (Directory.Build.props); null: the server has no version to give.
        [Theory]
        [InlineData("1.0.0", false)]
        [InlineData("1.0.1", true)]
        [InlineData(null, false)]
        public void IsUpdateAvailable_when_the_server_gives_another_version(string served, bool expected)
        {
            string asked = null;
            using (SecurityTests.Serve((request, body) => { asked = request.RawUrl; return served; }, out string baseUrl))
            {
                Settings settings = new Settings(true) { BaseURL = baseUrl };

                Assert.Equal(expected, new Updater(settings).IsUpdateAvailable());
                Assert.Equal("/dpc//version", asked);
            }
        }

        // The update helper downloads, the new service does not (401): nothing is started.
        [Fact]
        public void Update_starts_no_helper_when_a_download_fails()
        {
            using (SecurityTests.Serve((request, body) => request.RawUrl == "/dpc//updater/download" ? "helper" : null, out string baseUrl))
            {
                Settings settings = new Settings(true) { BaseURL = baseUrl };
                int logged = Log.GetLogText().Length;
                try
                {
                    new Updater(settings).Update();

                    Assert.DoesNotContain("Starting ", Log.GetLogText().Substring(logged));
                }
                finally
                {
                    File.Delete(Settings.GetProgramFolderPath() + "serviceupdatehelper.exe");
                    File.Delete(Settings.GetProgramFolderPath() + "update.exe");
                }
            }
        }
    }
}
