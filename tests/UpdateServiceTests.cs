using System;
using System.Diagnostics;
using System.IO;
using ALRITRA.Utilities;
using CryptoStopperUpdateService;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The update service against the portal stand-in. No licence can be had here, so the timer
    /// checks nothing; CheckUpdate is called behind that check.
    /// </summary>
    public class UpdateServiceTests : IDisposable
    {
        private static readonly string MAIN_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\NorriRia\\CryptoStopper\\";
        private static readonly string DOWNLOAD_FOLDER = MAIN_FOLDER + "Downloadupdate\\";
        private readonly Process portal;
        private readonly string portalFolder;
        /// <summary>
        /// A field initializer runs before the constructor body, so logging is captured before the
        /// portal starts.
        /// </summary>
        private readonly StringWriter console = TestSupport.CaptureConsole();

        public UpdateServiceTests()
        {
            // StartPortal also points BASE_URL at this portal's port, so every service built
            // afterwards reaches it.
            portal = TestSupport.StartPortal(out portalFolder);
            Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\CryptoStopper", "Version", "1.0.0");
        }

        public void Dispose()
        {
            TestSupport.ReleaseConsole();
            // Cleared so that the theory's "no" does not carry over into the next test.
            Settings.saveSetting("update", null);
            portal.Kill();
            Directory.Delete(portalFolder, true);
        }

        private string PortalRequests()
        {
            return TestSupport.ReadAllOrEmpty(Path.Combine(portalFolder, "requests.log"));
        }

        [Theory]
        [InlineData(null, "Update Service in on or not configured")]
        [InlineData("no", "Update Service is disabled.")]
        public void TheTimerChecksNothingWithoutLicenseOrWhenTurnedOff(string update, string logged)
        {
            Settings.saveSetting("update", update);
            // A newer package is on offer, so the missing check request shows that no check was
            // made, not that nothing was found.
            File.WriteAllText(Path.Combine(portalFolder, "2.0.0.msi"), "package");
            var service = new UpdateService();
            TestSupport.Start(service);

            Assert.True(TestSupport.WaitUntil(() => console.ToString().Contains(logged)));
            TestSupport.Stop(service);
            Assert.DoesNotContain("/api/update/check", PortalRequests());
        }

        [Fact]
        public void TheInstalledVersionEmptiesTheDownloadFolder()
        {
            // The portal offers only the installed version, 1.0.0, so nothing is newer.
            File.WriteAllText(Path.Combine(portalFolder, "1.0.0.msi"), "package");
            Directory.CreateDirectory(DOWNLOAD_FOLDER);
            string oldPackage = Path.Combine(DOWNLOAD_FOLDER, "old.msi");
            File.WriteAllText(oldPackage, "old");

            new UpdateService().CheckUpdate();

            Assert.True(TestSupport.WaitUntil(() => !File.Exists(oldPackage)));
            // This matches a substring of the serialized request body, so it depends on the key
            // order and on the version taken from the registry.
            Assert.Contains("\"CurrentVersion\":\"1.0.0\",\"DeviceUid\":\"" + LicenseLocal.GetUniqueID() + "\"", PortalRequests());
        }

        [Fact]
        public void ANewerVersionIsDownloadedAndItsInstallScheduled()
        {
            string task = Path.Combine(TaskService.TasksFolder, "Update Valtarix");
            File.Delete(task);
            File.WriteAllText(Path.Combine(portalFolder, "1.2.0.msi"), "new package");

            new UpdateService().CheckUpdate();

            // CheckUpdate is not waited on here, so WaitUntil polls for the task file.
            Assert.True(TestSupport.WaitUntil(() => File.Exists(task)));
            Assert.Contains("\"Status\":\"started\",\"CurrentVersion\":\"1.2.0\",\"PreviousVersion\":\"1.0.0\"", PortalRequests());
            JObject updateData = JObject.Parse(Settings.getSettings("UpdateData"));
            Assert.Equal("1.2.0", (string)updateData["currentVersion"]);
            Assert.Equal("1.2.0", File.ReadAllText(MAIN_FOLDER + "Update.txt"));
            string package = Directory.GetFiles(DOWNLOAD_FOLDER, "1.2.0.msi")[0];
            Assert.Equal("new package", File.ReadAllText(package));
            Assert.Contains("Command: msiexec.exe /i \"" + package + "\" /qn /norestart", File.ReadAllText(task));
        }

        [Fact]
        public void AFailedDownloadSchedulesNoInstallAndAFailedCheckReachesTheCaller()
        {
            string task = Path.Combine(TaskService.TasksFolder, "Update Valtarix");
            File.Delete(task);
            // Listed by the portal, but not served: the download gets a 404.
            Process.Start("ln", "-s missing " + Path.Combine(portalFolder, "1.3.0.msi")).WaitForExit();

            // Waited on because the expected outcome is an absence. Directory.GetFiles still lists
            // the dangling link as 1.3.0, but File.Exists is false for it, so the portal answers
            // the download with 404.
            new UpdateService().CheckUpdate().Wait();
            Assert.False(File.Exists(task));

            Settings.saveSetting("BASE_URL", "http://127.0.0.1:1");
            // Nothing listens on port 1, so the request fails. Wait wraps that failure in an
            // AggregateException, which is why ThrowsAny is used.
            Assert.ThrowsAny<Exception>(() => new UpdateService().CheckUpdate().Wait());
        }
    }
}
