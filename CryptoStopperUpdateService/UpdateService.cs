/*
 * A Windows service that periodically checks a portal for a newer installer package and, when the
 * versions differ, downloads it and schedules a silent install. A timer fires about ten seconds
 * after start and then every six hours; each tick reads the update setting and the license, then
 * runs CheckUpdate. CheckUpdate reads the installed version from the registry and posts it with
 * the device id to the portal. Equal versions clear the download folder. Otherwise it records the
 * update, downloads the .msi and registers a one-shot scheduled task that runs msiexec under
 * elevated rights.
 */
using CryptoStopperUpdateService.APIService;
using CryptoStopperUpdateService.Models;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Timers;
using ALRITRA.Utilities;
using File = System.IO.File;
using Timer = System.Timers.Timer;

namespace CryptoStopperUpdateService
{
    /// <summary>
    /// Runs under the Service Control Manager; all work happens on the timer thread, and each tick
    /// blocks until the update sequence finishes.
    /// </summary>
    public class UpdateService : ServiceBase
    {
        /// <summary>
        /// Drives the update loop; its interval starts short and is switched to the six-hour period
        /// after the first tick.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Time of the first check, fixed in the constructor so OnStart can turn it into a
        /// remaining delay.
        /// </summary>
        private DateTime _scheduleTime;

        public UpdateService()
        {
            InitializeComponent();
            _timer = new Timer();
            _scheduleTime = DateTime.Now.AddSeconds(10);
        }

        protected override void OnStart(string[] args)
        {
            _timer.Enabled = true;
            // Converts the time left until _scheduleTime into milliseconds, e.g. about 10 seconds
            // left gives roughly 10000, so the first check runs shortly after the service starts.
            _timer.Interval = _scheduleTime.Subtract(DateTime.Now).TotalSeconds * 1000;
            _timer.Elapsed += Timer_Elapsed;
        }

        protected void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // A missing setting (null) is treated like "yes", so updates are on unless the
                // setting holds some other value.
                string msiUpdate = Settings.getSettings("update");
                if (msiUpdate == "yes" || msiUpdate == null)
                {
                    Logger.info("Update Service in on or not configured");
                    // Only check for updates while the license is still valid.
                    if(LicenseLocal.DaysRemaining(false) > 0)
                    {
                        // Wait blocks this timer callback until the async check, download and
                        // scheduling are done; failures surface as an AggregateException and are
                        // caught below.
                        CheckUpdate().Wait();
                    }
                }
                else
                {
                    Logger.info("Update Service is disabled.");
                }
            }
            catch (Exception ex)
            {
                Logger.exception("Error in update sequence", ex);
            }

            // This is a way to set the interval back to a default.
            if (_timer.Interval != 21600000)
            {
                // 21600000 ms is 6 hours; the timer repeats, so after the first short delay every
                // later check runs on this period.
                _timer.Interval = 21600000;
            }
        }

        protected override void OnStop()
        {
            _timer.Stop();
        }

        //This indicates the updates that available in portal
        public async Task CheckUpdate()
        {
           //Get the current installed version
            var installedVersion = InstalledVersion();

            //Fetch the updated response from portal 
            var checkUpdateResponse = await FetchLatestUpdateUrl(installedVersion);

            //Desrializes the checkUpdateResponse string in to dynamic object.
            dynamic responseObj = JsonConvert.DeserializeObject<dynamic>(checkUpdateResponse);

            // checks the status of the response.
            if (responseObj["status"] == false)
            {
                // A false status from the portal ends the check with no cleanup and no download.
                return;
            }

            //After Deserializing takes data into packageModel 
            PackageModel packageModel = JsonConvert.DeserializeObject<PackageModel>(responseObj["data"].ToString());

            Logger.info("Installed Version :" + installedVersion);
            Logger.info("Current Version : " + checkUpdateResponse);
            
            //If same version of installedversion & packageversion it says 'Running latest version.'
            if (packageModel.Version.Equals(installedVersion))
            {
                // The comparison is an exact, case-sensitive string match, so any difference,
                // including a null installed version, goes to the update branch.
                Logger.info("Running latest version.");

                //After successful installation and in latest version this will clean the '.msi' package
                PackageFolderCleanUp();
            }

           //If Version Missmatch this fetching package.
           //Then give notification to portal that update starting
           //Then it adds the Command for download the package from portal
           //And it starts the download
            else
            {
                
                // The portal is told an update is starting before any download, so it learns of
                // the attempt even if the download later fails.
                UpdateNotification.SendUpgradeStartedNotificationPortal(packageModel.Version, installedVersion, "Updating");
                // This is the update data that is stored in the settings.
                string UpdateData = JsonConvert.SerializeObject(new { status = DateTime.Now, previousVersion = installedVersion, currentVersion = packageModel.Version, message = "Updating" });
                // This is updating the setting for "UpdateData"
                Settings.saveSetting("UpdateData", UpdateData);
                // Download, install scheduling and their error handling all run synchronously
                // inside this call.
                startDownload(packageModel.DownloadUrl, packageModel.Version);
            }
        }

        //This clean updated package.
        //Calls when there is no new version data.
        private void PackageFolderCleanUp()
        {
            try
            {
                // Same folder that startDownload and Msiexecinstall use; the folder itself is kept
                // and only its contents are removed.
                var updateFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\NorriRia\\CryptoStopper\\" + "Downloadupdate\\";
                if (!Directory.Exists(updateFolder))
                {
                    return;
                }
                DirectoryInfo updateFolderPath = new DirectoryInfo(updateFolder);
                // Deletes every file and then every subfolder recursively; the first failure stops
                // the loop and is only logged.
                foreach (FileInfo file in updateFolderPath.GetFiles()) file.Delete();
                foreach (DirectoryInfo subDirectory in updateFolderPath.GetDirectories()) subDirectory.Delete(true);
                Logger.info("Deleted Updated package.");
            }
            catch (Exception ex)
            {
                Logger.exception("Error while deleting package", ex);
            }
        }

        //Installed Version is taken from the registry key
        //This version is compares to the portal to fetch the update.
        public static string InstalledVersion()
        {
            // Returns null when neither registry location holds a version.
            return getVersion();
            
        }

        //Create and instance makes a connections that retrives the version data portal container
        //Creates instance
        //'GetInstance()' is a Singleton method 
        //Updated version stored as a new string 'response' 
       
        public async Task<string> FetchLatestUpdateUrl(string currentVersion)
        {
            // Returns the raw response string, which CheckUpdate parses as JSON with "status" and
            // "data" fields.
            var apiService = ApiService.GetInstance();

            // This builds the update request body.
            UpdateRequestBodyModel updateRequestBody = new UpdateRequestBodyModel()
            {
                CurrentVersion = currentVersion,
                DeviceUid = LicenseLocal.GetUniqueID(),
            };

            return await apiService.SendPostRequest(Settings.CHECK_UPDATE, updateRequestBody);
        }

        //After comparision on installed Version & Updated Version, Downloading starts.
        //'Downloadupdate' Folder is created
        //Checks the condition if there is no 'Downloadupdate' folder this creates the folder 
        //Creates Client for download 'Downloadupdate'

        private static void startDownload(string downloadurl, string version)
        {
            var DOWNLOAD_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\NorriRia\\CryptoStopper\\" + "Downloadupdate\\";
            // downloadurl is a path relative to the portal base address, not a full URL.
            var url = Settings.BASE_URL + downloadurl;
            Logger.info("Start Downloading from " + url);
            if (!Directory.Exists(DOWNLOAD_FOLDER))
            {
                Directory.CreateDirectory(DOWNLOAD_FOLDER);
            }
            try
            {
                // An invalid version makes GetPackageFilePath throw, and that is handled by the
                // same catch as a failed download.
                var packageFile = GetPackageFilePath(DOWNLOAD_FOLDER, version);
                using (var webClient = new WebClient())
                {
                    webClient.DownloadFile(url, packageFile);
                    Logger.info(packageFile);
                }
            }
            catch (Exception ex)
            {
                Logger.exception("Error while downloading package", ex);
                // Returning here means a failed download never reaches the install step.
                return;
            }
            Logger.info("Download Complete");
            Msiexecinstall(version);
        }

        public static long UnixTimeNow()
        {
            // This implements a timestamp function yikes.
            var timeSpan = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);
            // Whole seconds since the Unix epoch in UTC, used only to make each installer log file
            // name unique.
            return (long)timeSpan.TotalSeconds;
        }

        // This a function to install the '.msi' 
        public static void Msiexecinstall(string version)
        {
            try
            {
                var mainFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\NorriRia\\CryptoStopper\\";
                var DOWNLOAD_FOLDER = mainFolder + "Downloadupdate\\";
                if (!Directory.Exists(DOWNLOAD_FOLDER))
                {
                    Directory.CreateDirectory(DOWNLOAD_FOLDER);
                }
                var msiFile = GetPackageFilePath(DOWNLOAD_FOLDER, version);
                var txtfile = mainFolder + "Update.txt";
                // Writes the version being installed to Update.txt in the product's data folder,
                // and then sets access rights on that file.
                File.WriteAllText(txtfile, version);
                InitialSetup.setFileAccess(txtfile);
                // Builds msiexec arguments: /i installs the downloaded package, /qn runs with no
                // UI, /norestart suppresses reboot, and /L*V writes a verbose log named
                // lastUpdater-<seconds>.log in the system log folder.
                scheduleTaskForInstallation("/i \"" + msiFile + "\" /qn /norestart /L*V \"" + Settings.SYSTEM_LOG_FOLDER + "lastUpdater-" + UnixTimeNow() + ".log\" CSUPGRADING=1");
            }
            catch (Exception ex)
            {
                // Any failure here, including the path check, is logged and no task is scheduled.
                Logger.info("Exeption in installing the system" + ex);
            }
        }

        private static string GetPackageFilePath(string downloadFolder, string version)
        {
            // Normalizes the folder and drops the trailing separator so it can be compared with
            // Path.GetDirectoryName, which returns paths without one.
            var folder = Path.GetFullPath(downloadFolder).TrimEnd(Path.DirectorySeparatorChar);
            var packageFile = Path.GetFullPath(Path.Combine(folder, version + ".msi"));
            // Rejects a version that resolves outside the download folder, e.g. "2.1.0" gives
            // <folder>\2.1.0.msi and passes, while a version containing "..\" resolves elsewhere
            // and throws.
            if (!string.Equals(Path.GetDirectoryName(packageFile), folder, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid package version: " + version);
            }
            return packageFile;
        }

        public static string getVersion()
        {
            // Looks in the native registry view first, then falls back to the WOW6432Node path
            // used for 32-bit entries on 64-bit Windows.
            var version = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\CryptoStopper", "Version", null);
            if(version == null)
            {
                version = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\CryptoStopper", "Version", null);
            }
            return version;
            
        }

        public static string getInstallationPath()
        {
            // Same two-step registry lookup as getVersion, reading the Path value instead.
            var path = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\CryptoStopper", "Path", null);
            if (path == null)
            {
                path = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\CryptoStopper", "Path", null);
            }
            return path;
        }

        private static void scheduleTaskForInstallation(string cmd)
        {
            using (TaskService ts = new TaskService())
            {
                // Removes any earlier task with the same name, with exceptions off for a missing
                // task, so re-registering replaces it instead of colliding.
                ts.RootFolder.DeleteTask("Update Valtarix", false);

                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = "Update Scheduled for Valtarix.";

                // The one-shot trigger fires 60 seconds from now on Windows Server and 120 seconds
                // from now otherwise, giving the current tick time to finish.
                if (Settings.IsWindowsServer(false))
                {
                    td.Triggers.Add(new TimeTrigger(DateTime.Now.AddSeconds(60)));
                }
                else
                {
                    td.Triggers.Add(new TimeTrigger(DateTime.Now.AddSeconds(120)));
                }
                // Lets the install task start while a laptop runs on battery power.
                td.Settings.DisallowStartIfOnBatteries = false;
                td.Actions.Add(new ExecAction("msiexec.exe", cmd));
                //Add highest privilege for desktop
                td.Principal.RunLevel = TaskRunLevel.Highest;
                // Registering under the same fixed name as the delete above keeps at most one
                // pending install task.
                ts.RootFolder.RegisterTaskDefinition("Update Valtarix", td);
                Logger.info("Schedule successfull");
            }
        }

        /// <summary>
        /// Uses WMI to find the first explorer.exe process and returns its owner's SID in slot 0
        /// and the first value from GetOwner in slot 1, or null when no such process exists.
        /// </summary>
        private static String[] getUser()
        {
            using (ManagementObjectSearcher getProcessOwner =
                    new ManagementObjectSearcher("Select * from Win32_Process"))
            {
                foreach (ManagementObject Process in getProcessOwner.Get())
                    if (Process["ExecutablePath"] != null && string.Equals(Path.GetFileName(Process["ExecutablePath"].ToString()), "explorer.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        String[] s = new String[2];
                        String[] str = new String[1];
                        // InvokeMethod fills the output parameters into the passed array, so str
                        // is reused to receive each call's first output value.
                        Process.InvokeMethod("GetOwnerSid", str);
                        s[0] = str[0];
                        Process.InvokeMethod("GetOwner", str);
                        s[1] = str[0];
                        return s;
                    }
            }
            return null;
        }


        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

    

        #endregion

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only on an explicit Dispose, not from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "Service1";
        }
    }
}
