/*
 * Ends any process of one executable that uses too much processor time. Each round it records
 * every such process's total processor time in a per-pid queue and averages against the oldest
 * kept sample. It then forgets pids no longer running and sleeps. It never returns, so it blocks
 * whichever thread calls it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace ALRITRA.Utilities
{
    public static class CPUWatcherThread
    {
        /// <summary>
        /// Forever, every checkInterval (s): samples the processor time of each process of that
        /// name, and ends one whose share of all cores, averaged over a full window of the last
        /// averageInterval (s), passes limit (%).
        /// </summary>
        public static void Watch(string executableName, int limit, int averageInterval, int checkInterval)
        {
            // Checks per window, at least 1: 60 s over 10 s gives 6, and 5 s over 10 s gives 1.
            int windowChecks = Math.Max(1, averageInterval / checkInterval);
            var samples = new Dictionary<int, Queue<KeyValuePair<DateTime, TimeSpan>>>();
            while (true)
            {
                Process[] processes = MemoryWatcherThread.ProcessesOf(executableName);
                foreach (Process process in processes)
                {
                    try
                    {
                        Queue<KeyValuePair<DateTime, TimeSpan>> window;
                        if (!samples.TryGetValue(process.Id, out window))
                        {
                            samples[process.Id] = window = new Queue<KeyValuePair<DateTime, TimeSpan>>();
                        }
                        DateTime now = DateTime.Now;
                        TimeSpan used = process.TotalProcessorTime;
                        window.Enqueue(new KeyValuePair<DateTime, TimeSpan>(now, used));
                        // Once full, the queue holds windowChecks + 1 samples, so each average
                        // spans windowChecks intervals, and the first average comes only then.
                        if (window.Count <= windowChecks)
                        {
                            continue;
                        }
                        KeyValuePair<DateTime, TimeSpan> start = window.Dequeue();
                        // Share of all cores: 30 s of processor time in 60 s on 4 cores is 30000 /
                        // 60000 / 4 * 100 = 12.5 %.
                        double average = (used - start.Value).TotalMilliseconds / (now - start.Key).TotalMilliseconds / Environment.ProcessorCount * 100;
                        if (average > limit)
                        {
                            Logger.info(executableName + " (" + process.Id + ") used " + (int)average + " % CPU over " + averageInterval + " s, over its limit of " + limit + " %. Ending it.");
                            process.Kill();
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.exception("Failed to check the CPU of " + executableName, e);
                    }
                }
                // ToList comes first, since removing keys while enumerating them would throw.
                foreach (int gone in samples.Keys.Except(processes.Select(process => process.Id)).ToList())
                {
                    samples.Remove(gone);
                }
                Thread.Sleep(checkInterval * 1000);
            }
        }
    }
}
