/*
 * Runs the authoritative game server on top of Lidgren: it tracks connected clients, the rooms
 * they are in, and a mirror of the state reported by other servers. Status changes and incoming
 * data arrive through the base class overrides; OnIncomingData reads a leading OperationType byte
 * and dispatches to a handler. Room and player handlers change myClients and myRooms, reply with a
 * ResultCode, push fresh state to the affected members, and then fire the host-facing events.
 * Room-changing operations end with SyncRoomsGlobal, which pushes the full room list to every
 * client registered as a global notifier. Messages from other servers update mySlaveServers and
 * are relayed on channel 1 to connections registered for server sync.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Lidgren.Network;
using ZalriTra.Data;
namespace ZalriTra.Server
{
	public class NetworkServer : NetworkServerBase
	{
		/// <summary>
		/// Binds a Lidgren connection to its Player and the UTC time it connected. The key it is
		/// stored under in myClients is the connection's RemoteUniqueIdentifier, which
		/// PlayerConnected also copies into myPlayer.ID, so player IDs and client keys are
		/// interchangeable throughout the server.
		/// </summary>
		public class ConnectedClient
		{
			public NetConnection myConnection;
			public Player myPlayer;
			public DateTime myConnectionTime;

			public override string ToString()
			{
				return myPlayer.ToString();
			}
		}

		/// <summary>
		/// These events fire synchronously inside the network handlers, after the server state has
		/// changed and usually before the matching sync messages go out, so handlers see the new
		/// membership and properties.
		/// </summary>
		internal event Action<ConnectedClient, Hashtable> OnPlayerPropertiesSet;
		internal event Action<ConnectedClient>            OnPlayerConnected;
		internal event Action<ConnectedClient>            OnPlayerDisconnected;
		internal event Action<ServerRoom>                 OnRoomCreated;
		internal event Action<ServerRoom, ConnectedClient> OnRoomJoined;
		internal event Action<ServerRoom, ConnectedClient> OnRoomLeft;
		internal event Action<ServerRoom, Hashtable>       OnRoomPropertiesSet;
		/// <summary>
		/// Parameterless hooks, invoked only when a room or player operation returned Ok, or when a
		/// disconnect has been cleaned up.
		/// </summary>
		public   Action                                    OnRoomUpdated { get; set; }
		public   Action                                    OnPlayerUpdated { get; set; }

		/// <summary>
		/// Taken at construction and handed to NetStatistics when a monitor asks for server
		/// statistics.
		/// </summary>
		private readonly DateTime                                 myStartTime;
		
		/// <summary>
		/// Keyed by RemoteUniqueIdentifier; a client is added on the Connected status and removed
		/// on Disconnected. Most handlers index this directly, so the sender must already be
		/// present or the lookup throws.
		/// </summary>
		private readonly Dictionary<ulong, ConnectedClient>       myClients  = new();
		/// <summary>
		/// Next value handed out as Player.ServerSlot; it starts at 1 and only increases, so slots
		/// are never reused after a disconnect.
		/// </summary>
		private          uint                                     myServerSlots = 1;
		/// <summary>
		/// Keyed by room name; a room is removed once its last member leaves.
		/// </summary>
		private readonly Dictionary<string, ServerRoom>           myRooms    = new();

		/// <summary>
		/// Clients that asked for the full room list on every change, keyed by player ID.
		/// </summary>
		private readonly Dictionary<ulong, ConnectedClient> myGlobalNotifiedClients = new();

		/// <summary>
		/// Both properties are live views of the dictionaries' values, so they change as clients
		/// and rooms come and go, and enumerating them while the server modifies the dictionaries
		/// throws.
		/// </summary>
		public IReadOnlyCollection<ConnectedClient> Players => myClients.Values;
		public IReadOnlyCollection<ServerRoom>      Rooms   => myRooms.Values;

		protected string myServerName { get; }
		
		public NetworkServer(int aPort, string aServerName = "belvatec")
			: base(aPort)
		{
			myStartTime = DateTime.UtcNow;
			myServerName = aServerName;
		}

		public NetPeerStatistics GetServerStatistics()
		{
			return myServer.Statistics;
		}

		/// <summary>
		/// The base class runs first, then only Connected and Disconnected do work here; every
		/// other known status is ignored and an unknown value throws.
		/// </summary>
		protected override void OnStatusChanged(NetConnectionStatus aStatus, string aReason,
		                                        NetConnection        aImSenderConnection)
		{
			base.OnStatusChanged(aStatus, aReason, aImSenderConnection);

			switch (aStatus)
			{
				case NetConnectionStatus.Disconnected:
					{
						// Cleanup runs only for connections that completed PlayerConnected; a
						// connection that drops earlier is ignored.
						ulong aId = (ulong)aImSenderConnection.RemoteUniqueIdentifier;
						if (myClients.ContainsKey(aId))
						{
							ConnectedClient aClient = myClients[aId];
							// The room is left before the client is dropped, so the remaining
							// members still receive the owner change and left notifications, and
							// an emptied room is deleted.
							RoomLeave(aClient);
							myClients.Remove(aId);
							// The same connection ID doubles as a server ID, so a disconnecting
							// connection is also dropped from the mirrored servers and the sync
							// receivers if it was registered there.
							HandleServerSlaveDisconnected(aId);
							myGlobalNotifiedClients.Remove(aId);
							RemoveSlaveNotificationClient(aId);
							OnPlayerDisconnected?.Invoke(aClient);
							OnPlayerUpdated?.Invoke();
							OnRoomUpdated?.Invoke();
							
							SyncRoomsGlobal(); // notify global registered
						}

						break;
					}
				case NetConnectionStatus.None:
				case NetConnectionStatus.InitiatedConnect:
				case NetConnectionStatus.ReceivedInitiation:
				case NetConnectionStatus.RespondedAwaitingApproval:
				case NetConnectionStatus.Disconnecting:
				case NetConnectionStatus.RespondedConnect:
					break;
				case NetConnectionStatus.Connected:
					PlayerConnected(aImSenderConnection);
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(aStatus), aStatus, null);
			}
		}

		/// <summary>
		/// Answers a discovery request without a connection: the reply carries the protocol version
		/// followed by the server name and goes straight to the requesting endpoint.
		/// </summary>
		protected override void OnDiscoveryRequest(NetIncomingMessage aMessage)
		{
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write(ProtocolVersionNumber.Value);
			aOm.Write(myServerName);
			myServer.SendDiscoveryResponse(aOm, aMessage.SenderEndPoint);
		}

		/// <summary>
		/// The first byte of every message selects the operation; the handler reads the rest in the
		/// order the sender wrote it.
		/// </summary>
		protected override void OnIncomingData(NetIncomingMessage aMessage)
		{
			OperationType aOpType = (OperationType)aMessage.ReadByte();

			switch (aOpType)
			{
				case OperationType.ServerEventData:
					HandleEvent(aMessage);
					break;
				
				case OperationType.ServerEventDataDelegate:
					HandleDelegateEvent(aMessage);
					break;
				
				// The global sync follows each room or property operation even when the operation
				// returned an error, so registered notifiers get a fresh snapshot either way.
				case OperationType.ServerJoinOrCreateRoom:
					HandleJoinOrCreateRoom(aMessage);
					SyncRoomsGlobal(); // notify global registered
					break;
				
				case OperationType.ServerJoinRoom:
					HandleJoinRoom(aMessage);
					SyncRoomsGlobal(); // notify global registered
					break;
				
				case OperationType.ServerLeaveRoom:
					HandleLeaveRoom(aMessage);
					SyncRoomsGlobal(); // notify global registered
					break;
				
				case OperationType.ServerPlayerSetProperties:
					HandleSetPlayerProps(aMessage);
					SyncRoomsGlobal(); // notify global registered
					break;
				
				case OperationType.ServerRoomSetProperties:
					HandleSetRoomProps(aMessage);
					SyncRoomsGlobal(); // notify global registered
					break;
				
				case OperationType.ServerMonitorClientStats:
					HandleMonitorGetPlayerStats(aMessage);
					break;
				
				case OperationType.ServerMonitorRoomStats:
					HandleMonitorGetRoomStats(aMessage);
					break;
				
				case OperationType.ServerMonitorServerStats:
					HandleMonitorGetServerStats(aMessage);
					break;
				
				case OperationType.ServerMonitorGetAllRooms:
					HandleMonitorGetAllRooms(aMessage);
					break;
				
				case OperationType.ServerMonitorGetAllClients:
					HandleMonitorGetAllClients(aMessage);
					break;

				case OperationType.ServerMonitorGetRoomCache:
					HandleMonitorGrabRoomCache(aMessage);
					break;

				case OperationType.RegisterGlobalRoomsNotifier:
					HandleRegisterGlobalRoomsNotifier(aMessage);
					SyncRoomsGlobal(); // notify global registered
					break;

				case OperationType.UnRegisterGlobalRoomsNotifier:
					HandleUnRegisterGlobalRoomsNotifier(aMessage);
					break;
				case OperationType.ForceGlobalRoomsNotifier:
					HandleForceGlobalRoomsNotifier(aMessage);
					break;

				case OperationType.ServerRegisterSlaveServerSync:
					HandleServerRegisterSlaveServerSync(aMessage);
					break;

				case OperationType.ServerSlaveConnected:
					HandleServerSlaveConnected(aMessage);
					break;
				
				case OperationType.ServerSlavePlayerConnected:
					HandleServerSlavePlayerConnected(aMessage);
					break;
				
				case OperationType.ServerSlavePlayerDisconnected:
					HandleServerSlavePlayerDisconnected(aMessage);
					break;
					
				case OperationType.ServerSlaveCreateRoom:
					HandleServerSlaveCreateRoom(aMessage);
					break;
				
				case OperationType.ServerSlaveJoinRoom:
					HandleServerSlaveJoinRoom(aMessage);
					break;

				case OperationType.ServerSlaveLeaveRoom:
					HandleServerSlaveLeaveRoom(aMessage);
					break;

				case OperationType.ServerSlavePlayerSetProperties:
					HandleServerSlavePlayerSetProperties(aMessage);
					break;
				
				case OperationType.ServerSlaveRoomSetProperties:
					HandleServerSlaveRoomSetProperties(aMessage);
					break;

				
				
				// These operation types only travel from server to client, so receiving one is
				// logged and raised as an exception instead of being handled.
				case OperationType.EventData:
				case OperationType.OperationResponse:
				case OperationType.SyncRoom:
				case OperationType.SyncPlayer:
				
				case OperationType.NotifyRoomJoined:
				case OperationType.NotifyRoomLeft:
				case OperationType.NotifyRoomCreated:
				case OperationType.NotifyRoomPropsUpdated:
				
				case OperationType.NotifyPlayerJoinedRoom:
				case OperationType.NotifyPlayerLeftRoom:
				case OperationType.NotifyPlayerPropsUpdated:
				case OperationType.NotifyPlayerConnected:
					OnLogMessage(LogLevel.Error, $"Player sends 'client-only' event to server ({aOpType})");
					throw new Exception($"Player sends 'client-only' event to server ({aOpType})");
				
				// Any byte that is not a known OperationType throws here.
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// The four handlers below share one shape: read the arguments, run the operation for the
		/// sender, answer with its ResultCode, and fire OnRoomUpdated only on Ok.
		/// </summary>
		private void HandleLeaveRoom(NetIncomingMessage aMessage)
		{
			ConnectedClient aSender                  = myClients[(ulong)aMessage.SenderConnection.RemoteUniqueIdentifier];
			ResultCode      aResult                  = RoomLeave(aSender);
			SendResponse(aMessage.SenderConnection, OperationType.ServerLeaveRoom, aResult);

			if (aResult == ResultCode.Ok)
				OnRoomUpdated?.Invoke();
		}

		private void HandleJoinRoom(NetIncomingMessage aMessage)
		{
			string     aRoomName   = aMessage.ReadString();
			ConnectedClient aSender     = myClients[(ulong)aMessage.SenderConnection.RemoteUniqueIdentifier];
			ResultCode aResult = RoomJoin(aSender, aRoomName);
			SendResponse(aMessage.SenderConnection, OperationType.ServerJoinRoom, aResult);

			if (aResult == ResultCode.Ok)
				OnRoomUpdated?.Invoke();
		}

		private void HandleJoinOrCreateRoom(NetIncomingMessage aMessage)
		{
			string      aRoomName    = aMessage.ReadString();
			RoomOptions aRoomOptions = RoomOptions.Read(aMessage);
			ConnectedClient  aSender      = myClients[(ulong)aMessage.SenderConnection.RemoteUniqueIdentifier];

			ResultCode aResult = RoomJoinOrCreate(aSender, aRoomName, aRoomOptions);
			SendResponse(aMessage.SenderConnection, OperationType.ServerJoinOrCreateRoom, aResult);

			if (aResult == ResultCode.Ok)
				OnRoomUpdated?.Invoke();
		}

		private void HandleSetRoomProps(NetIncomingMessage aMessage)
		{
			Hashtable aProps  = aMessage.ReadHashtable();
			ConnectedClient aSender = myClients[(ulong) aMessage.SenderConnection.RemoteUniqueIdentifier];
			ResultCode aResult = RoomSetProps(aSender, aProps);
			SendResponse(aMessage.SenderConnection, OperationType.ServerRoomSetProperties, aResult);

			if (aResult == ResultCode.Ok)
				OnRoomUpdated?.Invoke();
		}

		/// <summary>
		/// The sender lookup and the hashtable read are independent, so their order here does not
		/// affect message parsing.
		/// </summary>
		private void HandleSetPlayerProps(NetIncomingMessage aMessage)
		{
			ConnectedClient aSender = myClients[(ulong) aMessage.SenderConnection.RemoteUniqueIdentifier];
			Hashtable aProps  = aMessage.ReadHashtable();
			ResultCode aResult = PlayerSetProps(aSender, aProps);
			SendResponse(aMessage.SenderConnection, OperationType.ServerPlayerSetProperties, aResult);

			// PlayerSetProps always returns Ok, so this hook fires for every request.
			if (aResult == ResultCode.Ok)
				
				OnPlayerUpdated?.Invoke();
		}

		private void HandleRegisterGlobalRoomsNotifier(NetIncomingMessage aMessage)
		{
			ulong aId = (ulong) aMessage.SenderConnection.RemoteUniqueIdentifier;
			ConnectedClient sender = myClients[aId];
			ResultCode aResult = RegisterGlobalRoomsNotifier(sender);
			SendResponse(aMessage.SenderConnection, OperationType.RegisterGlobalRoomsNotifier, aResult);
		}

		private void HandleUnRegisterGlobalRoomsNotifier(NetIncomingMessage aMessage)
		{
			ulong aId = (ulong) aMessage.SenderConnection.RemoteUniqueIdentifier;
			ConnectedClient sender = myClients[aId];
			ResultCode aResult = UnRegisterGlobalRoomsNotifier(sender);
			SendResponse(aMessage.SenderConnection, OperationType.UnRegisterGlobalRoomsNotifier, aResult);
		}

		/// <summary>
		/// Sends the current room snapshot to the sender alone and sends no OperationResponse. If
		/// no client at all is registered, SyncRoomsGlobal returns before sending, so nothing
		/// reaches the sender.
		/// </summary>
		private void HandleForceGlobalRoomsNotifier(NetIncomingMessage aMessage)
		{
			ulong aId = (ulong) aMessage.SenderConnection.RemoteUniqueIdentifier;
			ConnectedClient sender = myClients[aId];
			SyncRoomsGlobal(sender);
		}

		/// <summary>
		/// After the options, everything left in the message is treated as the opaque event
		/// payload.
		/// </summary>
		protected void HandleEvent(NetIncomingMessage aMessage)
		{
			RaiseEventOptions options   = RaiseEventOptions.Read(aMessage);

			
			// Example: a 40-byte message whose type byte and options took 12 bytes leaves a
			// 28-byte payload.
			int aDataSize = aMessage.LengthBytes - aMessage.PositionInBytes;
			byte[] aData      = aMessage.ReadBytes(aDataSize);
			
			HandleServerEvent(aMessage, options, aData);
		}

		/// <summary>
		/// Relays the remaining bytes to one client named by ID. The payload is copied as is, with
		/// no leading operation byte added, so the target reads whatever the sender placed after
		/// the ID first. An unknown target ID drops the message silently.
		/// </summary>
		private void HandleDelegateEvent(NetIncomingMessage aMessage)
		{
			ulong aTargetId = aMessage.ReadUInt64();
			
			if (!myClients.ContainsKey(aTargetId))
				return;

			ConnectedClient sender = myClients[aTargetId];
			
			int aDataSize = aMessage.LengthBytes - aMessage.PositionInBytes;
			byte[] aData      = aMessage.ReadBytes(aDataSize);
			
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write(aData);
			// The relay keeps the delivery method the sender used.
			myServer.SendMessage(aOm, sender.myConnection, aMessage.DeliveryMethod, (int)ChannelType.Default);
			myServer.FlushSendQueue();
		}

		/// <summary>
		/// Picks the receivers in one of two ways. With explicit TargetActors, the event goes to
		/// those connections, unknown IDs are skipped, and no room is needed or cached. Otherwise
		/// the room comes from a non-zero RoomId or from the sender's membership, the event may be
		/// cached, and ReceiverGroup selects members.
		/// </summary>
		private void HandleServerEvent(NetIncomingMessage aMessage, RaiseEventOptions options, byte[] eventData)
		{
			List<NetConnection> aReceivers = new();
			
			if (options.TargetActors != null)
			{
				foreach (ulong aTarget in options.TargetActors)
				{
					if(!myClients.ContainsKey(aTarget))
						continue;
					
					
					aReceivers.Add(myClients[aTarget].myConnection);
				}
			}
			else
			{
				ulong aSenderId = (ulong) aMessage.SenderConnection.RemoteUniqueIdentifier;
				ConnectedClient sender = myClients.ContainsKey(aSenderId) ? myClients[aSenderId] : null;
				ServerRoom aRoom;
			
				// A RoomId of 0 means the sender's own room is used.
				if (options.RoomId != 0)
				{
					aRoom = GetRoomById(options.RoomId);
				}
				else if (sender != null)
				{
					aRoom = GetRoom(sender);
				}
				else
				{
					aRoom = null;
				}
			
				if (aRoom == null)
				{
					OnLogMessage(LogLevel.Error, "Player sends event, but is not in a room");
					return;
				}
			
				// Caching happens before the receivers are chosen, so a cached event is stored
				// even if the selected group turns out empty.
				AddToRoomCache(aRoom, options, eventData);

				switch (options.Receivers)
				{
					case ReceiverGroup.Others:
					{
						foreach (var aPair in aRoom.myRoom.Players)
						{
							// When the sender is unknown, sender?.myPlayer.ID is null, so no
							// member is skipped and Others reaches everyone.
							if(aPair.Key == sender?.myPlayer.ID)
								continue;

							aReceivers.Add(myClients[aPair.Key].myConnection);
						}
					
						break;
					}
					case ReceiverGroup.All:
					{
						foreach (var aPair in aRoom.myRoom.Players)
						{
							aReceivers.Add(myClients[aPair.Key].myConnection);
						}
						
						break;
					}
					case ReceiverGroup.MasterClient:
					{
						// Only the room owner receives MasterClient events.
						aReceivers.Add(myClients[aRoom.myRoom.Owner].myConnection);
						break;
					}
					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			// The forwarded message is the EventData byte plus the original payload, sent with the
			// incoming delivery method; nothing is sent when no receiver was found.
			if (aReceivers.Count > 0)
			{
				NetOutgoingMessage aOm = myServer.CreateMessage();
				aOm.Write((byte)OperationType.EventData);
				aOm.Write(eventData);
				myServer.SendMessage(aOm, aReceivers, aMessage.DeliveryMethod, (int)ChannelType.Default);
				myServer.FlushSendQueue();
			}
		}

		/// <summary>
		/// Every request/response operation answers through here: an OperationResponse byte, then
		/// the operation type and result, reliable and ordered, flushed at once.
		/// </summary>
		private void SendResponse(NetConnection aConnection, OperationType aType, ResultCode aResult)
		{
			OperationResponse aOr = new(aType, aResult);
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.OperationResponse);
			aOr.Write(aOm);
			myServer.SendMessage(aOm, aConnection, NetDeliveryMethod.ReliableOrdered);
			myServer.FlushSendQueue();
		}

		/// <summary>
		/// Monitor requests for an unknown player, or for an unknown room below, get no reply at
		/// all.
		/// </summary>
		private void HandleMonitorGetPlayerStats(NetIncomingMessage aMessage)
		{
			ulong targetId = aMessage.ReadUInt64();
			
			if(!myClients.ContainsKey(targetId))
				return;
			
			// The per-connection statistics are measured from the time this client connected.
			NetStatistics aStatistics = new NetStatistics(myClients[targetId].myConnection,
				myClients[targetId].myConnectionTime);

			Player player = myClients[targetId].myPlayer;
			
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.MonitorPlayerStats);
			aOm.Write(targetId);
			player.Write(aOm);
			aStatistics.Write(aOm);
			myServer.SendMessage(aOm, aMessage.SenderConnection, NetDeliveryMethod.ReliableOrdered);
		}

		private void HandleMonitorGetRoomStats(NetIncomingMessage aMessage)
		{
			string aRoomName = aMessage.ReadString();
			if (!myRooms.ContainsKey(aRoomName))
				return;
			
			ServerRoom aRoom = myRooms[aRoomName];
			RoomStatistics aStatistics = new RoomStatistics(aRoom, myClients);


			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.MonitorRoomStats);
			aRoom.myRoom.Write(aOm);
			aStatistics.Write(aOm);
			myServer.SendMessage(aOm, aMessage.SenderConnection, NetDeliveryMethod.ReliableOrdered);
		}

		/// <summary>
		/// Replies with a version string carrying the process ID, then CPU usage, the working set
		/// in bytes, and the peer statistics paired with the server start time. The Process handle
		/// is disposed when the method returns.
		/// </summary>
		private void HandleMonitorGetServerStats(NetIncomingMessage aMessage)
		{
			using Process aProc = Process.GetCurrentProcess();
			NetStatistics aStatistics = new NetStatistics(myServer.Statistics, myStartTime);
			
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.MonitorServerStats);
			aOm.Write($"{Assembly.GetExecutingAssembly().GetName().Version} - PID: {aProc.Id}");
			aOm.Write(CpuUsage.GetUsage());
			aOm.Write(aProc.WorkingSet64);
			aStatistics.Write(aOm);
			myServer.SendMessage(aOm, aMessage.SenderConnection, NetDeliveryMethod.ReliableOrdered);
		}

		private void HandleMonitorGetAllRooms(NetIncomingMessage aMessage)
		{
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.MonitorAllRooms);
			// Only room names are sent; the monitor asks for the details of each room separately.
			aOm.Write(myRooms.Keys.ToArray());
			myServer.SendMessage(aOm, aMessage.SenderConnection, NetDeliveryMethod.ReliableOrdered);
		}

		private void HandleMonitorGetAllClients(NetIncomingMessage aMessage)
		{
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.MonitorAllClients);
			// Client keys are the connection IDs, so the monitor can pass them back to
			// HandleMonitorGetPlayerStats.
			aOm.Write(myClients.Keys.ToArray());
			myServer.SendMessage(aOm, aMessage.SenderConnection, NetDeliveryMethod.ReliableOrdered);
		}

		private void HandleMonitorGrabRoomCache(NetIncomingMessage aMessage)
		{
			NetOutgoingMessage aOm = myServer.CreateMessage();
			
			string aRoomName = aMessage.ReadString();
			if(!myRooms.ContainsKey(aRoomName))
				return;

			ServerRoom aRoom = myRooms[aRoomName];
			
			aOm.Write((byte)OperationType.MonitorGetRoomCache);
			aOm.Write(aRoomName);
			// The reply holds the cached payloads in the order they were stored.
			aOm.Write(aRoom.CachedEvents.ToArray());
			myServer.SendMessage(aOm, aMessage.SenderConnection, NetDeliveryMethod.ReliableOrdered);
		}

		/// <summary>
		/// Merges the new values into the player's existing properties instead of replacing them.
		/// If the player is in a room, all members get the new room state, and everyone but the
		/// player gets NotifyPlayerPropsUpdated carrying the player's ID.
		/// </summary>
		private ResultCode PlayerSetProps(ConnectedClient aClient, Hashtable aProps)
		{
			PropertiesMerger.MergePlayerProps(aClient.myPlayer.CustomProperties, aProps);
			OnPlayerPropertiesSet?.Invoke(aClient, aProps);

			ServerRoom aRoom = GetRoom(aClient);
			if (aRoom != null)
			{
				SyncRoom(aRoom);
				NotifyRoom(aRoom, OperationType.NotifyPlayerPropsUpdated, aClient, aClient);
			}

			return ResultCode.Ok;

		}

		/// <summary>
		/// Runs once per connection; a repeated Connected status for a known ID is ignored.
		/// </summary>
		private void PlayerConnected(NetConnection aImSenderConnection)
		{
			if (myClients.ContainsKey((ulong)aImSenderConnection.RemoteUniqueIdentifier))
				return;
			
			NetIncomingMessage aHail = aImSenderConnection.RemoteHailMessage;
			// The hail must start with an int32 protocol version followed by a UserDescription;
			// the version is read only to skip past it.
			aHail.ReadInt32(); // protocol version
			UserDescription aClientData = UserDescription.Read(aHail);
			ConnectedClient aClient = new ConnectedClient
			{
				myConnection = aImSenderConnection,
				myPlayer = new Player(aClientData.UserId, aClientData.NickName),
				myConnectionTime = DateTime.UtcNow,
			};

			// The player ID is replaced by the connection ID, so it matches the key in myClients.
			aClient.myPlayer.ID = (ulong)aImSenderConnection.RemoteUniqueIdentifier;
			aClient.myPlayer.ServerSlot = myServerSlots++;
			
			myClients.Add((ulong)aImSenderConnection.RemoteUniqueIdentifier, aClient);
			
			OnPlayerConnected?.Invoke(aClient);
			// The new client receives its own Player, then the room names, then
			// NotifyPlayerConnected. All three use ReliableOrdered on the same default channel, so
			// they arrive in that order.
			SyncPlayer(aClient);
			SyncRoomsNames(aClient); // sends list of all rooms names (for lobby)
			OnPlayerUpdated?.Invoke();

			NotifyClient(aClient, OperationType.NotifyPlayerConnected);
		}

		private void SyncPlayer(ulong aClientId)
		{
			SyncPlayer(myClients[aClientId]);
		}

		private void SyncPlayer(ConnectedClient aClient)
		{
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.SyncPlayer);
			aClient.myPlayer.Write(aOm);
			myServer.SendMessage(aOm, aClient.myConnection, NetDeliveryMethod.ReliableOrdered);
			myServer.FlushSendQueue();
		}

		public ConnectedClient GetConnectedClient(ulong aId)
		{
			return myClients.ContainsKey(aId) ? myClients[aId] : null;
		}

		/// <summary>
		/// Removes the client from its room and settles ownership. When the owner leaves, whichever
		/// member Players yields first becomes the new owner and the room is told; when no member
		/// is left, the room is deleted and every connection gets the new name list. The remaining
		/// members then get the room state and a left notification with the leaver's ID, and the
		/// leaver gets its own updated Player and NotifyRoomLeft.
		/// </summary>
		private ResultCode RoomLeave(ConnectedClient aClient)
		{
			ServerRoom aRoom = GetRoom(aClient);
			if (aRoom == null)
				return ResultCode.ErrorClientHasNoRoom;

			if (aRoom.myRoom.Players.Remove(aClient.myPlayer.ID))
			{
				OnRoomLeft?.Invoke(aRoom, aClient);
			}

			// Example: owner A leaves a room with B and C; if B is yielded first, B becomes owner,
			// IsMasterClient moves from A to B, and B receives its updated Player.
			if (aClient.myPlayer.ID == aRoom.myRoom.Owner)
			{
				aClient.myPlayer.IsMasterClient = false;
				if (aRoom.myRoom.Players.Count > 0)
				{
					Player aNewOwner = aRoom.myRoom.Players.First().Value;
					aRoom.myRoom.Owner = aNewOwner.ID;
					aNewOwner.IsMasterClient = true;
					SyncPlayer(aNewOwner.ID);
					
					NotifyRoom(aRoom, OperationType.NotifyRoomOwnerChanged, null, null);
				}
				else
				{
					myRooms.Remove(aRoom.myRoom.Name);
					SyncRoomsNames();
				}
			}

			// For a room that was just deleted, SyncRoom and NotifyRoom find no members and return
			// without sending.
			SyncRoom(aRoom);
			SyncPlayer(aClient);
			NotifyRoom(aRoom, OperationType.NotifyPlayerLeftRoom, aClient, aClient);
			NotifyClient(aClient, OperationType.NotifyRoomLeft);
			return ResultCode.Ok;

		}

		/// <summary>
		/// Fails on an unknown name or when the client is already a member. Otherwise the client
		/// leaves its current room first, so it belongs to at most one room, which GetRoom relies
		/// on.
		/// </summary>
		private ResultCode RoomJoin(ConnectedClient aClient, string aRoomName)
		{
			if (!myRooms.ContainsKey(aRoomName))
				return ResultCode.ErrorRoomDoesntExist;

			ServerRoom aRoom = myRooms[aRoomName];
			
			if(aRoom.myRoom.Players.ContainsKey(aClient.myPlayer.ID))
				return ResultCode.ErrorClientIsAlreadyInThisRoom;
			
			RoomLeave(aClient); // a client is in one room at a time: it leaves the one it is in
			// The joiner is added before SyncRoom, so it also receives the full room state;
			// NotifyRoom excludes it, so only the existing members hear about the join.
			aRoom.myRoom.Players.Add(aClient.myPlayer.ID, aClient.myPlayer);


			
			OnRoomJoined?.Invoke(aRoom, aClient);
			
			SyncRoom(aRoom);
			NotifyRoom(aRoom, OperationType.NotifyPlayerJoinedRoom, aClient, aClient);
			NotifyClient(aClient, OperationType.NotifyRoomJoined);
			
			// Cached events are replayed last, after the joiner has the room state and its join
			// notification.
			SendRoomCacheToClient(aRoom, aClient);
			
			return ResultCode.Ok;
		}

		/// <summary>
		/// Joins an existing room of that name, or creates one with the caller as owner and sole
		/// member.
		/// </summary>
		private ResultCode RoomJoinOrCreate(ConnectedClient aClient, string aRoomName, RoomOptions aRoomOptions)
		{
			if (myRooms.ContainsKey(aRoomName))
			{
				return RoomJoin(aClient, aRoomName);
			}
			else
			{
				RoomLeave(aClient); // a client is in one room at a time: it leaves the one it is in
				// The room ID is the first eight bytes of a hash over the name's ASCII bytes, so
				// the same name always gives the same ID.
				Room aNewRoom = new Room(BitConverter.ToUInt64(NetUtility.ComputeSHAHash(System.Text.Encoding.ASCII.GetBytes(aRoomName)), 0), aRoomName, aClient.myPlayer.ID);
				ServerRoom aServerRoom = new ServerRoom(aNewRoom);
				// OnRoomCreated fires before the creator is added and before the room is stored in
				// myRooms.
				OnRoomCreated?.Invoke(aServerRoom);

				aNewRoom.Players.Add(aClient.myPlayer.ID, aClient.myPlayer);
				aClient.myPlayer.IsMasterClient = true;
				
				myRooms.Add(aRoomName, aServerRoom);
				
				OnRoomJoined?.Invoke(aServerRoom, aClient);
				
				SyncRoom(aServerRoom);
				SyncPlayer(aClient);
				// Every connection gets the updated name list, including clients outside any room.
				SyncRoomsNames();
				NotifyClient(aClient, OperationType.NotifyRoomCreated);
				NotifyClient(aClient, OperationType.NotifyRoomJoined);
				
				return ResultCode.Ok;
			}
		}

		/// <summary>
		/// Each key in the request overwrites or adds the matching room property, and keys not sent
		/// keep their values. Everyone in the room, including the client that set them, gets the
		/// new state and NotifyRoomPropsUpdated with no causer ID.
		/// </summary>
		private ResultCode RoomSetProps(ConnectedClient aClient, Hashtable aHashTable)
		{
			ServerRoom aRoom = GetRoom(aClient);
			if(aRoom == null)
				return ResultCode.ErrorClientIsNotInRoom;

			foreach (DictionaryEntry aEntry in aHashTable)
			{
				aRoom.myRoom.CustomProperties[aEntry.Key] = aEntry.Value;
			}
			
			OnRoomPropertiesSet?.Invoke(aRoom, aHashTable);

			SyncRoom(aRoom);
			NotifyRoom(aRoom, OperationType.NotifyRoomPropsUpdated, null, null);
			
			return ResultCode.Ok;
		}

		/// <summary>
		/// Sends the full room state to every member; an empty room sends nothing.
		/// </summary>
		private void SyncRoom(ServerRoom aRoom)
		{
			if(aRoom.myRoom.Players.Count == 0)
				return;
			
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.SyncRoom);
			aRoom.myRoom.Write(aOm);

			List<NetConnection> aConnections = new();
			foreach (KeyValuePair<ulong, Player> aPair in aRoom.myRoom.Players)
			{
				aConnections.Add(myClients[aPair.Key].myConnection);
			}
			
			if(aConnections.Count == 0)
				return;
			
			myServer.SendMessage(aOm, aConnections, NetDeliveryMethod.ReliableOrdered, (int)ChannelType.Default);
			myServer.FlushSendQueue();
		}

		/// <summary>
		/// Writes the room count followed by each name. With a client, only that client gets the
		/// list; otherwise every open connection does, or nobody when there are none.
		/// </summary>
		private void SyncRoomsNames(ConnectedClient aClient = null)
		{
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.SyncRoomsNames);
			aOm.Write(myRooms.Count);
			foreach (KeyValuePair<string, ServerRoom> aPair in myRooms)
			{
				aOm.Write(aPair.Key);
			}
			
			if(aClient != null)
				myServer.SendMessage(aOm, aClient.myConnection, NetDeliveryMethod.ReliableOrdered);
			else if(myServer.ConnectionsCount > 0)
				myServer.SendMessage(aOm, myServer.Connections, NetDeliveryMethod.ReliableOrdered, (int)ChannelType.Default);
			
			myServer.FlushSendQueue();
		}

		/// <summary>
		/// Skips all work when no client is registered. The snapshot is the room count followed by
		/// each full Room, sent either to one client or to every registered client.
		/// </summary>
		private void SyncRoomsGlobal(ConnectedClient aClient = null)
		{
			if(myGlobalNotifiedClients.Count == 0)
				return;
			
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.SyncRoomsGlobal);
			aOm.Write(myRooms.Count);

			foreach (KeyValuePair<string, ServerRoom> aPair in myRooms)
			{
				aPair.Value.myRoom.Write(aOm);
			}

			if (aClient != null)
			{
				myServer.SendMessage(aOm, aClient.myConnection, NetDeliveryMethod.ReliableOrdered);
			}
			else
			{
				List<NetConnection> connections = new List<NetConnection>();
				
				foreach (ConnectedClient client in myGlobalNotifiedClients.Values)
				{
					connections.Add(client.myConnection);
				}
				
				myServer.SendMessage(aOm, connections, NetDeliveryMethod.ReliableOrdered, (int)ChannelType.Default);
			}
			myServer.FlushSendQueue();
		}

		/// <summary>
		/// Sends the operation byte, then the causer's ID when one is given; receivers must know
		/// from the operation type whether an ID follows. Example: NotifyPlayerLeftRoom with causer
		/// and excluded both set to the leaver sends the leaver's ID to the other members only.
		/// </summary>
		private void NotifyRoom(ServerRoom aServerRoom, OperationType aOperationType, ConnectedClient aCauserClient, ConnectedClient aExcludeClient)
		{
			if(aServerRoom.myRoom.Players.Count == 0)
				return;
			
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)aOperationType);

			if(aCauserClient != null)
				aOm.Write(aCauserClient.myPlayer.ID);
			
			List<NetConnection> aConnections = new();
			foreach (KeyValuePair<ulong, Player> aPair in aServerRoom.myRoom.Players)
			{
				if(aExcludeClient == null || aExcludeClient.myPlayer.ID != aPair.Key)
					aConnections.Add(myClients[aPair.Key].myConnection);
			}
			
			if(aConnections.Count == 0)
				return;
			
			myServer.SendMessage(aOm, aConnections, NetDeliveryMethod.ReliableOrdered, (int)ChannelType.Default);
			myServer.FlushSendQueue();
		}

		/// <summary>
		/// A bare operation byte to one client, flushed immediately.
		/// </summary>
		private void NotifyClient(ConnectedClient aClient, OperationType aOperationType)
		{
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)aOperationType);
			myServer.SendMessage(aOm, aClient.myConnection, NetDeliveryMethod.ReliableOrdered);
			myServer.FlushSendQueue();
		}

		/// <summary>
		/// Linear scan over all rooms, returning the first room that lists the client; null means
		/// the client is in no room.
		/// </summary>
		public ServerRoom GetRoom(ConnectedClient aClient)
		{
			foreach (KeyValuePair<string,ServerRoom> aPair in myRooms)
			{
				ServerRoom aRoom = aPair.Value;
				if(aRoom.myRoom.Players.ContainsKey(aClient.myPlayer.ID))
					return aRoom;
			}

			return null;
		}

		/// <summary>
		/// Linear scan by room ID; returns null when no room matches.
		/// </summary>
		public ServerRoom GetRoomById(ulong roomId)
		{
			foreach (KeyValuePair<string,ServerRoom> aPair in myRooms)
			{
				ServerRoom aRoom = aPair.Value;
				if(aRoom.myRoom.ID == roomId)
					return aRoom;
			}

			return null;
		}

		/// <summary>
		/// Only AddToRoomCacheGlobal stores the payload, adding its length to CacheSize; any
		/// caching option other than these two throws.
		/// </summary>
		private void AddToRoomCache(ServerRoom aRoom, RaiseEventOptions aOptions, byte[] aReadBytes)
		{
			switch (aOptions.CachingOption)
			{
				case EventCaching.DoNotCache:
					break;
				case EventCaching.AddToRoomCacheGlobal:
					aRoom.CachedEvents.Add(aReadBytes);
					aRoom.CacheSize += aReadBytes.Length;
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
		
		/// <summary>
		/// Each cached payload goes out as its own EventData message, so the joiner handles it like
		/// a live event. Every replay is reliable and ordered, and all of them are flushed together
		/// at the end.
		/// </summary>
		private void SendRoomCacheToClient(ServerRoom aRoom, ConnectedClient aClient)
		{
			List<NetConnection> aConnections = new List<NetConnection>();
			aConnections.Add(aClient.myConnection);
			for (int i = 0; i < aRoom.CachedEvents.Count; ++i)
			{
				NetOutgoingMessage aOm = myServer.CreateMessage();
				aOm.Write((byte)OperationType.EventData);
				aOm.Write(aRoom.CachedEvents[i]);
				myServer.SendMessage(aOm, aConnections, NetDeliveryMethod.ReliableOrdered, (int)ChannelType.Default);
			}
			
			myServer.FlushSendQueue();
		}

		/// <summary>
		/// Registration is keyed by player ID; a second registration returns an error and sends
		/// nothing. A new registrant immediately receives the current snapshot.
		/// </summary>
		private ResultCode RegisterGlobalRoomsNotifier(ConnectedClient aClient)
		{
			ulong clientId = aClient.myPlayer.ID;

			if (myGlobalNotifiedClients.ContainsKey(clientId))
			{
				return ResultCode.ErrorRoomsNotfifierAlreadyRegistered;
			}
		
			myGlobalNotifiedClients.Add(clientId, aClient);
			SyncRoomsGlobal(aClient);
			myServer.FlushSendQueue();
			return ResultCode.Ok;
		}

		/// <summary>
		/// Unregistering only stops future snapshots; no message is sent apart from the response.
		/// </summary>
		private ResultCode UnRegisterGlobalRoomsNotifier(ConnectedClient aClient)
		{
			ulong clientId = aClient.myPlayer.ID;

			if (!myGlobalNotifiedClients.ContainsKey(clientId))
			{
				return ResultCode.ErrorRoomsNotifierNotRegistered;
			}

			myGlobalNotifiedClients.Remove(clientId);
			myServer.FlushSendQueue();
			return ResultCode.Ok;
		}

		/// <summary>
		/// The notified-client map and the connection list are kept in step: the map answers
		/// lookups by ID, while the list is passed directly as the recipient list for relayed
		/// server events.
		/// </summary>
		private readonly SlaveServers mySlaveServers = new SlaveServers();
		private readonly Dictionary<ulong, ConnectedClient> mySlaveServerNotifiedClientsMap = new Dictionary<ulong, ConnectedClient>();
		private readonly List<NetConnection> mySlaveServerNotifiedConnectionsList = new List<NetConnection>();

		/// <summary>
		/// Any existing entry for the same ID is removed first, so the connection list never holds
		/// the same client twice.
		/// </summary>
		private void AddSlaveNotificationClient(ConnectedClient client)
		{
			ulong clientId = (ulong)client.myConnection.RemoteUniqueIdentifier;
			if (mySlaveServerNotifiedClientsMap.ContainsKey(clientId))
			{
				RemoveSlaveNotificationClient(clientId);
			}

			mySlaveServerNotifiedClientsMap[clientId] = client;
			mySlaveServerNotifiedConnectionsList.Add(client.myConnection);
		}

		private void RemoveSlaveNotificationClient(ulong id)
		{
			if (!mySlaveServerNotifiedClientsMap.ContainsKey(id))
			{
				return;
			}
			
			ConnectedClient client = mySlaveServerNotifiedClientsMap[id];
			mySlaveServerNotifiedClientsMap.Remove(id);
			mySlaveServerNotifiedConnectionsList.Remove(client.myConnection);
		}

		/// <summary>
		/// Every relay handler below checks this before building a message, so nothing is built
		/// when no one is registered.
		/// </summary>
		private bool NotificationClientsAvailable()
		{
			return mySlaveServerNotifiedConnectionsList.Count > 0;
		}
		
		/// <summary>
		/// Records a newly reported server under its connection ID, using the sender's IP address
		/// and the port it reports. Its player and room snapshots are keyed by ID and name, so
		/// later duplicates in the message overwrite earlier ones. Registered sync clients then
		/// receive the whole server on channel 1.
		/// </summary>
		private void HandleServerSlaveConnected(NetIncomingMessage aMessage)
		{
			ulong    serverId  = (ulong)aMessage.SenderConnection.RemoteUniqueIdentifier;
			string   address   = aMessage.SenderEndPoint.Address.ToString();
			int      port      = aMessage.ReadInt32();
			string   name      = aMessage.ReadString();
			
			RemoteServer remoteServer = new RemoteServer(serverId, address, port, name);
			
			int playerCount = aMessage.ReadInt32();
			for (int i = 0; i < playerCount; ++i)
			{
				Player player = Player.Read(aMessage, null);
				remoteServer.Players[player.ID] = player;
			}

			int roomsCount = aMessage.ReadInt32();
			for (int i = 0; i < roomsCount; ++i)
			{
				Room room = Room.Read(aMessage, null);
				remoteServer.Rooms[room.Name] = room;
			}
			
			mySlaveServers.AddServer(serverId, remoteServer);

			if (!NotificationClientsAvailable())
				return;

			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.SlaveConnected);
			aOm.Write(serverId);
			remoteServer.Write(aOm);
			
			myServer.SendMessage(aOm, mySlaveServerNotifiedConnectionsList, NetDeliveryMethod.ReliableOrdered, 1);
		}

		/// <summary>
		/// Called for every disconnecting client, so it returns quietly when the ID is not a known
		/// server.
		/// </summary>
		private void HandleServerSlaveDisconnected(ulong serverId)
		{
			if(!mySlaveServers.ServerExists(serverId))
				return;
			
			mySlaveServers.RemoveServer(serverId);
			
			if (!NotificationClientsAvailable())
				return;
			
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.SlaveDisconnected);
			aOm.Write(serverId);

			myServer.SendMessage(aOm, mySlaveServerNotifiedConnectionsList, NetDeliveryMethod.ReliableOrdered, 1);
		}
		
		/// <summary>
		/// The relay handlers below share one shape: update the mirrored state for the sending
		/// server, then forward the same fields, prefixed with the server ID, to the sync receivers
		/// on channel 1.
		/// </summary>
		private void HandleServerSlavePlayerConnected(NetIncomingMessage aMessage)
		{
			ulong  serverId  = (ulong)aMessage.SenderConnection.RemoteUniqueIdentifier;
			Player player = Player.Read(aMessage, aMessage.SenderConnection.Peer);

			mySlaveServers.AddPlayer(serverId, player);
			
			if (!NotificationClientsAvailable())
				return;

			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.SlavePlayerConnected);
			aOm.Write(serverId);
			player.Write(aOm);
			
			myServer.SendMessage(aOm, mySlaveServerNotifiedConnectionsList, NetDeliveryMethod.ReliableOrdered, 1);
		}

		private void HandleServerSlavePlayerDisconnected(NetIncomingMessage aMessage)
		{
			ulong  serverId  = (ulong)aMessage.SenderConnection.RemoteUniqueIdentifier;
			ulong  playerId  = aMessage.ReadUInt64();
			
			mySlaveServers.RemovePlayer(serverId, playerId);
			
			if (!NotificationClientsAvailable())
				return;
			
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.SlavePlayerDisconnected);
			aOm.Write(serverId);
			aOm.Write(playerId);

			myServer.SendMessage(aOm, mySlaveServerNotifiedConnectionsList, NetDeliveryMethod.ReliableOrdered, 1);
		}
		
		private void HandleServerSlaveCreateRoom(NetIncomingMessage aMessage)
		{
			ulong  serverId  = (ulong)aMessage.SenderConnection.RemoteUniqueIdentifier;
			Room  room  = Room.Read(aMessage, null);
			
			mySlaveServers.AddRoom(serverId, room);
			
			if (!NotificationClientsAvailable())
				return;
			
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.SlaveCreateRoom);
			aOm.Write(serverId);
			room.Write(aOm);

			myServer.SendMessage(aOm, mySlaveServerNotifiedConnectionsList, NetDeliveryMethod.ReliableOrdered, 1);
		}

		private void HandleServerSlaveJoinRoom(NetIncomingMessage aMessage)
		{
			ulong    serverId = (ulong)aMessage.SenderConnection.RemoteUniqueIdentifier;
			ulong    playerId = aMessage.ReadUInt64();
			string   roomName = aMessage.ReadString();
			
			mySlaveServers.AddPlayerToRoom(serverId, roomName, playerId);
			
			if (!NotificationClientsAvailable())
				return;

			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.SlaveJoinRoom);
			aOm.Write(serverId);
			aOm.Write(playerId);
			aOm.Write(roomName);
			
			myServer.SendMessage(aOm, mySlaveServerNotifiedConnectionsList, NetDeliveryMethod.ReliableOrdered, 1);
		}
		
		private void HandleServerSlaveLeaveRoom(NetIncomingMessage aMessage)
		{
			ulong    serverId = (ulong)aMessage.SenderConnection.RemoteUniqueIdentifier;
			ulong    playerId = aMessage.ReadUInt64();
			string   roomName = aMessage.ReadString();
			
			mySlaveServers.RemovePlayerFromRoom(serverId, roomName, playerId);
			
			if (!NotificationClientsAvailable())
				return;
			
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.SlaveLeaveRoom);
			aOm.Write(serverId);
			aOm.Write(playerId);
			aOm.Write(roomName);
			
			myServer.SendMessage(aOm, mySlaveServerNotifiedConnectionsList, NetDeliveryMethod.ReliableOrdered, 1);
		}
		
		private void HandleServerSlavePlayerSetProperties(NetIncomingMessage aMessage)
		{
			ulong      serverId   = (ulong)aMessage.SenderConnection.RemoteUniqueIdentifier;
			ulong      playerId   = aMessage.ReadUInt64();
			Hashtable  properties = aMessage.ReadHashtable();

			mySlaveServers.UpdatePlayerProperties(serverId, playerId, properties);

			if (!NotificationClientsAvailable())
				return;
			
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.SlavePlayerSetProperties);
			aOm.Write(serverId);
			aOm.Write(playerId);
			aOm.Write(properties);
			
			myServer.SendMessage(aOm, mySlaveServerNotifiedConnectionsList, NetDeliveryMethod.ReliableOrdered, 1);
		}
		
		private void HandleServerSlaveRoomSetProperties(NetIncomingMessage aMessage)
		{
			ulong      serverId   = (ulong)aMessage.SenderConnection.RemoteUniqueIdentifier;
			string     roomName   = aMessage.ReadString();
			Hashtable  properties = aMessage.ReadHashtable();
			
			mySlaveServers.UpdateRoomProperties(serverId, roomName, properties);
			
			if (!NotificationClientsAvailable())
				return;
			
			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.SlaveRoomSetProperties);
			aOm.Write(serverId);
			aOm.Write(roomName);
			aOm.Write(properties);
			
			myServer.SendMessage(aOm, mySlaveServerNotifiedConnectionsList, NetDeliveryMethod.ReliableOrdered, 1);
		}

		/// <summary>
		/// Registers the sender to receive server events and sends it a full snapshot of all
		/// mirrored servers. The sender must already be a connected client, or the lookup throws.
		/// The snapshot uses channel 1 like the later relayed updates, so ordered delivery keeps it
		/// ahead of them.
		/// </summary>
		private void HandleServerRegisterSlaveServerSync(NetIncomingMessage aMessage)
		{
			ulong serverId = (ulong)aMessage.SenderConnection.RemoteUniqueIdentifier;
			ConnectedClient client = myClients[serverId];

			AddSlaveNotificationClient(client);

			NetOutgoingMessage aOm = myServer.CreateMessage();
			aOm.Write((byte)OperationType.SyncSlaveServerFull);
			mySlaveServers.Write(aOm);
			myServer.SendMessage(aOm, client.myConnection, NetDeliveryMethod.ReliableOrdered, 1);
		}
	}
}
