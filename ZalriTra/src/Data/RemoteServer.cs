/*
 * Describes one remote server: its ID, endpoint, port and name, plus the rooms and players it
 * hosts. Write emits the header fields, then a room count followed by each room, then a player
 * count followed by each player. Read rebuilds the object in that same order. The collections are
 * get-only, but their contents can be changed by callers.
 */
using System.Collections.Generic;
using System.Linq;
using Lidgren.Network;

namespace ZalriTra.Data
{
    public class RemoteServer
    {
        public ulong ID { get; }
        public string RemoteEndPoint { get; }
        public int Port { get; }
        public string ServerName { get; }

        /// <summary>
        /// Keyed by room name; Read throws ArgumentException if two rooms share a name.
        /// </summary>
        public Dictionary<string, Room> Rooms { get; } = new Dictionary<string, Room>();
        /// <summary>
        /// Keyed by player ID; Read throws ArgumentException on a duplicate ID.
        /// </summary>
        public Dictionary<ulong, Player> Players { get; } = new Dictionary<ulong, Player>();

        public RemoteServer(ulong serverId, string remoteEndPoint, int port, string serverName)
        {
            ID = serverId;
            RemoteEndPoint = remoteEndPoint;
            Port = port;
            ServerName = serverName;
        }

        public static RemoteServer Read(NetIncomingMessage aIncomingMessage)
        {
            var id = aIncomingMessage.ReadUInt64();
            var ip = aIncomingMessage.ReadString();
            var port = aIncomingMessage.ReadInt32();
            var serverName = aIncomingMessage.ReadString();

            RemoteServer server = new RemoteServer(id, ip, port, serverName);

            var amountOfRooms = aIncomingMessage.ReadInt32();
            for (int i = 0; i < amountOfRooms; i++)
            {
                Room room = Room.Read(aIncomingMessage, null);
                server.Rooms.Add(room.Name, room);
            }

            var amountOfPlayers = aIncomingMessage.ReadInt32();
            for (int i = 0; i < amountOfPlayers; i++)
            {
                // No local peer is passed, so each player comes back non-local and keeps its
                // received properties.
                Player player = Player.Read(aIncomingMessage);
                server.Players.Add(player.ID, player);
            }

            return server;
        }

        public void Write(NetOutgoingMessage aOutgoingMessage)
        {
            aOutgoingMessage.Write(ID);
            aOutgoingMessage.Write(RemoteEndPoint);
            aOutgoingMessage.Write(Port);
            aOutgoingMessage.Write(ServerName);

            // The counts are written as 32-bit ints before the items, which Read uses as loop
            // bounds.
            aOutgoingMessage.Write(Rooms.Count);
            foreach (Room room in Rooms.Values)
            {
                room.Write(aOutgoingMessage);
            }
        
            aOutgoingMessage.Write(Players.Count);
            foreach (Player player in Players.Values)
            {
                player.Write(aOutgoingMessage);
            }
        }

        /// <summary>
        /// Joining a dictionary formats each entry as a KeyValuePair, "[key, value]", and each
        /// later entry is indented one level deeper than the first.
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(ID)}: {ID}" +
                   $"\n\t {nameof(Players)}: \n\t\t{string.Join("\n\t\t\t", Players)}," +
                   $"\n\t {nameof(Rooms)}: \n\t\t{string.Join("\n\t\t\t", Rooms)}";
        }
    }
}
