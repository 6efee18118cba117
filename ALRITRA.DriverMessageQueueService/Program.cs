/*
 * Runs the single ServiceCode either under the service control manager or, when started from a
 * console, drives it directly by invoking ServiceBase's protected OnStart and OnStop through
 * reflection, with a key press between them. An exception thrown by either path is logged instead
 * of ending the process unlogged.
 */
using System;
using System.ServiceProcess;
using ALRITRA.Utilities;

namespace ALRITRA.DriverMessageQueueService
{
    class Program
    {
        static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
                {
                    new ServiceCode()
                };
            try
            {
                // UserInteractive is true when the process is started from a console or debugger
                // rather than by the service control manager, where ServiceBase.Run cannot be
                // used.
                if (Environment.UserInteractive)
                {
                    Logger.info("Running in interactive mode");
                    RunInteractive(ServicesToRun);
                    
                }
                else
                {
                    Logger.info("Running in SERVICE mode");
                    ServiceBase.Run(ServicesToRun);
                }
            }
            catch (Exception ex)
            {
                Logger.exception("Service start faild", ex);
            }
        }

        static void RunInteractive(ServiceBase[] servicesToRun)
        {
            Console.WriteLine("Services running in interactive mode.");
            Console.WriteLine();

            // OnStart and OnStop are protected, so they are found through reflection with Instance
            // and NonPublic; the lookup is on ServiceBase, but Invoke dispatches virtually to the
            // ServiceCode override.
            var onStartMethod = typeof(ServiceBase).GetMethod("OnStart",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);

            var onStopMethod = typeof(ServiceBase).GetMethod("OnStop",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);

            foreach (ServiceBase service in servicesToRun)
            {
                Console.Write("Starting {0}...", service.ServiceName);
                // OnStart takes one string[] parameter, so the argument array wraps an empty
                // string array.
                onStartMethod.Invoke(service, new object[] { new string[] { } });
                Console.Write("Started");

            }

            Console.WriteLine("Press any key to stop the services and end the process...");
            // The services keep running on their own threads until a key is pressed here.
            Console.ReadKey();

            foreach (ServiceBase service in servicesToRun)
            {
                Console.Write("Stopping {0}...", service.ServiceName);
                onStopMethod.Invoke(service, null);
                Console.WriteLine("Stopped");
            }

            Console.WriteLine("All services stopped.");
            // Keep the console alive for a second to allow the user to see the message.
            System.Threading.Thread.Sleep(1000);
        }
    }
}
