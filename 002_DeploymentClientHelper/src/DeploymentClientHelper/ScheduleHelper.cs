using Microsoft.Win32.TaskScheduler;
using System;
using System.Diagnostics;

namespace DeploymentClientHelper
{
    /// <summary>
    /// Adds or removes a root-folder scheduled task that starts this executable at every logon.
    /// </summary>
    class ScheduleHelper
    {
        private string TaskName = "DeploymentClientHelper";

        /// <summary>
        /// schedule task
        /// </summary>
        internal void SetSchedule()
        {
            using (TaskService ts = new TaskService())
            {
                // Create a new task definition and assign properties
                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = "Starting DeploymentClientHelper.exe as user.";

                // Create logon trigger trigger to be sure helper service is started
                td.Triggers.Add(new LogonTrigger());

                // set security context admin 
                td.Principal.GroupId = "S-1-5-32-544";
                td.Principal.RunLevel = TaskRunLevel.Highest;

                // settings
                td.Settings.ExecutionTimeLimit = TimeSpan.Zero;
                td.Settings.StopIfGoingOnBatteries = false;
                td.Settings.DisallowStartIfOnBatteries = false;
                td.Settings.DisallowStartOnRemoteAppSession = false;
                td.Settings.AllowHardTerminate = false;
                td.Settings.RunOnlyIfNetworkAvailable = false;

                // Stores the path of the executable that ran "install"; the file must stay at that
                // path.
                td.Actions.Add(new ExecAction(Process.GetCurrentProcess().MainModule.FileName, null));

                // Register the task in the root folder
                ts.RootFolder.RegisterTaskDefinition(TaskName, td);
            }
        }

        internal void DeleteSchedule()
        {
            using (TaskService ts = new TaskService())
            {
                // Throws if the task does not exist; Main then logs the error and exits with code
                // 1.
                ts.RootFolder.DeleteTask(TaskName, true);
            }
        }
    }
}
