/*
 * Watches the bait files in two ways. Built once, on the first read of Instance, it puts a
 * FileSystemWatcher on each protected folder that exists. Those watchers log only when a bait file
 * is deleted, renamed or written so that it no longer matches its recorded hash. When driver based
 * detection is on, it also tells the driver to start. HandleDriverEvents ends the processes that
 * touched a bait file and sends the driver a growing blacklist kept under a lock. stopWatchers and
 * StopDriverBasedDetection each undo one of the two parts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ALRITRA.Utilities
{
    /// <summary>
    /// Detects attacks on the bait files: a FileSystemWatcher on each protected folder and, with
    /// driver based detection, the driver's events, whose process is ended and blacklisted unless
    /// its program is excluded.
    /// </summary>
    public class AttackDetection
    {
        private static readonly Lazy<AttackDetection> instance = new Lazy<AttackDetection>(() => new AttackDetection());
        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Pids reported by the driver, touched only under a lock on the list itself and never
        /// shrunk, so each update carries every pid seen so far.
        /// </summary>
        private readonly List<UInt64> blackList = new List<UInt64>();

        public static AttackDetection Instance
        {
            get { return instance.Value; }
        }

        private AttackDetection()
        {
            // A folder missing now gets no watcher, and only this constructor makes watchers, so a
            // folder that appears later stays unwatched by this instance.
            foreach (string folder in WatcherFolders.Folders.Where(Directory.Exists))
            {
                var watcher = new FileSystemWatcher(folder) { NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size };
                // A bait file written back whole by its repair is no attack.
                watcher.Changed += (sender, e) => { if (!WatcherFiles.IsIntact(e.FullPath)) reportAttack("written", e.FullPath); };
                watcher.Deleted += (sender, e) => reportAttack("deleted", e.FullPath);
                // A rename is judged by the old path, since only that name is in the bait table.
                watcher.Renamed += (sender, e) => reportAttack("renamed", e.OldFullPath);
                watcher.EnableRaisingEvents = true;
                watchers.Add(watcher);
                Logger.info("Watching protected folder " + folder);
            }
            if (Settings.DRIVER_BASED_DETECTION)
            {
                Logger.info("Starting driver based detection");
                FileSystemMessageHandler.Instance.PushMessage(new CS_MessageBlock { type = MessageType.StartDriverFileAccessDetection });
            }
        }

        /// <summary>
        /// Ends each process of a driver batch that wrote, renamed or deleted a bait file, unless
        /// its program is excluded, and sends the driver the blacklist with its pid.
        /// </summary>
        public void HandleDriverEvents(DriverFileAccessEvent batch)
        {
            bool blackListed = false;
            foreach (DriverEvent driverEvent in batch.Events)
            {
                // && binds tighter than ||, so an event is skipped when its type is not write,
                // rename or delete, or when neither DevicePath nor RenamedPath is a bait file; a
                // write to a bait path with .txt appended is skipped.
                if (driverEvent.type != IRPTypes.IRP_WRITE && driverEvent.type != IRPTypes.IRP_RENAME && driverEvent.type != IRPTypes.IRP_DELETE
                    || !WatcherFiles.IsBaitFile(driverEvent.DevicePath) && !WatcherFiles.IsBaitFile(driverEvent.RenamedPath))
                {
                    continue;
                }
                Logger.info("Attack detected by driver: process " + driverEvent.ProcessId + " " + driverEvent.type + " " + driverEvent.DevicePath);
                try
                {
                    // Reading MainModule or killing can throw, for example once the process has
                    // exited; the catch only logs and falls through, so that pid is still
                    // blacklisted, while an excluded program leaves by continue and is never
                    // blacklisted.
                    Process process = Process.GetProcessById((int)driverEvent.ProcessId);
                    string program = process.MainModule.FileName;
                    if (Exclusions.Contains(program))
                    {
                        Logger.info("Excluded program spared: " + program);
                        continue;
                    }
                    process.Kill();
                    Logger.info("Process " + driverEvent.ProcessId + " (" + program + ") ended");
                }
                catch (Exception e)
                {
                    Logger.exception("Failed to end process " + driverEvent.ProcessId, e);
                }
                lock (blackList)
                {
                    // A pid already listed leaves blackListed false, so a batch of only known pids
                    // sends nothing.
                    if (!blackList.Contains(driverEvent.ProcessId))
                    {
                        blackList.Add(driverEvent.ProcessId);
                        blackListed = true;
                    }
                }
            }
            if (blackListed)
            {
                var message = new DriveBlackListUpdateMessage { type = MessageType.DriverBlackListUpdateFileAccess };
                // The list is copied while locked, so the message holds a snapshot: pids 11 and 22
                // go out as 11, 22, 0.
                lock (blackList)
                {
                    // The driver takes no length: a 0 entry ends the list.
                    message.BlackList = blackList.Concat(new UInt64[] { 0 }).ToList();
                }
                FileSystemMessageHandler.Instance.PushMessage(message);
            }
        }

        public void stopWatchers()
        {
            foreach (FileSystemWatcher watcher in watchers)
            {
                // Raising stops before Dispose; Clear makes a second call do nothing, and nothing
                // here makes new watchers.
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            watchers.Clear();
            Logger.info("Protected folder watchers stopped");
        }

        public void StopDriverBasedDetection()
        {
            Logger.info("Stopping driver based detection");
            FileSystemMessageHandler.Instance.PushMessage(new CS_MessageBlock { type = MessageType.StopDriverFileAccessDetection });
        }

        private static void reportAttack(string change, string path)
        {
            // Only logs: a change to any other file in a protected folder is ignored.
            if (WatcherFiles.IsBaitFile(path))
            {
                Logger.info("Attack detected: bait file " + change + " " + path);
            }
        }
    }
}
