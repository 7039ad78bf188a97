using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using UpdaterHelper;
using Xunit;

namespace UpdateHelper
{
    public class UHTests
    {
        // Stopping and starting the service are Windows host work and fail here; the kill between
        // them is what runs.
        [Fact]
        public void OnlyRestartKillsTheProcessNamedByTheFirstServiceArgument()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Process Start(string name)
            {
                File.Copy("/bin/sleep", Path.Combine(folder, name));
                return Process.Start(new ProcessStartInfo(Path.Combine(folder, name), "60") { UseShellExecute = false });
            }
            string first = "uh" + Process.GetCurrentProcess().Id + "a", second = "uh" + Process.GetCurrentProcess().Id + "b";
            var killed = Start(first);
            var kept = Start(second);

            var uh = Process.Start(new ProcessStartInfo(typeof(UH).Assembly.Location, "onlyrestart=true service=" + first + " service=" + second) { UseShellExecute = false, WorkingDirectory = folder });
            uh.WaitForExit();

            Assert.True(killed.WaitForExit(5000));
            Assert.False(kept.HasExited);
            kept.Kill();
            Directory.Delete(folder, true);
            Assert.Equal(1, uh.ExitCode);
        }

        [Theory]
        [InlineData("to=C:\\a=b.exe", "to", "C:\\a=b.exe")]
        [InlineData("onlyrestart=true", "restart", "")]
        [InlineData("Restart=true", "restart", "")]
        public void GetArgValueGivesWhatFollowsTheFirstEqualsSignOfItsArgument(string argument, string name, string value)
        {
            var args = new Args();
            // Args reads the process's command line; the test puts its own in its place.
            typeof(Args).GetField("ArgArray", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(args, new[] { "UpdateHelper.exe", argument });
            Assert.Equal(value, args.GetArgValue(name));
        }
    }
}
