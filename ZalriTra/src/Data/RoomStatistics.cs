using Lidgren.Network;
using System.Collections.Generic;
using ZalriTra.Server;

namespace ZalriTra.Data
{
    /// <summary>
    ///     Room statistics object.
    ///     Contains info on current status and network stats. Can be used for monitoring and load balancing.
    /// </summary>
    public class RoomStatistics
    {
        /// <summary>
        ///     The name of this room.
        /// </summary>
        public string Name { get; private set; }
        
        /// <summary>
        ///     The number of messages in the cache, i.e. ready to be sent to clients.
        /// </summary>
        public int CacheNumberOfMessages { get; private set; }

        /// <summary>
        ///     The number of bytes used for caching.
        /// </summary>
        public long CacheSizeInBytes { get; private set; }

        /// <summary>
        ///     The combined network stats of all players in this room.
        /// </summary>
        public NetStatistics NetStatistics { get; private set; }

        /// <summary>
        ///     Creates a statistics object from the specified server-side room.
        /// </summary>
        /// <param name="aRoom">The server side room.</param>
        /// <param name="aClients">Dictionary containing all connected clients.</param>
        public RoomStatistics(ServerRoom aRoom, IReadOnlyDictionary<ulong, NetworkServer.ConnectedClient> aClients)
        {
            // A snapshot taken at construction; later changes to the room are not reflected.
            Name = aRoom.myRoom.Name;
            NetStatistics = new NetStatistics { CreationTime = aRoom.CreationTime };

            //collect stats for each player in the room
            foreach (var player in aRoom.myRoom.Players)
            {
                // Players with no entry in aClients are skipped, so their traffic is left out. A
                // room with no connected players yields statistics carrying only CreationTime.
                if (aClients.ContainsKey(player.Key))
                {
                    NetworkServer.ConnectedClient c = aClients[player.Key];
                    NetStatistics.AddStatistics(c.myConnection);
                }
            }

            // The count is the number of cached events; the byte size comes separately from the
            // room's CacheSize.
            CacheNumberOfMessages = aRoom.CachedEvents.Count;
            CacheSizeInBytes = aRoom.CacheSize;
        }

        /// <summary>
        /// Used only by Read, whose initializer sets every property.
        /// </summary>
        RoomStatistics()
        {
        }

        /// <summary>
        ///     Converts this object to a msg.
        ///     Used to send this object over the wire.
        /// </summary>
        /// <param name="aNetBuffer">The buffer to write to.</param>
        public void Write(NetBuffer aNetBuffer)
        {
            // Must mirror Read: string, 32-bit count, 64-bit size, then the network statistics.
            aNetBuffer.Write(Name);
            aNetBuffer.Write(CacheNumberOfMessages);
            aNetBuffer.Write(CacheSizeInBytes);

            NetStatistics.Write(aNetBuffer);
        }

        /// <summary>
        ///     Converts a buffer to an instance of this object.
        /// </summary>
        /// <param name="aNetBuffer">The buffer to read from.</param>
        /// <returns>The deserialized instance.</returns>
        public static RoomStatistics Read(NetBuffer aNetBuffer)
        {
            // Initializer assignments run in the order written, which is the order the fields were
            // written.
            return new RoomStatistics
            {
                Name = aNetBuffer.ReadString(),
                CacheNumberOfMessages = aNetBuffer.ReadInt32(),
                CacheSizeInBytes = aNetBuffer.ReadInt64(),
                NetStatistics = NetStatistics.Read(aNetBuffer)
            };
        }
    }
}
