/*
 * Connects a slave server to a master server and reports slave-side changes to it: the slave's own
 * startup state, players connecting and disconnecting, rooms being created, joined and left, and
 * property changes. Connect stores the host and port and takes the receive event before
 * connecting, so OnStatusChanged can reconnect with them later. Each Op method returns false at
 * once when not connected. Otherwise it writes an OperationType byte followed by its payload,
 * sends it reliable-ordered on the default channel, flushes, and reports success only for
 * NetSendResult.Sent.
 */
using Lidgren.Network;
using System;
using System.Threading;
using ZalriTra.Data;

namespace ZalriTra.Client
{
    /// <summary>
    ///     The client for exchanging master client data with the master server. 
    /// </summary>
    class NetworkSlaveClient : NetworkClient
    {
        /// <summary>
        /// Assigned from myClient's message-received event inside Connect, so it stays null until
        /// the first Connect; Shutdown uses a null-conditional dispose for that reason.
        /// </summary>
        public AutoResetEvent AutoResetEvent { get; private set; }

        /// <summary>
        /// Host and port of the last Connect call, reused by OnStatusChanged when it reconnects.
        /// </summary>
        string myHost;
        int myPort;

        public void Connect(string aHost, bool aAutoReconnect = false)
        {
            // ExtractUri parses the string, and only its Host and Port are passed on to the
            // overload below.
            Uri uri = ExtractUri(aHost);
            Connect(uri.Host, uri.Port, aAutoReconnect);
        }

        public void Connect(string aHost, int aPort, bool aAutoReconnect = false)
        {
            myPort = aPort;
            myHost = aHost;
            // The event is captured before DoConnect, so callers can already wait on it for
            // messages that arrive during the connect.
            AutoResetEvent = myClient.MessageReceivedEvent;
            DoConnect(aHost, aPort, aAutoReconnect);
        }

        protected override void OnStatusChanged(NetConnectionStatus aStatus, string aReason)
        {
            base.OnStatusChanged(aStatus, aReason);

            if (aStatus == NetConnectionStatus.Disconnected)
            {
                // Reconnection depends only on DoShutdown, not on the aAutoReconnect flag, so
                // every disconnect outside shutdown triggers a new connect to the stored address.
                if (!DoShutdown)
                {
                    Connect(myHost, myPort, GetHailMessage());
                }
            }
        }

        public void ReadClientMessages()
        {
            GotMessage(null);
        }

        public override void Shutdown()
        {
            base.Shutdown();
            AutoResetEvent?.Dispose();
        }

        /// <summary>
        /// Wire layout: op byte, port, server name, player count, each player, room count, each
        /// room. The reader must follow this order, and empty lists are sent as a count of 0.
        /// </summary>
        public bool OpServerSlaveConnect(int port, string serverName, System.Collections.Generic.List<Player> players, System.Collections.Generic.List<Room> rooms)
        {
            if (!IsConnected)
            {
                return false;
            }

            NetOutgoingMessage sendMsg = myClient.CreateMessage();
            sendMsg.Write((byte)OperationType.ServerSlaveConnected);
            sendMsg.Write(port);
            sendMsg.Write(serverName);

            sendMsg.Write(players.Count);
            foreach (Player p in players)
            {
                p.Write(sendMsg);
            }

            sendMsg.Write(rooms.Count);
            foreach (Room r in rooms)
            {
                r.Write(sendMsg);
            }

            // Reliable-ordered delivery on one channel keeps these operations in sending order.
            // Flushing pushes the message out now instead of leaving it queued, and any result
            // other than Sent, such as Queued, yields false.
            NetSendResult result = myClient.SendMessage(sendMsg, NetDeliveryMethod.ReliableOrdered, (int)ChannelType.Default);
            myClient.FlushSendQueue();

            return (result == NetSendResult.Sent);
        }

        public bool OpSlaveServerPlayerConnected(Player player)
        {
            if (!IsConnected)
            {
                return false;
            }

            NetOutgoingMessage sendMsg = myClient.CreateMessage();
            sendMsg.Write((byte)OperationType.ServerSlavePlayerConnected);
            // A connected player is sent in full through Player.Write, while a disconnect below
            // carries only the player ID.
            player.Write(sendMsg);

            NetSendResult result = myClient.SendMessage(sendMsg, NetDeliveryMethod.ReliableOrdered, (int)ChannelType.Default);
            myClient.FlushSendQueue();

            return (result == NetSendResult.Sent);
        }

        public bool OpSlaveServerPlayerDisconnected(Player player)
        {
            if (!IsConnected)
            {
                return false;
            }

            NetOutgoingMessage sendMsg = myClient.CreateMessage();
            sendMsg.Write((byte)OperationType.ServerSlavePlayerDisconnected);
            // Only the ID is written, so the receiver must find the player by ID.
            sendMsg.Write(player.ID);

            NetSendResult result = myClient.SendMessage(sendMsg, NetDeliveryMethod.ReliableOrdered, (int)ChannelType.Default);
            myClient.FlushSendQueue();

            return (result == NetSendResult.Sent);
        }

        public bool OpSlaveRoomCreated(Room room)
        {
            if (!IsConnected)
            {
                return false;
            }

            NetOutgoingMessage sendMsg = myClient.CreateMessage();
            // A created room is serialized whole by Room.Write, including its properties and
            // players.
            sendMsg.Write((byte)OperationType.ServerSlaveCreateRoom);
            room.Write(sendMsg);

            NetSendResult result = myClient.SendMessage(sendMsg, NetDeliveryMethod.ReliableOrdered, (int)ChannelType.Default);
            myClient.FlushSendQueue();

            return (result == NetSendResult.Sent);
        }

        public bool OpSlaveRoomJoined(Room room, Player player)
        {
            if (!IsConnected)
            {
                return false;
            }

            NetOutgoingMessage sendMsg = myClient.CreateMessage();
            sendMsg.Write((byte)OperationType.ServerSlaveJoinRoom);
            // Join messages name the player by ID and the room by Name, not by room ID.
            sendMsg.Write(player.ID);
            sendMsg.Write(room.Name);

            NetSendResult result = myClient.SendMessage(sendMsg, NetDeliveryMethod.ReliableOrdered, (int)ChannelType.Default);
            myClient.FlushSendQueue();

            return (result == NetSendResult.Sent);
        }

        public bool OpSlaveRoomLeft(Room room, Player player)
        {
            if (!IsConnected)
            {
                return false;
            }

            NetOutgoingMessage sendMsg = myClient.CreateMessage();
            sendMsg.Write((byte)OperationType.ServerSlaveLeaveRoom);
            // Same layout as the join message, player ID then room name, with only the op byte
            // differing.
            sendMsg.Write(player.ID);
            sendMsg.Write(room.Name);

            NetSendResult result = myClient.SendMessage(sendMsg, NetDeliveryMethod.ReliableOrdered, (int)ChannelType.Default);
            myClient.FlushSendQueue();

            return (result == NetSendResult.Sent);
        }

        public bool OpSlaveServerPlayerPropertiesSet(Player player, System.Collections.Hashtable props)
        {
            if (!IsConnected)
            {
                return false;
            }

            NetOutgoingMessage sendMsg = myClient.CreateMessage();
            sendMsg.Write((byte)OperationType.ServerSlavePlayerSetProperties);
            sendMsg.Write(player.ID);
            // The property table follows the player ID and is written by LidgrenExt, which the
            // receiver must mirror when reading.
            LidgrenExt.Write(sendMsg, props);

            NetSendResult result = myClient.SendMessage(sendMsg, NetDeliveryMethod.ReliableOrdered, (int)ChannelType.Default);
            myClient.FlushSendQueue();

            return (result == NetSendResult.Sent);
        }

        public bool OpSlaveRoomPropertiesSet(Room room, System.Collections.Hashtable props)
        {
            if (!IsConnected)
            {
                return false;
            }

            NetOutgoingMessage sendMsg = myClient.CreateMessage();
            sendMsg.Write((byte)OperationType.ServerSlaveRoomSetProperties);
            // Rooms are keyed by Name here as well, so a renamed room would not match on the
            // master side.
            sendMsg.Write(room.Name);
            LidgrenExt.Write(sendMsg, props);

            NetSendResult result = myClient.SendMessage(sendMsg, NetDeliveryMethod.ReliableOrdered, (int)ChannelType.Default);
            myClient.FlushSendQueue();

            return (result == NetSendResult.Sent);
        }
    }
}
