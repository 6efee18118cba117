/*
 * Runs the protection service's lifetime: OnStart walks a fixed sequence of start-up steps, and
 * OnStop stops attack detection, the named pipe client and the timers. Three System.Timers timers
 * repeat work on pool threads: a portal heartbeat, a license and integrity check that reports
 * license state through the pipe client, and an uninstall check every 15 minutes. Heartbeats,
 * integrity checks, the file system handler and the attack detection holder each run on their own
 * thread. The pipe client and timers are created during start and stopped during stop if they
 * exist.
 */
using NamedPipeWrapper;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using ALRITRA.Utilities;
using ALRITRA.Utilities.PortalServices.WebSocketService;
using Timer = System.Timers.Timer;

namespace ALRITRA.Service
{
    public class ServiceCode : ServiceBase
    {
        /// <summary>
        /// Set only while an integrity thread is inside IntegrityCheck.start; in this class it is
        /// read only by the log line in runIntegrityCheck.
        /// </summary>
        Boolean integrityMutex;
        Boolean websocketThreadMutex;
        Thread heartbeatThread;
        private Timer _integrityTimer, _websocketTimer, _uninstallCheckTimer;
        private NamedPipeClient<CS_MessageBlock> client;
        /// <summary>
        /// Static, so the still-running test in runIntegrityCheck covers every check started in the
        /// process, whether from start-up or from the timer.
        /// </summary>
        private static Thread _integrityThread;
        private static AttackDetection attackDetection;
        private Thread attackDetectionHolderThread;

        public ServiceCode()
        {
            integrityMutex = false;
            // Only cleared on stop; nothing reads it.
            websocketThreadMutex = true;
        }
       

        /// <summary>
        /// Failures in the start steps are logged, not rethrown, so OnStart returns normally and
        /// the service keeps whatever steps finished before the failing one.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Logger.info("ALRITRA service is Boostrapping.");
            base.OnStart(args);
            Logger.info("ALRITRA service base started succeesfully.");
            Logger.info("Proceding to start prechecks");
            try
            {
                // pre checks
                startPrechecks();
            }
            catch (Exception e)
            {
                Logger.exception("Exeption in running the init startPrechecks script", e);
            }
           
        }
       
        
        protected override void OnStop()
        {
            Logger.info("ALRITRA service is preparing stop.");
            Logger.info("Starting stop prechecks.");
            try
            {
                // init service related pre checks
                stopPrechecks();
            }
            catch (Exception e)
            {
                Logger.exception("Exeption in running the init stopPrechecks script", e);
            }

            Logger.info("ALRITRA Service is stopping completely.");
            base.OnStop();
            Logger.info("ALRITRA Service is stop successfull.");
        }

        // Starts all required services before further service operation
        private void startPrechecks()
        {
            // Only key activation and the uninstall checker catch their own errors, so an
            // exception in any other step skips every step after it.
            Logger.info("ALRITRA service starting start prechecks.");

            WatcherFiles.RepairFileTable();

            Logger.info("Checking if need to activate from bin key");
            CheckAndActivateSystemFromBin();
            // Logged after the activation attempt, so the day count already reflects a key just
            // activated from the file.
            Logger.info(string.Format("License valid. {0} days remaining", LicenseLocal.DaysRemaining(true)));
            // Sends First Heartbeat
            InitPortalConnection();

            UpdateNotification.SendingUpgradeCompletedNotificationToPortal();
            initIntegrity();
            SetupCryptoSimTestFolder();
            startFileSystemMessageHandler();
            // init attack detection service
            startAttackDetection();

            // uninstall service
            InitUninstallChecker();
        }
        /// <summary>
        /// Reads a key from KEY.bin in the common app folder, trims surrounding whitespace and
        /// activates it with this machine's unique ID and host name. The file is deleted only after
        /// activation returns without throwing, so a failed activation leaves it for the next
        /// start; a missing file or any activation error is logged at info level and start-up
        /// continues.
        /// </summary>
        private void CheckAndActivateSystemFromBin()
        {
            var path = Path.Combine(Settings.APP_COMMON_FOLDER, "KEY.bin");
            try
            {
                var key = File.ReadAllText(path).Trim();
                LicenseLocal.ActivateKey(
                    key,
                    LicenseLocal.GetUniqueID(),
                    Dns.GetHostName());
                File.Delete(path);
            }
            catch(Exception)
            {
                Logger.info("Failed to read the key in folder. May be the key is not set");
            }
            
        }
        // Stops all required services after further service operation
        private void stopPrechecks()
        {
            Logger.info("ALRITRA service starting stop prechecks.");
            websocketThreadMutex = false;
            TryStopDetection();
            // After a failed start, what was never created is skipped.
            client?.Stop();
            // Timer stop errors are swallowed so the completion log below is still written.
            try
            {
                _uninstallCheckTimer?.Stop();
                _websocketTimer?.Stop();
                _integrityTimer?.Stop();
                
            }
            catch
            {
            }
            Logger.info("ALRITRA service completed stop prechecks.");
        }

        #region initIntegrity
        private void initIntegrity()
        {
            Logger.info("Init message queue for license check");
            // The client is created before the integrity timer because every tick pushes a license
            // message through it; AutoReconnect is set before Start so the client reconnects when
            // the pipe connection drops.
            client = new NamedPipeClient<CS_MessageBlock>(Settings.DEFAULT_ATTACK_MSG_CHANNEL);
            client.AutoReconnect = true;
            client.Start();
            Logger.info("Initilizing integrity check timer");
            _integrityTimer = new Timer();
            _integrityTimer.AutoReset = true;
            _integrityTimer.Interval = Settings.INTERVAL_INTEGRITY;
            _integrityTimer.Enabled = true;
            _integrityTimer.Elapsed += _integrityTimer_Elapsed;
            Logger.info("Integrity check timer initilized");
            Logger.info("Running Integrity for first time");
            // The first run happens now rather than after one interval: with days remaining it
            // runs a full check flagged as not timer-driven, otherwise only the supporting
            // services are checked and started.
            if (LicenseLocal.DaysRemaining(false) > 0)
            {
                runIntegrityCheck(timerCall: false);
            }
            else
            {
                IntegrityCheck.CheckAndStartSupportingServices();
            }
        }
        #endregion
        private void InitPortalConnection()
        {
            Logger.info("Initializing Websocket");
            Logger.info("Initilizing portal heatbeat check timer");
            _websocketTimer = new Timer();
            _websocketTimer.AutoReset = true;
            _websocketTimer.Interval = Settings.WEBSOCKET_HEARTBEAT_INTERVAL;
            _websocketTimer.Enabled = true;
            _websocketTimer.Elapsed += _WebSocketTimer_Elapsed;
            Logger.info("heatbeat check timer initilized");
            // The first heartbeat goes out right away instead of after a full interval.
            SendHeartBeat();
            Logger.info("Sending first heartbeat check");
        }
        private void _WebSocketTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SendHeartBeat();
        }
        private void _integrityTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // With fewer than one day left, e.g. 0, it sends LICENSE_INVALID and skips the
            // integrity check; from 1 day upward it sends LICENSE_VALID and then starts a check.
            if (LicenseLocal.DaysRemaining(true) < 1)
            {
                Logger.info("License invalid");
                 client.PushMessage(new CS_MessageBlock
                 {
                     type = MessageType.LICENSE_INVALID
                 });
            }
            else
            {
                Logger.info("License valid");
                client.PushMessage(new CS_MessageBlock
                {
                    type = MessageType.LICENSE_VALID
                });
                runIntegrityCheck();
            }
            
        }
        /// <summary>
        /// Starts at most one integrity thread at a time: if the previous one is still alive the
        /// call returns, so a slow check makes later ticks skip rather than queue.
        /// </summary>
        private void runIntegrityCheck(Boolean timerCall = true)
        {
            
            Logger.info("Starting Integrity check based on timer from service");
            if (_integrityThread != null && _integrityThread.IsAlive)
            {
                Logger.info("An integrity check is thread still active. Will try on next attempt");
                return;
            }

            Logger.info("Integrity mutex is " + integrityMutex.ToString() + ", processing with Integrity check in new thread.");
             _integrityThread = new Thread(() =>
            {
                try
                {
                    // Cleanup runs before the flag is raised, so integrityMutex covers only
                    // IntegrityCheck.start; the finally clears it even when the check throws.
                    Exclusions.cleanUnwanted();
                    integrityMutex = true;
                    IntegrityCheck.start(timerCall);
                    integrityMutex = false;
                }
                catch (Exception e)
                {
                    Logger.exception("Exception in starting Integrity check from service",e);
                }
                finally
                {
                    integrityMutex = false;
                }
            });
            _integrityThread.Start();
            
        }

        #region genericWatchers
        private void startAttackDetection()
        {
            attackDetectionHolderThread = new Thread(() =>
            {
                try
                {
                     attackDetection = AttackDetection.Instance;
                    // While the static field still holds the instance, this weak reference keeps
                    // reporting Alive.
                    WeakReference reference = new WeakReference(attackDetection);

                    // Never exits; as a background thread it ends with the process once the
                    // service has stopped.
                    while (true)
                    {
                        Console.WriteLine("Detection thread status : "+ (reference.IsAlive? "Alive":"Inactive"));
                        Thread.Sleep(5000);
                    }
                }
                catch (Exception e)
                {
                  
                    Logger.exception("Exception in starting attack detection from service", e);
                }
            });
            attackDetectionHolderThread.IsBackground = true;
            attackDetectionHolderThread.Start();
        }

        private void startFileSystemMessageHandler()
        {
            // Not a background thread, but it ends as soon as Instance returns.
            new Thread(() => {
                try
                {
                    // Reading Instance is enough to create and start the handler.
                    _ = FileSystemMessageHandler.Instance;
                }
                catch (Exception e)
                {
                    Logger.exception("Exception in starting filesystem handler..",e);
                }
            }).Start();
        }

        #endregion

        private void TryStopDetection()
        {
            Logger.info("Issusing stop attack detection commands");
            try
            {
                // Both stops share one try, so if stopWatchers throws, StopDriverBasedDetection is
                // not called.
                AttackDetection.Instance.stopWatchers();
                AttackDetection.Instance.StopDriverBasedDetection();
            }
            catch (Exception e)
            {
                Logger.exception("One on more attack detection stop request faild.",e);
            }
        }
      
        /// <summary>
        /// Makes sure the test folder exists and is registered with WatcherFolders. When it is
        /// already registered it is removed and added again, so registration is redone on every
        /// start; only a first-time add that returns true is logged as added.
        /// </summary>
        private void SetupCryptoSimTestFolder()
        {
            if (!Directory.Exists(Settings.TEST_FOLDER))
            {
                Directory.CreateDirectory(Settings.TEST_FOLDER);
                Logger.info("Test folder created successfully");
            }
            if (!WatcherFolders.Contains(Settings.TEST_FOLDER))
            {
                if (WatcherFolders.AddFolder(Settings.TEST_FOLDER))
                {
                    Logger.info("Test folder added to protection");
                }
            }
            else
            {
                WatcherFolders.removeFolder(Settings.TEST_FOLDER, true, false);
                WatcherFolders.AddFolder(Settings.TEST_FOLDER);
                Logger.info("Test folder already in protection");
            }
        }

        private void SendHeartBeat()
        {
            try
            {
              // A new thread per heartbeat keeps the timer callback from waiting on the portal;
              // the field holds only the latest thread. This catch covers creating and starting
              // the thread, not exceptions thrown inside PortalConnector.SendHeartBeat on that
              // thread.
              heartbeatThread = new Thread(() =>
                {
                    PortalConnector.getInstance().SendHeartBeat();
                });
                heartbeatThread.Start();
                }
            catch (Exception e)
            {
                Logger.exception("Error in Sending Heartbeats", e);
            }
        }

        private void InitUninstallChecker()
        {
            try
            {
                Logger.info("Enabling uninstaller timer");
                // The server URL is prepared once before the timer exists, and the first check
                // runs only after one full interval, not at start; as the last start step, a
                // failure here loses only the uninstall check.
                UninstallScheduler.PrepareServerURL();
                _uninstallCheckTimer = new Timer();
                _uninstallCheckTimer.AutoReset = true;
                _uninstallCheckTimer.Interval = 900000; //15 Mins
                _uninstallCheckTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
                {
                    UninstallScheduler.CheckAndSchedule();
                };
                _uninstallCheckTimer.Enabled = true;
            }
            catch (Exception e)
            {
                Logger.exception("Unexpected error in uninstall scheduler",e);
            }
        }
    }
}
