/*
 * Chooses how to run the single ServiceCode instance: under the Windows service control manager
 * when there is no interactive user session, or as a console program otherwise. In console mode
 * RunInteractive calls the protected OnStart and OnStop hooks through reflection and waits for a
 * key press between them, so the same start and stop steps run without installing the service. Any
 * exception that escapes either path is logged in Main.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using ALRITRA.Utilities;
using ALRITRA.Utilities.PortalServices.WebSocketService;

namespace ALRITRA.Service
{
    class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun = new ServiceBase[]
            {
                new ServiceCode()
            };
            try
            {
                if (Environment.UserInteractive)
                {
                    Logger.info("Running in interactive mode");
                    RunInteractive(ServicesToRun);
                }
                else
                {
                    Logger.info("Running in SERVICE mode");
                    Logger.LogHeader();
                    // ServiceBase.Run blocks while the service control manager drives start and
                    // stop through the OnStart and OnStop overrides.
                    ServiceBase.Run(ServicesToRun);
                }
                
            }
            catch (Exception e)
            {
                Logger.exception("Service start faild",e);
            }
        }

        static void RunInteractive(ServiceBase[] servicesToRun)
        {
            Console.WriteLine("Services running in interactive mode.");
            Console.WriteLine();

            // OnStart and OnStop are protected, so they are looked up as non-public instance
            // methods; being virtual, the ServiceBase lookup still runs the ServiceCode overrides.
            MethodInfo onStartMethod = typeof(ServiceBase).GetMethod(
            "OnStart",
            BindingFlags.Instance | BindingFlags.NonPublic
            );
            foreach (ServiceBase service in servicesToRun)
            {
                Console.Write("Starting {0}...", service.ServiceName);
                // The empty string array is wrapped in an object array so it reaches OnStart as
                // its single args parameter.
                onStartMethod.Invoke(service, new object[] { new string[] { } });
                Console.Write("Started");
            }

            Console.WriteLine(
            "Press any key to stop the services and end the process...");
            Console.ReadKey();

            MethodInfo onStopMethod = typeof(ServiceBase).GetMethod("OnStop",
            BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (ServiceBase service in servicesToRun)
            {
                Console.Write("Stopping {0}...", service.ServiceName);
                // OnStop takes no parameters, so null is passed as the argument list.
                onStopMethod.Invoke(service, null);
                Console.WriteLine("Stopped");
            }

            Console.WriteLine("All services stopped.");
            // Keep the console alive for a second to allow the user to see the message.
            Thread.Sleep(1000);
        }
    }
}
