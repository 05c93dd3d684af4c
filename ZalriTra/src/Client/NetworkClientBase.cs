/*
 * Wraps a single Lidgren NetClient for a concrete client class. The constructor configures the
 * peer, and Connect starts it on demand before opening the connection. GotMessage drains the
 * received queue and routes each message by type to abstract or virtual hooks that subclasses
 * implement. Outgoing traffic goes through Send, which flushes at once because automatic flushing
 * is switched off. Start and Connect are protected, so the subclass decides when the peer starts
 * running.
 */
using Lidgren.Network;
using ZalriTra.Data;
using System;
using System.Collections.Generic;

namespace ZalriTra.Client
{
    public abstract class NetworkClientBase
    {
        public string Host { get; private set; }
        public int Port { get; private set; }

        /// <summary>
        /// The one peer every member uses; it is created in the constructor and never replaced.
        /// </summary>
        protected readonly NetClient myClient;

        public bool IsConnected => myClient.ConnectionStatus == NetConnectionStatus.Connected;
        /// <summary>
        /// IsNotConnected is not the negation of IsConnected: while connecting or disconnecting,
        /// both return false.
        /// </summary>
        public bool IsNotConnected => myClient.ConnectionStatus == NetConnectionStatus.Disconnected;

        /// <summary>
        /// Reusable buffer for GotMessage: ReadMessages fills it and each call clears it at the
        /// end, so recycled messages are not kept around.
        /// </summary>
        private readonly List<NetIncomingMessage> myIncomingMessages = new List<NetIncomingMessage>();

        protected NetworkClientBase()
        {
            var config = new NetPeerConfiguration("ZalriTra");
            
            // Initial buffer size in bytes for each new outgoing message; larger messages grow
            // their buffer as they are written.
            config.DefaultOutgoingMessageCapacity = 64;
            // With this off, queued messages leave only when FlushSendQueue runs, which both Send
            // overloads call right after SendMessage.
            config.AutoFlushSendQueue = false;
            // Without enabling this type, discovery responses would never reach
            // OnDiscoveryResponse.
            config.EnableMessageType(NetIncomingMessageType.DiscoveryResponse);
            // Likewise OnConnectionLatencyUpdated never fires unless this type is enabled.
            config.EnableMessageType(NetIncomingMessageType.ConnectionLatencyUpdated);

            // We're creating a NetClient because we only need to connect to a server.
            myClient = new NetClient(config);
        }

        protected abstract void OnIncomingData(NetIncomingMessage aMessage);
        protected abstract void OnDiscoveryResponse(NetIncomingMessage aMessage);

        /// <summary>
        /// Default does nothing; it also receives exceptions caught in GotMessage, so a subclass
        /// that does not override it hides those errors.
        /// </summary>
        protected virtual void OnLogMessage(LogLevel aLevel, string aText)
        {
        }

        protected virtual void OnStatusChanged(NetConnectionStatus aStatus, string aReason)
        {
        }

        protected virtual void OnConnectionLatencyUpdated(NetIncomingMessage aMessage)
        {
        }

        // This method will make sure to grab all incoming messages from the NetClient
        // and passes them to HandleIncomingMessage().
        //
        protected void GotMessage(object aPeer)
        {
            // ReadMessages moves every queued message into the list and returns how many it added;
            // the loop walks exactly that many.
            var messageCount = myClient.ReadMessages(myIncomingMessages);
            for (var i = 0; i < messageCount; i++)
            {
                var message = myIncomingMessages[i];
                try
                {
                    HandleIncomingMessage(message);
                }
                catch (Exception ex)
                {
                    // At this point, if an exception (or bug) happens we don't want to bring
                    // the host down. We only log it.
                    OnLogMessage(LogLevel.Error,
                        $"Couldn't read a message, Exception is thrown {ex}");
                }

                // Runs after the handler whether it returned or threw, returning the message to
                // the peer's pool, so handlers must not keep a reference to it.
                myClient.Recycle(message);
            }

            myIncomingMessages.Clear();
        }

        private void HandleIncomingMessage(NetIncomingMessage im)
        {
            switch (im.MessageType)
            {
                case NetIncomingMessageType.Data:
                    OnIncomingData(im);
                    break;

                case NetIncomingMessageType.DiscoveryResponse:
                    OnDiscoveryResponse(im);
                    break;

                case NetIncomingMessageType.ConnectionLatencyUpdated:
                    OnConnectionLatencyUpdated(im);
                    break;

                case NetIncomingMessageType.StatusChanged:
                    // The StatusChanged payload is a status byte followed by a reason string, and
                    // it must be read in that order.
                    var status = (NetConnectionStatus) im.ReadByte();
                    var reason = im.ReadString();
                    OnStatusChanged(status, reason);
                    break;

                case NetIncomingMessageType.VerboseDebugMessage:
                    OnLogMessage(LogLevel.Info, im.ReadString());
                    break;

                case NetIncomingMessageType.ErrorMessage:
                    OnLogMessage(LogLevel.Error, im.ReadString());
                    break;

                case NetIncomingMessageType.WarningMessage:
                    OnLogMessage(LogLevel.Warning, im.ReadString());
                    break;

                case NetIncomingMessageType.DebugMessage:
                    // Debug messages are reported at LogLevel.All (5), the widest level, not at
                    // Info.
                    OnLogMessage(LogLevel.All, im.ReadString());
                    break;

                default:
                    // Any type without a case here, for example one enabled later in the
                    // configuration, is only logged with its size and never processed.
                    OnLogMessage(LogLevel.Error,
                        $"Unhandled type: {im.MessageType} {im.LengthBytes} bytes");
                    break;
            }
        }

        // Starts the network resource. This method must be manually called so that branch offline/online can be allowed.
        protected void Start()
        {
            // Guarded so repeated calls, or a call after Connect has already started the peer, do
            // nothing.
            if (myClient.Status == NetPeerStatus.NotRunning)
            {
                myClient.Start();
            }
        }

        protected void Connect(string aHost, int aPort, NetOutgoingMessage aHail)
        {
            if (myClient.Status == NetPeerStatus.NotRunning)
            {
                myClient.Start();
            }

            // Host and Port are recorded only after Connect returns, so if it throws they keep
            // their earlier values.
            myClient.Connect(aHost, aPort, aHail);

            Host = aHost;
            Port = aPort;
        }

        public virtual void Shutdown()
        {
            // Disconnect sends this reason on the open connection; Shutdown then stops the peer
            // with its own message.
            myClient.Disconnect("Requested by user");
            myClient.Shutdown("bye");
        }

        public void Send(NetOutgoingMessage aMessage)
        {
            // The single-argument overload always uses ReliableOrdered.
            myClient.SendMessage(aMessage, NetDeliveryMethod.ReliableOrdered);
            myClient.FlushSendQueue();
        }

        public void Send(NetOutgoingMessage aMessage, NetDeliveryMethod method)
        {
            myClient.SendMessage(aMessage, method);
            myClient.FlushSendQueue();
        }
    }
}
