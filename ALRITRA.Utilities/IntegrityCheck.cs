namespace ALRITRA.Utilities
{
    public static class IntegrityCheck
    {
        // The services that run beside the main service.
        private static readonly string[] SUPPORTING_SERVICES = { "Valtarix MessageQueueService", "Valtarix Update Service", "Valtarix Watchdog" };

        /// <summary>
        /// Repairs the bait files, then starts the supporting services that aren't running.
        /// </summary>
        public static void start(bool timerCall)
        {
            Logger.info("Integrity check started " + (timerCall ? "by timer" : "at start"));
            WatcherFiles.RepairFileTable();
            CheckAndStartSupportingServices();
            Logger.info("Integrity check completed");
        }

        public static void CheckAndStartSupportingServices()
        {
            foreach (string service in SUPPORTING_SERVICES)
            {
                ServiceWatcher.StartIfStopped(service);
            }
        }
    }
}
