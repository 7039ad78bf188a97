using System;
using System.IO;
using System.Reflection;

namespace Components
{
    /// <summary>
    /// Appends timestamped lines to a log file beside the executing assembly. Every failure while
    /// writing is swallowed, so logging never throws to the caller.
    /// </summary>
    public class Logging
    {
        private string programPath { get; set; }

        private FileInfo logFileInfo { get; set; }

        private string logFileName = "dphlog.txt";

        public Logging()
        {
            programPath = GetProgramFolderPath();
        }

        /// <summary>
        /// Write input value to log file
        /// </summary>
        /// <param name="textToWrite"></param>
        public void WriteToLog(string textToWrite)
        {
            // Rebuilt on every write, so GetLogText returns "" until this instance has written at
            // least once.
            logFileInfo = new FileInfo(programPath + logFileName);

            // Write to log file.
            try
            {
                // Create directory if not exists
                if (!Directory.Exists(Path.GetDirectoryName(logFileInfo.FullName)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logFileInfo.FullName));
                }

                // If log file is larger than 1,5Mb, delete log file and create new.
                if (logFileInfo.Exists && logFileInfo.Length >= 1548576)
                {
                    // Old entries are not kept; after the delete, the next line starts a new file.
                    logFileInfo.Delete();
                }

                using (StreamWriter sw = new StreamWriter(logFileInfo.FullName, true))
                {
                    sw.WriteLine(DateTime.Now.ToString() + " " + textToWrite);
                }
            }
            catch (Exception)
            {
            }
        }

        //Get textLog
        internal string GetLogText()
        {
            if (logFileInfo != null)
                return File.ReadAllText(logFileInfo.FullName);
            else return "";
        }

        /// <summary>
        /// Get path where exe is located
        /// </summary>
        /// <returns></returns>
        internal string GetProgramFolderPath()
        {
            try
            {
                // The trailing backslash lets a file name be appended directly.
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
            }
            catch (Exception)
            {

            }
            // With an empty folder the log path is relative and resolves against the current
            // working directory.
            return "";
        }
    }
}
