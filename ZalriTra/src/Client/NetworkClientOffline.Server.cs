namespace ZalriTra.Client
{
    /// <summary>
    /// The requests that only a server can answer. Offline there is nobody to ask, so each one
    /// returns false and nothing is sent.
    /// </summary>
    internal partial class NetworkClientOffline
    {
        public bool OpMonitorGetClients()
        {
            return false;
        }

        public bool OpMonitorGetClientStats(ulong aPlayerId)
        {
            return false;
        }

        public bool OpMonitorGetRooms()
        {
            return false;
        }

        public bool OpMonitorGetRoomStats(string aRoomName)
        {
            return false;
        }

        public bool OpMonitorGetServerStats()
        {
            return false;
        }

        public bool OpMonitorGetRoomCache(string aRoomName)
        {
            return false;
        }

        public bool OpRegisterSlaveServerNotifier()
        {
            return false;
        }

        public bool SendDiscovery(string host, int port)
        {
            return false;
        }

        public void SendDiscovery(int port)
        {
        }
    }
}
