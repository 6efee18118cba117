using System;
using System.ServiceProcess;
using System.Threading;

namespace ALRITRA.Utilities
{
    public static class ServiceWatcher
    {
        /// <summary>
        /// Forever, each interval (ms): a service that has stopped is started.
        /// </summary>
        public static void Watch(string serviceName, int interval)
        {
            while (true)
            {
                StartIfStopped(serviceName);
                Thread.Sleep(interval);
            }
        }

        /// <summary>
        /// Starts the service when it has stopped; one that isn't installed or fails to start is
        /// logged.
        /// </summary>
        public static void StartIfStopped(string serviceName)
        {
            try
            {
                var service = new ServiceController(serviceName);
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    Logger.info("Service " + serviceName + " is stopped. Starting it.");
                    service.Start();
                }
            }
            catch (Exception e)
            {
                Logger.exception("Failed to check or start service " + serviceName, e);
            }
        }
    }
}
