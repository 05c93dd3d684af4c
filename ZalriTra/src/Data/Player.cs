/*
 * Holds one player's identity, server slot, master flag and custom properties, and moves them to
 * and from Lidgren messages in one field order. Read creates a new instance and Update refreshes
 * an existing one from the layout Write produces. Both set IsLocal by comparing the player ID with
 * the local peer's unique identifier. Equality, the == and != operators and the hash code all
 * depend on ID alone.
 */
using System.Collections;
using Lidgren.Network;
using ZalriTra.Data;

namespace ZalriTra.Data
{
    public class Player
    {
        public bool IsMasterClient { get; set; }
        public bool IsLocal { get; private set; }

        public string UserId { get; set; }
        public string NickName { get; set; }

        public ulong ID { get; internal set; }
        public uint ServerSlot { get; internal set; }
        public Hashtable CustomProperties { get; set; }

        /// <summary>
        /// A newly created player is local, with ID and slot zero until they are assigned.
        /// </summary>
        internal Player(string aUserId, string aNickName)
        {
            UserId = aUserId;
            NickName = aNickName;
            CustomProperties = new Hashtable();
            IsLocal = true;
            ID = 0;
            ServerSlot = 0;
        }


        /// <summary>
        /// Used only by Read's object initializer.
        /// </summary>
        private Player() {}

        /// <summary>
        /// Clears the assigned ID and slot and marks the player local again; names and properties
        /// are kept.
        /// </summary>
        public void Reset()
        {
            ID = 0;
            ServerSlot = 0;
            IsLocal = true;
        }

        /// <summary>
        /// Order: master flag, UserId, NickName, 64-bit ID, 32-bit slot, then the property table
        /// through LidgrenExt.
        /// </summary>
        public void Write(NetOutgoingMessage aOutgoingMessage)
        {
            aOutgoingMessage.Write(IsMasterClient);
            aOutgoingMessage.Write(UserId);
            aOutgoingMessage.Write(NickName);
            aOutgoingMessage.Write(ID);
            aOutgoingMessage.Write(ServerSlot);
            LidgrenExt.Write(aOutgoingMessage, CustomProperties);
        }

        public static Player Read(NetIncomingMessage aIncomingMessage, NetPeer aLocalPeer = null)
        {
            var player = new Player
            {
                IsMasterClient = aIncomingMessage.ReadBoolean(),
                UserId = aIncomingMessage.ReadString(),
                NickName = aIncomingMessage.ReadString(),
                ID = aIncomingMessage.ReadUInt64(),
                ServerSlot = aIncomingMessage.ReadUInt32()
            };

            // The table is always read, even when it is thrown away below, so the message position
            // moves past this player's data.
            var props = LidgrenExt.ReadHashtable(aIncomingMessage);
            // Without a local peer the player is never local. The ulong ID is cast to long to
            // match the signed identifier, so an ID above long.MaxValue compares as its negative
            // counterpart.
            player.IsLocal = aLocalPeer != null && aLocalPeer.UniqueIdentifier == (long)player.ID;

            // A local player starts with an empty table, and the received properties are
            // discarded.
            player.CustomProperties = player.IsLocal ? new Hashtable() : props;
            return player;
        }

        /// <summary>
        /// Reads the same layout as Read, but aLocalPeer is dereferenced directly and must not be
        /// null; the received property table is consumed and ignored, so CustomProperties is left
        /// untouched.
        /// </summary>
        public void Update(NetIncomingMessage aIncomingMessage, NetPeer aLocalPeer)
        {
            IsMasterClient = aIncomingMessage.ReadBoolean();
            UserId = aIncomingMessage.ReadString();
            NickName = aIncomingMessage.ReadString();
            ID = aIncomingMessage.ReadUInt64();
            ServerSlot = aIncomingMessage.ReadUInt32();

            LidgrenExt.ReadHashtable(aIncomingMessage);
            IsLocal = aLocalPeer.UniqueIdentifier == (long)ID;
        }

        public override bool Equals(object aObject)
        {
            var player = aObject as Player;
            // Only ID is compared: two instances with different names but the same ID are equal.
            return player != null
                   && ID == player.ID;
        }

        public bool Equals(Player aPlayer)
        {
            // The static object.Equals returns true for the same reference, false when either side
            // is null, and otherwise calls the override above.
            return Equals(this, aPlayer);
        }

        public static bool operator ==(Player aX, Player aY)
        {
            // Using object.Equals instead of == here avoids recursing into this operator, and it
            // makes two nulls compare equal.
            return Equals(aX, aY);
        }

        public static bool operator !=(Player aX, Player aY)
        {
            return !Equals(aX, aY);
        }

        public override string ToString()
        {
            return NickName + " (" + UserId + ")";
        }

        public string GetDescription()
        {
            // ServerSlot is not part of the description.
            string text = $"IsMasterClient : {IsMasterClient}\n" +
                          $"IsLocal : {IsLocal}\n" +
                          $"NickName : {NickName}\n" +
                          $"UserId : {UserId}\n" +
                          $"ID : {ID}\n" +
                          $"\n";
            text += "CustomProps: \n";
            // Hashtable enumeration order is not defined, so the order of the properties can vary.
            foreach (DictionaryEntry entry in CustomProperties)
            {
                text += $"  {entry.Key}: {entry.Value}\n";
            }

            return text;
        }

        public override int GetHashCode()
        {
            // Derived only from ID, which keeps it consistent with Equals.
            return 1213502048 + ID.GetHashCode();
        }
    }
}
