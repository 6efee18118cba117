using System.IO;
using System.Linq;

namespace ALRITRA.Utilities
{
    /// <summary>
    /// Trusted programs that attack detection spares: their paths, one a line in exclusions.txt in
    /// APP_COMMON_FOLDER.
    /// </summary>
    public static class Exclusions
    {
        private static readonly string EXCLUSIONS_FILE = Path.Combine(Settings.APP_COMMON_FOLDER, "exclusions.txt");

        public static bool Contains(string programPath)
        {
            return read().Contains(programPath);
        }

        /// <summary>
        /// Drops the exclusions whose program no longer exists.
        /// </summary>
        public static void cleanUnwanted()
        {
            string[] exclusions = read();
            string[] wanted = exclusions.Where(File.Exists).ToArray();
            if (wanted.Length < exclusions.Length)
            {
                File.WriteAllLines(EXCLUSIONS_FILE, wanted);
                Logger.info("Removed " + (exclusions.Length - wanted.Length) + " exclusions of programs that no longer exist");
            }
        }

        private static string[] read()
        {
            return File.Exists(EXCLUSIONS_FILE) ? File.ReadAllLines(EXCLUSIONS_FILE).Where(line => line.Trim().Length > 0).ToArray() : new string[0];
        }
    }
}
