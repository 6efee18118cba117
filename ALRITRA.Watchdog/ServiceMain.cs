using System.Collections.Generic;
using System.ServiceProcess;

using System.Management;
using System.Threading;
using System.ComponentModel;
using ALRITRA.Utilities;

namespace ALRITRA.Watchdog
{
    /// <summary>
    /// Watchdog for unsecured ALRITRA related services
    /// </summary>
    public class ServiceMain : ServiceBase
    {
        #region Global Variables

        /// <summary>
        /// designer components
        /// </summary>
        private IContainer components;

        /// <summary>
        /// container of background threads that were spawned
        /// </summary>
        List<Thread> WatcherThreads = new List<Thread>();

        /// <summary>
        /// sleep interval in miliseconds
        /// </summary>
        static int CHECK_INTERVAL = 10000; //10 seconds

        #endregion

        #region Private Functions
        
        /// <summary>
        /// create a background thread that watches for the service status
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        private Thread CreateServiceWatcherThread(string serviceName)
        {
            // The lambda captures this call's serviceName, so each thread watches only the service
            // it was created for.
            Thread watcherThread = new Thread(() =>
            {
                ServiceWatcher.Watch(serviceName, CHECK_INTERVAL);
            });

            // The thread starts before it is returned, so every entry in WatcherThreads is already
            // running and can be aborted in OnStop.
            watcherThread.Start();

            return watcherThread;
        }

        /// <summary>
        /// create a background thread for memory watching
        /// </summary>
        /// <param name="limit"></param>
        /// <returns></returns>
        private Thread CreateMemoryWatcherThread(string executableName, int limit = 1024)
        {
            Thread watcherThread = new Thread(() =>
            {
                MemoryWatcherThread.Watch(executableName, limit, CHECK_INTERVAL);
            });

            watcherThread.Start();

            return watcherThread;
        }

        /// <summary>
        /// create a background thread for cpu watching
        /// </summary>
        /// <param name="limit"></param>
        /// <param name="averageInterval"></param>
        /// <returns></returns>
        private Thread CreateCPUWatcherThread(string executableName, int limit = 90, int averageInterval  = 300)
        {
            Thread watcherThread = new Thread(() =>
            {
                // The last argument is a literal 10, not CHECK_INTERVAL, unlike the service and
                // memory watchers.
                CPUWatcherThread.Watch(executableName, limit, averageInterval, 10);
            });

            watcherThread.Start();

            return watcherThread;
        }


        /// <summary>
        /// kick off service watchers 
        /// </summary>
        private void InitServiceWatcherThreads()
        {
            // Each watcher gets its own thread, so one service being checked never delays the
            // others.
            this.WatcherThreads.Add(
                this.CreateServiceWatcherThread("Valtarix Service"));

            this.WatcherThreads.Add(
                this.CreateServiceWatcherThread("Valtarix MessageQueueService"));

            this.WatcherThreads.Add(
                this.CreateServiceWatcherThread("Valtarix Update Service"));

            this.WatcherThreads.Add(
                this.CreateServiceWatcherThread("Valtarix Service"));
        }


        /// <summary>
        /// start memory watcher
        /// </summary>
        private void StartMemoryWatcherThreads()
        {
            this.WatcherThreads.Add(
                this.CreateMemoryWatcherThread(
                    "CSDriverMessageQueueService" /* executable name */, 
                    1024 /* 1gb */
                    ));

            this.WatcherThreads.Add(
                this.CreateMemoryWatcherThread(
                    "CryptoStopperService" /* executable name */,
                    1024 /* 1gb */
                    ));

        }


        /// <summary>
        /// start cpu watcher
        /// </summary>
        private void StartCPUWatcherThreads()
        {
            // These limits override the default of 90. Both processes are averaged over the same
            // 300-second window.
            this.WatcherThreads.Add(
               this.CreateCPUWatcherThread(
                   "CSDriverMessageQueueService" /* executable name */,
                   40,
                   300 /* 5 mins in seconds */
                   ));

            this.WatcherThreads.Add(
                 this.CreateCPUWatcherThread(
                     "CryptoStopperService" /* executable name */,
                     60,
                     300 /* 5 mins in seconds */
                     ));
        }

        /// <summary>
        /// dispose service
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The check skips disposal when the container was never created.
                if (null != this.components)
                {
                    this.components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// initialize component
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();

            this.ServiceName = "Service1";
        }


        #endregion

        #region System Level Events

        /// <summary>
        /// construct service
        /// </summary>
        public ServiceMain()
        {}


        /// <summary>
        /// agent starts
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            Logger.info("ALRITRA Watchdog is Boostrapping....");

            // The base start runs before any watcher threads are created.
            base.OnStart(args);

            //start watching cs services
            this.InitServiceWatcherThreads();

            //start watching memory
            this.StartMemoryWatcherThreads();

            //start cpu watch
            this.StartCPUWatcherThreads();
        }


        /// <summary>
        /// agent stops
        /// </summary>
        protected override void OnStop()
        {
            Logger.info("Stopping watchdog Threads");

            //stop all threads
            foreach (Thread watcherThread in this.WatcherThreads)
            {
                try
                {
                    // Every thread in the list is aborted in turn. Any exception is swallowed so
                    // that one failing abort neither skips the remaining watchers nor fails the
                    // service stop.
                    watcherThread.Abort();
                }catch { }
            }

            // The base stop runs only after every watcher has been asked to abort.
            base.OnStop();

            Logger.info("ALRITRA Watchdog is stop successfull.");
        }
        #endregion
    }
}
