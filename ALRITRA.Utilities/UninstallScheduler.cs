/*
 * Asks the portal whether this device is to be uninstalled and, on a yes, registers a one-off task
 * that silently removes the installed package a minute later. PrepareServerURL must run first,
 * since CheckAndSchedule posts to serverURL. Each yes replaces the task of the same name.
 */
using System;
using ALRITRA.Utilities.PortalServices.WebSocketService;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json.Linq;

namespace ALRITRA.Utilities
{
    /// <summary>
    /// Asks the portal whether this device is to be uninstalled, and if so schedules a silent
    /// uninstall.
    /// </summary>
    public static class UninstallScheduler
    {
        private static string serverURL;

        public static void PrepareServerURL()
        {
            serverURL = Settings.BASE_URL + "/api/uninstall/check";
        }

        public static void CheckAndSchedule()
        {
            try
            {
                JObject answer = JObject.Parse(PortalConnector.Post(serverURL, new { DeviceUid = LicenseLocal.GetUniqueID() }));
                // A missing, null or false value all count as no; only true schedules.
                if (answer.Value<bool?>("uninstall") != true)
                {
                    Logger.info("Portal asks for no uninstall");
                    return;
                }
                Logger.info("Portal asks for uninstall. Scheduling it.");
                scheduleTaskForUninstall();
            }
            catch (Exception e)
            {
                // Any failure, whether of the post, the parse or the scheduling, is only logged.
                Logger.exception("Error in checking the uninstall request with portal", e);
            }
        }

        private static void scheduleTaskForUninstall()
        {
            var productCode = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\CryptoStopper", "ProductCode", null);
            using (TaskService ts = new TaskService())
            {
                // With false, an absent task raises nothing, so repeated yes answers leave a
                // single task rather than an error.
                ts.RootFolder.DeleteTask("Uninstall Valtarix", false);
                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = "Uninstall Scheduled for Valtarix.";
                td.Triggers.Add(new TimeTrigger(DateTime.Now.AddSeconds(60)));
                // Otherwise the task would not start on battery power.
                td.Settings.DisallowStartIfOnBatteries = false;
                td.Actions.Add(new ExecAction("msiexec.exe", "/x \"" + productCode + "\" /qn /norestart"));
                td.Principal.RunLevel = TaskRunLevel.Highest;
                ts.RootFolder.RegisterTaskDefinition("Uninstall Valtarix", td);
                Logger.info("Uninstall schedule successfull");
            }
        }
    }
}
