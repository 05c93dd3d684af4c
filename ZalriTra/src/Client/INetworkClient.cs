/*
 * Declares the contract a game client uses to talk to a room-based server. Callers assign the
 * Action properties as handlers, call Start or Connect, and then issue Op* requests. Results and
 * state changes come back through those handlers. Room and player state is exposed through
 * LocalPlayer, CurrentRoom, RoomList and RoomsNames. NetworkClientFactory returns either the
 * networked or the offline implementation behind this one type, so calling code does not change
 * when switching between them.
 */
using Lidgren.Network;
using ZalriTra.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;

namespace ZalriTra.Client
{
    public interface INetworkClient
    {
        Action<OperationResponse> OnActionOperationResponse { get; set; }
        Action<NetConnectionStatus, string> OnActionStatusChanged { get; set; }

        Action<NetIncomingMessage> OnActionIncomingData { get; set; }

        Action<LogLevel, string> OnActionMessage { get; set; }

        Action<byte, object, ulong> OnActionEventData { get; set; } // byte eventcode, object aData, ulong sender
        Action<byte, NetBuffer, ulong> OnActionStreamingData { get; set; } // byte eventcode, NetBuffer aData, ulong sender
        
        Action OnNotifyRoomCreated { get; set; }
        Action OnNotifyRoomJoined { get; set; }
        Action OnNotifyRoomLeft { get; set; }
        Action OnNotifyRoomPropsUpdated { get; set; }
        Action OnNotifyRoomOwnerChanged { get; set; }
        Action<ulong> OnNotifyPlayerJoinedRoom { get; set; }
        Action<ulong> OnNotifyPlayerLeftRoom { get; set; }
        Action<ulong> OnNotifyPlayerPropsUpdated { get; set; }
        Action OnNotifyPlayerConnected { get; set; }
        
        Action<string, float, long, NetStatistics> OnMonitorServerStats { get; set; }
        Action<Room, RoomStatistics> OnMonitorRoomStats { get; set; }
        Action<ulong, Player, NetStatistics> OnMonitorPlayerStats { get; set; }
        Action OnHandleSyncRoomsNames { get; set; }
        Action OnHandleSyncRoomsGlobal { get; set; }
        Action OnHandleSlaveServerUpdated { get; set; }
        
        Action<string[]> OnMonitorAllRooms { get; set; }
        Action<ulong[]> OnMonitorAllClients { get; set; }
        Action<string, List<byte[]>> OnMonitorGetRoomCache { get; set; }
        Action<IPEndPoint, int, string> OnNotifyDiscoveryResponse { get; set; }
        Action<float> OnConnectionLatencyUpdatedMessage { get; set; }

        string Host { get; }
        int Port { get; }
        ulong ID { get; }

        /// <summary>
        /// The offline implementation forwards UserId and NickName straight to LocalPlayer, so
        /// writing either one changes the local player object itself.
        /// </summary>
        string UserId { get; set; }
        string NickName { get; set; }
        
        Player LocalPlayer { get; }
        Room CurrentRoom { get; }

        bool IsConnected { get; }
        bool DoShutdown { get; }
        
        // Request 
        
        bool OpJoinOrCreateRoom(string aRoomName, RoomOptions aOptions);
        /// <summary>
        /// Op* methods return a bool rather than a server answer; the offline implementation, for
        /// instance, always returns false from OpJoinRoom and returns false from OpSetRoomProps
        /// when no room is current.
        /// </summary>
        bool OpLeaveRoom();
        bool OpJoinRoom(string aRoomName);
        
        //  Event Codes
        //
        //Raise a streaming message based on event data collected
        //See CreateStreamingData for an collect event data
        bool OpRaiseStreamingData(StreamingDataEvent aMessage, NetDeliveryMethod aNetDeliveryMethod);
        /// <summary>
        /// The offline implementation ignores aNetDeliveryMethod and initialSize and hands aData to
        /// OnActionEventData unchanged when the receiver options include the local player.
        /// </summary>
        bool OpRaiseEvent(byte aEventCode, object aData, NetDeliveryMethod aNetDeliveryMethod, RaiseEventOptions aRaiseEventOptions, int initialSize = -1);
        /// <summary>
        /// Offline, the properties are merged into the existing table: keys are added or
        /// overwritten, never removed.
        /// </summary>
        bool OpSetPlayerProps(Hashtable aProps);
        bool OpSetRoomProps(Hashtable aProps);
        //slave rooms
        bool OpRegisterGlobalRoomsNotifier();
        bool OpUnRegisterGlobalRoomsNotifier();
        bool OpForceGlobalRoomsNotifier();

        //Monitoring
        bool OpMonitorGetClients();
        bool OpMonitorGetClientStats(ulong aPlayerId);
        bool OpMonitorGetRooms();
        bool OpMonitorGetRoomStats(string aRoomName);
        bool OpMonitorGetServerStats();
        bool OpMonitorGetRoomCache(string aRoomName);
        bool OpRegisterSlaveServerNotifier();

        /// <summary>
        /// Offline, a positive aInitialCapacity replaces the message buffer with that many bytes,
        /// and the event is stamped with LocalPlayer.ID as sender.
        /// </summary>
        StreamingDataEvent CreateStreamingData(byte aEventCode, RaiseEventOptions aRaiseEventOptions, int aInitialCapacity = 0);
        
        // Public Properties
        Dictionary<string, Room> RoomList { get; }
        HashSet<string> RoomsNames { get; }
        SlaveServers SlaveServers { get; }

        // Methods
        void Start();

        // Create Connection Object utilize later in operations
        void Connect(string aHost, bool aAutoConnect);

        /// <summary>
        /// The offline implementation only sets DoShutdown here, while NetworkClientBase.Shutdown
        /// disconnects and then stops the Lidgren peer.
        /// </summary>
        void Shutdown();
        float AverageRoundtripTime { get; }

        bool SendDiscovery(string host, int port);
        void SendDiscovery(int port);
        void UpdateConnectionTimeout(float timeout);
    }
}
