using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace ALRITRA.Utilities
{
    public static class MemoryWatcherThread
    {
        /// <summary>
        /// Forever, each interval (ms): each process of that name whose working set passes limit
        /// (MB) is ended; its service watcher then starts it again.
        /// </summary>
        public static void Watch(string executableName, int limit, int interval)
        {
            while (true)
            {
                foreach (Process process in ProcessesOf(executableName))
                {
                    try
                    {
                        if (process.WorkingSet64 > limit * 1024L * 1024L)
                        {
                            Logger.info(executableName + " (" + process.Id + ") uses " + process.WorkingSet64 / (1024 * 1024) + " MB, over its limit of " + limit + " MB. Ending it.");
                            process.Kill();
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.exception("Failed to check the memory of " + executableName, e);
                    }
                }
                Thread.Sleep(interval);
            }
        }

        /// <summary>
        /// The processes of an executable: by process name (a path, at times, under Mono) and, under
        /// Mono, where a managed program is named after the runtime, by the executable on its
        /// command line.
        /// </summary>
        internal static Process[] ProcessesOf(string executableName)
        {
            return Process.GetProcesses().Where(process => isOf(process, executableName)).ToArray();
        }

        private static bool isOf(Process process, string executableName)
        {
            try
            {
                return Path.GetFileName(process.ProcessName) == executableName || File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0').Any(argument => Path.GetFileName(argument) == executableName + ".exe");
            }
            catch (Exception)
            {
                // The process ended meanwhile, or the platform has no /proc.
                return false;
            }
        }
    }
}
