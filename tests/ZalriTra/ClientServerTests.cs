/*
 * Exercises the ZalriTra client and server end to end over Loopback: approval by protocol version,
 * automatic reconnect, rooms, event routing and caching, streaming data, properties, the global
 * rooms notifier, monitor requests and discovery. Each test acts through client operations and
 * then polls with WaitFor, because replies and replicated state arrive asynchronously. Where a
 * test asserts that something did not happen or compares exact lists, it sleeps briefly first so
 * that stray messages have time to land.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lidgren.Network;
using Xunit;
using ZalriTra.Client;
using ZalriTra.Data;
using ZalriTra.Server;
using static Tests.Loopback;

namespace Tests.ZalriTra
{
    public class ClientServerTests
    {
        [Fact]
        public void ProtocolVersionDecidesApproval()
        {
            using var net = new Loopback();
            var client = net.Connect("alice");
            Assert.Equal("alice", net.Server.Players.Single().myPlayer.NickName);
            // The server keeps both the nickname and the user id it was given, here the name with
            // "-id" appended.
            Assert.Equal("alice-id", net.Server.GetConnectedClient(client.ID).myPlayer.UserId);

            // A raw Lidgren client with the same app identifier bypasses NetworkClient, so its
            // hail can carry any value.
            var config = new NetPeerConfiguration("ZalriTra");
            var other = new NetClient(config);
            other.Start();
            var hail = other.CreateMessage();
            // The hail holds only the int 8, which the denial reason below must report as the
            // client version.
            hail.Write(8);
            other.Connect("127.0.0.1", net.Port, hail);
            string reason = null;
            WaitFor(() =>
            {
                var message = other.ReadMessage();
                // A Lidgren status message starts with the new status byte; on Disconnected, the
                // string after it is the reason the server gave.
                if (message?.MessageType == NetIncomingMessageType.StatusChanged &&
                    (NetConnectionStatus)message.ReadByte() == NetConnectionStatus.Disconnected)
                {
                    reason = message.ReadString();
                }

                // Other messages are read and ignored; polling goes on until a reason has been
                // read.
                return reason != null;
            }, "the denial");
            other.Shutdown("bye");
            Assert.Contains("ClientVersion: 8", reason);
            // The denied client never enters the player list, so alice stays alone.
            Assert.Single(net.Server.Players);
        }

        [Fact]
        public void AutoConnectConnectsOnceTheServerComesUp()
        {
            // This Loopback starts no server here, so nothing answers the client's first attempts.
            using var net = new Loopback(false);
            var client = new NetworkClient();
            // The true argument has the client keep trying: it must still be disconnected after
            // half a second and then connect by itself once the server starts.
            client.Connect(net.Address, true);
            Thread.Sleep(500);
            Assert.False(client.IsConnected);
            net.StartServer(new NetworkServer(net.Port));
            WaitFor(() => client.IsConnected, "the reconnect");
            client.Shutdown();
        }

        [Fact]
        public void RoomsAreCreatedJoinedAndLeft()
        {
            using var net = new Loopback();
            var created = false;
            var owner = net.Connect("owner");
            owner.OnNotifyRoomCreated = () => created = true;
            owner.OpJoinOrCreateRoom("room", new RoomOptions());
            // The creator becomes the master client and the room's owner.
            WaitFor(() => owner.CurrentRoom != null && owner.LocalPlayer.IsMasterClient, "the room");
            Assert.True(created);
            Assert.Equal(owner.ID, owner.CurrentRoom.Owner);

            var lobby = net.Connect("lobby");
            // The lobby client sees the room's name without joining it.
            Assert.Contains("room", lobby.RoomsNames);

            ulong joinedId = 0;
            owner.OnNotifyPlayerJoinedRoom = id => joinedId = id;
            var guest = net.Connect("guest");
            var responses = new List<OperationResponse>();
            guest.OnActionOperationResponse = responses.Add;
            guest.OpJoinRoom("nowhere");
            guest.OpJoinRoom("room");
            guest.OpJoinRoom("room");
            WaitFor(() => responses.Count == 3 && joinedId == guest.ID, "the joins");
            // Responses come in request order: the unknown room fails, the first real join
            // succeeds and the repeat join is refused as already in the room.
            Assert.Equal(new[] { ResultCode.ErrorRoomDoesntExist, ResultCode.Ok, ResultCode.ErrorClientIsAlreadyInThisRoom },
                responses.Select(response => response.Result).ToArray());
            Assert.Equal(2, owner.CurrentRoom.PlayerCount);

            var ownerChanged = new List<string>();
            owner.OnNotifyRoomOwnerChanged = () => ownerChanged.Add("owner");
            guest.OnNotifyRoomOwnerChanged = () => ownerChanged.Add("guest");
            owner.OpLeaveRoom();
            WaitFor(() => owner.CurrentRoom == null && guest.LocalPlayer.IsMasterClient && ownerChanged.Count > 0, "the hand-over");
            // Only the remaining guest is told of the owner change; the leaving owner gets no
            // notice.
            Assert.Equal(new[] { "guest" }, ownerChanged);
            Assert.Equal(guest.ID, guest.CurrentRoom.Owner);
            Assert.Equal(new[] { guest.ID }, guest.CurrentRoom.Players.Keys);

            // Joining another room leaves the one the guest is in, which closes.
            var host = net.InRoom("host", "second");
            guest.OpJoinRoom("second");
            // The guest was the last member of "room", so leaving it for "second" closes it, and
            // the lobby then lists "second" but not "room".
            WaitFor(() => guest.CurrentRoom?.Name == "second" && lobby.RoomsNames.Contains("second") && !lobby.RoomsNames.Contains("room"), "the move");
            Assert.Equal(2, guest.CurrentRoom.PlayerCount);

            guest.OpLeaveRoom();
            host.OpLeaveRoom();
            // Once both leave, "second" closes as well and the lobby list is empty.
            WaitFor(() => lobby.RoomsNames.Count == 0, "the rooms to close");
        }

        [Fact]
        public void EventsReachTheirReceivers()
        {
            using var net = new Loopback();
            var master = net.InRoom("master");
            var sender = net.InRoom("sender");
            var other = net.InRoom("other");
            var got = new Dictionary<string, List<object>>();
            foreach (var (name, client) in new[] { ("master", master), ("sender", sender), ("other", other) })
            {
                got[name] = new List<object>();
                // From the sender the handler records the data; from anyone else it records the
                // sender's id, so an unexpected source shows up as a number in the lists.
                client.OnActionEventData = (code, data, from) => got[name].Add(from == sender.ID ? data : from);
            }

            void Raise(string aData, RaiseEventOptions aOptions) =>
                Assert.True(sender.OpRaiseEvent(7, aData, NetDeliveryMethod.ReliableOrdered, aOptions));
            Raise("others", new RaiseEventOptions { Receivers = ReceiverGroup.Others });
            Raise("all", new RaiseEventOptions { Receivers = ReceiverGroup.All });
            // master joined the room first, so it is the master client that receives this event.
            Raise("master", new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
            // TargetActors with no receiver group reaches only the listed actor.
            Raise("target", new RaiseEventOptions { TargetActors = new[] { other.ID } });
            // Expected counts: master gets Others, All and MasterClient; sender gets only All;
            // other gets Others, All and the targeted event.
            WaitFor(() => got["other"].Count == 3 && got["master"].Count == 3 && got["sender"].Count == 1, "the events");
            // The pause lets any extra delivery land before the exact comparisons.
            Thread.Sleep(200);
            Assert.Equal(new object[] { "others", "all", "master" }, got["master"]);
            Assert.Equal(new object[] { "all" }, got["sender"]);
            Assert.Equal(new object[] { "others", "all", "target" }, got["other"]);
        }

        [Fact]
        public void CachedEventsReachLaterJoiners()
        {
            using var net = new Loopback();
            var first = net.InRoom("first");
            // AddToRoomCacheGlobal makes the room store this event for players who join later;
            // Receivers Others keeps it from the sender.
            first.OpRaiseEvent(3, new Hashtable { ["map"] = "hills" }, NetDeliveryMethod.ReliableOrdered,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others, CachingOption = EventCaching.AddToRoomCacheGlobal });
            // Default options add nothing to the cache, so the later joiner must not get this
            // event.
            first.OpRaiseEvent(4, "not cached", NetDeliveryMethod.ReliableOrdered, new RaiseEventOptions());
            // Gives the server time to store the cached event before the next player joins.
            Thread.Sleep(200);

            var later = net.Connect("later");
            var events = new List<(byte, object)>();
            later.OnActionEventData = (code, data, from) => events.Add((code, data));
            later.OpJoinRoom("room");
            WaitFor(() => events.Count == 1, "the cached event");
            // Only code 3 is replayed, with its Hashtable content intact.
            Assert.Equal(3, events[0].Item1);
            Assert.Equal("hills", ((Hashtable)events[0].Item2)["map"]);
        }

        [Fact]
        public void StreamingDataCarriesItsPayload()
        {
            using var net = new Loopback();
            var sender = net.InRoom("sender");
            var receiver = net.InRoom("receiver");
            var got = new List<string>();
            receiver.OnActionStreamingData = (code, buffer, from) =>
                got.Add($"{code} {from} {buffer.ReadInt32()} {buffer.ReadString()}");

            var empty = sender.CreateStreamingData(5, new RaiseEventOptions());
            // A stream created without the size argument and with nothing written is refused.
            Assert.False(sender.OpRaiseStreamingData(empty, NetDeliveryMethod.ReliableOrdered));
            var stream = sender.CreateStreamingData(5, new RaiseEventOptions(), 64);
            stream.Msg.Write(42);
            stream.Msg.Write("payload");
            Assert.True(sender.OpRaiseStreamingData(stream, NetDeliveryMethod.ReliableOrdered));
            WaitFor(() => got.Count == 1, "the stream");
            Assert.Equal($"5 {sender.ID} 42 payload", got[0]);
        }

        [Fact]
        public void PropertiesReachTheRoom()
        {
            using var net = new Loopback();
            var alice = net.InRoom("alice");
            var bob = net.InRoom("bob");
            ulong updated = 0;
            var roomUpdated = false;
            bob.OnNotifyPlayerPropsUpdated = id => updated = id;
            bob.OnNotifyRoomPropsUpdated = () => roomUpdated = true;

            alice.OpSetPlayerProps(new Hashtable { ["team"] = 1 });
            alice.OpSetPlayerProps(new Hashtable { ["ready"] = true });
            alice.OpSetRoomProps(new Hashtable { ["mode"] = "ctf" });
            // The two player property sets must merge rather than replace each other, and the room
            // must end with exactly one custom property.
            WaitFor(() => updated == alice.ID && roomUpdated && bob.CurrentRoom.CustomProperties.Count == 1,
                "the properties");
            var seen = bob.CurrentRoom.Players[alice.ID].CustomProperties;
            Assert.Equal(1, seen["team"]);
            Assert.Equal(true, seen["ready"]);
            Assert.Equal("ctf", bob.CurrentRoom.CustomProperties["mode"]);
            // The sender's own local player also holds the property it set.
            Assert.Equal(true, alice.LocalPlayer.CustomProperties["ready"]);
        }

        [Fact]
        public void GlobalRoomsNotifierRegistersOnce()
        {
            using var net = new Loopback();
            net.InRoom("player", "arena");
            var watcher = net.Connect("watcher");
            var responses = new List<OperationResponse>();
            var syncs = 0;
            watcher.OnActionOperationResponse = responses.Add;
            watcher.OnHandleSyncRoomsGlobal = () => syncs++;

            watcher.OpRegisterGlobalRoomsNotifier();
            // One registration response and two sync callbacks are expected before the room list
            // is checked.
            WaitFor(() => responses.Count == 1 && syncs == 2, "the registration");
            Assert.Equal("arena", watcher.RoomList.Keys.Single());
            watcher.OpRegisterGlobalRoomsNotifier();
            WaitFor(() => responses.Count == 2, "the second registration");
            // A second registration while already registered is refused.
            Assert.Equal(ResultCode.ErrorRoomsNotfifierAlreadyRegistered, responses[1].Result);

            watcher.OpForceGlobalRoomsNotifier();
            // Forcing brings a third sync without registering again.
            WaitFor(() => syncs == 3, "the forced sync");
            net.InRoom("late", "second");
            // While registered, the watcher receives a room created later.
            WaitFor(() => watcher.RoomList.Count == 2, "the sync of a new room");

            watcher.OpUnRegisterGlobalRoomsNotifier();
            WaitFor(() => responses.Count == 3, "the unregistration");
            Assert.Equal(OperationType.UnRegisterGlobalRoomsNotifier, responses[2].Operation);
            Assert.Equal(ResultCode.Ok, responses[2].Result);
            var before = syncs;
            net.InRoom("unseen", "third");
            Thread.Sleep(300);
            // After unregistering, a new room must bring no sync within 300 ms.
            Assert.Equal(before, syncs);
        }

        [Fact]
        public void MonitorRequestsAreAnswered()
        {
            using var net = new Loopback();
            var player = net.InRoom("player", "arena");
            player.OpRaiseEvent(1, "cached", NetDeliveryMethod.ReliableOrdered,
                new RaiseEventOptions { CachingOption = EventCaching.AddToRoomCacheGlobal });
            var monitor = net.Connect("monitor");
            var answers = new Dictionary<string, object>();
            monitor.OnMonitorAllClients = ids => answers["clients"] = ids;
            monitor.OnMonitorAllRooms = rooms => answers["rooms"] = rooms;
            monitor.OnMonitorPlayerStats = (id, who, stats) => answers["player"] = who;
            monitor.OnMonitorRoomStats = (room, stats) => answers["room"] = stats;
            monitor.OnMonitorServerStats = (version, cpu, memory, stats) => answers["server"] = memory;
            monitor.OnMonitorGetRoomCache = (room, cache) => answers["cache"] = cache;
            float latency = -1;
            monitor.OnConnectionLatencyUpdatedMessage = value => latency = value;

            Thread.Sleep(100);
            Assert.True(monitor.OpMonitorGetClients());
            Assert.True(monitor.OpMonitorGetRooms());
            Assert.True(monitor.OpMonitorGetClientStats(player.ID));
            Assert.True(monitor.OpMonitorGetRoomStats("arena"));
            Assert.True(monitor.OpMonitorGetServerStats());
            Assert.True(monitor.OpMonitorGetRoomCache("arena"));
            WaitFor(() => answers.Count == 6, "the answers");
            // The client list holds both connected clients; both sides are sorted so their order
            // does not matter.
            Assert.Equal(new[] { player.ID, monitor.ID }.OrderBy(id => id), ((ulong[])answers["clients"]).OrderBy(id => id));
            Assert.Equal(new[] { "arena" }, answers["rooms"]);
            Assert.Equal("player", ((Player)answers["player"]).NickName);
            Assert.Equal("arena", ((RoomStatistics)answers["room"]).Name);
            Assert.Equal(1, ((RoomStatistics)answers["room"]).CacheNumberOfMessages);
            Assert.True((long)answers["server"] > 0);
            Assert.Single((List<byte[]>)answers["cache"]);
            // Latency updates arrive without a request, so the wait is longer.
            WaitFor(() => latency >= 0, "a latency update", 15000);
        }

        [Fact]
        public void DiscoveryFindsTheServer()
        {
            using var net = new Loopback();
            // Start readies the client for SendDiscovery; no Connect is made.
            INetworkClient client = NetworkClientFactory.Create();
            string found = null;
            client.OnNotifyDiscoveryResponse = (endPoint, version, name) => found = $"{endPoint.Port} {version} {name}";
            client.Start();
            Assert.True(client.SendDiscovery("127.0.0.1", net.Port));
            WaitFor(() => found != null, "the discovery response");
            // The response names the answering port, the version 9 and the server name "loopback";
            // ProtocolVersionDecidesApproval shows that a hail of 8 is refused.
            Assert.Equal($"{net.Port} 9 loopback", found);
            client.Shutdown();
        }
    }
}
