using System;
using System.Text;

namespace Deployment_Client.Components
{
    internal class PSService
    {
        /// <summary>
        /// Run a PowerShell command, stream its output and errors to onStream(status, type, message),
        /// and end with the status "done" or "failed"
        /// </summary>
        /// <param name="command"></param>
        /// <param name="onStream"></param>
        internal void PSStream(string command, Action<string, string, string> onStream)
        {
            // Encoded as Base64 of UTF-16LE, so no quoting can break the command.
            // -OutputFormat Text, as with -EncodedCommand errors are otherwise written as CLIXML
            string encodedCommand = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
            string args = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -OutputFormat Text -EncodedCommand " + encodedCommand;

            var exeInfo = Process.StartProcessWithFeedback("powershell.exe", args, (line) => { onStream(null, "output", line); });

            foreach (string line in exeInfo.errorOutput)
            {
                onStream(null, "error", line);
            }

            onStream(exeInfo.exitCode == 0 ? "done" : "failed", null, null);
        }
    }
}
