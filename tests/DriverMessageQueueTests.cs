/*
 * Checks the file-access message queue service end to end. Each test gets its own started
 * ServiceCode and a pipe client on the file-access channel that collects every event of each batch
 * it is sent. Driver events are faked as tab-separated lines written into a named FIFO. What the
 * service hands the driver is read back from the blacklist file and the trace log. The FIFO stream
 * is static, so all tests share it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ALRITRA.DriverMessageQueueService;
using ALRITRA.Utilities;
using NamedPipeWrapper;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The message queue service as its Program starts it, a subscriber of the test's, and the
    /// driver stand-in's FIFO and blacklist file.
    /// </summary>
    public class DriverMessageQueueTests : IDisposable
    {
        /// <summary>
        /// Paths under /tmp and the use of mkfifo tie these tests to a Unix-like system.
        /// </summary>
        public const string EVENT_FIFO = "/tmp/DriverFileAccess.events";
        public const string BLACKLIST_FILE = "/tmp/DriverFileAccess.blacklist";
        private static FileStream fifo;

        private readonly ServiceCode service = new ServiceCode();
        /// <summary>
        /// AutoReconnect lets the client follow a test that stops and restarts the service.
        /// </summary>
        private readonly NamedPipeClient<CS_MessageBlock> subscriber = new NamedPipeClient<CS_MessageBlock>(Settings.DEFAULT_FILEACCESS_MSG_CHANNEL) { AutoReconnect = true };
        private readonly ConcurrentQueue<DriverEvent> received = new ConcurrentQueue<DriverEvent>();

        public DriverMessageQueueTests()
        {
            subscriber.ServerMessage += (connection, message) =>
            {
                // The cast takes every message on this channel to be a DriverFileAccessEvent.
                foreach (DriverEvent driverEvent in ((DriverFileAccessEvent)message).Events)
                {
                    received.Enqueue(driverEvent);
                }
            };
            TestSupport.Start(service);
            subscriber.Start();
        }

        public void Dispose()
        {
            subscriber.Stop();
            TestSupport.Stop(service);
        }

        /// <summary>
        /// Writes a line into the driver stand-in's FIFO, held open so that a write never waits for
        /// the reader: a line written while the driver is stopped is read when it starts.
        /// </summary>
        public static void WriteDriverEvent(UInt64 processId, IRPTypes type, string path)
        {
            if (fifo == null)
            {
                if (!File.Exists(EVENT_FIFO))
                {
                    Process.Start("mkfifo", EVENT_FIFO).WaitForExit();
                }
                // The FIFO is made once with mkfifo when absent, and every later call reuses the
                // same stream.
                fifo = new FileStream(EVENT_FIFO, FileMode.Open, FileAccess.ReadWrite);
            }
            // Fields are pid, numeric type, path, an empty field and session id S1, so pid 4242
            // writing /tmp/x.docx becomes 4242, (int)IRP_WRITE, /tmp/x.docx, empty, S1,
            // tab-separated and ended by a newline.
            byte[] line = System.Text.Encoding.UTF8.GetBytes(processId + "\t" + (int)type + "\t" + path + "\t\tS1\n");
            fifo.Write(line, 0, line.Length);
            fifo.Flush();
        }

        private bool Received(string path)
        {
            // Searches every event received so far; the Guid in each path keeps the tests apart.
            return received.Any(driverEvent => driverEvent.DevicePath == path);
        }

        private void Send(MessageType type)
        {
            subscriber.PushMessage(new CS_MessageBlock { type = type });
        }

        [Fact]
        public void SelfCheckStartsTheDriverAndRelaysItsEvents()
        {
            string path = "/tmp/relayed " + Guid.NewGuid() + ".docx";
            // No start message is sent, so the service must begin reading the FIFO by itself.
            WriteDriverEvent(4242, IRPTypes.IRP_WRITE, path);

            Assert.True(TestSupport.WaitUntil(() => Received(path)));
            DriverEvent relayed = received.First(driverEvent => driverEvent.DevicePath == path);
            Assert.Equal(4242UL, relayed.ProcessId);
            Assert.Equal(IRPTypes.IRP_WRITE, relayed.type);
            Assert.Equal("S1", relayed.SessionId);
        }

        [Fact]
        public void StopAndStartMessagesStopAndStartTheDriver()
        {
            string before = "/tmp/before-stop-" + Guid.NewGuid(), after = "/tmp/after-stop-" + Guid.NewGuid();
            Send(MessageType.StartDriverFileAccessDetection);
            WriteDriverEvent(1, IRPTypes.IRP_DELETE, before);
            Assert.True(TestSupport.WaitUntil(() => Received(before)));

            Send(MessageType.StopDriverFileAccessDetection);
            // Gives the stop time to take effect before the next line is written.
            System.Threading.Thread.Sleep(1000);
            WriteDriverEvent(2, IRPTypes.IRP_DELETE, after);
            // The line stays unread in the FIFO through the shorter wait of 7 and is relayed once
            // detection starts again.
            Assert.False(TestSupport.WaitUntil(() => Received(after), 7));

            Send(MessageType.StartDriverFileAccessDetection);
            Assert.True(TestSupport.WaitUntil(() => Received(after)));
        }

        [Fact]
        public void ABlacklistReachesTheDriverAndStopClearsIt()
        {
            string path = "/tmp/blacklist-" + Guid.NewGuid();
            WriteDriverEvent(3, IRPTypes.IRP_WRITE, path);
            Assert.True(TestSupport.WaitUntil(() => Received(path)));

            // The list ends in 0, as AttackDetection sends it; the file must list 11 and 22 but
            // not the 0.
            subscriber.PushMessage(new DriveBlackListUpdateMessage { type = MessageType.DriverBlackListUpdateFileAccess, BlackList = new List<UInt64> { 11, 22, 0 } });
            Assert.True(TestSupport.WaitUntil(() => TestSupport.ReadAllOrEmpty(BLACKLIST_FILE) == "11\n22\n"));

            TestSupport.Stop(service);
            // The file is read without waiting, so Stop must clear it before returning.
            Assert.Equal("", File.ReadAllText(BLACKLIST_FILE));
        }

        [Fact]
        public void TraceTxtMakesPerPathCounts()
        {
            string trace = Path.Combine(Settings.SYSTEM_LOG_FOLDER, "trace.txt"), traceLog = Path.Combine(Settings.SYSTEM_LOG_FOLDER, "driver_trace.log");
            string path = "/tmp/traced-" + Guid.NewGuid();
            TestSupport.Stop(service);
            // trace.txt is made while the service is stopped, so it is there when the service
            // starts; two equal renames must count as 2.
            File.WriteAllText(trace, "");
            try
            {
                TestSupport.Start(service);
                WriteDriverEvent(5, IRPTypes.IRP_RENAME, path);
                WriteDriverEvent(5, IRPTypes.IRP_RENAME, path);
                Assert.True(TestSupport.WaitUntil(() => TestSupport.ReadAllOrEmpty(traceLog).Contains(path + ":5:IRP_RENAME :: 2")));
            }
            finally
            {
                // Removed so that the other tests run without the trace.
                File.Delete(trace);
            }
        }
    }
}
