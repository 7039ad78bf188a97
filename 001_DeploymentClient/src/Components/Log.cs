using System;
using System.IO;

namespace Deployment_Client.Components
{
    internal static class Log
    {
        private static readonly object _lock = new object();

        private static string logFileName = "dplog.txt";

        /// <summary>
        /// Write the values, joined with spaces, as one line to the log file
        /// </summary>
        /// <param name="values"></param>
        internal static void Write(params object[] values)
        {
            lock (_lock)
            {
                try
                {
                    FileInfo logFileInfo = new FileInfo(Settings.GetProgramFolderPath() + logFileName);

                    // If log file is larger than 1,5Mb, delete log file and create new.
                    if (logFileInfo.Exists && logFileInfo.Length >= 1548576)
                    {
                        logFileInfo.Delete();
                    }

                    using (StreamWriter sw = new StreamWriter(logFileInfo.FullName, true))
                    {
                        sw.WriteLine(DateTime.Now.ToString() + " " + string.Join(" ", values));
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        //Get textLog
        internal static string GetLogText()
        {
            lock (_lock)
            {
                try
                {
                    return File.ReadAllText(Settings.GetProgramFolderPath() + logFileName);
                }
                catch (Exception)
                {
                }
                return "";
            }
        }
    }
}
