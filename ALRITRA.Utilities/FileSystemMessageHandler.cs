using System;
using NamedPipeWrapper;

namespace ALRITRA.Utilities
{
    /// <summary>
    /// The main service's client of the driver message queue: the driver's batches go to attack
    /// detection, and detection's messages to the queue.
    /// </summary>
    public class FileSystemMessageHandler
    {
        private static readonly Lazy<FileSystemMessageHandler> instance = new Lazy<FileSystemMessageHandler>(() => new FileSystemMessageHandler());
        private readonly NamedPipeClient<CS_MessageBlock> client = new NamedPipeClient<CS_MessageBlock>(Settings.DEFAULT_FILEACCESS_MSG_CHANNEL);

        public static FileSystemMessageHandler Instance
        {
            get { return instance.Value; }
        }

        private FileSystemMessageHandler()
        {
            client.AutoReconnect = true;
            client.ServerMessage += (connection, message) =>
            {
                try
                {
                    if (message is DriverFileAccessEvent)
                    {
                        AttackDetection.Instance.HandleDriverEvents((DriverFileAccessEvent)message);
                    }
                }
                catch (Exception e)
                {
                    Logger.exception("Error in handling a driver message", e);
                }
            };
            client.Start();
            // A message pushed before the connection is made is dropped, so the first one waits.
            client.WaitForConnection(5000);
            Logger.info("Filesystem message handler started");
        }

        public void PushMessage(CS_MessageBlock message)
        {
            client.PushMessage(message);
        }
    }
}
