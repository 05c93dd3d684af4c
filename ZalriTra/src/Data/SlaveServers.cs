/*
 * Keeps a registry of remote servers keyed by ID and updates their players, rooms and properties
 * on their behalf. AddPlayerToRoom and RemovePlayerFromRoom silently ignore an unknown server or
 * room. The other mutators index Servers directly and throw KeyNotFoundException for an unknown
 * server ID. Write emits a server count followed by each server's own encoding, and Read rebuilds
 * the registry from it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Lidgren.Network;

namespace ZalriTra.Data
{
    public class SlaveServers
    {
        public Dictionary<ulong, RemoteServer> Servers { get; } = new Dictionary<ulong, RemoteServer>();

        public void AddServer(ulong serverId, RemoteServer server)
        {
            // Replaces any server already registered under this ID.
            Servers[serverId] = server;
        }

        public void RemoveServer(ulong serverId)
        {
            // Does nothing if the ID is not registered.
            Servers.Remove(serverId);
        }

        public void AddPlayer(ulong serverId, Player player)
        {
            // Replaces any player with the same ID on that server.
            Servers[serverId].Players[player.ID] = player;
        }

        public void RemovePlayer(ulong serverId, ulong playerId)
        {
            Servers[serverId].Players.Remove(playerId);
        }

        public void AddRoom(ulong serverId, Room room)
        {
            // Rooms are keyed by name, so a room with the same name replaces the earlier one.
            Servers[serverId].Rooms[room.Name] = room;
        }

        public void AddPlayerToRoom(ulong serverId, string roomName, ulong playerId)
        {
            if (!Servers.ContainsKey(serverId) ||
                !Servers[serverId].Rooms.ContainsKey(roomName))
            {
                return;
            }

            // The player must already be in the server's Players, or this throws
            // KeyNotFoundException.
            var player = Servers[serverId].Players[playerId];
            // The room holds the same Player instance as the server list, so a later
            // UpdatePlayerProperties is visible through both.
            Servers[serverId].Rooms[roomName].Players[playerId] = player;
        }

        public void RemovePlayerFromRoom(ulong serverId, string roomName, ulong playerId)
        {
            if (!Servers.ContainsKey(serverId) ||
                !Servers[serverId].Rooms.ContainsKey(roomName))
            {
                return;
            }

            var room = Servers[serverId].Rooms[roomName];
            room.Players.Remove(playerId);

            // When the last player leaves, the room is deleted, and AddPlayerToRoom for that name
            // is then ignored until AddRoom adds it again.
            if (room.Players.Count == 0)
            {
                Servers[serverId].Rooms.Remove(roomName);
            }
        }

        public void UpdatePlayerProperties(ulong serverId, ulong playerId, Hashtable properties)
        {
            var remoteServer = Servers[serverId];
            // Merges into the existing table instead of replacing it, so keys missing from
            // properties are kept.
            PropertiesMerger.MergePlayerProps(remoteServer.Players[playerId].CustomProperties, properties);
        }

        public void UpdateRoomProperties(ulong serverId, string roomName, Hashtable properties)
        {
            var remoteServer = Servers[serverId];
            // Room properties use the same merge as player properties.
            PropertiesMerger.MergePlayerProps(remoteServer.Rooms[roomName].CustomProperties, properties);
        }

        public static SlaveServers Read(NetIncomingMessage message)
        {
            SlaveServers slaveServers = new SlaveServers();
            var amountOfServers = message.ReadInt32();
            for (int i = 0; i < amountOfServers; i++)
            {
                var server = RemoteServer.Read(message);
                // Adding with Add means a duplicate server ID in the stream throws
                // ArgumentException.
                slaveServers.Servers.Add(server.ID, server);
            }

            return slaveServers;
        }

        public void Write(NetOutgoingMessage message)
        {
            message.Write(Servers.Count);
            foreach (var server in Servers)
            {
                server.Value.Write(message);
            }
        }

        public bool ServerExists(ulong serverId)
        {
            return Servers.ContainsKey(serverId);
        }

        public override string ToString()
        {
            // Entries are formatted as "[id, server]" and separated by colons.
            return "Servers\n\t " + string.Join(":", Servers);
        }
    }
}
