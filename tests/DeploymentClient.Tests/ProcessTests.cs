using System;
using System.Collections.Generic;
using System.IO;
using Deployment_Client.Components;
using Xunit;
using Process = Deployment_Client.Components.Process;

namespace DeploymentClient.Tests
{
    public class ProcessTests
    {
        // The script prints "seen" only if its first line reached onLog while it was still running.
        [Theory]
        [InlineData(0)]
        [InlineData(3)]
        public void StartProcessWithFeedbackStreamsLinesAndGivesExitCode(int exitCode)
        {
            string flag = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var lines = new List<string>();
            // The script waits up to 50 times 0.1 seconds for the flag file, which onLog writes on
            // seeing "one". "seen" therefore proves that lines are delivered while the process
            // runs, not after it exits.
            string script = "echo one; echo err >&2; i=0; while [ ! -f " + flag + " ] && [ $i -lt 50 ]; do sleep 0.1; i=$((i+1)); done; " +
                "[ -f " + flag + " ] && echo seen; exit " + exitCode;

            var info = Process.StartProcessWithFeedback("sh", "-c \"" + script + "\"", line =>
            {
                lines.Add(line);
                if (line == "one") File.WriteAllText(flag, "");
            });

            Assert.Equal(new[] { "one", "seen" }, lines);
            // The stderr line reaches only errorOutput, never onLog or infoOutput.
            Assert.Equal(lines, info.infoOutput);
            Assert.Equal(new[] { "err" }, info.errorOutput);
            Assert.Equal(exitCode, info.exitCode);
            Assert.Equal(exitCode == 0, info.successful);
            File.Delete(flag);
        }

        // A failed or unstartable command is logged without its arguments, which may hold a password.
        [Fact]
        public void StartProcessLogsNoArgumentsOfAFailedCommand()
        {
            Assert.False(Process.StartProcess("sh", "-c \"exit 3\" secret-one"));
            Assert.False(Process.StartProcess("no-such-program", "secret-two"));
            Assert.False(Process.StartProcessWithFeedback("no-such-program", "secret-three", line => { }).successful);

            string log = Log.GetLogText();
            Assert.Contains("Command failed: sh exit code 3", log);
            Assert.Contains("Command failed: no-such-program Win32Exception", log);
            // The whole log text is searched, so no line may carry the arguments.
            Assert.DoesNotContain("secret", log);
        }
    }
}
