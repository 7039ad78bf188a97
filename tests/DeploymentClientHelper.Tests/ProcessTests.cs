using System.Collections.Generic;
using DeploymentClientHelper.Models;
using Xunit;

namespace DeploymentClientHelper.Tests
{
    // choco is the stand-in stubs/bin/choco, on PATH as tests/run puts it
    public class ProcessTests
    {
        [Theory]
        [InlineData("-v", "1.4.0", 0, true, false)]
        [InlineData("uninstall notinstalled -y", "notinstalled is not installed. Cannot uninstall a non-existent package.", 1, true, false)]
        [InlineData("install notinstalled -y", null, 1, false, true)]
        public void ExecuteChocoCommandReturnsOutputAndStatus(string command, string line, int exitCode, bool successful, bool hasErrors)
        {
            var logged = new List<string>();

            ExeInfo info = new Components.Process().ExecuteChocoCommand(command, logged.Add);

            var expected = line == null ? new string[0] : new[] { line };
            Assert.Equal(expected, info.infoOutput);
            Assert.Equal(expected, logged);
            Assert.Equal(exitCode, info.exitCode);
            Assert.Equal(successful, info.successful);
            Assert.Equal(hasErrors, info.errorOutput.Count > 0);
        }

        // other output keeps the exit code's status, as the choco runs above show
        [Theory]
        [InlineData("Package x v2.0 is newer than the most recent.", true, false)]
        [InlineData("Cannot uninstall a non-existent package.", false, true)]
        public void CheckExecuteCommandStatus(string line, bool successful, bool expected)
        {
            var info = new ExeInfo { infoOutput = new List<string> { line }, successful = successful };

            Assert.Equal(expected, new Components.Process().CheckExecuteCommandStatus(info));
        }
    }
}
