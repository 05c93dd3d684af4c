/*
 * Drives two INetworkClient instances against an in-process NetworkServer. Join connects a client
 * and, once its status reports Connected, joins or creates the lobby room, blocking until the
 * room-joined callback fires. A single ManualResetEvent is reused for the event and then for the
 * room list, reset in between, and every wait throws a TimeoutException after ten seconds.
 */
using System;
using System.Threading;
using Lidgren.Network;
using ZalriTra.Client;
using ZalriTra.Data;
using ZalriTra.Server;

namespace Examples
{
    /// <summary>
    /// Starts a server on loopback, lets two clients meet in one room, sends an event from one to
    /// the other and asks the server which rooms it holds.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The port comes from the first argument, defaulting to 14242.
            var port = args.Length > 0 ? int.Parse(args[0]) : 14242;
            var server = new NetworkServer(port, "example");
            server.StartServer();
            var running = true;
            new Thread(() => { while (running) server.Dispatcher(); }) { IsBackground = true }.Start();

            OneThreadContext.Install();
            var done = new ManualResetEvent(false);
            var alice = Join("alice", port);
            var bob = Join("bob", port);

            // Bob's handler is attached only after both clients are in the room, and before Alice
            // raises the event it must catch.
            bob.OnActionEventData = (code, data, sender) =>
            {
                Console.WriteLine($"bob got event {code} from {sender}: {data}");
                done.Set();
            };
            // Event code 1 with reliable ordered delivery and default options.
            alice.OpRaiseEvent(1, "hello bob", NetDeliveryMethod.ReliableOrdered, new RaiseEventOptions());
            Wait(done, "the event");

            // Without the reset the event would still be signalled and the room-list wait would
            // return at once.
            done.Reset();
            alice.OnMonitorAllRooms = rooms =>
            {
                Console.WriteLine("server rooms: " + string.Join(", ", rooms));
                done.Set();
            };
            alice.OpMonitorGetRooms();
            Wait(done, "the room list");

            alice.Shutdown();
            bob.Shutdown();
            running = false;
            server.Shutdown();
            Console.WriteLine("done");
        }

        private static INetworkClient Join(string aName, int aPort)
        {
            var joined = new ManualResetEvent(false);
            var client = NetworkClientFactory.Create();
            client.NickName = aName;
            client.OnActionStatusChanged = (status, reason) =>
            {
                Console.WriteLine($"{aName}: {status} {reason}");
                if (status == NetConnectionStatus.Connected)
                {
                    // The join is sent from the status callback, so it only happens after the
                    // connection is up.
                    client.OpJoinOrCreateRoom("lobby", new RoomOptions { IsVisible = true, IsOpen = true });
                }
            };
            client.OnNotifyRoomJoined = () => joined.Set();
            client.Connect("127.0.0.1:" + aPort, false);
            Wait(joined, aName + " joining the room");
            Console.WriteLine($"{aName} is in room {client.CurrentRoom?.Name}");
            return client;
        }

        private static void Wait(WaitHandle aHandle, string aWhat)
        {
            // Ten seconds per wait; an unsignalled handle turns into a TimeoutException naming
            // what was awaited.
            if (!aHandle.WaitOne(10000))
            {
                throw new TimeoutException("No answer for " + aWhat);
            }
        }
    }
}
