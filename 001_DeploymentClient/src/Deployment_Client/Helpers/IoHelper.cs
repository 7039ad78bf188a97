/*
 * Small file-system helpers that log errors instead of throwing, except GetDirChanged. They append
 * text lines, read a folder's creation or last-write time, and empty a folder recursively.
 */
using System;
using System.IO;
using Deployment_Client.Components;

namespace Deployment_Client.Helpers
{
    internal static class IoHelper
    {
        /// <summary>
        /// Appends one line and creates the file if needed; the writer is disposed on each call, so
        /// the file is not held open between writes.
        /// </summary>
        internal static void WriteToFile(string Path, string TextToWrite)
        {
            try
            {
                using (var sw = new StreamWriter(new FileInfo(Path).FullName, true))
                {
                    sw.WriteLine(TextToWrite);
                }
            }
            catch (Exception e)
            {
                Log.Write(e.Message);
            }
        }

        /// <summary>
        /// Returns the UTC creation time in round-trip "o" format, ending in Z; a missing folder or
        /// an error gives an empty string.
        /// </summary>
        internal static string GetDirCreated(string dir)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(dir);
                if (di.Exists)
                {
                    di.CreationTimeUtc.ToLocalTime();
                    return di.CreationTimeUtc.ToString("o");
                }
            }
            catch (System.Exception e)
            {
                Log.Write("GetDirCreated ERROR: " + e);
            }

            return "";
        }

        /// <summary>
        /// Returns the last-write time in UTC, or null when the folder does not exist; exceptions
        /// from DirectoryInfo are not caught here.
        /// </summary>
        internal static DateTime? GetDirChanged(string dir)
        {
            DirectoryInfo di = new DirectoryInfo(dir);
            if (di.Exists)
                if (di != null)
                {
                    di.LastWriteTimeUtc.ToLocalTime();
                    return di.LastWriteTimeUtc;
                }


            return null;
        }


        /// <summary>
        /// Deletes files first, and descends into subfolders only when every file was deleted, so
        /// one locked file leaves the whole tree below untouched. Each subfolder is emptied
        /// recursively and then removed; the root folder itself is kept. A missing path is caught
        /// by the outer handler and logged.
        /// </summary>
        internal static void ClearFolder(string path)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(path);

                int failedDeletes = 0;
                foreach (FileInfo file in di.GetFiles())
                    try
                    {
                        file.Delete();
                    }
                    catch (System.Exception e)
                    {
                        failedDeletes++;
                        Log.Write("Could not clear folder: " + e.Message);
                    }

                if (failedDeletes == 0)
                    foreach (DirectoryInfo dir in di.GetDirectories())
                        try
                        {
                            ClearFolder(dir.FullName);
                            // The non-recursive Delete succeeds only once the recursive call has
                            // emptied the folder; leftover files make it throw, and that is
                            // logged.
                            dir.Delete();
                        }
                        catch (System.Exception e)
                        {
                            Log.Write("Could not clear folder: " + e.Message);
                        }
            }
            catch
            {
                Log.Write("Could not clear folder (exiting): " + path);
            }
        }
    }
}
