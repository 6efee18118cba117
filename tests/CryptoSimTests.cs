/*
 * Runs the simulator as its own mono process against Settings.TEST_FOLDER and judges it by its
 * console output and by the files left in the folder: with two files, one run deletes exactly one
 * and names it, and with none the output stops after the three start lines.
 */
using System.IO;
using ALRITRA.Utilities;
using Xunit;

namespace Security.Tests
{
    public class CryptoSimTests
    {
        private static string RunSimulator()
        {
            using (var simulator = TestSupport.StartProgram("CryptoSimSimulator.exe"))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                string output = simulator.StandardOutput.ReadToEnd();
                simulator.WaitForExit();
                return output;
            }
        }

        private static void EmptyTestFolder()
        {
            Directory.CreateDirectory(Settings.TEST_FOLDER);
            foreach (string file in Directory.GetFiles(Settings.TEST_FOLDER))
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void OneRunDeletesOneFileAndReportsIt()
        {
            EmptyTestFolder();
            File.WriteAllText(Path.Combine(Settings.TEST_FOLDER, "a.txt"), "a");
            File.WriteAllText(Path.Combine(Settings.TEST_FOLDER, "b.txt"), "b");

            string output = RunSimulator();

            string[] left = Directory.GetFiles(Settings.TEST_FOLDER);
            Assert.Single(left);
            // The deleted file is whichever of the two is not left: if a.txt remains, b.txt is
            // expected in the output.
            string deleted = Path.Combine(Settings.TEST_FOLDER, Path.GetFileName(left[0]) == "a.txt" ? "b.txt" : "a.txt");
            Assert.Contains("Deleted successfully :" + deleted, output);
        }

        [Fact]
        public void AnEmptyFolderEndsAfterTheStartLines()
        {
            EmptyTestFolder();

            string output = RunSimulator();

            // TrimEnd drops the final newline, so the split must give exactly these three lines
            // and nothing more.
            Assert.Equal(new[] { "Simulation Started", "Test File path : " + Settings.TEST_FOLDER, "Test simulation started" }, output.TrimEnd().Split('\n'));
        }
    }
}
