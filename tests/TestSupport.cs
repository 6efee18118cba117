using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using ALRITRA.Utilities;
using Xunit;

// The services share pipe names, folders and files: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    static class TestSupport
    {
        public static readonly string OutputFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Starts a service as the programs' RunInteractive does.
        /// </summary>
        public static void Start(ServiceBase service)
        {
            typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { new string[] { } });
        }

        public static void Stop(ServiceBase service)
        {
            typeof(ServiceBase).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);
        }

        public static bool WaitUntil(Func<bool> condition, int seconds = 15)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                if (condition())
                {
                    return true;
                }
            }
            return condition();
        }

        /// <summary>
        /// Starts a program of the output folder under mono.
        /// </summary>
        public static Process StartProgram(string exe, string arguments = "")
        {
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(OutputFolder, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
        }

        /// <summary>
        /// The portal stand-in on a free port of 127.0.0.1 with a data folder of its own;
        /// Settings.BASE_URL points at it.
        /// </summary>
        public static Process StartPortal(out string dataFolder)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            dataFolder = Path.Combine(Path.GetTempPath(), "portal-" + Guid.NewGuid());
            Directory.CreateDirectory(dataFolder);
            Process portal = StartProgram("Portal.exe", "http://127.0.0.1:" + port + "/ " + dataFolder);
            portal.StandardOutput.ReadLine();
            Settings.saveSetting("BASE_URL", "http://127.0.0.1:" + port);
            return portal;
        }

        /// <summary>
        /// Keeps what the programs log to the console until ReleaseConsole.
        /// </summary>
        public static StringWriter CaptureConsole()
        {
            var console = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(console));
            return console;
        }

        public static void ReleaseConsole()
        {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        }

        /// <summary>
        /// Replaces the service control stand-in's table of installed services with lines, and
        /// gives back a restorer of the old table.
        /// </summary>
        public static IDisposable ServiceTable(params string[] lines)
        {
            string table = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ServiceControl", "services.table");
            string[] old = File.Exists(table) ? File.ReadAllLines(table) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(table));
            File.WriteAllLines(table, lines);
            return new Restorer(() =>
            {
                if (old == null)
                {
                    File.Delete(table);
                }
                else
                {
                    File.WriteAllLines(table, old);
                }
            });
        }

        /// <summary>
        /// A table entry of a fake service: its command starts a sleep whose pid goes to lockFile.
        /// </summary>
        public static string FakeService(string name, string lockFile)
        {
            return name + "|" + lockFile + "|sleep 60 & echo $! > " + lockFile;
        }

        /// <summary>
        /// Whether the pid in a lock file lives; with end, it is ended.
        /// </summary>
        public static bool Runs(string lockFile, bool end = false)
        {
            int pid;
            if (!int.TryParse(ReadAllOrEmpty(lockFile).Trim(), out pid) || !Alive(pid.ToString()))
            {
                return false;
            }
            if (end)
            {
                Process.GetProcessById(pid).Kill();
            }
            return true;
        }

        /// <summary>
        /// Whether a process lives: an ended one may stay a zombie until its new parent reaps it.
        /// </summary>
        public static bool Alive(string pid)
        {
            string stat = ReadAllOrEmpty("/proc/" + pid + "/stat");
            return stat.Length > 0 && !stat.Substring(stat.LastIndexOf(')')).StartsWith(") Z");
        }

        private class Restorer : IDisposable
        {
            private readonly Action restore;

            public Restorer(Action restore)
            {
                this.restore = restore;
            }

            public void Dispose()
            {
                restore();
            }
        }

        public static string ReadAllOrEmpty(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (IOException)
            {
                return "";
            }
        }
    }
}
