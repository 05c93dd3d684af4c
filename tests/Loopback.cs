/*
 * A test fixture that runs a ZalriTra NetworkServer on a free loopback port and connects
 * NetworkClients to it, blocking until each has connected or joined a room. Every started server
 * and connected client registers a shutdown action, and Dispose runs these actions in reverse
 * order of registration. Test parallelization is switched off for the whole assembly, so tests
 * using these servers never run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Examples;
using Lidgren.Network;
using Xunit;
using ZalriTra.Client;
using ZalriTra.Data;
using ZalriTra.Server;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A ZalriTra server on a free loopback port with a thread that calls its Dispatcher, and the
    /// clients a test connects to it, all calling back on one host thread.
    /// </summary>
    public sealed class Loopback : IDisposable
    {
        /// <summary>
        /// Each instance picks its own port when it is constructed.
        /// </summary>
        public readonly int Port = FreePort();
        public NetworkServer Server { get; private set; }
        public string Address => "127.0.0.1:" + Port;
        private readonly List<Action> myShutdowns = new List<Action>();

        /// <summary>
        /// Calls the action when the test ends, servers last.
        /// </summary>
        public void AtEnd(Action aShutdown) => myShutdowns.Add(aShutdown);

        public Loopback(bool aStart = true)
        {
            OneThreadContext.Install();
            if (aStart)
            {
                StartServer(new NetworkServer(Port, "loopback"));
            }
        }

        public T StartServer<T>(T aServer) where T : NetworkServer
        {
            // Server keeps the first server started; later ones still run and are still shut down
            // at the end.
            Server ??= aServer;
            aServer.StartServer();
            var running = true;
            // The background thread keeps calling Dispatcher until the registered shutdown action
            // sets running to false.
            new Thread(() => { while (running) aServer.Dispatcher(); }) { IsBackground = true }.Start();
            myShutdowns.Add(() => { running = false; aServer.Shutdown(); });
            return aServer;
        }

        public NetworkClient Connect(string aName, string aAddress = null)
        {
            // The user id is derived from the name, so "alice" gets "alice-id".
            var client = new NetworkClient { NickName = aName, UserId = aName + "-id" };
            var connected = false;
            client.OnNotifyPlayerConnected = () => connected = true;
            client.Connect(aAddress ?? Address, false);
            // The shutdown is registered before the wait, so a client that times out while
            // connecting is still shut down at Dispose.
            AtEnd(client.Shutdown);
            // Connected means both that the player-connected callback fired and that the local
            // player's id equals the client's id.
            WaitFor(() => connected && client.LocalPlayer.ID == client.ID, aName + " connecting");
            return client;
        }

        /// <summary>
        /// Connects a client that joins (or creates) the room.
        /// </summary>
        public NetworkClient InRoom(string aName, string aRoom = "room", string aAddress = null)
        {
            var client = Connect(aName, aAddress);
            client.OpJoinOrCreateRoom(aRoom, new RoomOptions());
            // The client counts as in the room once the room's player list holds its own id.
            WaitFor(() => client.CurrentRoom?.Players.ContainsKey(client.ID) == true, aName + " joining " + aRoom);
            return client;
        }

        public static int FreePort()
        {
            // Binding UDP to port 0 lets the system choose a free port; the socket is closed on
            // return so the server can bind that port.
            using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
        }

        public static void WaitFor(Func<bool> aCondition, string aWhat, int aMilliseconds = 30000)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked first, so a condition already true returns at once;
            // otherwise it is polled every 10 ms until aMilliseconds (30000 by default) have
            // passed.
            while (!aCondition())
            {
                if (watch.ElapsedMilliseconds > aMilliseconds)
                {
                    throw new TimeoutException("Waited in vain for " + aWhat);
                }

                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            // Reversed, so the server registered in the constructor shuts down after the clients
            // connected later.
            myShutdowns.Reverse();
            myShutdowns.ForEach(shutdown => shutdown());
        }
    }
}
