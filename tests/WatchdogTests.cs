/*
 * Checks a service watchdog against real processes. One test gives it a fake service and waits for
 * that service's lock file to show it running, another checks that stopping the watchdog ends its
 * watcher threads, and two start renamed programs and wait for a memory or CPU watcher to end
 * them. Cleanup sits in finally blocks, so a failed wait still stops the watchdog or kills the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ALRITRA.Utilities;
using ALRITRA.Watchdog;
using Xunit;

namespace Security.Tests
{
    public class WatchdogTests
    {
        /// <summary>
        /// A process under a name of its own (a copy of a system program), started through a shell
        /// that ends at once: Mono reads no processor time of its own children.
        /// </summary>
        private static void WatchUntilEnded(string program, string name, string arguments, Action watch)
        {
            // The copy gives the process a name of its own, which is the name the watcher looks
            // for.
            string copy = Path.Combine(Path.GetTempPath(), name);
            File.Copy(program, copy, true);
            Process.Start("chmod", "+x " + copy).WaitForExit();
            string pid;
            // The shell puts the program in the background and echoes its pid through $!, so the
            // first line it prints is the pid of the watched process.
            using (Process shell = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + copy + " " + arguments + " > /dev/null & echo $!\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                pid = shell.StandardOutput.ReadLine();
            }
            // The watcher never returns: it is left to run in the background.
            new Thread(() => watch()) { IsBackground = true }.Start();
            try
            {
                Assert.True(TestSupport.WaitUntil(() => !TestSupport.Alive(pid)));
            }
            finally
            {
                // The kill also runs after a passing wait, so a process that the watcher missed
                // does not outlive the test.
                Process.Start("kill", pid).WaitForExit();
            }
        }

        [Fact]
        public void AStoppedServiceIsStartedAgain()
        {
            string lockFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock");
            using (TestSupport.ServiceTable(TestSupport.FakeService("Valtarix MessageQueueService", lockFile)))
            {
                var watchdog = new ServiceMain();
                TestSupport.Start(watchdog);
                try
                {
                    Assert.True(TestSupport.WaitUntil(() => TestSupport.Runs(lockFile)));
                }
                finally
                {
                    TestSupport.Stop(watchdog);
                    TestSupport.Runs(lockFile, end: true);
                    File.Delete(lockFile);
                }
            }
        }

        [Fact]
        public void StopAbortsTheWatcherThreads()
        {
            // An empty table: the services of this machine's table stay as they are.
            using (TestSupport.ServiceTable())
            {
                var watchdog = new ServiceMain();
                TestSupport.Start(watchdog);
                // The watcher threads are held in a private field, so reflection is the only way
                // to reach them; the cast fails if that field changes type.
                var threads = (List<Thread>)typeof(ServiceMain).GetField("WatcherThreads", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(watchdog);
                Assert.True(threads.Count > 0 && threads.All(thread => thread.IsAlive));

                TestSupport.Stop(watchdog);

                Assert.True(TestSupport.WaitUntil(() => threads.All(thread => !thread.IsAlive)));
            }
        }

        [Fact]
        public void AProcessOverItsMemoryLimitIsEnded()
        {
            WatchUntilEnded("/bin/sleep", "memwatchtest", "60", () => MemoryWatcherThread.Watch("memwatchtest", 0, 200));
        }

        [Fact]
        public void AProcessOverItsCpuLimitIsEnded()
        {
            // The shell loop spins without pause, so the renamed process uses processor time until
            // it is ended.
            WatchUntilEnded("/bin/sh", "cpuwatchtest", "-c 'while :; do :; done'", () => CPUWatcherThread.Watch("cpuwatchtest", 10, 2, 1));
        }
    }
}
