namespace ZalriTra.Data
{
    // Identifier for an operation. These byte-typed values are used to send operations to the
    // server and to identify messages coming from it.
    public enum OperationType : byte
    {
        #region NetMessage types

        // To Client

        /// <summary> Yields a payload with custom Event Data and additional event data.</summary>
        EventData = 0x00,

        ///<summary>Response from server to an operation the client has sent. It contains the OperationCode of the operation and a return code</summary>
        OperationResponse = 0x01,

        /// <summary>
        /// These byte values must match the server's exactly. Renumbering or reusing one changes
        /// what the other side reads.
        /// </summary>
        SyncRoom = 0x02,
        SyncPlayer = 0x03,
        SyncRoomInfos = 0x04,

        MonitorPlayerStats = 0x05,
        MonitorRoomStats = 0x06,
        MonitorServerStats = 0x07,

        MonitorAllClients = 0x08,
        MonitorAllRooms = 0x09,
        MonitorGetRoomCache = 0x0A,

        // To Server

        ServerEventData = 0x0B,
        ServerJoinOrCreateRoom = 0x0C,
        ServerJoinRoom = 0x0D,
        ServerLeaveRoom = 0x0E,
        ServerRoomSetProperties = 0x0F,
        ServerPlayerSetProperties = 0x10,

        ServerMonitorClientStats = 0x11,
        ServerMonitorRoomStats = 0x12,
        ServerMonitorServerStats = 0x13,

        ServerMonitorGetAllRooms = 0x14,
        ServerMonitorGetAllClients = 0x15,
        ServerMonitorGetRoomCache = 0x16,

        #endregion

        /// <summary>
        /// Codes continue after 0x16 across all groups. Every value stays unique within the byte
        /// range.
        /// </summary>
        NotifyRoomJoined = 0x17,
        NotifyRoomLeft = 0x18,
        NotifyRoomCreated = 0x19,

        NotifyRoomPropsUpdated = 0x1A,

        NotifyPlayerJoinedRoom = 0x1B,
        NotifyPlayerLeftRoom = 0x1C,

        NotifyPlayerPropsUpdated = 0x1D,


        RegisterGlobalRoomsNotifier = 0x1E,


        SyncRoomsGlobal = 0x1F,
        SyncRoomsNames = 0x20,


        NotifyRoomOwnerChanged = 0x21,

        #region Slave server messages

        ServerSlaveConnected = 0x22,
        ServerSlavePlayerConnected = 0x23,
        ServerSlavePlayerDisconnected = 0x24,
        ServerRegisterSlaveServerSync = 0x25,

        ServerSlaveCreateRoom = 0x26,
        ServerSlaveJoinRoom = 0x27,
        ServerSlaveLeaveRoom = 0x28,
        ServerSlavePlayerSetProperties = 0x29,
        ServerSlaveRoomSetProperties = 0x2A,

        SlaveConnected = 0x2B,
        SlaveDisconnected = 0x2C,

        SlavePlayerConnected = 0x2D,
        SlavePlayerDisconnected = 0x2E,

        SyncSlaveServerFull = 0x2F,

        SlaveCreateRoom = 0x30,
        SlaveJoinRoom = 0x31,
        SlaveLeaveRoom = 0x32,
        SlavePlayerSetProperties = 0x33,
        SlaveRoomSetProperties = 0x34,

        #endregion

        /// <summary>
        /// Later codes sit after 0x34 rather than in their groups. New codes must take unused
        /// values so existing ones keep their numbers.
        /// </summary>
        ServerEventDataDelegate = 0x35,

        NotifyPlayerConnected = 0x36,

        UnRegisterGlobalRoomsNotifier = 0x37,
        ForceGlobalRoomsNotifier = 0x38,
    }
}
