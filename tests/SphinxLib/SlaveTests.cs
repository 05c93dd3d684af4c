/*
 * Checks that a slave server's room activity is reported to an operator registered as slave
 * notifier. It also checks that in-game commands the operator sends through the main server reach
 * players on the slave. The operator collects notifier events as short strings in seen, and the
 * two players on the slave collect action events in events. The order matters: the notifier is
 * registered and fully synced before the slave starts, and the slave must have an ID before
 * commands can be addressed to it.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using Xunit;
using ZalriTra.Server;
using static Tests.Loopback;

namespace Tests.SphinxLib
{
    public class SlaveTests
    {
        [Fact]
        public void SlaveEventsAndInGameDelegatesReachTheirEnds()
        {
            using var net = new Loopback();
            var op = new Recorder(net, "operator");
            var seen = new ConcurrentQueue<string>();
            op.OnSyncSlaveServerFull += () => seen.Enqueue("full");
            op.OnSlaveConnected += id => seen.Enqueue("connected");
            op.OnSlaveCreateRoom += (id, room) => seen.Enqueue("room " + room);
            op.OnSlaveJoinRoom += (id, player, room) => seen.Enqueue("join " + room);
            op.OnSlavePlayerSetProperties += (id, player) => seen.Enqueue("player props");
            op.OnSlaveRoomSetProperties += (id, room) => seen.Enqueue("room props");
            op.OnSlaveLeaveRoom += (id, player, room) => seen.Enqueue("leave " + room);
            op.OnSlaveDisconnected += id => seen.Enqueue("disconnected");
            Assert.True(op.NetworkClient.OpRegisterSlaveServerNotifier());
            WaitFor(() => seen.Contains("full"), "the full sync");

            var slavePort = FreePort();
            var slave = new NetworkSlaveServer(slavePort, "127.0.0.1", net.Port, "slave");
            net.StartServer(slave);
            // A nonzero SlaveId shows the slave has registered with the main server; the commands
            // below address it by that ID.
            WaitFor(() => seen.Contains("connected") && slave.SlaveId != 0, "the slave");
            var gamer = net.InRoom("gamer", "game", "127.0.0.1:" + slavePort);
            var bystander = net.InRoom("bystander", "game", "127.0.0.1:" + slavePort);
            var roomId = gamer.CurrentRoom.ID;
            var events = new ConcurrentQueue<string>();
            // Each line holds the receiver, the event code and the event's Message entry; that
            // entry is empty for events without one, which leaves the trailing spaces expected
            // below.
            gamer.OnActionEventData = (code, data, sender) => events.Enqueue($"gamer {code} {((Hashtable)data)["Message"]}");
            bystander.OnActionEventData = (code, data, sender) => events.Enqueue($"bystander {code} {((Hashtable)data)["Message"]}");

            Assert.True(op.SendIngameStartGame(slave.SlaveId, roomId));
            Assert.True(op.SendIngameBroadcastMessage(slave.SlaveId, roomId, "hello"));
            Assert.True(op.SendDisableEmergencyState(slave.SlaveId, roomId, bystander.ID));
            // Five events: start and broadcast reach both players, and the emergency-state call
            // reaches only the bystander whose ID it names.
            WaitFor(() => events.Count == 5, "the in-game events");
            Assert.Equal(new[] { "gamer 1 ", "gamer 2 hello" }, events.Where(e => e.StartsWith("gamer")));
            Assert.Equal(new[] { "bystander 1 ", "bystander 2 hello", "bystander 11 " },
                events.Where(e => e.StartsWith("bystander")));

            gamer.OpSetPlayerProps(new Hashtable { ["hp"] = 1 });
            gamer.OpSetRoomProps(new Hashtable { ["stage"] = 2 });
            gamer.OpLeaveRoom();
            // Setting player and room properties and leaving on the slave must each surface as a
            // notifier event at the operator.
            WaitFor(() => seen.Contains("leave game") && seen.Contains("room props") && seen.Contains("player props"), "the slave's room reports");
            Assert.Contains("room game", seen);
            Assert.Contains("join game", seen);
            // Cutting the slave's connection from the main server's side must raise
            // OnSlaveDisconnected at the operator.
            net.Server.GetConnectedClient(slave.SlaveId).myConnection.Disconnect("bye");
            WaitFor(() => seen.Contains("disconnected"), "the slave to go");
        }
    }
}
