/*
 * Sets up how the Windows service is registered at install time. It builds a process installer and
 * a service installer, then tries to create a local administrator account with a newly generated
 * 14-character password so the service runs as that user. If creating the account returns false,
 * the service runs as LocalSystem instead. Any exception during setup is logged rather than
 * thrown, so the installer object is still constructed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Deployment_Client
{
    /// <summary>
    /// This attribute lets installer tools find this class in the assembly and run it.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller dcServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller dpServiceInstaller;

        public ProjectInstaller()
        {
            try
            {
                // Must run first because it creates the process installer whose Account, Username
                // and Password are assigned below.
                InitializeComponent();

                Components.Settings settings = new Components.Settings(true);

                Components.Security security = new Components.Security(settings);

                string password = security.GeneratePassword(14);

                if (security.CreateLocalWindowsAdminUser(settings.serviceUsername, password))
                {
                    string username = "";

                    // When IsDC() is true the name gets only a leading backslash; otherwise ".\"
                    // marks a local machine account, so a username of svc becomes .\svc.
                    if (settings.IsDC())
                    {
                        username = "\\" + settings.serviceUsername;
                    }
                    else
                    {
                        username = ".\\" + settings.serviceUsername;
                    }

                    dcServiceProcessInstaller.Account = ServiceAccount.User;
                    dcServiceProcessInstaller.Username = username;
                    dcServiceProcessInstaller.Password = password;
                }
                else
                {
                    dcServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
                }
            }
            catch (System.Reflection.ReflectionTypeLoadException e)
            {
                // A type-load failure keeps its real causes in LoaderExceptions, so the message
                // and type of each one are logged.
                foreach (Exception ex in e.LoaderExceptions)
                {
                    Components.Log.Write(ex.Message);
                    Components.Log.Write(ex.GetType().ToString());
                }
            }
            catch (Exception e)
            {
                Components.Log.Write(e.ToString());
            }
        }
        private void dcServiceProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
        {

        }

        private void dpServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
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
            this.dcServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.dpServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // dcServiceProcessInstaller
            // 
            this.dcServiceProcessInstaller.Password = null;
            this.dcServiceProcessInstaller.Username = null;
            this.dcServiceProcessInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.dcServiceProcessInstaller_AfterInstall);
            // 
            // dpServiceInstaller
            // 
            this.dpServiceInstaller.Description = "Deployment client";
            this.dpServiceInstaller.DisplayName = "Deployment client";
            this.dpServiceInstaller.ServiceName = "DeploymentClient";
            this.dpServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.dpServiceInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.dpServiceInstaller_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.dcServiceProcessInstaller,
            this.dpServiceInstaller});
        }

        #endregion
    }
}
