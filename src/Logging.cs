using System;
using System.Diagnostics;
using System.IO;

namespace ZenleNix
{
    /// <summary>
    /// Appends time-stamped lines to the log file; several threads may log at once.
    /// </summary>
    static class Logging
    {
        private static readonly object lockObj = new object();

        public static string LogPath { get; set; } = Path.Combine(Path.GetTempPath(),
            "ZenleNix-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Process.GetCurrentProcess().Id + ".log");

        public static void Log(string message)
        {
            lock (lockObj)
            {
                File.AppendAllText(LogPath, DateTime.Now.ToString("o") + " " + message + Environment.NewLine);
            }
        }
    }
}
