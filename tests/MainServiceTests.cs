/*
 * Runs the main service in-process against a portal process that logs each request it gets into
 * requests.log in its folder. Field initializers capture the console and install an empty service
 * table before the constructor starts the portal, and Dispose stops the service and undoes each of
 * these in turn. Tests start and stop the service through TestSupport and call the static helpers
 * behind the licence check directly. They check portal requests, console text, pipe messages,
 * files and private timers, and Serve lets a test act as the pipe server the service connects to.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using ALRITRA.Service;
using ALRITRA.Utilities;
using Microsoft.Win32.TaskScheduler;
using NamedPipeWrapper;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The main service as its Program starts it, against the portal stand-in, with an empty table
    /// of installed services unless a test fills it. No licence can be had here: what runs behind
    /// the licence check is called directly.
    /// </summary>
    public class MainServiceTests : IDisposable
    {
        private readonly ServiceCode service = new ServiceCode();
        private readonly StringWriter console = TestSupport.CaptureConsole();
        private readonly IDisposable table = TestSupport.ServiceTable();
        private readonly Process portal;
        private readonly string portalFolder;
        private readonly ConcurrentQueue<CS_MessageBlock> received = new ConcurrentQueue<CS_MessageBlock>();

        public MainServiceTests()
        {
            portal = TestSupport.StartPortal(out portalFolder);
        }

        public void Dispose()
        {
            TestSupport.Stop(service);
            TestSupport.ReleaseConsole();
            table.Dispose();
            portal.Kill();
            Directory.Delete(portalFolder, true);
        }

        private string PortalRequests()
        {
            return TestSupport.ReadAllOrEmpty(Path.Combine(portalFolder, "requests.log"));
        }

        /// <summary>
        /// A pipe server of the test's on a channel, whose messages go to received.
        /// </summary>
        private NamedPipeServer<CS_MessageBlock> Serve(string channel)
        {
            var server = new NamedPipeServer<CS_MessageBlock>(channel);
            // ConcurrentQueue lets the pipe handler and the test read and write received at the
            // same time.
            server.ClientMessage += (connection, message) => received.Enqueue(message);
            server.Start();
            return server;
        }

        [Fact]
        public void AKeyRefusedByTheLicenseServerStays()
        {
            string key = Path.Combine(Settings.APP_COMMON_FOLDER, "KEY.bin");
            File.WriteAllText(key, "TEST-KEY");
            try
            {
                TestSupport.Start(service);

                // Checked right after Start, so Start must return only after the activation
                // request was made; the key file must survive the refusal.
                Assert.Contains("/api/license/activate {\"Key\":\"TEST-KEY\"", PortalRequests());
                Assert.True(File.Exists(key));
                Assert.Contains("License valid. 0 days remaining", console.ToString());
            }
            finally
            {
                File.Delete(key);
            }
        }

        [Fact]
        public void StartSendsAHeartbeat()
        {
            TestSupport.Start(service);

            Assert.True(TestSupport.WaitUntil(() => PortalRequests().Contains("/api/heartbeat {\"DeviceUid\":\"" + LicenseLocal.GetUniqueID() + "\"")));
        }

        [Fact]
        public void SavedUpdateDataMakesOneCompletedNotification()
        {
            // The setting is saved before the first start; the two starts must send the completed
            // notice once and clear the setting.
            Settings.saveSetting("UpdateData", "{\"previousVersion\":\"1.0.0\",\"currentVersion\":\"1.2.0\"}");

            TestSupport.Start(service);
            TestSupport.Stop(service);
            TestSupport.Start(service);

            // Exactly one request line, across both starts, may carry the completed status.
            Assert.Single(PortalRequests().Split('\n'), request => request.Contains("\"Status\":\"completed\",\"CurrentVersion\":\"1.2.0\""));
            Assert.Null(Settings.getSettings("UpdateData"));
        }

        [Fact]
        public void AnIntegrityTickTellsThePipeServerTheLicenseIsInvalid()
        {
            double interval = Settings.INTERVAL_INTEGRITY;
            // Shortened so that an integrity tick comes soon, and restored in finally, since
            // Settings is static and read by the other tests.
            Settings.INTERVAL_INTEGRITY = 300;
            // The service connects here as a client on the attack channel.
            NamedPipeServer<CS_MessageBlock> server = Serve(Settings.DEFAULT_ATTACK_MSG_CHANNEL);
            try
            {
                TestSupport.Start(service);

                Assert.True(TestSupport.WaitUntil(() => received.Any(message => message.type == MessageType.LICENSE_INVALID)));
            }
            finally
            {
                Settings.INTERVAL_INTEGRITY = interval;
                server.Stop();
            }
        }

        [Fact]
        public void AnUnlicensedStartStartsAStoppedSupportingService()
        {
            string lockFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock");
            // The nested table replaces the empty one for this block, with one service whose runs
            // TestSupport tracks through lockFile.
            using (TestSupport.ServiceTable(TestSupport.FakeService("Valtarix Watchdog", lockFile)))
            {
                TestSupport.Start(service);

                Assert.True(TestSupport.WaitUntil(() => TestSupport.Runs(lockFile, end: true)));
            }
            // Deleted after the table is put back.
            File.Delete(lockFile);
        }

        [Fact]
        public void AProtectedFolderGetsBaitFilesAndTheIntegrityCheckWritesBackADeletedOne()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            try
            {
                Assert.True(WatcherFolders.AddFolder(folder));
                string[] baitFiles = Directory.GetFiles(folder);
                // There must be more than one file, since the second is deleted next, and all of
                // them must be bait files.
                Assert.True(baitFiles.Length > 1 && baitFiles.All(WatcherFiles.IsBaitFile));

                File.Delete(baitFiles[1]);
                // IsIntact is checked at once, so start(false) must write the file back before it
                // returns.
                IntegrityCheck.start(false);

                Assert.True(WatcherFiles.IsIntact(baitFiles[1]));
            }
            finally
            {
                // Deleting the bait files empties the folder, which Directory.Delete without
                // recursion needs; saving drops the folder from folders.txt.
                WatcherFolders.removeFolder(folder, true, true);
                Directory.Delete(folder);
            }
        }

        [Fact]
        public void UninstallYesSchedulesTheUninstallAndNoSchedulesNone()
        {
            string task = Path.Combine(TaskService.TasksFolder, "Uninstall Valtarix");
            string listed = Path.Combine(portalFolder, "uninstall.txt");
            // Needed before CheckAndSchedule, which posts to the URL this sets.
            UninstallScheduler.PrepareServerURL();

            // The portal answers yes for the device uid written in uninstall.txt and no for
            // anything else.
            File.WriteAllText(listed, LicenseLocal.GetUniqueID());
            UninstallScheduler.CheckAndSchedule();
            Assert.Contains("Command: msiexec.exe /x ", File.ReadAllText(task));

            // The task file is deleted first, so its absence afterwards shows that the no answer
            // scheduled nothing.
            File.Delete(task);
            File.WriteAllText(listed, "another device");
            UninstallScheduler.CheckAndSchedule();
            Assert.False(File.Exists(task));
        }

        [Fact]
        public void TheSimulatorDeletingABaitFileIsLoggedAsAnAttack()
        {
            string lockFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock"), log = Settings.SYSTEM_LOG_FOLDER + "CryptoStopperService.log";
            // Only log text written after this offset counts, so lines from earlier runs cannot
            // match.
            int logged = TestSupport.ReadAllOrEmpty(log).Length;
            Func<string> newLog = () => TestSupport.ReadAllOrEmpty(log).Substring(logged);
            // Runs the service as its own process under mono-service, which keeps its pid in the
            // lock file and runs it in the output folder.
            Process.Start("mono-service", "-l:" + lockFile + " -d:" + TestSupport.OutputFolder + " CryptoStopperService.exe").WaitForExit();
            try
            {
                // Waits for the watcher on the test folder before the simulator runs.
                Assert.True(TestSupport.WaitUntil(() => newLog().Contains("Watching protected folder " + Settings.TEST_FOLDER)));

                TestSupport.StartProgram("CryptoSimSimulator.exe").WaitForExit();

                Assert.True(TestSupport.WaitUntil(() => newLog().Contains("Attack detected: bait file deleted " + Settings.TEST_FOLDER)));
            }
            finally
            {
                string pid = File.ReadAllText(lockFile).Trim();
                // Ends the separate service by the pid in its lock file, then waits until both the
                // file and the process are gone.
                Process.Start("kill", pid).WaitForExit();
                Assert.True(TestSupport.WaitUntil(() => !File.Exists(lockFile) && !TestSupport.Alive(pid)));
            }
        }

        [Fact]
        public void ADriverBatchEndsTheAttackerAndBlacklistsIt()
        {
            string exclusions = Path.Combine(Settings.APP_COMMON_FOLDER, "exclusions.txt"), attacker = Path.Combine(Path.GetTempPath(), "attacker");
            // Only /usr/bin/sleep is excluded; the same program copied to another path is not, so
            // the three processes differ only in path and event.
            File.WriteAllText(exclusions, "/usr/bin/sleep");
            File.Copy("/usr/bin/sleep", attacker, true);
            Process.Start("chmod", "+x " + attacker).WaitForExit();
            Process attacking = Process.Start(attacker, "60"), excluded = Process.Start("/usr/bin/sleep", "60"), elsewhere = Process.Start(attacker, "60");
            NamedPipeServer<CS_MessageBlock> queue = Serve(Settings.DEFAULT_FILEACCESS_MSG_CHANNEL);
            try
            {
                TestSupport.Start(service);
                string baitFile = Directory.GetFiles(Settings.TEST_FOLDER).First(WatcherFiles.IsBaitFile);
                // The first event names a path that is not a bait file and is skipped. The second
                // comes from the excluded program and is spared. Only the third, a delete by the
                // copy, ends a process and blacklists it.
                var batch = new DriverFileAccessEvent
                {
                    Events = new[]
                    {
                        new DriverEvent { ProcessId = (UInt64)elsewhere.Id, DevicePath = baitFile + ".txt", type = IRPTypes.IRP_WRITE },
                        new DriverEvent { ProcessId = (UInt64)excluded.Id, DevicePath = baitFile, type = IRPTypes.IRP_WRITE },
                        new DriverEvent { ProcessId = (UInt64)attacking.Id, DevicePath = baitFile, type = IRPTypes.IRP_DELETE }
                    }.ToList()
                };

                // Pushed again until the service's client, which connects in its own time, gets it.
                Assert.True(TestSupport.WaitUntil(() => { queue.PushMessage(batch); return attacking.WaitForExit(200); }));
                // The last update must hold the ended pid and end in the 0 that closes the list.
                Assert.True(TestSupport.WaitUntil(() => received.OfType<DriveBlackListUpdateMessage>().Any()));
                var blackList = received.OfType<DriveBlackListUpdateMessage>().Last().BlackList;
                Assert.Contains((UInt64)attacking.Id, blackList);
                Assert.Equal(0UL, blackList.Last());
                // Neither the spared nor the skipped process may be ended.
                Assert.False(excluded.HasExited || elsewhere.HasExited);
            }
            finally
            {
                queue.Stop();
                // attacking has already ended; the other two are ended here.
                excluded.Kill();
                elsewhere.Kill();
                File.Delete(exclusions);
            }
        }

        [Fact]
        public void StopStopsDetectionAndTheTimers()
        {
            NamedPipeServer<CS_MessageBlock> queue = Serve(Settings.DEFAULT_FILEACCESS_MSG_CHANNEL);
            try
            {
                TestSupport.Start(service);
                // Under Mono a client's connection can be counted a moment before it is made.
                Assert.True(TestSupport.WaitUntil(() => queue._connections.Count > 0));
                // A further pause, so the message sent on Stop reaches a connection that really
                // exists.
                System.Threading.Thread.Sleep(2000);

                TestSupport.Stop(service);

                // Stop must tell the driver side to stop detection.
                Assert.True(TestSupport.WaitUntil(() => received.Any(message => message.type == MessageType.StopDriverFileAccessDetection)));
                foreach (string timer in new[] { "_integrityTimer", "_websocketTimer", "_uninstallCheckTimer" })
                {
                    // The timers are private fields, read by reflection; each must be disabled
                    // after Stop.
                    Assert.False(((Timer)typeof(ServiceCode).GetField(timer, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service)).Enabled);
                }
            }
            finally
            {
                queue.Stop();
            }
        }
    }
}
