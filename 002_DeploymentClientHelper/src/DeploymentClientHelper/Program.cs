using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;

namespace DeploymentClientHelper
{
    class Program
    {
        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Replaced for each chocoCommand. Connections are served one at a time, so two queues
        /// never run at once.
        /// </summary>
        private static BlockingCollection<Func<Task>> taskQue;

        private const int HIDE = 0;

        private const int SHOW = 5;

        /// <summary>
        /// Sent after the last message of a reply so the client knows the reply is complete.
        /// </summary>
        private const string endName = ":end:";

        static Program()
        {
            // show exe console if run in debug mode
            if (!Debugger.IsAttached)
            {
                // Runs in the static constructor, so the console is hidden before Main starts.
                var hWnd = GetConsoleWindow();
                ShowWindow(hWnd, HIDE);
            }
        }

        /// <summary>
        /// start server
        /// </summary>
        /// <param name="args"></param>
        private static void Main(string[] args)
        {
            Components.Logging log = new Components.Logging();
            try
            {
                // start pipelistner to recive messages from deployment service
                if (args.Length == 0)
                {
                    StartServer().Wait();
                }
                else if (args[0] == "install")
                {
                    ScheduleHelper sh = new ScheduleHelper();
                    sh.SetSchedule();
                }
                else if (args[0] == "uninstall")
                {
                    ScheduleHelper sh = new ScheduleHelper();
                    sh.DeleteSchedule();
                }
            }
            catch (Exception ex)
            {
                log.WriteToLog(ex.ToString());
                System.Environment.Exit(1);
            }
        }

        /// <summary>
        /// send message
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="message"></param>
        /// <param name="lastMessage"></param>
        /// <returns></returns>
        private static async Task Send(StreamWriter writer, Models.PipeMessage message, bool lastMessage = false)
        {
            // Messages are delimited by lines because the server reads with ReadLine, so the
            // serialized text must not contain CRLF.
            await writer.WriteLineAsync(Newtonsoft.Json.JsonConvert.SerializeObject(message).Replace("\r\n", ""));
            await writer.FlushAsync();
            // last message send end 
            if (lastMessage)
            {
                await Send(writer, new Models.PipeMessage { name = endName });
                await writer.FlushAsync();
            }
        }

        /// <summary>
        /// start pipe ting listner
        /// </summary>
        /// <returns></returns>
        private static async Task StartServer()
        {
            Components.Logging log = new Components.Logging();
            Components.Process proc = new Components.Process();
            PipeSecurity ps = new PipeSecurity();
            bool keepLooping = true;

            // Used for debugging within Visual Studio so current user have access
            if (Debugger.IsAttached)
            {
                // Get identity of the current (run in visual studio identity)
                ps.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Name, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            }

            // Get identity of the domain user that the service runs as with write access
            ps.AddAccessRule(new PipeAccessRule("deploymentclient", PipeAccessRights.ReadWrite, AccessControlType.Allow));

            while (keepLooping)
            {
                try
                {
                    // A new instance is created for each connection and disposed when the
                    // iteration ends, so the next client waits for a fresh instance.
                    using (NamedPipeServerStream pipeServer = new NamedPipeServerStream(
                        "DeploymentCommand",
                        PipeDirection.InOut,
                        100,
                        PipeTransmissionMode.Message,
                        PipeOptions.Asynchronous,
                        4000,
                        4000,
                        ps))
                    {
                        //Large buffers due to logging pipe transfer
                        StreamReader reader = new StreamReader(pipeServer);
                        StreamWriter writer = new StreamWriter(pipeServer);

                        try
                        {
                            // Blocks this thread until a client connects, even though the method
                            // is async.
                            pipeServer.WaitForConnection();
                            // read message from deployment service
                            string text = await reader.ReadLineAsync();

                            if (text != null)
                            {
                                // Malformed JSON throws here and is only logged; the client gets
                                // no reply.
                                Models.PipeMessage message = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.PipeMessage>(text);

                                switch (message.name)
                                {
                                    // answere backt to deployment service
                                    case "ping":
                                        await Send(writer, new Models.PipeMessage { name = "pong" }, true);
                                        break;
                                    case "chocoCommand":
                                        // init choco command que
                                        taskQue = new BlockingCollection<Func<Task>>();
                                        Task tsk = Task.Run(() => StartTaskQue());

                                        // start choco command 
                                        Models.ExeInfo info = proc.ExecuteChocoCommand(message.data,
                                            (logLine) =>
                                            {
                                                try
                                                {
                                                    // log everytime a line is sent in choco command
                                                    taskQue.TryAdd(new Func<Task>(async () => await Send(writer, new Models.PipeMessage { name = "execLog", data = logLine })));
                                                }
                                                catch (Exception ex)
                                                {
                                                    log.WriteToLog(ex.ToString());
                                                }
                                            }
                                        );

                                        // stop task que wait
                                        taskQue.CompleteAdding();
                                        tsk.Wait();

                                        // send execution result info
                                        await Send(writer, new Models.PipeMessage { name = "exeInfo", data = Newtonsoft.Json.JsonConvert.SerializeObject(info).Replace("\r\n","") }, true);
                                        break;
                                    default:
                                        // Unknown names get only the end marker, so the client
                                        // stops waiting.
                                        await Send(writer, new Models.PipeMessage { name = endName });
                                        break;
                                }
                            }
                        }
                        // Catch the exception that is raised if the pipe is broken
                        // or disconnected.
                        catch (Exception ex)
                        {
                            log.WriteToLog(ex.ToString());
                        }
                        finally
                        {
                            // Waits until the client has read everything written before
                            // disconnecting.
                            pipeServer.WaitForPipeDrain();
                            if (pipeServer.IsConnected)
                            {
                                pipeServer.Disconnect();
                            }
                        }
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    keepLooping = false;
                    log.WriteToLog(ex.Message);
                }
                catch (Exception ex)
                {
                    log.WriteToLog(ex.Message.ToString());
                }
            }
        }

        /// <summary>
        /// start task que, so that pipe log will be sent one by one 
        /// </summary>
        private static async Task StartTaskQue()
        {
            try
            {
                foreach (var t in taskQue.GetConsumingEnumerable())
                {
                    await t();
                }
            }
            catch (Exception ex)
            {
                Components.Logging log = new Components.Logging();
                log.WriteToLog(ex.ToString());
            }
        }
    }
}
