/*
 * Runs a game server that also connects as a client to a master server, so the master can follow
 * this server's state. Local server events (players connecting or leaving, rooms created, joined
 * or left, property changes) are forwarded through the slave client's Op methods. Server event
 * data arriving from the master goes to HandleEvent. When the connection to the master reaches
 * Connected, the server sets its own player properties and sends its port, name, current players
 * and rooms. Dispatcher polls both the server and the client, then waits on either of their wait
 * handles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Lidgren.Network;
using ZalriTra.Client;
using ZalriTra.Data;

namespace ZalriTra.Server
{
    public class NetworkSlaveServer : NetworkServer
    {
        private readonly NetworkSlaveClient mySlaveClient;
        private WaitHandle[] myAutoResetEvents;

        /// <summary>
        /// Taken from the slave client's local player.
        /// </summary>
        public ulong SlaveId => mySlaveClient.LocalPlayer.ID;

        /// <summary>
        /// RegisterAutoResetEvents must run after mySlaveClient is assigned, because it reads the
        /// client's AutoResetEvent.
        /// </summary>
        public NetworkSlaveServer(int aSlavePort, string aMasterHost, int aMasterPort, string aServerName, bool aAutoConnect = false) : base(aSlavePort, aServerName)
        {
            mySlaveClient = new NetworkSlaveClient();
            mySlaveClient.OnActionStatusChanged += OnActionStatusChanged;
            mySlaveClient.Connect(aMasterHost, aMasterPort, aAutoConnect);

            RegisterHandles();
            RegisterAutoResetEvents();
        }


        /// <summary>
        /// Same setup as above, but the master is given as a single address string instead of a
        /// host and port.
        /// </summary>
        public NetworkSlaveServer(int aSlavePort, string aMasterServer, string aServerName, bool aAutoConnect = false) : base(aSlavePort, aServerName)
        {
            mySlaveClient = new NetworkSlaveClient();
            mySlaveClient.OnActionStatusChanged += OnActionStatusChanged;
            mySlaveClient.Connect(aMasterServer, aAutoConnect);

            RegisterHandles();
            RegisterAutoResetEvents();
        }

        /// <summary>
        /// Drains the server queue, then the client queue, then blocks until either handle is
        /// signalled or 1000 ms pass.
        /// </summary>
        public override void Dispatcher()
        {
            ReadServerMessages();
            mySlaveClient.ReadClientMessages();
            WaitHandle.WaitAny(myAutoResetEvents, 1000);
        }

        private void RegisterHandles()
        {
            mySlaveClient.OnActionIncomingData += OnActionIncomingData;

            OnPlayerConnected += HandleServerPlayerConnected;
            OnPlayerDisconnected += HandleServerPlayerDisconnected;
            OnRoomCreated += HandleServerRoomCreated;
            OnRoomJoined += HandleServerRoomJoined;
            OnRoomLeft += HandleServerRoomLeft;
            OnPlayerPropertiesSet += HandleServerPlayerPropertiesSet;
            OnRoomPropertiesSet += HandleServerRoomPropertiesSet;
        }

        private void RegisterAutoResetEvents()
        {
            // Index 0 is the server's handle and index 1 the client's; the array is built once and
            // reused by every Dispatcher call.
            myAutoResetEvents = new WaitHandle[] { myServerAutoResetEvent, mySlaveClient.AutoResetEvent };
        }

        private void OnActionIncomingData(NetIncomingMessage aMessage)
        {
            // Rewinds to the start, since the message may already have been read past its type
            // byte. Any code other than ServerEventData is ignored.
            aMessage.Position = 0L;

            var type = (OperationType)aMessage.ReadByte();
            if (type == OperationType.ServerEventData)
            {
                HandleEvent(aMessage);
            }
        }

        /// <summary>
        /// Each of these handlers passes the underlying Player and Room objects, not the
        /// server-side wrappers, to the master.
        /// </summary>
        private void HandleServerPlayerConnected(ConnectedClient client)
        {
            mySlaveClient.OpSlaveServerPlayerConnected(client.myPlayer);
        }

        private void HandleServerPlayerDisconnected(ConnectedClient client)
        {
            mySlaveClient.OpSlaveServerPlayerDisconnected(client.myPlayer);
        }

        private void HandleServerRoomCreated(ServerRoom serverRoom)
        {
            mySlaveClient.OpSlaveRoomCreated(serverRoom.myRoom);
        }

        private void HandleServerRoomJoined(ServerRoom serverRoom, ConnectedClient client)
        {
            mySlaveClient.OpSlaveRoomJoined(serverRoom.myRoom, client.myPlayer);
        }

        private void HandleServerRoomLeft(ServerRoom serverRoom, ConnectedClient client)
        {
            mySlaveClient.OpSlaveRoomLeft(serverRoom.myRoom, client.myPlayer);
        }

        private void HandleServerPlayerPropertiesSet(ConnectedClient client, Hashtable props)
        {
            mySlaveClient.OpSlaveServerPlayerPropertiesSet(client.myPlayer, props);
        }

        private void HandleServerRoomPropertiesSet(ServerRoom serverRoom, Hashtable props)
        {
            mySlaveClient.OpSlaveRoomPropertiesSet(serverRoom.myRoom, props);
        }

        /// <summary>
        /// Only the Connected status is acted on; every other status is ignored.
        /// </summary>
        private void OnActionStatusChanged(NetConnectionStatus aStatus, string aReason)
        {
            if (aStatus == NetConnectionStatus.Connected)
            {
                // The null-conditional operator short-circuits the whole chain, so version is null
                // when there is no entry assembly.
                var version = Assembly.GetEntryAssembly()?.GetName().Version.ToString();

                Hashtable userProperties = new Hashtable
                {
                    ["V"] = version,
                    ["N"] = "SlS"
                };

                mySlaveClient.OpSetPlayerProps(userProperties);

                List<Player> connectedPlayers = new List<Player>();
                // Snapshots the current players and rooms, so every transition to Connected
                // resends the full state.
                foreach (ConnectedClient player in Players)
                {
                    connectedPlayers.Add(player.myPlayer);
                }

                List<Room> rooms = new List<Room>();
                foreach (ServerRoom room in Rooms)
                {
                    rooms.Add(room.myRoom);
                }

                mySlaveClient.OpServerSlaveConnect(myServer.Port, myServerName, connectedPlayers, rooms);
            }
        }
    }
}
