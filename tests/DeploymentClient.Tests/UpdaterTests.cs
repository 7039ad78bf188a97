using Deployment_Client.Components;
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
    }
}
