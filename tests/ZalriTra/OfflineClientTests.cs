/*
 * Exercises the offline client from NetworkClientFactory.Create(true), which keeps rooms, players
 * and properties in memory and delivers its own events back to itself. One test walks the room
 * lifecycle and the callbacks it fires in order. The other raises each payload twice, as event
 * data and as a streaming message, under several receiver options, showing which options reach the
 * only local player.
 */
using System.Collections;
using System.Collections.Generic;
using Lidgren.Network;
using Xunit;
using ZalriTra.Client;
using ZalriTra.Data;

namespace Tests.ZalriTra
{
    public class OfflineClientTests
    {
        [Fact]
        public void RoomsAndPropertiesStayInMemory()
        {
            var client = NetworkClientFactory.Create(true);
            var status = NetConnectionStatus.None;
            var notices = new List<string>();
            // Connect reports Connected synchronously, so status is already set when the next
            // assert runs.
            client.OnActionStatusChanged = (value, reason) => status = value;
            client.OnNotifyRoomCreated = () => notices.Add("created");
            client.OnNotifyRoomJoined = () => notices.Add("joined");
            client.OnNotifyRoomLeft = () => notices.Add("left");
            client.Connect("nowhere", false);
            Assert.Equal(NetConnectionStatus.Connected, status);
            // Room properties can't be set before a room exists, so this returns false.
            Assert.False(client.OpSetRoomProps(new Hashtable { ["a"] = 1 }));

            Assert.True(client.OpJoinOrCreateRoom("solo", new RoomOptions()));
            // Joining while already in a room fails.
            Assert.False(client.OpJoinRoom("solo"));
            Assert.True(client.LocalPlayer.IsMasterClient);
            // The local player is the master client and is also the Players entry keyed by the
            // room's Owner.
            Assert.Same(client.LocalPlayer, client.CurrentRoom.Players[client.CurrentRoom.Owner]);
            client.OpSetRoomProps(new Hashtable { ["map"] = "hills" });
            client.OpSetPlayerProps(new Hashtable { ["team"] = 1 });
            // Passing the player's own property table back must leave it intact, so team is still
            // 1 afterwards.
            client.OpSetPlayerProps(client.LocalPlayer.CustomProperties);
            Assert.Equal("hills", client.CurrentRoom.CustomProperties["map"]);
            Assert.Equal(1, client.LocalPlayer.CustomProperties["team"]);

            Assert.True(client.OpLeaveRoom());
            Assert.Null(client.CurrentRoom);
            // Leaving removes the offline room entirely, so RoomList is empty.
            Assert.Empty(client.RoomList);
            Assert.Equal(new[] { "created", "joined", "left" }, notices);
        }

        [Fact]
        public void EventsFollowTheReceiverRules()
        {
            var client = NetworkClientFactory.Create(true);
            client.OpJoinOrCreateRoom("solo", new RoomOptions());
            var got = new List<object>();
            client.OnActionEventData = (code, data, sender) => got.Add(data);
            client.OnActionStreamingData = (code, buffer, sender) => got.Add($"{code}:{buffer.ReadString()}");
            var me = client.LocalPlayer.ID;

            void Raise(object aData, RaiseEventOptions aOptions)
            {
                client.OpRaiseEvent(1, aData, NetDeliveryMethod.ReliableOrdered, aOptions);
                // 32 is the capacity argument; the payload written next is the same text that was
                // sent as event data.
                var stream = client.CreateStreamingData(2, aOptions, 32);
                stream.Msg.Write(aData.ToString());
                Assert.True(client.OpRaiseStreamingData(stream, NetDeliveryMethod.ReliableOrdered));
            }

            Raise("others", new RaiseEventOptions { Receivers = ReceiverGroup.Others });
            Raise("all", new RaiseEventOptions { Receivers = ReceiverGroup.All });
            Raise("master", new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
            Raise("me", new RaiseEventOptions { Receivers = ReceiverGroup.Others, TargetActors = new[] { me } });
            Raise("someone", new RaiseEventOptions { Receivers = ReceiverGroup.All, TargetActors = new[] { me + 1 } });
            // Only the local player exists, so Others is dropped unless TargetActors names the
            // local ID, and All aimed at another ID (me + 1) is dropped. Each delivered Raise adds
            // the plain data, then "2:" plus the streamed text.
            Assert.Equal(new object[] { "all", "2:all", "master", "2:master", "me", "2:me" }, got);

            // A stream created without the capacity argument and with nothing written is refused.
            Assert.False(client.OpRaiseStreamingData(client.CreateStreamingData(2, new RaiseEventOptions()),
                NetDeliveryMethod.ReliableOrdered));
            // An undefined ReceiverGroup value throws ArgumentOutOfRangeException.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => client.OpRaiseEvent(1, "x",
                NetDeliveryMethod.ReliableOrdered, new RaiseEventOptions { Receivers = (ReceiverGroup)9 }));
        }
    }
}
