/*
 * Prints the test folder path, then deletes the first file in that folder that can be deleted,
 * logging each attempt to the console. Main hands straight to TestSimulation, which stops after
 * one successful deletion.
 */
using System;
using System.IO;

namespace CryptoSimSimulator
{
    class Program
    {
        /// <summary>
        /// Built by string concatenation with backslash separators, so the resulting path ends in a
        /// separator.
        /// </summary>
        public static string APP_COMMON_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\WatchPoint\CryptoStopper\";
        /// <summary>
        /// GetPathRoot returns the root of the common application data folder with its trailing
        /// separator, e.g. "C:\" ("/" on Mono), giving "C:\CrytpoSimTestFolder".
        /// </summary>
        public static readonly string TEST_FOLDER = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)) + @"CrytpoSimTestFolder";
        static void Main(string[] args)
        {
            Console.WriteLine("Simulation Started");
            Console.WriteLine("Test File path : {0}", TEST_FOLDER);
            TestSimulation(args);
        }

       

        /// <summary>
        /// Deletes at most one file. Each failure is logged and the loop moves on, while the first
        /// success breaks out. A missing TEST_FOLDER makes Directory.GetFiles throw, and that
        /// exception is not caught here.
        /// </summary>
        private static void TestSimulation(string[] args)
        {
            Console.WriteLine("Test simulation started");
            var filesInFolder = Directory.GetFiles(TEST_FOLDER);
            // An empty folder ends the run with nothing deleted.
            if (filesInFolder.Length < 1)
            {
                return;
            }
            foreach (var tempFile in filesInFolder)
            {
                try
                {
                    File.Delete(tempFile);
                    Console.WriteLine("Deleted successfully :" + tempFile);
                }
                catch (Exception e)
                {
                    Console.WriteLine(tempFile + " Deletion failed" + e.Message);
                    continue; // Process next file
                }
                // Reached only after a successful delete, so later files stay in place. For
                // example, with files a, b and c where a is locked, b is deleted and c remains.
                break;
            }
        }
    }
}
