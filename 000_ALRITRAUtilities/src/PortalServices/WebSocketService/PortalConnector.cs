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
        /// Posts body as JSON to path on the portal and returns the answer's text; throws when the
        /// portal can't be reached.
        /// </summary>
        internal static string Post(string path, object body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(Settings.BASE_URL + path, JsonConvert.SerializeObject(body));
            }
        }
    }
}
