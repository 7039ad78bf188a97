using Deployment_Client.Components;
using Deployment_Client.Models;
using Xunit;

namespace DeploymentClient.Tests
{
    public class StringHelperTests
    {
        [Theory]
        [InlineData("1.2", "1.2.0", 0)]
        [InlineData("1.10", "1.9", 1)]
        [InlineData("2.0.1", "2.1", -1)]
        [InlineData("3", "2.99.99", 1)]
        public void CompareGoesNumericallyPartByPart(string a, string b, int expected)
        {
            Assert.Equal(expected, StringHelper.VersionFunctions.Compare(a, b));
            Assert.Equal(-expected, StringHelper.VersionFunctions.Compare(b, a));
        }

        [Theory]
        [InlineData("10.2.1.4455 (x64)", 4, "10.2.1.4455")]
        [InlineData("Build 5.1.22621.1.7", 4, "5.1.22621.1")]
        [InlineData("v7 (2019)", 4, "7")]
        [InlineData("no version", 4, "no version")]
        public void GetVersionFromStringTakesFirstVersionNumber(string text, int parts, string expected)
        {
            Assert.Equal(expected, StringHelper.GetVersionFromString(text, parts));
        }

        [Fact]
        public void NormalizedApplicationVersionHasThreeParts()
        {
            Assert.Equal("7.4.1", new Application { name = "PowerShell", version = "7.4.1.500 (x64)" }.GetNormalizedVersion());
        }
    }
}
