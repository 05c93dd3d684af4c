using System.Collections;
using System.Collections.Generic;
using Lidgren.Network;

namespace ZalriTra.Data
{
    /// <summary>
    ///     A room contains a reference to all the users that are included into it.
    /// </summary>
    public class Room
    {
        /// <summary>
        ///     The room id.
        /// </summary>
        public ulong ID { get; set; }

        /// <summary>
        ///     The room name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///     The user id of the owner.
        /// </summary>
        public ulong Owner { get; set; }

        /// <summary>
        ///     Empty by default, this can be used to expand functionality.
        /// </summary>
        public Hashtable CustomProperties { get; set; }

        /// <summary>
        ///     Map of player id to player object references.
        /// </summary>
        public Dictionary<ulong, Player> Players { get; private set; }

        public int PlayerCount => Players.Count;

        /// <summary>
        /// Lets Read build a room through an object initializer; CustomProperties and Players stay
        /// null until the initializer assigns them.
        /// </summary>
        private Room()
        {
        }

        /// <summary>
        ///     Create a new room object.
        /// </summary>
        /// <param name="id">The room id.</param>
        /// <param name="name">The room name.</param>
        /// <param name="aOwner">The owner id.</param>
        public Room(ulong id, string name, ulong aOwner)
        {
            ID = id;
            Name = name;
            Owner = aOwner;

            CustomProperties = new Hashtable();
            Players = new Dictionary<ulong, Player>();
        }

        /// <summary>
        ///     Write this object to the network.
        /// </summary>
        /// <param name="aOutgoingMessage">The network stream.</param>
        public void Write(NetOutgoingMessage aOutgoingMessage)
        {
            // The field order must match Read exactly: ID, Name, Owner, properties, player count,
            // then one id and player pair per entry.
            aOutgoingMessage.Write(ID);
            aOutgoingMessage.Write(Name);
            aOutgoingMessage.Write(Owner);
            LidgrenExt.Write(aOutgoingMessage, CustomProperties);

            // Written as a signed 32-bit count; Read takes the same 32 bits back as unsigned.
            aOutgoingMessage.Write(Players.Count);

            foreach (var userId in Players)
            {
                // The dictionary key is written separately from the player's own serialization, so
                // Read can rebuild the map under that key.
                aOutgoingMessage.Write(userId.Key);
                userId.Value.Write(aOutgoingMessage);
            }
        }

        /// <summary>
        ///     Read this object from the network.
        /// </summary>
        /// <param name="aIncomingMessage">The network stream</param>
        /// <returns>The read object</returns>
        public static Room Read(NetIncomingMessage aIncomingMessage, NetPeer aLocalPeer = null)
        {
            // aLocalPeer is only handed through to Player.Read for each player.
            var room = new Room
            {
                ID = aIncomingMessage.ReadUInt64(),
                Name = aIncomingMessage.ReadString(),
                Owner = aIncomingMessage.ReadUInt64(),
                CustomProperties = LidgrenExt.ReadHashtable(aIncomingMessage),
                Players = new Dictionary<ulong, Player>()
            };

            uint numUserIds = aIncomingMessage.ReadUInt32();
            for (int i = 0; i < numUserIds; i++)
            {
                ulong userId = aIncomingMessage.ReadUInt64();
                Player p = Player.Read(aIncomingMessage, aLocalPeer);
                // Dictionary.Add throws on a duplicate key, so a message carrying the same user id
                // twice fails the whole read.
                room.Players.Add(userId, p);
            }

            return room;
        }

        public override string ToString()
        {
            var s = Name + "\n";
            s += $"OwnerId {Owner}\n";
            s += $"Id {ID}\n";
            s += "Custom: \n";

            foreach (DictionaryEntry val in CustomProperties)
            {
                s += $"  {val.Key}: {val.Value}\n";
            }

            s += $"Players {Players.Count}: \n";

            foreach (var player in Players)
            {
                s += $"\t{player.Key}, ";
                // The owner is found by matching the dictionary key against Owner, not by the
                // player object; an owner entry whose player is null takes the null branch.
                if (player.Key == Owner && player.Value != null)
                {
                    s = s + player.Value.UserId + " (owner) \n";
                }
                else if (player.Value == null)
                {
                    // An entry whose player is null prints its key in place of UserId.
                    s = s + player.Key + " v null";
                }
                else
                {
                    s = s + player.Value.UserId + " \n";
                }
            }

            return s;
        }
    }
}
