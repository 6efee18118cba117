using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ALRITRA.Utilities
{
    public static class InitialSetup
    {
        /// <summary>
        /// Grants the users full access to a file; where the platform has no ACLs it logs that and
        /// returns.
        /// </summary>
        public static void setFileAccess(string path)
        {
            try
            {
                FileSecurity security = File.GetAccessControl(path);
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.FullControl, AccessControlType.Allow));
                File.SetAccessControl(path, security);
            }
            catch (PlatformNotSupportedException)
            {
                Logger.info("No file access control on this platform, left as it is: " + path);
            }
        }
    }
}
