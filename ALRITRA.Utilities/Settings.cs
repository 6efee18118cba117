using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ALRITRA.Utilities
{
    /// <summary>
    /// Folders, channel names and intervals shared by the services, and the settings file
    /// (key=value lines in APP_COMMON_FOLDER).
    /// </summary>
    public static class Settings
    {
        public static readonly string APP_COMMON_FOLDER = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WatchPoint", "CryptoStopper");
        public static readonly string SYSTEM_LOG_FOLDER = Path.Combine(APP_COMMON_FOLDER, "Logs") + Path.DirectorySeparatorChar;
        // The same folder as CryptoSim's TEST_FOLDER, so that the simulator attacks a protected folder.
        public static readonly string TEST_FOLDER = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)) + @"CrytpoSimTestFolder";

        public const string DEFAULT_ATTACK_MSG_CHANNEL = "ALRITRA.AttackMessageChannel";
        public const string DEFAULT_FILEACCESS_MSG_CHANNEL = "ALRITRA.FileAccessMessageChannel";

        // Timer intervals in ms.
        public static double INTERVAL_INTEGRITY = 300000;
        public static double WEBSOCKET_HEARTBEAT_INTERVAL = 60000;

        private static readonly string SETTINGS_FILE = Path.Combine(APP_COMMON_FOLDER, "settings.txt");
        private static readonly object settingsLock = new object();

        /// <summary>
        /// Driver based detection is on unless the setting "driver" is "no".
        /// </summary>
        public static bool DRIVER_BASED_DETECTION
        {
            get { return getSettings("driver") != "no"; }
        }

        /// <summary>
        /// The portal's address, e.g. http://127.0.0.1:8089, from the setting "BASE_URL".
        /// </summary>
        public static string BASE_URL
        {
            get { return getSettings("BASE_URL"); }
        }

        public static string CHECK_UPDATE
        {
            get { return BASE_URL + "/api/update/check"; }
        }

        /// <summary>
        /// The value saved under key, null when unset.
        /// </summary>
        public static string getSettings(string key)
        {
            string value;
            return readAll().TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Saves value under key; a null value removes the key.
        /// </summary>
        public static void saveSetting(string key, string value)
        {
            lock (settingsLock)
            {
                Dictionary<string, string> settings = readAll();
                if (value == null)
                {
                    settings.Remove(key);
                }
                else
                {
                    settings[key] = value;
                }
                Directory.CreateDirectory(APP_COMMON_FOLDER);
                File.WriteAllLines(SETTINGS_FILE, settings.Select(setting => setting.Key + "=" + setting.Value));
            }
        }

        /// <summary>
        /// True when the OS product name names a server edition; defaultValue when it can't be read.
        /// </summary>
        public static bool IsWindowsServer(bool defaultValue)
        {
            try
            {
                var productName = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", null);
                return productName == null ? defaultValue : productName.Contains("Server");
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        private static Dictionary<string, string> readAll()
        {
            var settings = new Dictionary<string, string>();
            lock (settingsLock)
            {
                if (!File.Exists(SETTINGS_FILE))
                {
                    return settings;
                }
                foreach (string line in File.ReadAllLines(SETTINGS_FILE))
                {
                    int split = line.IndexOf('=');
                    if (split > 0)
                    {
                        settings[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                    }
                }
            }
            return settings;
        }
    }
}
