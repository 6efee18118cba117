// Stand-in for the Windows service control manager, which Mono lacks (its ServiceController throws
// NotImplementedException): System.ServiceProcess.ServiceController with the members that the
// services use, over a plain table of installed services in TableFile
// (/usr/share/ServiceControl/services.table here), one service a line:
//     name|lock file|command that starts it
// A service is Running while the pid in its lock file lives; Start runs its command with /bin/sh.
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        public static readonly string TableFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ServiceControl", "services.table");
        private readonly string lockFile, command;

        public ServiceController(string name)
        {
            ServiceName = name;
            string[] entry = File.Exists(TableFile) ? File.ReadAllLines(TableFile).Select(line => line.Split('|')).FirstOrDefault(fields => fields.Length == 3 && fields[0] == name) : null;
            if (entry != null)
            {
                lockFile = entry[1];
                command = entry[2];
            }
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                Installed();
                int pid;
                bool running = File.Exists(lockFile) && int.TryParse(File.ReadAllText(lockFile).Trim(), out pid) && Directory.Exists("/proc/" + pid);
                return running ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            Installed();
            Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + command.Replace("\"", "\\\"") + "\"") { UseShellExecute = false }).Dispose();
        }

        private void Installed()
        {
            if (command == null)
            {
                throw new InvalidOperationException("Service " + ServiceName + " was not found in " + TableFile);
            }
        }
    }
}
