/*
 * Runs the program as a Windows service. Starting the service launches a foreground thread that
 * creates the Choco app and blocks on its Start task. Stopping it shuts down the app's multicast
 * server and listener, then joins that thread. App and MainThread are shared by these callbacks
 * and the power handler, which tears down and restarts the websocket connection after a resume
 * from suspend. Main passes a single instance to the service control manager.
 */
using Microsoft.CSharp;
using System;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace Deployment_Client
{
    public class dpservice : ServiceBase
    {
        private System.ComponentModel.IContainer components;

        private Thread MainThread { get; set; }
        private Choco App { get; set; }


        public dpservice()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            this.StartThread();
        }

        protected override void OnStop()
        {
            StopThread();
        }

        protected override void OnPause()
        {
            Components.Log.Write("Service paused");
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Components.Log.Write("Powerstatus changed to: " + powerStatus.ToString());

            switch (powerStatus)
            {
                // This relies on App already being set, and App is only assigned inside the thread
                // started by OnStart.
                case PowerBroadcastStatus.ResumeSuspend:
                    {
                        // Cancel last connect attempt so we make a new one directly after resume by cancel the waiting DELAY time.
                        this.App.connectTaskTokenSource.Cancel();

                        // Reset websocket client
                        this.App.socketFunc.Reset().Wait();

                        // Wait for connect task to finnish
                        this.App.WaitForSocketTaskToFinnish().Wait();


                        // Start new connect task
                        this.App.StartSocketTask();
                        break;
                    }
            }

            // Returns the base result, which by default accepts the power event.
            return base.OnPowerEvent(powerStatus);
        }

        protected override void OnContinue()
        {
            Components.Log.Write("Service continued");
        }

        private void StartThread()
        {
            // App is created and started on this thread rather than in OnStart, so OnStart can
            // return promptly to the service control manager while Start keeps running.
            MainThread = new Thread(() =>
            {
                this.App = new Choco();
                Components.Log.Write("Starting program...");
                this.App.Start().Wait();
                Components.Log.Write("Starting program is done.");
            })
            {
                // A foreground thread keeps the process alive for as long as the app runs.
                IsBackground = false
            };

            MainThread.Start();
        }

        private async void StopThread()
        {
            // MainThread is null if OnStart never ran, and then there is nothing to stop.
            if (MainThread != null)
            {
                try
                {
                    Components.Log.Write("Closing mainthread...");
                    // The server and listener are stopped before Join, because Join blocks until
                    // the thread's Start task has completed.
                    await App.intSocketFunc.multicastServer.Stop();
                    App.intSocketFunc.StopListnerTask();
                    MainThread.Join();
                    MainThread.Abort();
                    Components.Log.Write("Closing mainthread is done.");
                }
                catch (Exception e)
                {
                    Components.Log.Write("Could not close mailthread: " + e.Message);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanHandlePowerEvent = true;
            this.CanPauseAndContinue = true;
            this.ServiceName = "Service1";
        }

        #endregion
    }

    static class Program
    {
        /// <summary>
        /// Hovedpunktet for programmet.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new dpservice()
            };
            // This call blocks until the service stops, and it expects the process to have been
            // launched by the service control manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
