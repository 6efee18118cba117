using System;
using System.Collections.Generic;

namespace ALRITRA.Utilities
{
    /// <summary>
    /// Messages that the services exchange over their named pipes.
    /// </summary>
    public enum MessageType
    {
        LICENSE_VALID,
        LICENSE_INVALID,
        StartDriverFileAccessDetection,
        StopDriverFileAccessDetection,
        DriverBlackListUpdateFileAccess
    }

    /// <summary>
    /// The file operations that the driver reports.
    /// </summary>
    public enum IRPTypes
    {
        IRP_NONE,
        IRP_CREATE,
        IRP_READ,
        IRP_WRITE,
        IRP_RENAME,
        IRP_DELETE
    }

    public enum QueueMember
    {
        csDriverService
    }

    [Serializable]
    public class CS_MessageBlock
    {
        public MessageType type;
    }

    /// <summary>
    /// One file operation reported by the driver.
    /// </summary>
    [Serializable]
    public class DriverEvent
    {
        public string DevicePath;
        public UInt64 ProcessId;
        public string RenamedPath;
        public string SessionId;
        public IRPTypes type;
    }

    [Serializable]
    public class DriverFileAccessEvent : CS_MessageBlock
    {
        public List<DriverEvent> Events;
        public QueueMember from;
    }

    /// <summary>
    /// The process ids that the driver is to block, ended by a 0 entry (the driver takes no length).
    /// </summary>
    [Serializable]
    public class DriveBlackListUpdateMessage : CS_MessageBlock
    {
        public List<UInt64> BlackList;
    }
}
