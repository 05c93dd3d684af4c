namespace ZalriTra.Client
{
    public static class NetworkClientFactory
    {
        // This method creates an instance of the ZalriTraClient, but can also create an
        // offline version of the client (in editor scenes for quick testing)
        public static INetworkClient Create(bool aOffline = false)
        {
            // The offline client only imitates rooms and events in memory and never opens a
            // connection.
            if (aOffline)
            {
                return new NetworkClientOffline();
            }

            return new NetworkClient();
        }
    }
}
