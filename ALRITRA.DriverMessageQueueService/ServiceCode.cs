/*
 * Relays file-access events from a native filter DLL to clients of a named pipe. The native
 * callback only enqueues events into a shared static queue, and a consumer thread drains that
 * queue every 200 ms and pushes each batch to the pipe server. Pipe clients send messages that
 * start or stop detection or replace the process blacklist held by the DLL. A 5-second self-check
 * timer recreates the pipe server if it failed and starts or stops detection to match the
 * DRIVER_DETECTION flag and whether any client is connected. When trace.txt exists in the log
 * folder, per-event counts are also written to driver_trace.log every second.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using ALRITRA.Utilities;
using NamedPipeWrapper;
using System.Timers;

namespace ALRITRA.DriverMessageQueueService
{
    /// <summary>
    ///  This class represents the main server for the application
    /// </summary>
    public class ServiceCode : ServiceBase
    {
        // To protect the Driver dll from being called multiple time
        private static bool driverActive = false;
        /// <summary>
        /// Filled by the native callback thread and drained by the consumer thread.
        /// </summary>
        private static ConcurrentQueue<DriverEvent> commonQueue = new ConcurrentQueue<DriverEvent>();
        protected override void OnStart(string[] args)
        {
            // The pipe server is set up before the self-check timer starts, so the first timer
            // tick already sees the real serverStatus.
            Main();
        }

        protected override void OnStop()
        {
            Cleanup();
        }

        /// <summary>
        /// Cdecl and LPWStr make this delegate match the native function pointer, whose strings
        /// arrive as UTF-16 pointers.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool driverCallback(UInt64 processId, [MarshalAs(UnmanagedType.LPWStr)] String FileNameString, [MarshalAs(UnmanagedType.LPWStr)] String RenamedFile, IRPTypes IRPType, [MarshalAs(UnmanagedType.LPWStr)] String sessionId);
        /// <summary>
        /// This field holds a reference to the delegate passed to the DLL, so the garbage collector
        /// cannot collect it while native code still calls through its function pointer.
        /// </summary>
        private driverCallback _driverDllCallback;

        public const string FileDriverDllPath = @"DriverFileAccess.dll";

        [DllImport(FileDriverDllPath, CallingConvention = CallingConvention.Cdecl)]
        private static extern void InitialiseIRPMessageFilter(driverCallback myCallback);
        [DllImport(FileDriverDllPath, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool SetBlackListProcessId(UInt64[] ProcessId);
        [DllImport(FileDriverDllPath, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool OpenCommunicationPort();
        [DllImport(FileDriverDllPath, CallingConvention = CallingConvention.Cdecl)]
        private static extern void CloseCommunicationPort();

        // Definewhat we should do for the IRP data

        static bool DRIVER_DETECTION = false;
        public static Thread attackFilter;
        public static Thread consumerThread;
       

        NamedPipeServer<CS_MessageBlock> server;
        /// <summary>
        /// True only after server.Start succeeded; the self-check timer rebuilds the server while
        /// it is false.
        /// </summary>
        bool serverStatus;
        // Self check 
        System.Timers.Timer _selfCheckTimer;

        private void Main()
        {
            driverActive = false;
            serverStatus = false;
            // This is only the starting value; StartDriverFileAccessDetection and
            // StopDriverFileAccessDetection messages change it later.
            DRIVER_DETECTION = Settings.DRIVER_BASED_DETECTION;
            setupMessageQueue();
            InitSelfCheckTimer();
        }

        private void Cleanup()
        {
            Logger.info("Running stop clean up scripts");
            // The timer is stopped first, so a tick cannot restart detection or the pipe while
            // they are being torn down.
            StopSelfCheckTimer();
            StopDriverBasedDetection();
            stopMessageQueue();
        }
        private void StopSelfCheckTimer()
        {
            Logger.info("Disabling self check timer.");
            try
            {
                if(_selfCheckTimer != null)
                {
                    _selfCheckTimer.Enabled = false;
                    _selfCheckTimer.Dispose();
                }
                
            }catch(Exception ex)
            {
                Logger.exception("Error in disabling the self check timer",ex);
            }
        }

        /// <summary>
        /// Runs on the thread the DLL calls from and only enqueues, which leaves batching and pipe
        /// I/O to the consumer thread; it returns true for every event.
        /// </summary>
        bool CallbackFunction(UInt64 processId, [MarshalAs(UnmanagedType.LPWStr)] String FileNameString, [MarshalAs(UnmanagedType.LPWStr)] String RenamedFile, IRPTypes IRPType,[MarshalAs(UnmanagedType.LPWStr)] String sessionId)
        {

            commonQueue.Enqueue(new DriverEvent
            {
                DevicePath = FileNameString,
                ProcessId = processId,
                RenamedPath = RenamedFile,
                SessionId = sessionId,
                type = IRPType,

            });

            return true;
            
        }

        private void ConsumerFunctionMain()
        {
            while (true)
            {
                // Each pass takes everything in the queue at that moment, including events
                // enqueued while draining, into a fresh batch.
                List<DriverEvent> batchList = new List<DriverEvent>();
                while (true)
                {
                    DriverEvent ele;
                    if (!commonQueue.TryDequeue(out ele))
                        break;

                    // The key is path, process id and event type joined by colons, so repeated
                    // events of one process on one path with one type share a single counter.
                    if (isTraceEnabled) {
                        string pathKey = ele.DevicePath + ":" + ele.ProcessId.ToString() + ":" + ele.type.ToString();
                        pathCount.AddOrUpdate(pathKey, 1, (key, count) => count + 1);
                    }
                    batchList.Add(ele);                    
                }

                // Events drained while driverActive is false are dropped, not kept for later.
                if (batchList.Count >= 1 && driverActive)
                {
                    try
                    {
                        server.PushMessage(new DriverFileAccessEvent
                        {
                            Events = batchList,
                            from = QueueMember.csDriverService
                        });
                    }
                    catch (Exception e)
                    {
                        Logger.exception("Error in sending message to service", e);
                    }
                }

                // The 200 ms pause bounds sending to about five batches per second, however fast
                // events arrive.
                Thread.Sleep(200);
            }


        }

        /// <summary>
        /// Synchronized takes a lock on this instance, so starts and stops coming from pipe
        /// messages and from the timer thread cannot interleave.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void InitDriverBasedDetection()
        {
            if (!DRIVER_DETECTION)
            {

                Logger.info("Driver detection not turned on");
                return;
            }

            // Without this guard, a second call would register the callback with the DLL again and
            // start duplicate threads.
            if (driverActive)
            {
                Logger.info("Driver detection already running");
                return;
            }

            driverActive = true;
            Logger.info("Initiating driver based detection");

            Logger.info("Reset the blacklist on starting");
            
            InitStatsCollection();

            _driverDllCallback = this.CallbackFunction;
            // The consumer is started before the port is opened and the filter is registered, so
            // queued events are drained from the first one.
            consumerThread = new Thread(() => { ConsumerFunctionMain(); });
            consumerThread.Start();
            OpenCommunicationPort();
            attackFilter = new Thread(() => { InitialiseIRPMessageFilter(_driverDllCallback); });
            attackFilter.Start();
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StopDriverBasedDetection()
        {
            // Cleared before the aborts, so the consumer stops sending even if a later step
            // throws.
            driverActive = false;
            try
            {
                attackFilter.Abort();
                consumerThread.Abort();
                statsCollectionThread?.Abort();
                Logger.info("Releasing blacklist as part of closure");
                // An empty array resets the blacklist held by the DLL.
                SetBlackListProcessId(new UInt64[] { });
                CloseCommunicationPort();
            }
            catch (Exception e)
            {
                Logger.exception("Faild to close communication channel thread", e);
            }
        }


        /********************* Methods for Message Queue *****************/

        private void setupMessageQueue()
        {
            // A new server is created on every call, including the calls from the self-check
            // timer; handlers are attached before Start, so no early client is missed.
            server = new NamedPipeServer<CS_MessageBlock>(Settings.DEFAULT_FILEACCESS_MSG_CHANNEL);
            server.ClientConnected += conn => { Console.WriteLine("Driver Message Client {0} is now connected!", conn.Id); };
            server.ClientDisconnected += conn => { Console.WriteLine("Driver Message Client {0} is now disconnected!", conn.Id); };
            server.ClientMessage += Client_ClientMessage ;

            try
            {
                server.Start();
                Logger.info("Named pipe creation completed");
                serverStatus = true;                
            }
            catch (Exception e) {
                
                Logger.error("Exception caught in initilising the named pipe from message queue:" + e.Message);
                serverStatus = false;
            }
            
        }

        private void stopMessageQueue()
        {
            server.Stop();
            serverStatus = false;
        }

        /// <summary>
        /// Message types other than these three are ignored.
        /// </summary>
        private void Client_ClientMessage(NamedPipeConnection<CS_MessageBlock, CS_MessageBlock> connection, CS_MessageBlock msg)
        {

            if (msg.type == MessageType.StopDriverFileAccessDetection)
            {
                // Stop runs before the flag is cleared, and on start the flag is set before
                // InitDriverBasedDetection, which returns early while the flag is false.
                StopDriverBasedDetection();
                DRIVER_DETECTION = false;
            }
            else if (msg.type == MessageType.StartDriverFileAccessDetection)
            {
                DRIVER_DETECTION = true;
                InitDriverBasedDetection();
            }                    
            else if (msg.type == MessageType.DriverBlackListUpdateFileAccess)
            {
                Logger.info("Got blacklist update message from a subscriber.");
                // The message is cast to DriveBlackListUpdateMessage, and its BlackList becomes
                // the array of process ids passed to the DLL.
                SetBlackListProcessId(((DriveBlackListUpdateMessage)msg).BlackList.ToArray());
            }
        }

        private void InitSelfCheckTimer()
        {
            // This method will create a timer that will set the correct 
            // driver state in case any of the components break.
            _selfCheckTimer = new System.Timers.Timer();
            _selfCheckTimer.AutoReset = true;
            _selfCheckTimer.Interval = 5000;
            _selfCheckTimer.Enabled = true;
            _selfCheckTimer.Elapsed += (sender, e) => { SetCorrectDriverState(); };
        }

        private void SetCorrectDriverState()
        {
            if (!serverStatus)
            {
                Logger.info("Message queue is not active. Restarting the message queue system");
                this.setupMessageQueue();
            }

            // Detection should run only while the flag is set and at least one client is
            // connected; for example, with the flag set, no clients and driverActive true, the
            // else branch stops detection.
            if (DRIVER_DETECTION && server._connections.Count > 0 )
            {
                // Check if the driver based detection is actually running 
                if (!driverActive)
                {
                    Logger.info("Self check mechanism found an issue. Setting correct state");
                    InitDriverBasedDetection();
                }
            }else if (driverActive)
            {
                Logger.info("Self check mechanism found an issue. Setting correct state");
                StopDriverBasedDetection();
            }
        }

    /******************* Methods related to logging and stats ***********************/

        static bool isTraceEnabled = false;
        // For stats collection
        private static Thread statsCollectionThread;
        /// <summary>
        /// Each count is removed when it is written, so every log entry covers only the last
        /// interval.
        /// </summary>
        static ConcurrentDictionary<string, Int32> pathCount = new ConcurrentDictionary<string, Int32>();

        private void InitStatsCollection()
        {
            // Only the file's existence is checked; its contents are not read.
            if (!File.Exists(Path.Combine(Settings.SYSTEM_LOG_FOLDER, "trace.txt")))
            {
                Logger.info("Driver Trace logging not enabled.");
                return;
            }
            Logger.info("Driver Trace logging enabled.");
            isTraceEnabled = true;
            string logPath = Path.Combine(Settings.SYSTEM_LOG_FOLDER, @"driver_trace.log");
            statsCollectionThread = new Thread(() => {
                while (true)
                {
                    try
                    {
                        List<string> batchStats = new List<string>();
                        batchStats.Add(" ------- Batch Stats Here ---  " + DateTime.Now.ToLocalTime() + " -------");
                        // Keys added after this enumeration begins may be written in this round or
                        // in the next one.
                        foreach (string path in pathCount.Keys)
                        {
                            Int32 count;
                            if (pathCount.TryRemove(path, out count))
                                batchStats.Add(path + " :: " + count);
                        }
                        // Failures to append are swallowed, and the loop tries again one second
                        // later.
                        File.AppendAllLines(logPath, batchStats.ToArray());
                    }
                    catch { }
                    Thread.Sleep(1000);
                }
            });
            statsCollectionThread.Start();
        }

}//end of class
}
