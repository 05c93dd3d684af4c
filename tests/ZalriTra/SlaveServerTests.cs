/*
 * Runs a master, a slave server and several clients over Loopback to check that a slave reports
 * its connection, players, rooms and property changes to clients registered as slave notifiers.
 * The watcher registers before the slave starts and sees each callback in order. The late client
 * registers afterwards and must receive the same state as one full sync. The test then delegates
 * an event through the master into the slave's room, and checks that a departing player clears the
 * slave's room and player tables.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Lidgren.Network;
using Xunit;
using ZalriTra.Data;
using ZalriTra.Server;
using static Tests.Loopback;

namespace Tests.ZalriTra
{
    public class SlaveServerTests
    {
        [Fact]
        public void SlaveStateReachesTheMastersNotifiedClients()
        {
            using var net = new Loopback();
            var watcher = net.Connect("watcher");
            var events = new List<string>();
            watcher.OnHandleSlaveConnected = id => events.Add("connected");
            watcher.OnHandleSlavePlayerConnected = (id, player) => events.Add("player");
            watcher.OnHandleSlaveCreateRoom = (id, room) => events.Add("room " + room);
            watcher.OnHandleSlaveJoinRoom = (id, player, room) => events.Add("join " + room);
            watcher.OnHandleSlavePlayerSetProperties = (id, player) => events.Add("player props");
            watcher.OnHandleSlaveRoomSetProperties = (id, room) => events.Add("room props");
            watcher.OnHandleSlaveLeaveRoom = (id, player, room) => events.Add("leave " + room);
            watcher.OnHandleSlavePlayerDisconnected = (id, player) => events.Add("player gone");
            // Registering before the slave starts lets events record the whole sequence from
            // "connected" on.
            watcher.OpRegisterSlaveServerNotifier();

            var slavePort = FreePort();
            var slave = net.StartServer(new NetworkSlaveServer(slavePort, "127.0.0.1", net.Port, "slave"));
            // SlaveId stays 0 until the master assigns one, so both the ID and the watcher's entry
            // must exist before Servers is indexed.
            WaitFor(() => slave.SlaveId != 0 && watcher.SlaveServers.ServerExists(slave.SlaveId), "the slave");
            var remote = watcher.SlaveServers.Servers[slave.SlaveId];
            Assert.Equal("slave", remote.ServerName);
            Assert.Equal(slavePort, remote.Port);

            // The gamer joins through the slave's own port, not the master's.
            var gamer = net.InRoom("gamer", "match", "127.0.0.1:" + slavePort);
            gamer.OpSetPlayerProps(new Hashtable { ["score"] = 5 });
            gamer.OpSetRoomProps(new Hashtable { ["map"] = "hills" });
            WaitFor(() => events.Contains("room props") && events.Contains("player props"), "the slave's reports");
            // The two property reports are only awaited, not ordered, so just the first four
            // events are compared.
            Assert.Equal(new[] { "connected", "player", "room match", "join match" }, events.Take(4).ToArray());
            var room = remote.Rooms["match"];
            Assert.Equal(gamer.ID, room.Players.Keys.Single());
            Assert.Equal(5, remote.Players[gamer.ID].CustomProperties["score"]);
            Assert.Equal("hills", room.CustomProperties["map"]);

            var late = net.Connect("late");
            late.OpRegisterSlaveServerNotifier();
            WaitFor(() => late.SlaveServers.ServerExists(slave.SlaveId), "the full sync");
            Assert.Equal(5, late.SlaveServers.Servers[slave.SlaveId].Players[gamer.ID].CustomProperties["score"]);
            Assert.Equal("hills", late.SlaveServers.Servers[slave.SlaveId].Rooms["match"].CustomProperties["map"]);

            object got = null;
            gamer.OnActionEventData = (code, data, sender) => got = data;
            // The master is asked to have the chosen slave raise the event in that room, and the
            // gamer, its only occupant, must receive it.
            Assert.True(watcher.OpRaiseDelegateEvent(9, "start", NetDeliveryMethod.ReliableOrdered,
                new RaiseEventOptions { RoomId = room.ID }, slave.SlaveId));
            WaitFor(() => "start".Equals(got), "the delegated event");

            gamer.OpLeaveRoom();
            gamer.Shutdown();
            // Once the disconnect is reported, the slave's room and player tables held by the
            // watcher must both be empty.
            WaitFor(() => events.Contains("player gone"), "the player to leave");
            Assert.Empty(remote.Rooms);
            Assert.Empty(remote.Players);
        }
    }
}
