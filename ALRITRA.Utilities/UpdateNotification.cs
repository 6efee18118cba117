using System;
using ALRITRA.Utilities.PortalServices.WebSocketService;
using Newtonsoft.Json.Linq;

namespace ALRITRA.Utilities
{
    /// <summary>
    /// Tells the portal that an upgrade of this device started or completed.
    /// </summary>
    public static class UpdateNotification
    {
        public static void SendUpgradeStartedNotificationPortal(string newVersion, string installedVersion, string message)
        {
            send("started", newVersion, installedVersion, message);
        }

        /// <summary>
        /// After an update (UpdateData saved by the update service) tells the portal once that the
        /// upgrade completed, then clears UpdateData.
        /// </summary>
        public static void SendingUpgradeCompletedNotificationToPortal()
        {
            string updateData = Settings.getSettings("UpdateData");
            if (updateData == null)
            {
                return;
            }
            JObject data = JObject.Parse(updateData);
            if (send("completed", (string)data["currentVersion"], (string)data["previousVersion"], "Upgrade completed"))
            {
                Settings.saveSetting("UpdateData", null);
            }
        }

        private static bool send(string status, string newVersion, string previousVersion, string message)
        {
            try
            {
                PortalConnector.Post(Settings.BASE_URL + "/api/update/notification", new { DeviceUid = LicenseLocal.GetUniqueID(), Status = status, CurrentVersion = newVersion, PreviousVersion = previousVersion, Message = message });
                Logger.info("Upgrade " + status + " notification sent to portal");
                return true;
            }
            catch (Exception e)
            {
                Logger.exception("Error in sending the upgrade " + status + " notification to portal", e);
                return false;
            }
        }
    }
}
