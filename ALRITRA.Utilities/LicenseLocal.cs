using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ALRITRA.Utilities.PortalServices.WebSocketService;
using Newtonsoft.Json.Linq;

namespace ALRITRA.Utilities
{
    /// <summary>
    /// The licence of this device: activated by the licence server, kept as its expiry date in
    /// APP_COMMON_FOLDER.
    /// </summary>
    public static class LicenseLocal
    {
        private static readonly string LICENSE_FILE = Path.Combine(Settings.APP_COMMON_FOLDER, "license.dat");

        /// <summary>
        /// A stable id for this machine, derived from its name.
        /// </summary>
        public static string GetUniqueID()
        {
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName))).ToString();
            }
        }

        /// <summary>
        /// Asks the licence server to activate key for this device. Only its yes stores the
        /// licence; a refusal, or a server that can't be reached, throws.
        /// </summary>
        public static void ActivateKey(string key, string deviceId, string hostName)
        {
            JObject answer = JObject.Parse(PortalConnector.Post(Settings.BASE_URL + "/api/license/activate", new { Key = key, DeviceUid = deviceId, HostName = hostName }));
            if (answer.Value<bool?>("status") != true)
            {
                throw new InvalidOperationException("License activation refused: " + answer.Value<string>("message"));
            }
            Directory.CreateDirectory(Settings.APP_COMMON_FOLDER);
            File.WriteAllText(LICENSE_FILE, answer.Value<DateTime>("expiry").ToString("o"));
            Logger.info("License activated");
        }

        /// <summary>
        /// Whole days left on the stored licence, 0 with none. With countBegunDay a begun day
        /// counts as a day.
        /// </summary>
        public static int DaysRemaining(bool countBegunDay)
        {
            if (!File.Exists(LICENSE_FILE))
            {
                return 0;
            }
            try
            {
                double days = (DateTime.Parse(File.ReadAllText(LICENSE_FILE), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) - DateTime.Now).TotalDays;
                return Math.Max(0, (int)(countBegunDay ? Math.Ceiling(days) : Math.Floor(days)));
            }
            catch (Exception e)
            {
                Logger.exception("Error in reading the license", e);
                return 0;
            }
        }
    }
}
