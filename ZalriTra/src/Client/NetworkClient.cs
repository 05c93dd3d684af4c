/*
 * Client side of a room-based protocol over Lidgren: it connects to a server, sends operation
 * requests and turns incoming messages into local state plus callback invocations. In
 * OnIncomingData, a leading OperationType byte selects a handler. The handler reads the remaining
 * fields in a fixed order and updates LocalPlayer, CurrentRoom, RoomsNames, RoomList or
 * SlaveServers before it invokes the matching Action property. Most Op methods return false
 * without sending when not connected; otherwise they write an OperationType byte and their
 * arguments, send, flush, and report true only for NetSendResult.Sent. With auto-reconnect, a
 * background thread retries every five seconds until Shutdown sets DoShutdown.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Lidgren.Network;
using ZalriTra.Data;

namespace ZalriTra.Client
{
    public class NetworkClient : NetworkClientBase, INetworkClient
    {
        /// <summary>
        /// Starts empty; slave handlers add to and remove from this object, and a full sync
        /// replaces it with a new instance, so a reference held by a caller goes stale after
        /// HandleSyncSlaveServerFull.
        /// </summary>
        public Data.SlaveServers SlaveServers { get; private set; } = new Data.SlaveServers();

        /// <summary>
        /// Each callback is a single settable delegate, so assigning one replaces the previous
        /// subscriber unless the caller combines delegates. Every invocation below uses ?.Invoke,
        /// so an unset callback is skipped and never throws.
        /// </summary>
        public Action<OperationResponse> OnActionOperationResponse { get; set; }
        public Action<NetConnectionStatus, string> OnActionStatusChanged { get; set; }
        public Action<NetIncomingMessage> OnActionIncomingData { get; set; }
        public Action<LogLevel, string> OnActionMessage { get; set; }
        public Action<byte, object, ulong> OnActionEventData { get; set; }
        public Action<byte, NetBuffer, ulong> OnActionStreamingData { get; set; }
        public Action OnNotifyRoomCreated { get; set; }
        public Action OnNotifyRoomJoined { get; set; }
        public Action OnNotifyRoomLeft { get; set; }
        public Action OnNotifyRoomPropsUpdated { get; set; }
        public Action OnNotifyRoomOwnerChanged { get; set; }
        public Action<ulong> OnNotifyPlayerJoinedRoom { get; set; }
        public Action<ulong> OnNotifyPlayerLeftRoom { get; set; }
        public Action<ulong> OnNotifyPlayerPropsUpdated { get; set; }
        public Action OnNotifyPlayerConnected { get; set; }
        public Action<string, float, long, NetStatistics> OnMonitorServerStats { get; set; }
        public Action<Room, RoomStatistics> OnMonitorRoomStats { get; set; }
        public Action<ulong, Player, NetStatistics> OnMonitorPlayerStats { get; set; }
        public Action OnHandleSyncRoomsNames { get; set; }
        public Action OnHandleSyncRoomsGlobal { get; set; }
        public Action<string[]> OnMonitorAllRooms { get; set; }
        public Action<ulong[]> OnMonitorAllClients { get; set; }
        public Action<string, List<byte[]>> OnMonitorGetRoomCache { get; set; }
        public Action<IPEndPoint, int, string> OnNotifyDiscoveryResponse { get; set; }
        /// <summary>
        /// Receives the float read from the latency message, passed through unchanged.
        /// </summary>
        public Action<float> OnConnectionLatencyUpdatedMessage { get; set; }

        public NetworkClient()
        {
            // The collections are created once here and never reassigned; sync handlers clear and
            // refill them in place, so references obtained from the properties stay valid.
            RoomsNames = new HashSet<string>();
            RoomList = new Dictionary<string, Room>();
            // Both constructor arguments get the same string built from machine and user name, for
            // example machine "HOST" and user "user" give "HOST_user".
            LocalPlayer = new Player(
                Environment.MachineName + "_" + Environment.UserName,
                Environment.MachineName + "_" + Environment.UserName);
        }

        /// <summary>
        /// Read by ReconnectLoop on every pass; once true it stays true, because nothing in this
        /// class clears it.
        /// </summary>
        public bool DoShutdown { get; private set; }

        public string NickName
        {
            get => LocalPlayer.NickName;
            set => LocalPlayer.NickName = value;
        }

        /// <summary>
        /// UniqueIdentifier is a signed 64-bit value and the cast keeps its bits, so a negative
        /// identifier such as -1 becomes 18446744073709551615. The same cast is used wherever the
        /// local id is compared with ids from messages.
        /// </summary>
        public ulong ID => (ulong)myClient.UniqueIdentifier;

        public Data.Player LocalPlayer { get; private set; }

        public Data.Room CurrentRoom { get; private set; }

        public Dictionary<string, Data.Room> RoomList { get; }

        public HashSet<string> RoomsNames { get; }

        public string UserId
        {
            get { return LocalPlayer.UserId; }
            set { LocalPlayer.UserId = value; }
        }

        public override void Shutdown()
        {
            // Set before the base shutdown so a running reconnect loop sees it on its next check
            // and exits instead of reconnecting the closed client.
            DoShutdown = true;
            base.Shutdown();
        }

        public float AverageRoundtripTime
        {
            get
            {
                // Falls back to 0 when there is no server connection, so callers cannot tell "not
                // connected" from a zero round trip.
                return myClient.ServerConnection?.AverageRoundtripTime ?? 0;
            }
        }

        protected override void OnStatusChanged(NetConnectionStatus aStatus, string aReason)
        {
            // Any status other than Connected, including transitional ones, clears the local
            // player and room before listeners run, so a status callback never sees state from the
            // dropped session.
            if (aStatus != NetConnectionStatus.Connected)
            {
                LocalPlayer.Reset();
                CurrentRoom = null;
            }

            OnActionStatusChanged?.Invoke(aStatus, aReason);
        }

        protected override void OnLogMessage(LogLevel aLevel, string aMessage)
        {
            OnActionMessage?.Invoke(aLevel, aMessage);
        }

        protected NetOutgoingMessage GetHailMessage()
        {
            // Field order is the wire layout the server reads: the protocol version as a 32-bit
            // int, then the user description.
            var hailMessage = myClient.CreateMessage();
            // The hail is built fresh on each call from the current LocalPlayer values, so a
            // NickName or UserId set before connecting is what the server receives.
            hailMessage.Write(ProtocolVersionNumber.Value);
            var user = new UserDescription { NickName = LocalPlayer.NickName, UserId = LocalPlayer.UserId };
            user.Write(hailMessage);
            return hailMessage;
        }

        public void Connect(string aHost, bool aAutoConnect = false)
        {
            // The URI only supplies host and port; any path or query in aHost is ignored.
            var baseUri = ExtractUri(aHost);
            Connect(baseUri.Host, baseUri.Port, aAutoConnect);
        }

        protected static Uri ExtractUri(string aHost)
        {
            if (!aHost.Contains(Uri.SchemeDelimiter))
            {
                aHost = Uri.UriSchemeHttp + Uri.SchemeDelimiter + aHost;
            }

            return new Uri(aHost);
        }

        public void Start()
        {
            // Unregistering first keeps repeated Start or Connect calls from registering
            // GotMessage twice, which would process each message twice.
            myClient.UnregisterReceivedCallback(GotMessage);
            myClient.RegisterReceivedCallback(GotMessage);
            base.Start();
        }

        public void Connect(string aHost, int aPort, bool aAutoReconnect)
        {
            // Same re-registration as in Start, so Connect works whether or not Start was called
            // first.
            myClient.UnregisterReceivedCallback(GotMessage);
            myClient.RegisterReceivedCallback(GotMessage);
            DoConnect(aHost, aPort, aAutoReconnect);
        }

        protected void DoConnect(string aHost, int aPort, bool aAutoReconnect)
        {
            // Without auto-reconnect a single attempt is made on the calling thread with a new
            // hail message. The three-argument call binds to the overload taking a
            // NetOutgoingMessage, not back to this class's bool overload.
            if (!aAutoReconnect)
            {
                Connect(aHost, aPort, GetHailMessage());
                return;
            }

            // With auto-reconnect no attempt is made here; the first attempt happens inside the
            // loop on the new thread. IsBackground keeps the thread from holding the process open.
            var reconnectThread = new Thread(() => ReconnectLoop(aHost, aPort));
            reconnectThread.IsBackground = true;
            reconnectThread.Start();
        }

        private void ReconnectLoop(string aHost, int aPort)
        {
            while (!DoShutdown)
            {
                // Connects only while not connected, so an established connection is left alone
                // and the loop just sleeps. Each attempt builds its own hail message.
                if (IsNotConnected)
                {
                    try
                    {
                        Connect(aHost, aPort, GetHailMessage());
                    }
                    catch (Exception e)
                    {
                        // A failed attempt is logged at Error level and the loop keeps going, so
                        // connection exceptions never reach the caller in auto-reconnect mode.
                        OnLogMessage(LogLevel.Error, e.ToString());
                    }
                }

                // The check interval is 5000 ms, which is also the longest delay between Shutdown
                // and the loop ending.
                Thread.Sleep(5000);
            }
        }

        public bool SendDiscovery(string host, int port)
        {
            // Returns the library's result for the known-peer discovery request; any reply comes
            // back through OnDiscoveryResponse.
            return myClient.DiscoverKnownPeer(host, port);
        }

        public void SendDiscovery(int port)
        {
            myClient.DiscoverLocalPeers(port);
            // Flushed right away so the local discovery request goes out now rather than with the
            // next send.
            myClient.FlushSendQueue();
        }

        protected override void OnIncomingData(NetIncomingMessage aMessage)
        {
            // The first byte of every incoming data message is the operation type; each handler
            // below reads the remaining fields in its own fixed order.
            var operationType = (OperationType)aMessage.ReadByte();
            switch (operationType)
            {
                case OperationType.OperationResponse:
                {
                    HandleOperationResponse(aMessage);
                    break;
                }
                case OperationType.SyncPlayer:
                {
                    HandleSyncPlayer(aMessage);
                    break;
                }
                case OperationType.SyncRoom:
                {
                    HandleSyncRoom(aMessage);
                    break;
                }
                case OperationType.EventData:
                {
                    HandleEvent(aMessage);
                    break;
                }
                case OperationType.SyncRoomsNames:
                {
                    HandleSyncRoomsNames(aMessage);
                    break;
                }
                case OperationType.SyncRoomsGlobal:
                {
                    HandleSyncRoomGlobal(aMessage);
                    break;
                }
                case OperationType.MonitorPlayerStats:
                {
                    HandleMonitorPlayerStats(aMessage);
                    break;
                }
                case OperationType.MonitorRoomStats:
                {
                    HandleMonitorRoomStats(aMessage);
                    break;
                }
                case OperationType.MonitorServerStats:
                {
                    HandleMonitorServerStats(aMessage);
                    break;
                }
                case OperationType.MonitorAllClients:
                {
                    HandleMonitorAllClients(aMessage);
                    break;
                }
                case OperationType.MonitorGetRoomCache:
                {
                    HandleMonitorGetRoomCache(aMessage);
                    break;
                }
                case OperationType.MonitorAllRooms:
                {
                    HandleMonitorAllRooms(aMessage);
                    break;
                }
                case OperationType.NotifyRoomJoined:
                {
                    OnNotifyRoomJoined?.Invoke();
                    break;
                }
                case OperationType.NotifyRoomLeft:
                {
                    OnNotifyRoomLeft?.Invoke();
                    break;
                }
                case OperationType.NotifyRoomCreated:
                {
                    OnNotifyRoomCreated?.Invoke();
                    break;
                }
                case OperationType.NotifyRoomPropsUpdated:
                {
                    OnNotifyRoomPropsUpdated?.Invoke();
                    break;
                }
                case OperationType.NotifyRoomOwnerChanged:
                {
                    OnNotifyRoomOwnerChanged?.Invoke();
                    break;
                }
                case OperationType.NotifyPlayerJoinedRoom:
                {
                    // The notify-player cases carry one 64-bit player id after the type byte; the
                    // room notify cases carry nothing.
                    OnNotifyPlayerJoinedRoom?.Invoke(aMessage.ReadUInt64());
                    break;
                }
                case OperationType.NotifyPlayerLeftRoom:
                {
                    OnNotifyPlayerLeftRoom?.Invoke(aMessage.ReadUInt64());
                    break;
                }
                case OperationType.NotifyPlayerPropsUpdated:
                {
                    OnNotifyPlayerPropsUpdated?.Invoke(aMessage.ReadUInt64());
                    break;
                }
                case OperationType.NotifyPlayerConnected:
                {
                    OnNotifyPlayerConnected?.Invoke();
                    break;
                }
                // Slave cases update SlaveServers and then fire both the generic and the specific
                // slave callback.
                case OperationType.SyncSlaveServerFull:
                    HandleSyncSlaveServerFull(aMessage);
                    break;
                case OperationType.SlaveConnected:
                    HandleSlaveConnected(aMessage);
                    break;
                case OperationType.SlaveDisconnected:
                    HandleSlaveDisconnected(aMessage);
                    break;
                case OperationType.SlavePlayerConnected:
                    HandleSlavePlayerConnected(aMessage);
                    break;
                case OperationType.SlavePlayerDisconnected:
                    HandleSlavePlayerDisconnected(aMessage);
                    break;
                case OperationType.SlaveCreateRoom:
                    HandleSlaveCreateRoom(aMessage);
                    break;
                
                case OperationType.SlaveJoinRoom:
                    HandleSlaveJoinRoom(aMessage);
                    break;
                
                case OperationType.SlaveLeaveRoom:
                    HandleSlaveLeaveRoom(aMessage);
                    break;
                
                case OperationType.SlavePlayerSetProperties:
                    HandleSlavePlayerSetProperties(aMessage);
                    break;
                
                case OperationType.SlaveRoomSetProperties:
                    HandleSlaveRoomSetProperties(aMessage);
                    break;
                
                // These are request codes the client itself sends to the server; receiving one
                // throws, so no handler or OnActionIncomingData runs for it.
                case OperationType.ServerJoinOrCreateRoom:
                case OperationType.ServerJoinRoom:
                case OperationType.ServerLeaveRoom:
                case OperationType.ServerRoomSetProperties:
                case OperationType.ServerPlayerSetProperties:
                case OperationType.ServerMonitorClientStats:
                case OperationType.ServerMonitorRoomStats:
                case OperationType.ServerMonitorServerStats:
                case OperationType.ServerMonitorGetAllRooms:
                case OperationType.ServerMonitorGetAllClients:
                    throw new Exception($"Someone has sent server commands to the client: {operationType}");
                    
                // ServerEventData is accepted but not read here; only OnActionIncomingData below
                // sees it.
                case OperationType.ServerEventData:
                {
                    break;
                }
                default:
                    // Any operation type not listed above throws here, including codes the client
                    // itself sends such as the global rooms notifier and room cache requests.
                    throw new ArgumentOutOfRangeException();
            }

            // Runs after the handler, so the listener gets the message with its read position
            // already past whatever the handler consumed.
            OnActionIncomingData?.Invoke(aMessage);
        }

        protected override void OnDiscoveryResponse(NetIncomingMessage aMessage)
        {
            // Discovery reply layout is a 32-bit version followed by a string with server
            // information.
            var version = aMessage.ReadInt32();
            var info = aMessage.ReadString();
            var senderEndPoint = aMessage.SenderEndPoint;

            OnNotifyDiscoveryResponse?.Invoke(senderEndPoint, version, info);
        }

        protected override void OnConnectionLatencyUpdated(NetIncomingMessage aMessage)
        {
            var latency = aMessage.ReadFloat();
            OnConnectionLatencyUpdatedMessage?.Invoke(latency);
        }

        private void HandleMonitorAllRooms(NetIncomingMessage aMessage)
        {
            // The cast assumes ReadObject yields a string array; any other type throws
            // InvalidCastException.
            var roomNames = (string[])aMessage.ReadObject();
            OnMonitorAllRooms?.Invoke(roomNames);
        }

        private void HandleMonitorAllClients(NetIncomingMessage aMessage)
        {
            var clientIds = (ulong[])aMessage.ReadObject();
            OnMonitorAllClients?.Invoke(clientIds);
        }

        private void HandleMonitorGetRoomCache(NetIncomingMessage aMessage)
        {
            var roomName = aMessage.ReadString();
            // The object comes back as a general Array, so each element is cast to byte[] one by
            // one into a list; a non-byte[] element throws, and an empty array gives an empty
            // list.
            var dataList = (Array)aMessage.ReadObject();
            var dataListCast = new List<byte[]>();
            for (int i = 0; i < dataList.Length; i++)
            {
                dataListCast.Add((byte[])dataList.GetValue(i));
            }

            OnMonitorGetRoomCache?.Invoke(roomName, dataListCast);
        }

        private void HandleMonitorServerStats(NetIncomingMessage aMessage)
        {
            // Field order: version string, CPU as float, memory as 64-bit integer, then the
            // network statistics block.
            var version = aMessage.ReadString();
            var cpuPercentage = aMessage.ReadFloat();
            var memory = aMessage.ReadInt64();
            var networkStatistics = NetStatistics.Read(aMessage);

            OnMonitorServerStats?.Invoke(version, cpuPercentage, memory, networkStatistics);
        }

        private void HandleMonitorRoomStats(NetIncomingMessage aMessage)
        {
            var room = Room.Read(aMessage, myClient);
            var roomStatistics = RoomStatistics.Read(aMessage);

            OnMonitorRoomStats?.Invoke(room, roomStatistics);
        }

        private void HandleMonitorPlayerStats(NetIncomingMessage aMessage)
        {
            // The player id comes first and duplicates the id inside the player record, which lets
            // the local-player check run before statistics are read.
            var id = aMessage.ReadUInt64();
            var player = Player.Read(aMessage, myClient);
            if (id == LocalPlayer.ID)
            {
                // For the local player the deserialized properties are replaced by the LocalPlayer
                // instance itself, so the monitor view shows properties merged locally by
                // OpSetPlayerProps.
                player.CustomProperties = LocalPlayer.CustomProperties;
            }

            var networkStatistics = NetStatistics.Read(aMessage);
            OnMonitorPlayerStats?.Invoke(id, player, networkStatistics);
        }

        private void HandleSyncRoomsNames(NetIncomingMessage aMessage)
        {
            // The set is cleared first, so the message is a full snapshot. A count of 0 leaves it
            // empty and the callback still fires; repeated names collapse into one entry.
            RoomsNames.Clear();
            var count = aMessage.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var name = aMessage.ReadString();
                RoomsNames.Add(name);
            }

            OnHandleSyncRoomsNames?.Invoke();
        }

        private void HandleSyncRoomGlobal(NetIncomingMessage aMessage)
        {
            // Also a full snapshot. Add throws ArgumentException on a room name that repeats
            // within one message, after the list was already cleared.
            RoomList.Clear();
            var count = aMessage.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                // Unlike the other room reads, this one passes the peer of the server connection
                // rather than myClient.
                var remote = Room.Read(aMessage, myClient.ServerConnection.Peer);
                RoomList.Add(remote.Name, remote);
            }

            OnHandleSyncRoomsGlobal?.Invoke();
        }

        private void HandleEvent(NetIncomingMessage aMessage)
        {
            // Header order: content type byte, event code byte, then the 64-bit sender id,
            // matching what BuildEventMessage writes.
            var contentType = aMessage.ReadByte();
            var eventCode = aMessage.ReadByte();
            var senderId = aMessage.ReadUInt64();
            // A SerializedObject carries a single object read with ReadObject; any other value is
            // treated as raw streaming data.
            if (contentType == (byte)EventType.SerializedObject)
            {
                var data = aMessage.ReadObject();
                OnActionEventData?.Invoke(eventCode, data, senderId);
            }
            else
            {
                // The message is handed over positioned just after the header, so the listener
                // reads the payload itself.
                OnActionStreamingData?.Invoke(eventCode, aMessage, senderId);
            }
        }

        protected void HandleSyncPlayer(NetIncomingMessage aMessage)
        {
            // Updated in place rather than replaced, so references to LocalPlayer and its
            // properties stay valid.
            LocalPlayer.Update(aMessage, myClient);
        }

        private void HandleSyncRoom(NetIncomingMessage aMessage)
        {
            // Each room sync replaces CurrentRoom with a new object, so references to the previous
            // room go stale.
            CurrentRoom = Room.Read(aMessage, myClient);
            var id = (ulong)myClient.UniqueIdentifier;
            // The guard covers a snapshot that doesn't list the local player. When it does, the
            // entry shares LocalPlayer's property table so local merges stay visible in the room.
            if (CurrentRoom.Players.ContainsKey(id))
            {
                CurrentRoom.Players[id].CustomProperties = LocalPlayer.CustomProperties;
            }
        }

        private void HandleOperationResponse(NetIncomingMessage aMessage)
        {
            var operationResponse = OperationResponse.Read(aMessage);

            // Any response to a leave request clears the room before listeners run, so a listener
            // sees CurrentRoom already null.
            if (operationResponse.Operation == OperationType.ServerLeaveRoom)
            {
                CurrentRoom = null;
            }

            OnActionOperationResponse?.Invoke(operationResponse);
        }

        public bool OpRaiseStreamingData(StreamingDataEvent aMessage, NetDeliveryMethod aNetDeliveryMethod)
        {
            if (!IsConnected || aMessage.IsEmpty)
            {
                // The message is not sent, so this StreamingDataEvent may be filled and raised
                // again.
                return false;
            }

            var result = myClient.SendMessage(aMessage.Msg, aNetDeliveryMethod);
            myClient.FlushSendQueue();

            // Only Sent counts as success; a Queued result also returns false even though the
            // message may still go out.
            return result == NetSendResult.Sent;
        }

        public bool OpRaiseEvent(byte aEventCode, object aData, NetDeliveryMethod aNetDeliveryMethod,
            RaiseEventOptions aRaiseEventOptions, int initialSize = -1)
        {
            if (!IsConnected)
            {
                return false;
            }

            // The -1 default keeps the library's default capacity; any other value is passed as
            // the initial size.
            var message = initialSize != -1 ? myClient.CreateMessage(initialSize) : myClient.CreateMessage();
            BuildEventMessage(message, aEventCode, aData, aRaiseEventOptions);

            var result = myClient.SendMessage(message, aNetDeliveryMethod);
            myClient.FlushSendQueue();

            return result == NetSendResult.Sent;
        }

        public bool OpRaiseDelegateEvent(byte aEventCode, object aData, NetDeliveryMethod aNetDeliveryMethod,
            RaiseEventOptions aRaiseEventOptions, ulong serverId)
        {
            if (!IsConnected)
            {
                return false;
            }

            // Delegated layout: ServerEventDataDelegate byte, 64-bit server id, then the same
            // event block that OpRaiseEvent sends, which starts with its own ServerEventData byte.
            var message = myClient.CreateMessage();
            message.Write((byte)OperationType.ServerEventDataDelegate);
            message.Write(serverId);
            BuildEventMessage(message, aEventCode, aData, aRaiseEventOptions);

            var result = myClient.SendMessage(message, aNetDeliveryMethod);
            myClient.FlushSendQueue();

            return result == NetSendResult.Sent;
        }

        /// <summary>
        /// Writes the event block: ServerEventData byte, raise options, content type, event code,
        /// sender id, then the data object. The content type is always SerializedObject, so a
        /// receiving HandleEvent takes the ReadObject branch.
        /// </summary>
        private void BuildEventMessage(NetOutgoingMessage outgoingMessage, byte aEventCode, object aData,
            RaiseEventOptions aRaiseEventOptions)
        {
            outgoingMessage.Write((byte)OperationType.ServerEventData);
            aRaiseEventOptions.Write(outgoingMessage);
            outgoingMessage.Write((byte)EventType.SerializedObject);
            outgoingMessage.Write(aEventCode);
            // The signed identifier is written as 64 bits and the receiving side reads it as
            // UInt64, so both sides agree on the same bits.
            outgoingMessage.Write(myClient.UniqueIdentifier);
            outgoingMessage.Write(aData);
        }

        /// <summary>
        /// Exposes the flush because the Op methods flush only their own message.
        /// </summary>
        public void FlushSendQueue() => myClient.FlushSendQueue();

        public bool OpJoinRoom(string aRoomName)
        {
            if (!IsConnected)
            {
                return false;
            }

            var outgoing = myClient.CreateMessage();
            outgoing.Write((byte)OperationType.ServerJoinRoom);
            outgoing.Write(aRoomName);
            // Room and property requests use ReliableOrdered, so they are delivered in order; the
            // outcome arrives later as an operation response or sync message.
            var result = myClient.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
            myClient.FlushSendQueue();
            return result == NetSendResult.Sent;
        }

        public bool OpLeaveRoom()
        {
            if (!IsConnected)
            {
                return false;
            }

            var outgoing = myClient.CreateMessage();
            outgoing.Write((byte)OperationType.ServerLeaveRoom);
            var result = myClient.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
            myClient.FlushSendQueue();
            return result == NetSendResult.Sent;
        }

        public bool OpJoinOrCreateRoom(string aRoomName, RoomOptions aOptions)
        {
            if (!IsConnected)
            {
                return false;
            }

            var outgoing = myClient.CreateMessage();
            outgoing.Write((byte)OperationType.ServerJoinOrCreateRoom);
            outgoing.Write(aRoomName);
            aOptions.Write(outgoing);
            var result = myClient.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
            myClient.FlushSendQueue();
            return result == NetSendResult.Sent;
        }

        public bool OpSetPlayerProps(Hashtable aProps)
        {
            if (!IsConnected)
            {
                return false;
            }

            // The local id is taken once and used both to find the room entry and as the argument
            // for the local callback.
            var id = (ulong)myClient.UniqueIdentifier;

            // Properties are merged locally before sending, so the change is visible immediately
            // and stays even if the send fails and the method returns false.
            PropertiesMerger.MergePlayerProps(LocalPlayer.CustomProperties, aProps);
            if (CurrentRoom != null && CurrentRoom.Players.ContainsKey(id))
            {
                CurrentRoom.Players[id].CustomProperties = LocalPlayer.CustomProperties;
            }

            var outgoing = myClient.CreateMessage();
            outgoing.Write((byte)OperationType.ServerPlayerSetProperties);
            // Only the changed properties in aProps are sent, not the merged table.
            outgoing.Write(aProps);
            var result = myClient.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
            myClient.FlushSendQueue();
            // Fires locally whatever the send result was, right after the flush.
            OnNotifyPlayerPropsUpdated?.Invoke(id);
            return result == NetSendResult.Sent;
        }

        public bool OpSetRoomProps(Hashtable aProps)
        {
            if (!IsConnected)
            {
                return false;
            }

            // No local change is made here; the room's properties change only when the server
            // sends a room sync.
            var outgoing = myClient.CreateMessage();
            outgoing.Write((byte)OperationType.ServerRoomSetProperties);
            outgoing.Write(aProps);
            var result = myClient.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
            myClient.FlushSendQueue();
            return result == NetSendResult.Sent;
        }

        public bool OpRegisterGlobalRoomsNotifier()
        {
            if (!IsConnected)
            {
                return false;
            }

            var outgoing = myClient.CreateMessage();
            // The three notifier requests carry only their operation type byte.
            outgoing.Write((byte)OperationType.RegisterGlobalRoomsNotifier);
            var result = myClient.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
            myClient.FlushSendQueue();
            return result == NetSendResult.Sent;
        }

        public bool OpUnRegisterGlobalRoomsNotifier()
        {
            if (!IsConnected)
            {
                return false;
            }

            var outgoing = myClient.CreateMessage();
            outgoing.Write((byte)OperationType.UnRegisterGlobalRoomsNotifier);
            var result = myClient.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
            myClient.FlushSendQueue();
            return result == NetSendResult.Sent;
        }

        public bool OpForceGlobalRoomsNotifier()
        {
            if (!IsConnected)
            {
                return false;
            }

            var outgoing = myClient.CreateMessage();
            outgoing.Write((byte)OperationType.ForceGlobalRoomsNotifier);
            var result = myClient.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
            myClient.FlushSendQueue();
            return result == NetSendResult.Sent;
        }

        public bool OpMonitorGetClients()
        {
            if (!IsConnected)
            {
                return false;
            }

            var outgoing = myClient.CreateMessage();
            outgoing.Write((byte)OperationType.ServerMonitorGetAllClients);
            // Monitor requests go Unreliable, so a lost request simply gets no answer and the
            // caller has to ask again.
            var result = myClient.SendMessage(outgoing, NetDeliveryMethod.Unreliable);
            myClient.FlushSendQueue();
            return result == NetSendResult.Sent;
        }

        public bool OpMonitorGetClientStats(ulong aPlayerId)
        {
            if (!IsConnected)
            {
                return false;
            }

            var outgoing = myClient.CreateMessage();
            outgoing.Write((byte)OperationType.ServerMonitorClientStats);
            // The player id sent is the one the stats reply later carries as its first field.
            outgoing.Write(aPlayerId);
            var result = myClient.SendMessage(outgoing, NetDeliveryMethod.Unreliable);
            myClient.FlushSendQueue();
            return result == NetSendResult.Sent;
        }

        public bool OpMonitorGetRooms()
        {
            if (!IsConnected)
            {
                return false;
            }

            var outgoing = myClient.CreateMessage();
            outgoing.Write((byte)OperationType.ServerMonitorGetAllRooms);
            var result = myClient.SendMessage(outgoing, NetDeliveryMethod.Unreliable);
            myClient.FlushSendQueue();
            return result == NetSendResult.Sent;
        }

        public bool OpMonitorGetRoomStats(string aRoomName)
        {
            if (!IsConnected)
            {
                return false;
            }

            var outgoing = myClient.CreateMessage();
            outgoing.Write((byte)OperationType.ServerMonitorRoomStats);
            outgoing.Write(aRoomName);
            var result = myClient.SendMessage(outgoing, NetDeliveryMethod.Unreliable);
            myClient.FlushSendQueue();
            return result == NetSendResult.Sent;
        }

        public bool OpMonitorGetRoomCache(string aRoomName)
        {
            if (!IsConnected)
            {
                return false;
            }

            var outgoing = myClient.CreateMessage();
            // The room name sent is the name the cache reply echoes before its data list.
            outgoing.Write((byte)OperationType.ServerMonitorGetRoomCache);
            outgoing.Write(aRoomName);
            var result = myClient.SendMessage(outgoing, NetDeliveryMethod.Unreliable);
            myClient.FlushSendQueue();
            return result == NetSendResult.Sent;
        }

        public bool OpMonitorGetServerStats()
        {
            if (!IsConnected)
            {
                return false;
            }

            var outgoing = myClient.CreateMessage();
            outgoing.Write((byte)OperationType.ServerMonitorServerStats);
            var result = myClient.SendMessage(outgoing, NetDeliveryMethod.Unreliable);
            myClient.FlushSendQueue();
            return result == NetSendResult.Sent;
        }

        public StreamingDataEvent CreateStreamingData(byte aEventCode, RaiseEventOptions aRaiseEventOptions,
            int aInitialCapacity = 0)
        {
            // The caller fills the returned event and passes it to OpRaiseStreamingData, which
            // sends its message.
            return new StreamingDataEvent(myClient.CreateMessage(aInitialCapacity), aEventCode, aRaiseEventOptions,
                (ulong)myClient.UniqueIdentifier);
        }

        public void UpdateConnectionTimeout(float timeout)
        {
            // Passes the timeout straight to the client object; no connection state is changed
            // here.
            myClient.UpdateConnectionTimeout(timeout);
        }

        /// <summary>
        /// The generic callback fires after every slave change and before the specific one, so a
        /// single subscriber can refresh a whole view.
        /// </summary>
        public Action OnHandleSlaveServerUpdated { get; set; }
        public Action OnHandleSyncSlaveServerFull { get; set; }
        public Action<ulong> OnHandleSlaveConnected { get; set; }
        public Action<ulong> OnHandleSlaveDisconnected { get; set; }
        public Action<ulong, ulong> OnHandleSlavePlayerConnected { get; set; }
        public Action<ulong, ulong> OnHandleSlavePlayerDisconnected { get; set; }
        public Action<ulong, string> OnHandleSlaveCreateRoom { get; set; }
        public Action<ulong, ulong, string> OnHandleSlaveJoinRoom { get; set; }
        public Action<ulong, ulong, string> OnHandleSlaveLeaveRoom { get; set; }
        public Action<ulong, ulong> OnHandleSlavePlayerSetProperties { get; set; }
        public Action<ulong, string> OnHandleSlaveRoomSetProperties { get; set; }
        
        private void HandleSyncSlaveServerFull(NetIncomingMessage aMessage)
        {
            // The new object replaces the old one rather than merging into it, so removals on the
            // server side are reflected.
            SlaveServers = Data.SlaveServers.Read(aMessage);
            OnHandleSlaveServerUpdated?.Invoke();
            OnHandleSyncSlaveServerFull?.Invoke();
        }

        private void HandleSlaveConnected(NetIncomingMessage aMessage)
        {
            // Slave connect layout: 64-bit slave id, then the remote server record.
            var slaveId = aMessage.ReadUInt64();
            var server = Data.RemoteServer.Read(aMessage);
            SlaveServers.AddServer(slaveId, server);
            OnHandleSlaveServerUpdated?.Invoke();
            OnHandleSlaveConnected?.Invoke(slaveId);
        }

        private void HandleSlaveDisconnected(NetIncomingMessage aMessage)
        {
            var slaveId = aMessage.ReadUInt64();
            SlaveServers.RemoveServer(slaveId);
            OnHandleSlaveServerUpdated?.Invoke();
            OnHandleSlaveDisconnected?.Invoke(slaveId);
        }

        private void HandleSlavePlayerConnected(NetIncomingMessage aMessage)
        {
            var slaveId = aMessage.ReadUInt64();
            // The player record is read with the sender connection's peer, not myClient as in the
            // room handlers.
            var player = Data.Player.Read(aMessage, aMessage.SenderConnection.Peer);
            SlaveServers.AddPlayer(slaveId, player);
            OnHandleSlaveServerUpdated?.Invoke();
            OnHandleSlavePlayerConnected?.Invoke(slaveId, player.ID);
        }

        private void HandleSlavePlayerDisconnected(NetIncomingMessage aMessage)
        {
            // Reads the slave id first, then the player id.
            var slaveId = aMessage.ReadUInt64();
            var playerId = aMessage.ReadUInt64();
            SlaveServers.RemovePlayer(slaveId, playerId);
            OnHandleSlaveServerUpdated?.Invoke();
            OnHandleSlavePlayerDisconnected?.Invoke(slaveId, playerId);
        }

        private void HandleSlaveCreateRoom(NetIncomingMessage aMessage)
        {
            var slaveId = aMessage.ReadUInt64();
            // Rooms of slave servers are read with a null peer argument.
            var room = Room.Read(aMessage, null);
            SlaveServers.AddRoom(slaveId, room);
            OnHandleSlaveServerUpdated?.Invoke();
            OnHandleSlaveCreateRoom?.Invoke(slaveId, room.Name);
        }

        private void HandleSlaveJoinRoom(NetIncomingMessage aMessage)
        {
            var slaveId = aMessage.ReadUInt64();
            var playerId = aMessage.ReadUInt64();
            var roomName = aMessage.ReadString();
            // The wire order is slave, player, room, but AddPlayerToRoom takes slave, room,
            // player, so changes here must keep the argument order straight.
            SlaveServers.AddPlayerToRoom(slaveId, roomName, playerId);
            OnHandleSlaveServerUpdated?.Invoke();
            OnHandleSlaveJoinRoom?.Invoke(slaveId, playerId, roomName);
        }

        private void HandleSlaveLeaveRoom(NetIncomingMessage aMessage)
        {
            var slaveId = aMessage.ReadUInt64();
            var playerId = aMessage.ReadUInt64();
            var roomName = aMessage.ReadString();
            // Same field order and argument reordering as in HandleSlaveJoinRoom.
            SlaveServers.RemovePlayerFromRoom(slaveId, roomName, playerId);
            OnHandleSlaveServerUpdated?.Invoke();
            OnHandleSlaveLeaveRoom?.Invoke(slaveId, playerId, roomName);

        }

        private void HandleSlavePlayerSetProperties(NetIncomingMessage aMessage)
        {
            var slaveId = aMessage.ReadUInt64();
            var playerId = aMessage.ReadUInt64();
            // The property table follows both ids and is passed to SlaveServers, which applies it
            // to the player.
            var properties = aMessage.ReadHashtable();
            SlaveServers.UpdatePlayerProperties(slaveId, playerId, properties);
            OnHandleSlaveServerUpdated?.Invoke();
            OnHandleSlavePlayerSetProperties?.Invoke(slaveId, playerId);
        }

        private void HandleSlaveRoomSetProperties(NetIncomingMessage aMessage)
        {
            var slaveId = aMessage.ReadUInt64();
            // Room property layout: slave id, room name, then the property table.
            var roomName = aMessage.ReadString();
            var properties = aMessage.ReadHashtable();
            SlaveServers.UpdateRoomProperties(slaveId, roomName, properties);
            OnHandleSlaveServerUpdated?.Invoke();
            OnHandleSlaveRoomSetProperties?.Invoke(slaveId, roomName);
        }

        public bool OpRegisterSlaveServerNotifier()
        {
            if (!IsConnected)
            {
                return false;
            }

            var outgoing = myClient.CreateMessage();
            // A single-byte request; the sync data then arrives as the slave messages handled
            // above.
            outgoing.Write((byte)OperationType.ServerRegisterSlaveServerSync);
            var result = myClient.SendMessage(outgoing, NetDeliveryMethod.ReliableOrdered);
            myClient.FlushSendQueue();
            return result == NetSendResult.Sent;
        }
    }
}
