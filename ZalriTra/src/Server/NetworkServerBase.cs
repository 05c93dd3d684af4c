/*
 * Wraps a Lidgren NetServer with a poll-and-wait loop. The constructor configures it, StartServer
 * starts it, and each Dispatcher call drains queued messages and routes them by type. Library log
 * messages go to OnLogMessage, status changes to OnStatusChanged, non-empty data to OnIncomingData
 * and discovery to OnDiscoveryRequest. Connection approval accepts a client only when the 32-bit
 * version at the start of its hail equals ProtocolVersion. Every message is recycled once its
 * handler returns or throws, so subclasses must not keep a message after their handler call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lidgren.Network;

namespace ZalriTra.Server
{
    public abstract class NetworkServerBase
    {
        private const int ProtocolVersion = ProtocolVersionNumber.Value;

        protected readonly NetServer myServer;
        protected readonly AutoResetEvent myServerAutoResetEvent;
        /// <summary>
        /// Reused on every pass and cleared at the end of ReadServerMessages.
        /// </summary>
        private readonly List<NetIncomingMessage> myIncomingMessages = new List<NetIncomingMessage>();

        protected abstract void OnIncomingData(NetIncomingMessage aMessage);
        protected abstract void OnDiscoveryRequest(NetIncomingMessage aMessage);

        protected NetworkServerBase(int aPort)
        {
            // Allows at most 100 simultaneous connections on the given port.
            var config = new NetPeerConfiguration("ZalriTra")
            {
                MaximumConnections = 100,
                Port = aPort,
            };

            myServer = new NetServer(config);

            // Enables ConnectionApproval messages, so the version check below runs instead of
            // connections being approved automatically.
            config.EnableMessageType(NetIncomingMessageType.ConnectionApproval);
            // Kept so that Dispatcher, or a subclass, can block until the server has something to
            // read.
            myServerAutoResetEvent = myServer.MessageReceivedEvent;
        }

        /// <summary>
        /// One loop iteration, meant to be called repeatedly: it handles what is queued, then waits
        /// up to 1000 ms so it returns even when there is no traffic.
        /// </summary>
        public virtual void Dispatcher()
        {
            ReadServerMessages();
            myServerAutoResetEvent.WaitOne(1000);
        }

        protected void ReadServerMessages()
        {
            // ReadMessages appends to the list and returns how many were added, which bounds the
            // loop.
            var amount = myServer.ReadMessages(myIncomingMessages);
            for (int i = 0; i < amount; i++)
            {
                var message = myIncomingMessages[i];

                // An exception is logged and the batch continues, so one bad message does not stop
                // the others from being handled.
                try
                {
                    HandleIncomingMessage(message);
                }
                catch (Exception ex)
                {
                    OnLogMessage(LogLevel.Error, "Couldn't read a message, Exception is thrown " + ex.Message);
                }

                // Recycling happens after the try/catch, so it runs whether handling succeeded or
                // failed.
                myServer.Recycle(message);
            }
            myIncomingMessages.Clear();
        }

        private void HandleIncomingMessage(NetIncomingMessage im)
        {
            switch (im.MessageType)
            {
                case NetIncomingMessageType.Error:
                case NetIncomingMessageType.DebugMessage:
                case NetIncomingMessageType.ErrorMessage:
                case NetIncomingMessageType.WarningMessage:
                case NetIncomingMessageType.VerboseDebugMessage:
                    {
                        LogLevel level;
                        // Library diagnostic messages carry their text as a single string.
                        string message = im.ReadString();
                        switch (im.MessageType)
                        {
                            case NetIncomingMessageType.Error:
                            case NetIncomingMessageType.ErrorMessage:
                                level = LogLevel.Error;
                                break;

                            case NetIncomingMessageType.DebugMessage:
                                // Debug output goes to LogLevel.All, and VerboseDebugMessage falls
                                // through to Info below.
                                level = LogLevel.All;
                                break;

                            case NetIncomingMessageType.WarningMessage:
                                level = LogLevel.Warning;
                                break;

                            default:
                                level = LogLevel.Info;
                                break;
                        }
                        OnLogMessage(level, message);
                    }
                    break;

                case NetIncomingMessageType.StatusChanged:
                    // A status message holds the status byte followed by a reason string.
                    var status = (NetConnectionStatus)im.ReadByte();
                    string reason = im.ReadString();
                    OnStatusChanged(status, reason, im.SenderConnection);
                    break;

                case NetIncomingMessageType.Data:
                    // Zero-length data is logged and dropped before subclasses see it.
                    if (im.LengthBytes == 0)
                    {
                        OnLogMessage(LogLevel.Warning, $"Received empty message {im.MessageType} {im.DeliveryMethod}|{im.SequenceChannel}");
                        return;
                    }
                    OnIncomingData(im);
                    break;

                case NetIncomingMessageType.ConnectionApproval:
                    // The client's hail must begin with an Int32 protocol version.
                    var clientVersion = im.ReadInt32();
                    if (ProtocolVersion == clientVersion)
                    {
                        im.SenderConnection.Approve();
                    }
                    else
                    {
                        im.SenderConnection.Deny($"Cant connect wrong protocol version mismatch!! ServerVersion: {ProtocolVersion} - ClientVersion: {clientVersion}");
                    }
                    break;

                case NetIncomingMessageType.DiscoveryRequest:
                    // Discovery handling is left entirely to the subclass.
                    OnDiscoveryRequest(im);                    
                    break;

                default:
                    OnLogMessage(LogLevel.Error, $"Unhandled type: {im.MessageType} {im.LengthBytes} bytes {im.DeliveryMethod}|{im.SequenceChannel}");
                    break;
            }
        }

        public void StartServer()
        {
            myServer.Start();
        }

        public void Shutdown()
        {
            myServer.Shutdown("Requested by user");
        }

        /// <summary>
        /// These hooks do nothing by default; subclasses override them to log or react.
        /// </summary>
        protected virtual void OnLogMessage(LogLevel aLevel, string aText)
        {
        }

        protected virtual void OnStatusChanged(NetConnectionStatus aStatus, string aReason, NetConnection aImSenderConnection)
        {
        }
    }
}
