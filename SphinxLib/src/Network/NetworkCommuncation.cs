/*
 * Wraps a NetworkClient connection to a master server and turns the operator-to-client control
 * protocol into typed method calls in both directions. Each Send method packs its arguments into a
 * Hashtable keyed by EventCode bytes and raises it as a reliable, ordered, uncached event, either
 * to chosen actors or to a receiver group. Incoming events arrive through EventAction, which
 * unpacks the same keys and calls a protected Do method, most of which are empty virtual hooks for
 * a subclass. Connect must run before any Send succeeds; it also starts a background loop that
 * keeps this peer inside the hidden operator room.
 */
using Lidgren.Network;
using Microsoft.Win32;
using Newtonsoft.Json;
using SphinxLib.FileReader;
using SphinxLib.Logging;
using ZalriTra.Client;
using ZalriTra.Data;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SphinxLib.Network
{
    /// <summary>
    /// Both sides of the protocol run on this class, so every Send method's key layout has to match
    /// the unpacking in the EventAction case with the same code. A change to one side needs the
    /// same change on the other.
    /// </summary>
    public class NetworkCommuncation
    {
        /// <summary>
        /// Used only by DoRequestLogs, to record failed log uploads.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Fixed at construction and used unchanged by Connect and by the shortcut in
        /// DiscoverServer.
        /// </summary>
        public string MasterServerAddress { get; }

        /// <summary>
        /// Comunication code type
        /// </summary>
        internal enum EventCode
        {
            /// <summary>
            /// These values serve both as event codes passed to OpRaiseEvent and as Hashtable keys
            /// inside payloads; for example, the ClientStatus payload stores its value under the
            /// Status key. A new member needs a byte value that no other member already uses.
            /// </summary>
            StartGame = 0x00,   //Server to client
            StopGame = 0x0E,    // Operator to server (gui or auto-stopper)

            ClientStatus = 0x01,// Idle or Running.

            MapName = 0x02,
            RoomName = 0x03,
            BuildNumber = 0x04,
            ExperienceGuid = 0x0F,
            StartTime = 0x10,
            Language = 0x1B,
            SpectatorLanguage = 0x26,
            Subtitles = 0x1C,
            VisualName = 0x1D,
            EagleVision = 0x25,
            StickMovement = 0x33,
            PlayTime = 0x34,
            Difficulty = 0x35,
            RemoteServerEndpoint = 0x27,
            RemoteServerPort = 0x28,
            Quickstart = 0x29,
            TeamName = 0x2A,
            EnforceSteamVR = 0x2B,
            IsSpectator = 0x2F,
            ExeFilename = 0x32,

            Status = 0x05,  //Status packet if game synced, exited, ...

            UpdateClients = 0x06,

            ClientUpdateStatus = 0x07,
            UpdateStage = 0x08,
            UpdateProgress = 0x09,
            UpdateTotal = 0x0A,
            UpdateTotalProgress = 0x0B,

            RequestClientBuildStatus = 0x0C,
            ClientBuildStatus = 0x0D,

            RequestLoaderVersion = 0x11,
            CurrentLoaderVersion = 0x12,
            LoaderVersion = 0x13,
            BuildList = 0x14,
            ProcessTracking = 0x15,
            Tracks = 0x16,
            ClientName = 0x17,
            TracksWriteTime = 0x18,
            ConfirmProcessTracking = 0x19,
            CleanCacheAndRestart = 0x1A,
            RequestLogs = 0x1E,
            RequestLogsUrl = 0x1F,
            ImageAdvertise = 0x20,
            ImageAdvertiseName = 0x21,
            ImageAdvertiseUrl = 0x22,
            ImageConfirmRequest = 0x23,
            ImageDecline = 0x24,
            StopGameDelegate = 0x2C,
            RestartGameDelegate = 0x2D,
            SpectateGameDelegate = 0x2E,
            DelegateRoomId = 0x30,
            DelegateQuickstart = 0x31,
        }

        /// <summary>
        /// Comm. codes for in game
        /// </summary>
        private enum InGameEventCode : byte
        {
            /// <summary>
            /// These codes go out through OpRaiseDelegateEvent with a server id and room id, apart
            /// from the EventCode messages. The two enums may share numeric values.
            /// </summary>
            InGameStart = 0x01,
            InGameMessage = 0x02,
            VoIP = 0x03,
            AudioEvent = 0x04,
            AddVoipObject = 0x05,
            InteractableObjectStates = 0x06,
            RespawnPosition = 0x07,
            ChangeActiveState = 0x08,
            InteractableStartPosition = 0x09,
            ChangeParent = 0x0A,
            DisableEmergencyState = 0x0B
        }

        /// <summary>
        /// The minimum gap in milliseconds between join attempts in Update. Because the loop sleeps
        /// 500 ms per pass, the sleep sets the real retry pace.
        /// </summary>
        private const int IntervalJoinRoom = 10;
        /// <summary>
        /// Starts at construction time, so the first join attempt waits for the interval to pass
        /// after the object is created, not after Connect.
        /// </summary>
        private int myLastJoinRoom = Environment.TickCount;

        public enum ClientStatusCode
        {
            Idle = 0x00,
            GameRunning = 0x01
        }

        /// <summary>
        /// Raised by DoConfirmProcessTracking with room name, track write time and client name,
        /// once a peer confirms tracking data.
        /// </summary>
        public event Action<string, long, string> TrackingConfirmedCommand;

        /// <summary>
        /// Every instance joins or creates a room under this one name, so all connected operators
        /// and clients meet in the same room.
        /// </summary>
        private const string OperatorRoomName = "OperatorRoom";

        /// <summary>
        /// Called when the client recevies a pong message.
        /// </summary>
        public Action<float> OnPingUpdated { get; set; }

        /// <summary>
        /// Called when a slave server is full for update synchronisation
        /// </summary>
        public event Action OnSyncSlaveServerFull;

        /// <summary>
        /// Called when a slave server has connected to the master
        /// </summary>
        public event Action<ulong> OnSlaveConnected;

        /// <summary>
        /// Called when a slave server has been disconnected
        /// </summary>
        public event Action<ulong> OnSlaveDisconnected;

        /// <summary>
        /// Called when a slave server has created a room
        /// </summary>
        public event Action<ulong, string> OnSlaveCreateRoom;

        /// <summary>
        /// Called when a player has joined a slave server
        /// </summary>
        public event Action<ulong, ulong, string> OnSlaveJoinRoom;

        /// <summary>
        /// Called when a player has left a slave server
        /// </summary>
        public event Action<ulong, ulong, string> OnSlaveLeaveRoom;

        /// <summary>
        /// Called when a player has set their user properties on a slave server
        /// </summary>
        public event Action<ulong, ulong> OnSlavePlayerSetProperties;

        /// <summary>
        /// Called when a slave server has set their room properties
        /// </summary>
        public event Action<ulong, string> OnSlaveRoomSetProperties;


        /// <summary>
        /// A public field, not an event: assigning replaces any previous handler. The constructor's
        /// forwarding lambda reads it on every message, so a handler assigned later still receives
        /// messages.
        /// </summary>
        public System.Action<ZalriTra.LogLevel, string> OnMessageAction;

        /// <summary>
        /// Receives every connection status change forwarded from NetworkClient; like
        /// OnMessageAction, it is read at call time.
        /// </summary>
        public System.Action<NetConnectionStatus, string> OnStateChangeAction;

        /// <summary>
        /// Created once in the constructor and never replaced, so handlers wired there stay
        /// attached for the object's whole life.
        /// </summary>
        public NetworkClient NetworkClient { get; }

        /// <summary>
        /// Reads and writes NetworkClient.NickName directly; the name also labels uploaded logs in
        /// DoRequestLogs.
        /// </summary>
        public string NickName
        {
            get { return NetworkClient.NickName; }
            set { NetworkClient.NickName = value; }
        }

        /// <summary>
        /// Only wires up the client; nothing is sent until Connect. Every NetworkClient callback is
        /// forwarded through a lambda that checks the target for null when it fires, so events can
        /// be subscribed before or after construction.
        /// </summary>
        public NetworkCommuncation(string masterServerAddress, string aNickname)
        {
            this.MasterServerAddress = masterServerAddress;

            NetworkClient = new NetworkClient();
            NetworkClient.NickName = aNickname;
            // The single entry point for all incoming EventCode messages; the other hooks below
            // only relay slave-server and connection notifications.
            NetworkClient.OnActionEventData += this.EventAction;
            NetworkClient.OnActionMessage += (aDebugLevel, aMessage) =>
            {
                this.OnMessageAction?.Invoke(aDebugLevel, aMessage);
            };
            NetworkClient.OnActionStatusChanged += (aNetConnectionStatus, aMessage) =>
            {
                this.OnStateChangeAction?.Invoke(aNetConnectionStatus, aMessage);
            };
            NetworkClient.OnConnectionLatencyUpdatedMessage += (rtt) =>
            {
                OnPingUpdated?.Invoke(rtt);
            };
            NetworkClient.OnHandleSyncSlaveServerFull += () =>
            {
                OnSyncSlaveServerFull?.Invoke();
            };
            NetworkClient.OnHandleSlaveConnected += (serverId) =>
            {
                OnSlaveConnected?.Invoke(serverId);
            };
            NetworkClient.OnHandleSlaveDisconnected += (serverId) =>
            {
                OnSlaveDisconnected?.Invoke(serverId);
            };
            NetworkClient.OnHandleSlaveCreateRoom += (serverId, roomName) =>
            {
                OnSlaveCreateRoom?.Invoke(serverId, roomName);
            };
            NetworkClient.OnHandleSlaveJoinRoom += (serverId, playerId, roomName) =>
            {
                OnSlaveJoinRoom?.Invoke(serverId, playerId, roomName);
            };
            NetworkClient.OnHandleSlaveLeaveRoom += (serverId, playerId, roomName) =>
            {
                OnSlaveLeaveRoom?.Invoke(serverId, playerId, roomName);
            };
            NetworkClient.OnHandleSlavePlayerSetProperties += (serverId, playerId) =>
            {
                OnSlavePlayerSetProperties?.Invoke(serverId, playerId);
            };
            NetworkClient.OnHandleSlaveRoomSetProperties += (serverId, roomName) =>
            {
                OnSlaveRoomSetProperties?.Invoke(serverId, roomName);
            };
        }

        /// <summary>
        /// Connects to the master server and starts the background thread that joins the operator room.
        /// </summary>
        public void Connect()
        {
            // Connection starts first so that the background loop finds a client to poll; the loop
            // then waits until IsConnected turns true before it tries to join.
            NetworkClient.Connect(MasterServerAddress);

            //Create background thread: join/create OperatorRoom
            var thread = new Thread(Update) { IsBackground = true };
            // Each call to Connect starts another loop thread. A background thread does not keep
            // the process alive.
            thread.Start();
        }

        /// <summary>
        /// Disconnect and Shutdown
        /// </summary>
        public void Shutdown()
        {
            NetworkClient.Shutdown();
        }

        /// <summary>
        /// gets the average round trip time (RTT) 
        /// </summary>
        public float GetAverageRoundtripTime()
        {
            return NetworkClient.AverageRoundtripTime;
        }

        /// <summary>
        /// Called when this client received an event from the master server.
        /// </summary>
        /// <param name="aCode"></param>
        /// <param name="aData"></param>
        /// <param name="aPlayerId"></param>
        private void EventAction(byte aCode, object aData, ulong aPlayerId)
        {
            // Cases end in break or return with the same effect, because no code follows the
            // switch. An unknown code is ignored. Casts assume the sender used the matching Send
            // method: unboxing a missing key into a value type such as ulong or long throws, while
            // a missing string key yields null.
            switch (aCode)
            {
                case (byte)EventCode.StartGame:
                {
                    var msgHash = (Hashtable)aData;
                    var startGameMessage = StartGameMessage.Create(msgHash);
                    DoStartGame(startGameMessage);
                }
                break;

                case (byte)EventCode.StopGame:
                {
                    var evObj = (Hashtable)aData;
                    var roomId = (string)evObj["NetworkRoomName"];
                    DoStopGame(roomId);
                }
                return;

                case (byte)EventCode.ClientStatus:
                {
                    var requestMsg = (Hashtable)aData;
                    // The status value is stored under the Status key, not under ClientStatus,
                    // which is the event code.
                    var status = (ClientStatusCode)requestMsg[(byte)EventCode.Status];
                    DoUpdateClientStatus(status);
                }
                return;

                case (byte)EventCode.UpdateClients:
                {
                    Hashtable urlsObj = (Hashtable)aData;

                    var urlList = new List<string>();
                    // Hashtable keys come back in no particular order, so the integer indexes from
                    // SendClientUpdate are sorted to restore the URL order. For example, keys {2,
                    // 0, 1} give the URLs at 0, 1, 2.
                    foreach (int key in urlsObj.Keys.Cast<int>().OrderBy(key => key))
                    {
                        urlList.Add((string)urlsObj[key]);
                    }

                    DoDownloadClient(aPlayerId, urlList);
                }
                return;

                case (byte)EventCode.CurrentLoaderVersion:
                {
                    Hashtable urlsObj = (Hashtable)aData;

                    // The version sits under a byte key next to the integer URL indexes. In a
                    // Hashtable, a boxed byte 0x13 and a boxed int 19 are different keys, so they
                    // never collide.
                    string loaderVersion = (string)urlsObj[(byte)EventCode.LoaderVersion];
                    // The byte key must go before the Cast<int> below, because unboxing a boxed
                    // byte as int throws InvalidCastException.
                    urlsObj.Remove((byte)EventCode.LoaderVersion);

                    var urlList = new List<string>();
                    foreach (int key in urlsObj.Keys.Cast<int>().OrderBy(key => key))
                    {
                        urlList.Add((string)urlsObj[key]);
                    }

                    DoDownloadLoader(loaderVersion, urlList);
                }
                return;

                case (byte)EventCode.ClientUpdateStatus:
                {
                    var progressObj = (Hashtable)aData;

                    // SendClientProgress stores the stage as a byte, so the value is first unboxed
                    // as byte and then converted to the enum; unboxing straight to the enum would
                    // depend on its underlying type.
                    var stage = (ClientUpdateProgress.UpdateStage)(byte)progressObj[(byte)EventCode.UpdateStage];
                    var curProgress = (long)progressObj[(byte)EventCode.UpdateProgress];
                    var total = (long)progressObj[(byte)EventCode.UpdateTotal];
                    var totalProgress = (long)progressObj[(byte)EventCode.UpdateTotalProgress];

                    var progress = new ClientUpdateProgress(stage, curProgress, total, totalProgress);

                    DoProcessClientUpdateProgress(aPlayerId, progress);
                }
                return;

                case (byte)EventCode.ClientBuildStatus:
                {
                    var statusObj = (Hashtable)aData;
                    // SendClientBuildStatus joins build names with '|'; splitting drops empty
                    // entries, so "b1||b2" gives [b1, b2] and a missing or empty list gives an
                    // empty list instead of [""].
                    List<string> downloadedBuilds = ((string)statusObj[(byte)EventCode.BuildList] ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    string loaderVersion = (string)statusObj[(byte)EventCode.LoaderVersion] ?? "0.0.0.0";
                    DoUpdateClientStatus(aPlayerId, loaderVersion, downloadedBuilds);
                }
                return;

                case (byte)EventCode.RequestClientBuildStatus:
                {
                    var expectedList = (Hashtable)aData;

                    // The expected build names are the Hashtable keys, and their values are null,
                    // as written by SendRequestClientBuildStatus. Key order is not preserved.
                    var expectedBuildList = expectedList.Keys.Cast<string>().ToList();
                    DoRequestClientBuildStatus(expectedBuildList);
                }
                return;

                case (byte)EventCode.ProcessTracking:
                {
                    // If aData is not a Hashtable, the indexing below throws a
                    // NullReferenceException.
                    var trackingDataTable = aData as Hashtable;

                    var networkRoomName = (string)trackingDataTable[(byte)EventCode.RoomName];
                    // Convert.ToInt64 accepts whichever numeric type the write time arrives as,
                    // where a direct unbox would need exactly a long.
                    var fileInfoLastWriteTime = Convert.ToInt64(trackingDataTable[(byte)EventCode.TracksWriteTime]);
                    var clientName = (string)trackingDataTable[(byte)EventCode.ClientName];
                    var tracks = (string)trackingDataTable[(byte)EventCode.Tracks];

                    DoProcessTracking(networkRoomName, clientName, fileInfoLastWriteTime, tracks);
                }
                break;

                case (byte)EventCode.ConfirmProcessTracking:
                {
                    var trackingConfirmation = aData as Hashtable;

                    var networkRoomName = (string)trackingConfirmation[(byte)EventCode.RoomName];
                    var writeTime = Convert.ToInt64(trackingConfirmation[(byte)EventCode.TracksWriteTime]);
                    var clientName = (string)trackingConfirmation[(byte)EventCode.ClientName];

                    DoConfirmProcessTracking(networkRoomName, writeTime, clientName);
                }
                break;

                case (byte)EventCode.CleanCacheAndRestart:
                {
                    DoCleanCacheAndRestart();
                }
                break;

                case (byte)EventCode.RequestLogs:
                {
                    var request = (Hashtable)aData;
                    var url = (string)request[(byte)EventCode.RequestLogsUrl];

                    DoRequestLogs(url);
                }
                break;

                case (byte)EventCode.ImageAdvertise:
                {
                    var request = (Hashtable)aData;
                    var filename = (string)request[(byte)EventCode.ImageAdvertiseName];
                    var experience = (string)request[(byte)EventCode.ExperienceGuid];

                    // aPlayerId identifies the advertiser, which lets the handler answer it with
                    // SendConfirmRequestImage or SendDeclineImage.
                    DoRequestImage(aPlayerId, filename, experience);
                }
                break;

                case (byte)EventCode.ImageConfirmRequest:
                {
                    var request = (Hashtable)aData;
                    var filename = (string)request[(byte)EventCode.ImageAdvertiseName];
                    var imageUrl = (string)request[(byte)EventCode.ImageAdvertiseUrl];
                    var experience = (string)request[(byte)EventCode.ExperienceGuid];

                    DoSendImage(filename, imageUrl, experience);
                }
                break;

                case (byte)EventCode.ImageDecline:
                {
                    var request = (Hashtable)aData;
                    var filename = (string)request[(byte)EventCode.ImageAdvertiseName];
                    var experience = (string)request[(byte)EventCode.ExperienceGuid];

                    DoImageDeclined(filename, experience);
                }
                break;

                case (byte)EventCode.StopGameDelegate:
                {
                    var stopGameMessage = (Hashtable)aData;
                    // The room id was sent as ulong by SendStopGameDelegate; unboxing needs
                    // exactly that type. The same holds in the two delegate cases below.
                    var delegateRoomId = (ulong)stopGameMessage[(byte)EventCode.DelegateRoomId];
                    DoStopGameDelegate(delegateRoomId);
                }
                break;

                case (byte)EventCode.RestartGameDelegate:
                {
                    var restartGameMessage = (Hashtable)aData;
                    var delegateRoomId = (ulong)restartGameMessage[(byte)EventCode.DelegateRoomId];
                    var quickstart = (string)restartGameMessage[(byte)EventCode.DelegateQuickstart];
                    DoRestartGameDelegate(delegateRoomId, quickstart);
                }
                break;

                case (byte)EventCode.SpectateGameDelegate:
                {
                    var spectateMessage = (Hashtable)aData;
                    var delegateRoomId = (ulong)spectateMessage[(byte)EventCode.DelegateRoomId];
                    // Unlike stop and restart, spectate also passes the id that arrived with the
                    // event to its hook.
                    DoSpectateGameDelegate(delegateRoomId, aPlayerId);
                }
                break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Background thread function. Tries to join the operator room while connected and not in a room.
        /// This method runs as background thread and is started by Connect.
        /// </summary>
        protected void Update()
        {
            // Runs until NetworkClient reports shutdown; after Shutdown the thread exits within
            // one sleep period.
            while (!NetworkClient.DoShutdown)
            {
                // All three conditions must hold: connected, not already in a room, and past the
                // interval. In the default unchecked context, the TickCount subtraction still
                // gives the right gap after TickCount wraps around.
                if (this.NetworkClient.IsConnected && NetworkClient.CurrentRoom == null &&
                    Environment.TickCount - myLastJoinRoom > IntervalJoinRoom)
                {
                    myLastJoinRoom = Environment.TickCount;
                    // If the peer leaves or loses the room, CurrentRoom becomes null again and the
                    // next pass rejoins, so this loop also handles reconnecting to the room.
                    JoinOrCreateOperatorRoom();
                }

                Thread.Sleep(TimeSpan.FromMilliseconds(500));
            }
        }

        /// <summary>
        /// After Joining or CreatingRoom, we wait for other Operator to send create game request.
        /// </summary>
        public void JoinOrCreateOperatorRoom()
        {
            //Preconditions
            if (!NetworkClient.IsConnected)
            {
                // Both guards make the method a no-op when it cannot or need not join, which lets
                // Update and outside callers call it repeatedly.
                return;
            }

            if (NetworkClient.CurrentRoom != null)
            {
                return;
            }

            //Available to everyone
            var roomOptions = new RoomOptions()
            {
                IsVisible = false,
                IsOpen = true,
                CheckUserOnJoin = true,
                PlayerTtl = 0,
                EmptyRoomTtl = 0
            };

            // Join-or-create lets the first peer create the shared operator room, and every later
            // peer joins that same room.
            NetworkClient.OpJoinOrCreateRoom(OperatorRoomName, roomOptions);
        }

        /// <summary>
        /// Sending StartGame-command to client peer
        /// </summary>
        /// <param name="aPlayerId"></param>
        /// <param name="startGameMessage"></param>
        /// <returns></returns>
        public bool SendStartGame(ulong aPlayerId, StartGameMessage startGameMessage)
        {
            // Returns false without sending while disconnected; otherwise the result is whatever
            // OpRaiseEvent returns.
            if (!this.NetworkClient.IsConnected)
            {
                return false;
            }

            // The StartGameMessage decides its own key layout, and StartGameMessage.Create reads
            // it back in EventAction.
            var evInfo = startGameMessage.BuildHashtable();

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                TargetActors = new[] { aPlayerId }
            };

            return this.NetworkClient.OpRaiseEvent((byte)EventCode.StartGame,
                evInfo, NetDeliveryMethod.ReliableOrdered, raiseEventOptions);
        }

        /// <summary>
        /// Sending StopGame-command to the other peers
        /// </summary>
        /// <param name="serverRoomGuid"></param>
        /// <returns></returns>
        public bool SendStopGame(string serverRoomGuid)
        {
            if (!this.NetworkClient.IsConnected)
            {
                return false;
            }

            // This payload uses the string key "NetworkRoomName" instead of an EventCode byte; the
            // StopGame case reads that same string.
            var evInfo = new Hashtable() { { "NetworkRoomName", serverRoomGuid } };

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                Receivers = ReceiverGroup.Others
            };

            return this.NetworkClient.OpRaiseEvent((byte)EventCode.StopGame, evInfo, NetDeliveryMethod.ReliableOrdered,
                raiseEventOptions);
        }

        /// <summary>
        /// Tells every other peer in the room whether this peer is idle or running a game; the
        /// receiver's ClientStatus case passes the value to DoUpdateClientStatus.
        /// </summary>
        public bool SendClientStatus(ClientStatusCode aStatus)
        {
            if (!NetworkClient.IsConnected)
            {
                return false;
            }

            var evInfo = new Hashtable() { { (byte)EventCode.Status, aStatus } };

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                Receivers = ReceiverGroup.Others
            };

            return this.NetworkClient.OpRaiseEvent((byte)EventCode.ClientStatus, evInfo, NetDeliveryMethod.ReliableOrdered,
                raiseEventOptions);
        }

        /// <summary>
        /// An empty recipient list returns false before the connection check, so nothing is
        /// broadcast by mistake. URLs are stored under integer keys 0..n-1: ["a", "b"] becomes {0:
        /// "a", 1: "b"}, which the UpdateClients case sorts back into order.
        /// </summary>
        public bool SendClientUpdate(List<string> downloadPaths, List<ulong> aPlayerIds)
        {
            if (aPlayerIds.Count == 0)
                return false;

            if (!NetworkClient.IsConnected)
            {
                return false;
            }

            var evInfo = new Hashtable();
            for (int i = 0; i < downloadPaths.Count; i++)
                evInfo.Add(i, downloadPaths[i]);

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                TargetActors = aPlayerIds.ToArray()
            };

            return this.NetworkClient.OpRaiseEvent((byte)EventCode.UpdateClients,
                evInfo, NetDeliveryMethod.ReliableOrdered, raiseEventOptions);
        }

        /// <summary>
        /// Unlike most senders here, this one does not check the connection and leaves that to
        /// OpRaiseEvent. The integer URL indexes share the table with the byte version key, and the
        /// CurrentLoaderVersion case separates them.
        /// </summary>
        public bool SendLoaderUpdate(string version, List<string> downloadPaths)
        {
            var packageData = new Hashtable()
            {
                [(byte)EventCode.LoaderVersion] = version
            };

            for (int i = 0; i < downloadPaths.Count; i++)
                packageData.Add(i, downloadPaths[i]);

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                Receivers = ReceiverGroup.Others
            };

            return this.NetworkClient.OpRaiseEvent((byte)EventCode.CurrentLoaderVersion,
                packageData, NetDeliveryMethod.ReliableOrdered, raiseEventOptions);
        }

        /// <summary>
        /// The stage is cast to byte before storing, which matches the (byte) unbox in the
        /// ClientUpdateStatus case; the three counters travel as long.
        /// </summary>
        public bool SendClientProgress(ClientUpdateProgress.UpdateStage updateStage, long updateProgress, long total,
            long totalProgress)
        {
            var evInfo = new Hashtable()
            {
                { (byte) EventCode.UpdateStage, (byte) updateStage},
                { (byte) EventCode.UpdateProgress, updateProgress},
                { (byte) EventCode.UpdateTotal, total},
                { (byte) EventCode.UpdateTotalProgress, totalProgress},
            };

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                Receivers = ReceiverGroup.Others
            };

            return this.NetworkClient.OpRaiseEvent((byte)EventCode.ClientUpdateStatus, evInfo, NetDeliveryMethod.ReliableOrdered,
                raiseEventOptions);
        }

        /// <summary>
        /// Each targeted peer runs DoRequestLogs and uploads its collected logs to the given url.
        /// </summary>
        public bool SendRequestLogs(List<ulong> aPlayerIds, string url)
        {
            var evInfo = new Hashtable()
            {
                [(byte)EventCode.RequestLogsUrl] = url,
            };

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                TargetActors = aPlayerIds.ToArray()
            };

            return this.NetworkClient.OpRaiseEvent((byte)EventCode.RequestLogs, evInfo, NetDeliveryMethod.ReliableOrdered,
                raiseEventOptions);
        }
        
        /// <summary>
        /// Starts the image exchange: others receive DoRequestImage and answer the advertiser with
        /// SendConfirmRequestImage or SendDeclineImage. The experience key is left out when null or
        /// empty, so receivers then read null for it.
        /// </summary>
        public bool SendAdvertiseImage(string filename, string experience)
        {
            var evInfo = new Hashtable();
            evInfo.Add((byte)EventCode.ImageAdvertiseName, filename);
            if (!string.IsNullOrEmpty(experience))
            {
                evInfo.Add((byte)EventCode.ExperienceGuid, experience);
            }
            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                Receivers = ReceiverGroup.Others
            };

            return this.NetworkClient.OpRaiseEvent((byte)EventCode.ImageAdvertise, evInfo, NetDeliveryMethod.ReliableOrdered,
                raiseEventOptions);
        }

        /// <summary>
        /// Sent to one player; on arrival, DoStopGameDelegate gets the room id. The restart and
        /// spectate senders below follow the same pattern.
        /// </summary>
        public bool SendStopGameDelegate(ulong playerId, ulong roomId)
        {
            var evInfo = new Hashtable()
            {
                [(byte)EventCode.DelegateRoomId] = roomId
            };

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                TargetActors = new[] { playerId }
            };

            return this.NetworkClient.OpRaiseEvent((byte)EventCode.StopGameDelegate, evInfo, NetDeliveryMethod.ReliableOrdered,
                raiseEventOptions);
        }

        /// <summary>
        /// The quickstart string travels under its own key; the receiver reads it as a string, so
        /// null stays null.
        /// </summary>
        public bool SendRestartGameDelegate(ulong playerId, ulong roomId, string quickstart)
        {
            var evInfo = new Hashtable()
            {
                [(byte)EventCode.DelegateRoomId] = roomId,
                [(byte)EventCode.DelegateQuickstart] = quickstart,
            };

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                TargetActors = new[] { playerId }
            };

            return this.NetworkClient.OpRaiseEvent((byte)EventCode.RestartGameDelegate, evInfo, NetDeliveryMethod.ReliableOrdered,
                raiseEventOptions);
        }

        public bool SendSpectateGameDelegate(ulong playerId, ulong roomId)
        {
            var evInfo = new Hashtable()
            {
                [(byte)EventCode.DelegateRoomId] = roomId,
            };

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                TargetActors = new[] { playerId }
            };

            return this.NetworkClient.OpRaiseEvent((byte)EventCode.SpectateGameDelegate, evInfo, NetDeliveryMethod.ReliableOrdered,
                raiseEventOptions);
        }

        /// <summary>
        /// Receives the StartGameMessage rebuilt from the incoming table; the base does nothing.
        /// </summary>
        protected virtual void DoStartGame(StartGameMessage startGameMessage)
        {
            //Override this.
        }

        /// <summary>
        /// Overload for the ClientStatus event; the three-argument overload handles
        /// ClientBuildStatus.
        /// </summary>
        protected virtual void DoUpdateClientStatus(ClientStatusCode aClientStatus)
        {
            //Override this.
        }

        /// <summary>
        /// Asynchronously invoked by ReceiveThread.
        /// </summary>
        /// <param name="operatorId"></param>
        /// <param name="list"></param>
        protected virtual void DoDownloadClient(ulong operatorId, List<string> list)
        {
            //Override this.
        }

        /// <summary>
        /// Asynchronously invoked by ReceiveThread.
        /// </summary>
        /// <param name="playerId"></param>
        /// <param name="clientUpdateProgress"></param>
        protected virtual void DoProcessClientUpdateProgress(ulong playerId, ClientUpdateProgress clientUpdateProgress)
        {
            //Override this.
        }

        /// <summary>
        /// Asynchronously invoked by ReceiveThread.
        /// </summary>
        /// <param name="networkRoomGuid"></param>
        protected virtual void DoStopGame(string networkRoomGuid)
        {
            // Unless overridden, a StopGame event ends the local process tied to that room name
            // through Helper.KillSphinxProcessByRoomId.
            Helper.KillSphinxProcessByRoomId(networkRoomGuid);
        }

        /// <summary>
        /// Goes to the other peers, whose DoProcessTracking gets the data. A peer that handles it
        /// can reply with SendConfirmProcessTracking, which raises TrackingConfirmedCommand.
        /// </summary>
        public bool SendProcessTracking(TrackingReader.TrackingData data)
        {
            var evInfo = new Hashtable()
            {
                [(byte)EventCode.RoomName] = data.RoomName,
                [(byte)EventCode.Tracks] = data.Tracks,
                [(byte)EventCode.ClientName] = data.ClientName,
                [(byte)EventCode.TracksWriteTime] = data.FileInfoLastWriteTime,
            };

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                Receivers = ReceiverGroup.Others,
            };

            return this.NetworkClient.OpRaiseEvent((byte)EventCode.ProcessTracking, evInfo, NetDeliveryMethod.ReliableOrdered,
                raiseEventOptions);
        }

        protected virtual void DoProcessTracking(string roomId, string clientName, long trackWriteTime, string tracks)
        {
            //Override if you want to handle the directive
        }

        /// <summary>
        /// Not virtual: confirmations always reach subscribers through the TrackingConfirmedCommand
        /// event instead of an override.
        /// </summary>
        protected void DoConfirmProcessTracking(string roomId, long writeTime, string clientName)
        {
            TrackingConfirmedCommand?.Invoke(roomId, writeTime, clientName);
        }

        protected virtual void DoRequestClientBuildStatus(List<string> expectedBuilds)
        {
            //Override this.
        }

        /// <summary>
        /// Build names are joined with '|', so a name that contains '|' would be split into two on
        /// arrival.
        /// </summary>
        public bool SendClientBuildStatus(string loaderVersion, List<string> builds)
        {
            var evInfo = new Hashtable();
            var buildList = string.Join("|", builds);
            evInfo.Add((byte)EventCode.BuildList, buildList);
            evInfo.Add((byte)EventCode.LoaderVersion, loaderVersion);

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                Receivers = ReceiverGroup.Others
            };

            return this.NetworkClient.OpRaiseEvent((byte)EventCode.ClientBuildStatus, evInfo, NetDeliveryMethod.ReliableOrdered,
                raiseEventOptions);
        }

        protected virtual void DoUpdateClientStatus(ulong playerId, string loaderVersion, List<string> builds)
        {
            //Override this.
        }

        /// <summary>
        /// Each build name becomes a key with a null value; Hashtable.Add throws ArgumentException
        /// if the list holds the same name twice.
        /// </summary>
        public bool SendRequestClientBuildStatus(List<string> expectedBuilds)
        {
            var evInfo = new Hashtable();
            expectedBuilds.ForEach(build => evInfo.Add(build, null));

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                Receivers = ReceiverGroup.Others
            };

            return this.NetworkClient.OpRaiseEvent(
                (byte)EventCode.RequestClientBuildStatus,
                evInfo,
                NetDeliveryMethod.ReliableOrdered,
                raiseEventOptions);
        }

        /// <summary>
        /// The empty table still goes out because OpRaiseDelegateEvent takes a payload. RoomId and
        /// serverId route the event to a room on a given server instead of the operator room.
        /// </summary>
        public bool SendIngameStartGame(ulong serverId, ulong aRoomId)
        {
            var evInfo = new Hashtable();

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                Receivers = ReceiverGroup.All,
                RoomId = aRoomId
            };

            return this.NetworkClient.OpRaiseDelegateEvent((byte)InGameEventCode.InGameStart, evInfo, NetDeliveryMethod.ReliableOrdered, raiseEventOptions, serverId);
        }

        public bool SendIngameBroadcastMessage(ulong serverId, ulong aRoomId, string aMessage)
        {
            var evInfo = new Hashtable();
            // Stored under the string key "Message" instead of an EventCode byte.
            evInfo.Add("Message", aMessage);

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                Receivers = ReceiverGroup.All,
                RoomId = aRoomId
            };

            return this.NetworkClient.OpRaiseDelegateEvent((byte)InGameEventCode.InGameMessage, evInfo, NetDeliveryMethod.ReliableOrdered, raiseEventOptions, serverId);
        }

        /// <summary>
        /// Unlike the other in-game senders, this targets one player inside the room instead of
        /// ReceiverGroup.All.
        /// </summary>
        public bool SendDisableEmergencyState(ulong serverId, ulong aRoomId, ulong aPlayerId)
        {
            var evInfo = new Hashtable();

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                TargetActors = new[] { aPlayerId },
                RoomId = aRoomId
            };

            return this.NetworkClient.OpRaiseDelegateEvent((byte)InGameEventCode.DisableEmergencyState, evInfo, NetDeliveryMethod.ReliableOrdered, raiseEventOptions, serverId);
        }

        /// <summary>
        /// Uses ReceiverGroup.All rather than Others, the group the other tracking sends use.
        /// </summary>
        public bool SendConfirmProcessTracking(string roomId, string clientName, long trackWriteTime)
        {
            var evInfo = new Hashtable()
            {
                [(byte)EventCode.RoomName] = roomId,
                [(byte)EventCode.TracksWriteTime] = trackWriteTime,
                [(byte)EventCode.ClientName] = clientName,
            };

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                Receivers = ReceiverGroup.All,
            };

            return this.NetworkClient.OpRaiseEvent((byte)EventCode.ConfirmProcessTracking, evInfo, NetDeliveryMethod.ReliableOrdered,
                raiseEventOptions);
        }

        protected virtual void DoDownloadLoader(string version, List<string> downloadUrls)
        {
        }

        /// <summary>
        /// The event code alone carries the command; the receiver calls DoCleanCacheAndRestart
        /// without reading the payload.
        /// </summary>
        public bool SendCleanCacheAndRestart(ulong playerId)
        {
            var evInfo = new Hashtable();

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                TargetActors = new[] { playerId }
            };

            return this.NetworkClient.OpRaiseEvent((byte)EventCode.CleanCacheAndRestart, evInfo, NetDeliveryMethod.ReliableOrdered,
                raiseEventOptions);
        }

        protected virtual void DoCleanCacheAndRestart()
        {
        }

        /// <summary>
        /// Answers an advertiser with the URL where the image can be fetched; the receiver passes
        /// filename, url and experience to DoSendImage.
        /// </summary>
        public bool SendConfirmRequestImage(ulong playerId, string filename, string imageUrl, string experience)
        {
            var evInfo = new Hashtable()
            {
                [(byte)EventCode.ImageAdvertiseName] = filename,
                [(byte)EventCode.ImageAdvertiseUrl] = imageUrl,
                [(byte)EventCode.ExperienceGuid] = experience,
            };

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                TargetActors = new[] { playerId }
            };

            return this.NetworkClient.OpRaiseEvent((byte)EventCode.ImageConfirmRequest, evInfo, NetDeliveryMethod.ReliableOrdered,
                raiseEventOptions);
        }

        public bool SendDeclineImage(ulong playerId, string filename, string experience)
        {
            var evInfo = new Hashtable()
            {
                [(byte)EventCode.ImageAdvertiseName] = filename,
                [(byte)EventCode.ExperienceGuid] = experience,
            };

            //Note: Jede Order mit selben sequence channel und etwa 1-10 KB.
            var raiseEventOptions = new RaiseEventOptions()
            {
                CachingOption = EventCaching.DoNotCache,
                TargetActors = new[] { playerId }
            };

            return this.NetworkClient.OpRaiseEvent((byte)EventCode.ImageDecline, evInfo, NetDeliveryMethod.ReliableOrdered,
                raiseEventOptions);
        }

        protected virtual void DoRequestImage(ulong clientId, string filename, string experience)
        {
        }

        protected virtual void DoSendImage(string filename, string url, string experience)
        {
        }

        protected virtual void DoImageDeclined(string filename, string experience)
        {
        }

        protected virtual void DoStopGameDelegate(ulong roomId)
        {
        }

        protected virtual void DoRestartGameDelegate(ulong roomId, string quickstart)
        {
        }

        protected virtual void DoSpectateGameDelegate(ulong roomId, ulong playerId)
        {
        }

        /// <summary>
        /// Returns right away and runs the collect and upload on the thread pool, so the receive
        /// path is not blocked. Any failure is logged as a warning and not passed on to the caller.
        /// </summary>
        private void DoRequestLogs(string url)
        {
            Task.Run(async () =>
            {
                try
                {
                    var data = LogCollector.Collect();
                    // The upload is labelled with the nickname and UserId, so the receiving side
                    // can tell which peer sent each log set.
                    await FileDownloader.UploadAsync(url, $"{NetworkClient.NickName} ({NetworkClient.UserId})", data);
                }
                catch (Exception e)
                {
                    Log.Warn("Couldn't collect logs", e);
                }
            });
        }

        /// <summary>
        /// Passes the table straight to OpSetPlayerProps and returns its result.
        /// </summary>
        public bool SetPlayerProps(Hashtable hashtable)
        {
            return NetworkClient.OpSetPlayerProps(hashtable);
        }

        public async Task<bool> DiscoverServer(string host, int port, int timeoutInMs = 3000)
        {
            // if already connected to server, return true immediately
            if (NetworkClient.IsConnected && MasterServerAddress.Equals($"{host}:{port}"))
            {
                return true;
            }

            bool serverFound = false;
            using var cancelToken = new CancellationTokenSource();
            // May run on a network thread, so the flag is written with Volatile.Write. Cancelling
            // the token ends the wait below early.
            void CallBack(System.Net.IPEndPoint point, int i, string serverName)
            {
                Volatile.Write(ref serverFound, true);
                cancelToken.Cancel();
            }

            // Any discovery response received while this handler is attached counts as found.
            NetworkClient.OnNotifyDiscoveryResponse += CallBack;

            // send discovery
            if (!NetworkClient.SendDiscovery(host, port))
            {
                // The handler is detached on every exit path, so repeated calls do not pile up
                // handlers.
                NetworkClient.OnNotifyDiscoveryResponse -= CallBack;
                return false;
            }
            // The empty continuation absorbs the cancellation that a response triggers; without
            // it, the await would throw TaskCanceledException instead of returning.
            await Task.Delay(timeoutInMs, cancelToken.Token).ContinueWith(tsk => { });

            NetworkClient.OnNotifyDiscoveryResponse -= CallBack;

            return serverFound;
        }
    }
}
