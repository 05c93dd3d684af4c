/*
 * Simulates the client with no network at all. Each operation changes local Player and Room
 * objects and fires the matching callbacks synchronously, inside the Op* call. Connect only sets
 * IsConnected, and the local player is the only member of any room it creates. Raised events loop
 * back to the local player depending on the receiver options. A NetPeer that is never started only
 * builds messages for streaming data, and OpRaiseStreamingData reads them back from the start.
 * Requests that have no local meaning return fixed results.
 */
using Lidgren.Network;
using ZalriTra.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ZalriTra.Client
{
    internal partial class NetworkClientOffline : INetworkClient
    {
        public Action<OperationResponse> OnActionOperationResponse { get; set; }
        public Action<NetConnectionStatus, string> OnActionStatusChanged { get; set; }

        public Action<NetIncomingMessage> OnActionIncomingData { get; set; }

        public Action<LogLevel, string> OnActionMessage { get; set; }
        public Action<byte, object, ulong> OnActionEventData { get; set; }

        public Action OnNotifyRoomCreated { get; set; }
        public Action OnNotifyRoomJoined { get; set; }
        public Action OnNotifyRoomLeft { get; set; }
        public Action OnNotifyRoomPropsUpdated { get; set; }
        public Action OnNotifyRoomOwnerChanged { get; set; }
        public Action<ulong> OnNotifyPlayerJoinedRoom { get; set; }
        public Action<ulong> OnNotifyPlayerLeftRoom { get; set; }
        public Action<ulong> OnNotifyPlayerPropsUpdated { get; set; }
        public Action OnNotifyPlayerConnected { get; set; }
        

        public Action<byte, NetBuffer, ulong> OnActionStreamingData { get; set; }

        public Action<string, float, long, NetStatistics> OnMonitorServerStats { get; set; }
        public Action<Room, RoomStatistics> OnMonitorRoomStats { get; set; }
        public Action<ulong, Player, NetStatistics> OnMonitorPlayerStats { get; set; }
        public Action OnHandleSyncRoomsNames { get; set; }
        public Action OnHandleSyncRoomsGlobal { get; set; }
        public Action OnHandleSlaveServerUpdated { get; set; }
        public Action<string[]> OnMonitorAllRooms { get; set; }
        public Action<ulong[]> OnMonitorAllClients { get; set; }
        public Action<string, List<byte[]>> OnMonitorGetRoomCache { get; set; }

        public Action<System.Net.IPEndPoint, int, string> OnNotifyDiscoveryResponse { get; set; }

        public Action<float> OnConnectionLatencyUpdatedMessage { get; set; }

        #region Fields

        public string Host { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// Always 0, whereas the constructor gives LocalPlayer.ID a different value, and raised
        /// events are stamped with LocalPlayer.ID.
        /// </summary>
        public ulong ID => 0;

        public string UserId
        {
            get => LocalPlayer.UserId;
            set => LocalPlayer.UserId = value;
        }

        public string NickName
        {
            get => LocalPlayer.NickName;
            set => LocalPlayer.NickName = value;
        }

        public Player LocalPlayer { get; }
        public Room CurrentRoom { get; private set; }

        public bool IsConnected { get; private set; }
        public bool DoShutdown { get; private set; }

        /// <summary>
        /// Has no setter, so it stays at 0.
        /// </summary>
        public float AverageRoundtripTime { get; }

        #endregion

        public StreamingDataEvent CreateStreamingData(byte aEventCode, RaiseEventOptions aRaiseEventOptions,
            int aInitialCapacity = 0)
        {
            // The message comes from the unstarted myMessagePeer, which is declared below.
            var message = myMessagePeer.CreateMessage();

            if (aInitialCapacity > 0)
            {
                // A positive capacity replaces the message buffer so that writes up to that many
                // bytes do not reallocate; zero or a negative value keeps the default buffer.
                message.Data = new byte[aInitialCapacity];
            }

            // The local player's ID is written as the sender; OpRaiseStreamingData later reads it
            // back as senderPlayerId.
            return new StreamingDataEvent(message, aEventCode, aRaiseEventOptions, LocalPlayer.ID);
        }

        // Never started: it only makes the messages that CreateStreamingData hands out.
        private readonly NetPeer myMessagePeer = new NetPeer(new NetPeerConfiguration("ZalriTra"));

        #region Public Properties

        public HashSet<string> RoomsNames { get; }
        /// <summary>
        /// Holds at most one room: it is cleared before the current room is added and cleared again
        /// on leave.
        /// </summary>
        public Dictionary<string, Room> RoomList { get; }
        /// <summary>
        /// Never assigned, so it stays null.
        /// </summary>
        public SlaveServers SlaveServers { get; }

        #endregion

        #region Public Interface

        public NetworkClientOffline()
        {
            // The identity values are fixed; the UserId and NickName setters overwrite the first
            // two.
            LocalPlayer = new Player("UserID", "Nickname");
            LocalPlayer.ID = 0x110219179;
            LocalPlayer.ServerSlot = 1;
            RoomList = new Dictionary<string, Room>();
            RoomsNames = new HashSet<string>();
        }

        public void Connect(string aHost, bool aAutoConnect)
        {
            // aHost is ignored and no peer is started; the status callback fires synchronously
            // with Connected.
            IsConnected = true;

            OnActionStatusChanged?.Invoke(NetConnectionStatus.Connected, "Connected, but offline :)");
        }

        public void Shutdown()
        {
            DoShutdown = true;
        }

        public void Start()
        {
        }

        public bool OpJoinOrCreateRoom(string aRoomName, RoomOptions aOptions)
        {
            // The room ID is derived as LocalPlayer.ID + 1 and the local player is the owner; a
            // repeat call replaces CurrentRoom with a new room.
            CurrentRoom = new Room(LocalPlayer.ID + 1, aRoomName, LocalPlayer.ID);
            CurrentRoom.Players.Add(LocalPlayer.ID, LocalPlayer);
            LocalPlayer.IsMasterClient = true;
            // Clearing before Add keeps Dictionary.Add from throwing on a duplicate key when the
            // same name is created twice.
            RoomList.Clear();
            RoomList.Add(aRoomName, CurrentRoom);

            // Created and joined both fire, in that order, on every call, even if a room of that
            // name existed before.
            OnNotifyRoomCreated?.Invoke();
            OnNotifyRoomJoined?.Invoke();

            return true;
        }

        public bool OpLeaveRoom()
        {
            CurrentRoom = null;
            RoomList.Clear();

            OnNotifyRoomLeft?.Invoke();

            return true;
        }

        public bool OpJoinRoom(string aRoomName)
        {
            // Always fails, because offline there are no other rooms to join.
            return false;
        }

        public bool OpRaiseStreamingData(StreamingDataEvent aMessage, NetDeliveryMethod aNetDeliveryMethod)
        {
            // Empty events are rejected before any header is read.
            if (aMessage.IsEmpty)
            {
                return false;
            }

            // Reads back the header fields in this order, which leaves the read position at the
            // payload when Msg is passed to OnActionStreamingData.
            aMessage.Msg.ReadByte(); // message id 
            var raiseEventOptions = RaiseEventOptions.Read(aMessage.Msg);
            aMessage.Msg.ReadByte(); // Streaming
            var eventCode = aMessage.Msg.ReadByte();
            var senderPlayerId = aMessage.Msg.ReadUInt64();

            var okToSend = false;

            // TargetActors takes precedence over Receivers: when it is set, the event is delivered
            // only if the list contains LocalPlayer.ID.
            if (raiseEventOptions.TargetActors != null)
            {
                okToSend = raiseEventOptions.TargetActors.Contains(LocalPlayer.ID);
            }
            else
            {

                switch (raiseEventOptions.Receivers)
                {
                    // Others excludes the sender, and the sender is the only player, so nothing is
                    // delivered, yet the method still returns true.
                    case ReceiverGroup.Others:
                        // cant be to others because we are the first.
                        break;

                    case ReceiverGroup.All:
                    // Both groups reach the local player, who is the only player and is made
                    // master client by OpJoinOrCreateRoom.
                    case ReceiverGroup.MasterClient:
                        okToSend = true;
                        break;

                    default:
                        // A cast byte outside the three defined groups throws instead of being
                        // dropped silently.
                        throw new ArgumentOutOfRangeException();
                }
            }

            if (okToSend)
            {
                OnActionStreamingData?.Invoke(eventCode, aMessage.Msg, senderPlayerId);
            }


            // Returns true whether or not the event was delivered.
            return true;
        }

        public bool OpRaiseEvent(byte aEventCode, object aData, NetDeliveryMethod aNetDeliveryMethod,
            RaiseEventOptions aRaiseEventOptions, int initialSize = -1)
        {
            // Same routing as OpRaiseStreamingData, but aData is passed on as the object itself
            // without serialization, and the sender is LocalPlayer.ID.
            var okToSend = false;

            if (aRaiseEventOptions.TargetActors != null)
            {
                okToSend = aRaiseEventOptions.TargetActors.Contains(LocalPlayer.ID);
            }
            else
            {
                switch (aRaiseEventOptions.Receivers)
                {
                    case ReceiverGroup.Others:
                        // cant be to others because we are the first.
                        break;

                    case ReceiverGroup.All:
                    case ReceiverGroup.MasterClient:
                        okToSend = true;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            if (okToSend)
            {
                OnActionEventData?.Invoke(aEventCode, aData, LocalPlayer.ID);
            }

            return true;
        }

        public bool OpSetPlayerProps(Hashtable aProps)
        {
            // Copy when the same table is passed in
            if (ReferenceEquals(aProps, LocalPlayer.CustomProperties))
            {
                // Without the clone, writing into the table that is being enumerated would change
                // its version and make the foreach throw InvalidOperationException.
                aProps = (Hashtable) aProps.Clone();
            }

            // Merge: for example, {a:1, b:2} updated with {b:3} gives {a:1, b:3}; keys are never
            // removed.
            foreach (DictionaryEntry entry in aProps)
            {
                LocalPlayer.CustomProperties[entry.Key] = entry.Value;
            }

            // Fires once per call, after all keys are merged, with the local player's ID.
            OnNotifyPlayerPropsUpdated?.Invoke(LocalPlayer.ID);

            return true;
        }

        public bool OpSetRoomProps(Hashtable aProps)
        {
            if (CurrentRoom == null)
            {
                // With no room there is nothing to update, and no callback fires.
                return false;
            }

            // Copy when the same table is passed in
            if (ReferenceEquals(aProps, CurrentRoom.CustomProperties))
            {
                aProps = (Hashtable) aProps.Clone();
            }

            foreach (DictionaryEntry entry in aProps)
            {
                CurrentRoom.CustomProperties[entry.Key] = entry.Value;
            }

            OnNotifyRoomPropsUpdated?.Invoke();

            return true;
        }

        /// <summary>
        /// Succeeds only while in a room, but registers nothing.
        /// </summary>
        public bool OpRegisterGlobalRoomsNotifier()
        {
            if (CurrentRoom == null)
            {
                return false;
            }

            return true;
        }

        public bool OpUnRegisterGlobalRoomsNotifier()
        {
            return true; 
        }

        public bool OpForceGlobalRoomsNotifier()
        {
            return true;
        }

        /// <summary>
        /// Does nothing, because there is no connection to time out.
        /// </summary>
        public void UpdateConnectionTimeout(float timeout)
        {
        }

        #endregion
    }
}
