/*
 * Appends time-stamped lines to the local log file, pelnetra.log in the app's folder under the
 * user's local application data (beside update_check.log). Writes are serialised by a lock, and
 * any failure to write is swallowed, so logging never breaks the caller.
 */
using System;
using System.IO;

namespace pelnetra.Infrastructure
{
    public static class LogHelper
    {
        private static readonly object WriteLock = new object();

        private static string LogFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "pelnetra", "pelnetra.log");

        public static void Log(string message)
        {
            try
            {
                lock (WriteLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                    File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
                }
            }
            catch { }
        }
    }
}
