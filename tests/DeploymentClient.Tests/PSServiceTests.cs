using Deployment_Client.Components;
using System.Collections.Generic;
using Xunit;

namespace DeploymentClient.Tests
{
    // Needs stubs/bin (powershell.exe) and the PowerShell dotnet tool (pwsh) on PATH.
    public class PSServiceTests
    {
        private static List<string> Run(string command)
        {
            var calls = new List<string>();
            // Each callback is recorded as status|type|message. Lines arrive with an empty status,
            // and the final call has only a status.
            new PSService().PSStream(command, (status, type, message) => calls.Add(status + "|" + type + "|" + message));
            return calls;
        }

        [Fact]
        public void PSStreamSendsEachOutputLineThenDone()
        {
            // Quotes, the ampersand and the angle brackets check that the command reaches
            // PowerShell unchanged.
            var calls = Run("Write-Output \"it's \"\"quoted\"\" & <piped>\"; Write-Output 'line 2'");

            Assert.Equal(new[] { "|output|it's \"quoted\" & <piped>", "|output|line 2", "done||" }, calls);
        }

        [Fact]
        public void PSStreamSendsErrorLinesAndFailed()
        {
            var calls = Run("Write-Output one; Write-Error boom");

            Assert.Equal(new[] { "|output|one", "|error|Write-Error: boom", "failed||" }, calls);
        }
    }
}
