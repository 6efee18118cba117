using System;
using System.Net;
using Newtonsoft.Json;

namespace ALRITRA.Utilities.PortalServices.WebSocketService
{
    /// <summary>
    /// The connection to the management portal at Settings.BASE_URL.
    /// </summary>
    public class PortalConnector
    {
        private static readonly PortalConnector instance = new PortalConnector();

        public static PortalConnector getInstance()
        {
            return instance;
        }

        /// <summary>
        /// Tells the portal that this device is alive: its id, host name and licence days. A portal
        /// that is down is logged.
        /// </summary>
        public void SendHeartBeat()
        {
            try
            {
                Post(Settings.BASE_URL + "/api/heartbeat", new { DeviceUid = LicenseLocal.GetUniqueID(), HostName = Dns.GetHostName(), DaysRemaining = LicenseLocal.DaysRemaining(true) });
                Logger.info("Heartbeat sent to portal");
            }
            catch (Exception e)
            {
                Logger.exception("Error in sending heartbeat to portal", e);
            }
        }

        /// <summary>
        /// Posts body as JSON to url and returns the answer's text; throws when the portal can't be
        /// reached.
        /// </summary>
        internal static string Post(string url, object body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(url, JsonConvert.SerializeObject(body));
            }
        }
    }
}
