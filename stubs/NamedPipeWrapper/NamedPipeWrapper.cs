// Stand-in for the NamedPipeWrapper package, which NuGet doesn't serve here: the members that the
// services call, over System.IO.Pipes with length-prefixed BinaryFormatter messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace NamedPipeWrapper
{
    /// <summary>
    /// One end of a connected pipe: messages are read on a thread of their own.
    /// </summary>
    public class NamedPipeConnection<TRead, TWrite> where TRead : class where TWrite : class
    {
        private static int lastId;
        public readonly int Id = Interlocked.Increment(ref lastId);
        private readonly PipeStream stream;
        private readonly object writeLock = new object();
        internal event Action<NamedPipeConnection<TRead, TWrite>, TRead> ReceiveMessage;
        internal event Action<NamedPipeConnection<TRead, TWrite>> Disconnected;

        internal NamedPipeConnection(PipeStream stream)
        {
            this.stream = stream;
        }

        internal void Open()
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Reads messages until the other end goes or the connection is closed.
        /// </summary>
        internal void Run()
        {
            try
            {
                byte[] length;
                while ((length = ReadExactly(4)) != null)
                {
                    byte[] body = ReadExactly(BitConverter.ToInt32(length, 0));
                    if (body == null)
                    {
                        break;
                    }
                    ReceiveMessage?.Invoke(this, (TRead)new BinaryFormatter().Deserialize(new MemoryStream(body)));
                }
            }
            catch (Exception)
            {
            }
            Close();
            Disconnected?.Invoke(this);
        }

        /// <summary>
        /// PushMessage writes the message on the caller's thread here and returns only after the
        /// flush, holding writeLock. NamedPipeWrapper instead queues the message for the
        /// connection's own writer thread and returns at once.
        /// </summary>
        public void PushMessage(TWrite message)
        {
            var body = new MemoryStream();
            new BinaryFormatter().Serialize(body, message);
            try
            {
                lock (writeLock)
                {
                    stream.Write(BitConverter.GetBytes((int)body.Length), 0, 4);
                    stream.Write(body.GetBuffer(), 0, (int)body.Length);
                    stream.Flush();
                }
            }
            catch (Exception)
            {
                Close();
            }
        }

        public void Close()
        {
            stream.Dispose();
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int read = 0, got; read < count; read += got)
            {
                // Read asynchronously: Mono can't end a thread blocked in a pipe's read, and would
                // wait for it when the process exits.
                if ((got = stream.ReadAsync(buffer, read, count - read).Result) == 0)
                {
                    return null;
                }
            }
            return buffer;
        }
    }

    /// <summary>
    /// Serves a pipe name to any number of clients; a client that goes is dropped.
    /// </summary>
    public class NamedPipeServer<T> where T : class
    {
        public readonly List<NamedPipeConnection<T, T>> _connections = new List<NamedPipeConnection<T, T>>();
        public event Action<NamedPipeConnection<T, T>> ClientConnected;
        public event Action<NamedPipeConnection<T, T>> ClientDisconnected;
        public event Action<NamedPipeConnection<T, T>, T> ClientMessage;
        private readonly string pipeName;
        private volatile bool running;

        public NamedPipeServer(string pipeName)
        {
            this.pipeName = pipeName;
        }

        /// <summary>
        /// Opens the pipe (throws when it can't) and accepts clients on a thread of its own.
        /// </summary>
        public void Start()
        {
            running = true;
            NamedPipeServerStream first = CreateStream();
            new Thread(() => Listen(first)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            running = false;
            foreach (var connection in Connections())
            {
                connection.Close();
            }
            // Wakes the listener, which waits for a client.
            try
            {
                using (var wake = new NamedPipeClientStream(".", pipeName))
                {
                    wake.Connect(500);
                }
            }
            catch (Exception)
            {
            }
        }

        public void PushMessage(T message)
        {
            foreach (var connection in Connections())
            {
                connection.PushMessage(message);
            }
        }

        private NamedPipeServerStream CreateStream()
        {
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
        }

        private List<NamedPipeConnection<T, T>> Connections()
        {
            lock (_connections)
            {
                return new List<NamedPipeConnection<T, T>>(_connections);
            }
        }

        private void Listen(NamedPipeServerStream stream)
        {
            try
            {
                while (true)
                {
                    stream.WaitForConnection();
                    if (!running)
                    {
                        break;
                    }
                    // Here each client is served on the very pipe instance it first connected to.
                    // NamedPipeWrapper instead sends each client the name of a new data pipe over
                    // a handshake pipe, and the client then connects to that pipe.
                    var connection = new NamedPipeConnection<T, T>(stream);
                    connection.ReceiveMessage += (conn, message) => ClientMessage?.Invoke(conn, message);
                    connection.Disconnected += conn =>
                    {
                        lock (_connections)
                        {
                            _connections.Remove(conn);
                        }
                        ClientDisconnected?.Invoke(conn);
                    };
                    lock (_connections)
                    {
                        _connections.Add(connection);
                    }
                    ClientConnected?.Invoke(connection);
                    connection.Open();
                    stream = CreateStream();
                }
            }
            catch (Exception)
            {
            }
            stream.Dispose();
        }
    }

    /// <summary>
    /// Connects to a server's pipe; with AutoReconnect it connects when the server comes up later,
    /// and again after it went. Messages pushed while not connected are dropped.
    /// </summary>
    public class NamedPipeClient<T> where T : class
    {
        public bool AutoReconnect { get; set; }
        public event Action<NamedPipeConnection<T, T>, T> ServerMessage;
        private readonly string pipeName;
        private volatile bool stopped;
        private NamedPipeConnection<T, T> connection;

        public NamedPipeClient(string pipeName)
        {
            this.pipeName = pipeName;
        }

        public void Start()
        {
            stopped = false;
            new Thread(Connect) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            stopped = true;
            connection?.Close();
        }

        public void PushMessage(T message)
        {
            connection?.PushMessage(message);
        }

        public void WaitForConnection(int millisecondsTimeout)
        {
            SpinWait.SpinUntil(() => connection != null, millisecondsTimeout);
        }

        private void Connect()
        {
            while (!stopped)
            {
                var stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                try
                {
                    stream.Connect(1000);
                }
                catch (Exception)
                {
                    stream.Dispose();
                    Thread.Sleep(500);
                    continue;
                }
                var current = new NamedPipeConnection<T, T>(stream);
                current.ReceiveMessage += (conn, message) => ServerMessage?.Invoke(conn, message);
                connection = current;
                if (stopped)
                {
                    current.Close();
                }
                current.Run();
                connection = null;
                if (!AutoReconnect)
                {
                    break;
                }
            }
        }
    }
}
