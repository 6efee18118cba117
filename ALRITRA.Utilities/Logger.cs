using System;
using System.IO;
using System.Reflection;

namespace ALRITRA.Utilities
{
    /// <summary>
    /// Time-stamped log lines, to the console and into one log file per program in
    /// Settings.SYSTEM_LOG_FOLDER.
    /// </summary>
    public static class Logger
    {
        private static readonly object fileLock = new object();
        private static readonly string programName = Assembly.GetEntryAssembly()?.GetName().Name ?? "ALRITRA";
        private static readonly string logFile = Path.Combine(Settings.SYSTEM_LOG_FOLDER, programName + ".log");

        public static void info(string message)
        {
            write("INFO", message);
        }

        public static void error(string message)
        {
            write("ERROR", message);
        }

        public static void exception(string message, Exception e)
        {
            write("ERROR", message + " : " + e);
        }

        /// <summary>
        /// Marks the start of a run in the log: program, version, machine and platform.
        /// </summary>
        public static void LogHeader()
        {
            info("==================================================");
            info(programName + " " + Assembly.GetEntryAssembly()?.GetName().Version + " on " + Environment.MachineName + " (" + Environment.OSVersion + ")");
            info("==================================================");
        }

        private static void write(string level, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message;
            Console.WriteLine(line);
            lock (fileLock)
            {
                try
                {
                    Directory.CreateDirectory(Settings.SYSTEM_LOG_FOLDER);
                    File.AppendAllText(logFile, line + Environment.NewLine);
                }
                catch (Exception)
                {
                    // The console line stands when the log folder can't be written.
                }
            }
        }
    }
}
