/*
 * Keeps the list of protected folders, loaded once from folders.txt, changed only under
 * foldersLock and saved whole. Folders hands out copies, so callers can enumerate without the
 * lock. AddFolder writes the bait files before listing a folder. removeFolder unlists it and may
 * save the list and delete the bait files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ALRITRA.Utilities
{
    /// <summary>
    /// The protected folders, one a line in folders.txt in APP_COMMON_FOLDER.
    /// </summary>
    public static class WatcherFolders
    {
        private static readonly string FOLDERS_FILE = Path.Combine(Settings.APP_COMMON_FOLDER, "folders.txt");
        private static readonly object foldersLock = new object();
        private static List<string> folders;

        public static List<string> Folders
        {
            get
            {
                lock (foldersLock)
                {
                    return new List<string>(load());
                }
            }
        }

        public static bool Contains(string path)
        {
            // Exact string match, so a path with a trailing separator counts as another folder.
            return Folders.Contains(path);
        }

        /// <summary>
        /// Writes the folder's bait files and puts it under protection; false when it can't.
        /// </summary>
        public static bool AddFolder(string path)
        {
            try
            {
                // A folder already listed gets its bait files rewritten and still yields true; if
                // writing throws, nothing is listed.
                WatcherFiles.WriteBaitFiles(path);
                lock (foldersLock)
                {
                    if (!load().Contains(path))
                    {
                        // folders is set here, since load has just run.
                        folders.Add(path);
                        save();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.exception("Failed to add folder to protection: " + path, e);
                return false;
            }
        }

        public static void removeFolder(string path, bool deleteBaitFiles, bool save)
        {
            lock (foldersLock)
            {
                // Removes the first match only; with save false, the removal lives in memory until
                // a later save. Bait files are deleted after the lock is released.
                load().Remove(path);
                if (save)
                {
                    WatcherFolders.save();
                }
            }
            if (deleteBaitFiles)
            {
                WatcherFiles.DeleteBaitFiles(path);
            }
        }

        private static List<string> load()
        {
            if (folders == null)
            {
                // Empty lines are dropped; duplicates are kept.
                folders = File.Exists(FOLDERS_FILE) ? File.ReadAllLines(FOLDERS_FILE).Where(line => line.Length > 0).ToList() : new List<string>();
            }
            return folders;
        }

        private static void save()
        {
            Directory.CreateDirectory(Settings.APP_COMMON_FOLDER);
            File.WriteAllLines(FOLDERS_FILE, folders);
        }
    }
}
