/*
 * Appends lines, each prefixed with the current local time, to a log file in the working
 * directory; every failure is silently ignored.
 */
using System;
using System.IO;

namespace Components
{
    public class Logging
    {
        public void WriteToLog(string textToWrite)
        {
            FileInfo logFile = new FileInfo(Environment.CurrentDirectory + @"\updatehelperlog.txt");

            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(logFile.FullName))) Directory.CreateDirectory(Path.GetDirectoryName(logFile.FullName));
                // Once the file reaches 1548576 bytes it is deleted, so this append starts a fresh
                // file.
                if (logFile.Exists && logFile.Length >= 1548576) logFile.Delete();

                using (StreamWriter writer = new StreamWriter(logFile.FullName, true))
                {
                    writer.WriteLine(DateTime.Now + " " + textToWrite);
                }
            }
            catch (Exception) { }
        }
    }
}
