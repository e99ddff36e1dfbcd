/*
 * Each level method funnels into Write, which stamps the local time to the millisecond and a level
 * tag, then appends one line.
 */
using System;
using System.IO;

namespace FenraRa.Launcher.Core
{
    /// <summary>
    /// Log file of the launcher, one per day in LauncherConfig.LogDir. Writing never throws: it is
    /// called from the global error handlers.
    /// </summary>
    public static class Logger
    {
        private static readonly object Sync = new object();

        /// <summary>
        /// Fixed once, when the class is first used, so a run that passes midnight keeps writing to
        /// the earlier day's file.
        /// </summary>
        public static string CurrentFile { get; } = Path.Combine(LauncherConfig.LogDir, "launcher-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");

        public static void Info(string message) { Write("INFO", message); }

        public static void Warn(string message) { Write("AVISO", message); }

        public static void Error(string message) { Write("ERRO", message); }

        /// <summary>
        /// A null exception leaves the message alone; otherwise the exception's full text follows a
        /// colon.
        /// </summary>
        public static void Error(string message, Exception ex) { Write("ERRO", message + (ex == null ? "" : ": " + ex)); }

        private static void Write(string level, string message)
        {
            try
            {
                lock (Sync)
                {
                    // Runs on every write, so a log folder deleted mid-run is recreated.
                    Directory.CreateDirectory(LauncherConfig.LogDir);
                    File.AppendAllText(CurrentFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
