/*
 * Runs requests against a local server over the named pipe "DeploymentCommand". Each request opens
 * a new connection and writes one JSON message as a single line. It then reads JSON lines until a
 * message named ":end:" arrives, the stream closes, or a read fails. SendCommand is the shared
 * transport, and SendCocoCommand and IsServerOnline build requests and collect replies through its
 * callback. Connection timeouts and other errors are swallowed, so callers only see empty or
 * default results.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Deployment_Client.Models;
using Newtonsoft.Json;
using PipeMessage = Deployment_Client.Models.PipeMessage;

namespace Deployment_Client
{
    class PipeService
    {
        private static readonly string endName = ":end:";
        private static async Task Send(StreamWriter writer, PipeMessage message)
        {
            // CRLF is stripped so the message stays on one line, because the receiving side splits
            // messages by line.
            await writer.WriteLineAsync(JsonConvert.SerializeObject(message).Replace("\r\n", ""));
            await writer.FlushAsync();
        }
        internal static async Task<ExeInfo> SendCocoCommand(string command, Action<string> onLog)
        {
            string response = "";
            await SendCommand(new PipeMessage
            {
                name = "chocoCommand",
                data = command
            },
            (pipeMessage) =>
            {
                // If several exeInfo messages arrive, only the last one is kept, while execLog
                // lines are forwarded to onLog as they come in.
                if (pipeMessage.name == "exeInfo")
                {
                    response = pipeMessage.data;
                    return;
                }
                if(pipeMessage.name == "execLog")
                {
                    onLog(pipeMessage.data);
                }
            });
            // No exeInfo reply, a timeout or a failure all leave response empty and return a
            // default ExeInfo instead of null.
            if (!string.IsNullOrEmpty(response))
            {
                return JsonConvert.DeserializeObject<ExeInfo>(response);
            }
            return new ExeInfo();
        }
        internal static async Task SendCommand(PipeMessage message, Action<PipeMessage> onReceive,  int connectionTimeout = 1000)
        {
            try
            {
                using (var pipeClient = new NamedPipeClientStream(".", "DeploymentCommand", PipeDirection.InOut, PipeOptions.None))
                {
                    if (!pipeClient.IsConnected)
                    {
                        // The timeout is in milliseconds, and when it expires the TimeoutException
                        // is caught below, so onReceive is never called.
                        await pipeClient.ConnectAsync(connectionTimeout);
                    }
                    using (StreamReader reader = new StreamReader(pipeClient))
                    using (StreamWriter writer = new StreamWriter(pipeClient))
                    {
                        await Send(writer, message);
                        while (true)
                        {
                            try
                            {
                                var response = await reader.ReadLineAsync();
                                // A null line means the server closed its end of the pipe.
                                if (response == null)
                                {
                                    break;
                                }

                                var pipeMessage = JsonConvert.DeserializeObject<PipeMessage>(response);
                                if (pipeMessage.name == endName) { break; }
                                onReceive(pipeMessage);
                            }
                            catch (Exception ex)
                            {
                                // A malformed line or an exception thrown by onReceive ends the
                                // read loop, and it is logged instead of rethrown.
                                Components.Log.Write("SendCommand: " + ex);
                                break;
                            }
                        }
                    }
                    if (pipeClient.IsConnected)
                    {
                        pipeClient.Close();
                    }
                }
            }
            catch (TimeoutException)
            {
            }
            catch (Exception e)
            {
                Components.Log.Write(e.ToString());
            }
        }
        internal static async Task<bool> IsServerOnline()
        {
            string response = "";
            await SendCommand(new PipeMessage
            {
                name = "ping"
            },
            (pipeMessage) =>
            {
                response = pipeMessage.name;
            });
            // response holds the name of the last message before ":end:", so any later reply after
            // "pong" or a timeout gives false.
            return response == "pong";
        }
    }
}
