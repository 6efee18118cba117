/*
 * Keeps the table of bait file paths and the SHA-256 of what was written into each. The table is
 * loaded from files.txt once, kept in memory, touched only under tableLock and written back whole
 * after each change. Content follows from the file name alone, so a rewrite always gives the
 * recorded hash. WatcherFolders calls WriteBaitFiles and DeleteBaitFiles as folders come and go,
 * and RepairFileTable writes back whatever was changed or removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ALRITRA.Utilities
{
    /// <summary>
    /// The bait files: a few files written into each protected folder, kept with their contents'
    /// hash in files.txt in APP_COMMON_FOLDER, one "path|hash" a line.
    /// </summary>
    public static class WatcherFiles
    {
        private static readonly string FILES_FILE = Path.Combine(Settings.APP_COMMON_FOLDER, "files.txt");
        // Named so that they come first in a folder, where ransomware begins.
        private static readonly string[] BAIT_FILE_NAMES = { "!000_Budget.xlsx", "!001_Contracts.docx", "!002_Scans.pdf" };
        private static readonly object tableLock = new object();
        /// <summary>
        /// Null until the first load; after that, files.txt is never read again.
        /// </summary>
        private static Dictionary<string, string> baitFiles;

        public static bool IsBaitFile(string path)
        {
            lock (tableLock)
            {
                // This is an exact, case-sensitive match; the null test keeps ContainsKey from
                // throwing.
                return path != null && load().ContainsKey(path);
            }
        }

        /// <summary>
        /// Whether a bait file still holds what was written into it.
        /// </summary>
        public static bool IsIntact(string path)
        {
            string hash;
            lock (tableLock)
            {
                // Short-circuits, so an unlisted path is never read and a missing file is not
                // intact. The lock is reentrant, so RepairFileTable can call this while holding
                // it.
                return load().TryGetValue(path, out hash) && File.Exists(path) && hashOf(File.ReadAllBytes(path)) == hash;
            }
        }

        /// <summary>
        /// Writes back every protected folder's bait file that is missing or changed, and drops the
        /// entries of folders no longer protected.
        /// </summary>
        public static void RepairFileTable()
        {
            List<string> folders = WatcherFolders.Folders;
            lock (tableLock)
            {
                Dictionary<string, string> table = load();
                // ToList runs before removing, as the keys are being enumerated. An entry whose
                // directory has left the folder list is dropped, but its file on disk stays.
                foreach (string path in table.Keys.Where(path => !folders.Contains(Path.GetDirectoryName(path))).ToList())
                {
                    table.Remove(path);
                }
                // Folders that don't exist are skipped, and their entries are kept.
                foreach (string path in folders.Where(Directory.Exists).SelectMany(folder => BAIT_FILE_NAMES.Select(name => Path.Combine(folder, name))))
                {
                    if (!IsIntact(path))
                    {
                        write(table, path);
                        Logger.info("Bait file repaired: " + path);
                    }
                }
                save(table);
            }
        }

        internal static void WriteBaitFiles(string folder)
        {
            lock (tableLock)
            {
                Dictionary<string, string> table = load();
                foreach (string name in BAIT_FILE_NAMES)
                {
                    // Existing files are overwritten; if a write throws, save is never reached and
                    // files.txt keeps its old lines.
                    write(table, Path.Combine(folder, name));
                }
                save(table);
            }
        }

        internal static void DeleteBaitFiles(string folder)
        {
            lock (tableLock)
            {
                Dictionary<string, string> table = load();
                foreach (string path in BAIT_FILE_NAMES.Select(name => Path.Combine(folder, name)))
                {
                    // File.Delete ignores a file that is already gone.
                    File.Delete(path);
                    table.Remove(path);
                }
                save(table);
            }
        }

        private static byte[] contentOf(string path)
        {
            // The file's name followed by " - confidential" and a newline, 64 times, so equal
            // names give equal bytes in any folder.
            return Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat(Path.GetFileName(path) + " - confidential\n", 64)));
        }

        private static string hashOf(byte[] content)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Upper-case hex without dashes, 64 characters.
                return BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "");
            }
        }

        private static void write(Dictionary<string, string> table, string path)
        {
            byte[] content = contentOf(path);
            File.WriteAllBytes(path, content);
            table[path] = hashOf(content);
        }

        private static Dictionary<string, string> load()
        {
            if (baitFiles == null)
            {
                // Lines without exactly one | are skipped; a path listed twice makes ToDictionary
                // throw.
                baitFiles = File.Exists(FILES_FILE) ? File.ReadAllLines(FILES_FILE).Select(line => line.Split('|')).Where(fields => fields.Length == 2).ToDictionary(fields => fields[0], fields => fields[1]) : new Dictionary<string, string>();
            }
            return baitFiles;
        }

        private static void save(Dictionary<string, string> table)
        {
            Directory.CreateDirectory(Settings.APP_COMMON_FOLDER);
            File.WriteAllLines(FILES_FILE, table.Select(entry => entry.Key + "|" + entry.Value));
        }
    }
}
