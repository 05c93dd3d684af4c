using Lidgren.Network;

namespace ZalriTra.Data
{
    /// <summary>
    ///     Contains parameters to pass when creating a new room.
    /// </summary>
    public class RoomOptions
    {
        /// <summary>
        ///     If true, the room is visible.
        /// </summary>
        public bool IsVisible { get; set; }
        
        /// <summary>
        ///     If true, players can join this room.
        /// </summary>
        public bool IsOpen { get; set; }
        
        /// <summary>
        ///     If true, each joining player has its token checked.
        /// </summary>
        public bool CheckUserOnJoin { get; set; }
        
        /// <summary>
        ///     The duration in seconds a player can receive reliable messages even when offline.
        /// </summary>
        public int PlayerTtl { get; set; }
        
        /// <summary>
        ///     The duration in seconds a room stays alive even when empty.
        /// </summary>
        public int EmptyRoomTtl { get; set; }

        /// <summary>
        ///     Serializes the room.
        /// </summary>
        /// <param name="aOutgoingMessage">The network buffer to write to.</param>
        public void Write(NetOutgoingMessage aOutgoingMessage)
        {
            // Read takes these back in this exact order: three booleans, then two 32-bit integers.
            // Reordering either side shifts every later field.
            aOutgoingMessage.Write(IsVisible);
            aOutgoingMessage.Write(IsOpen);
            aOutgoingMessage.Write(CheckUserOnJoin);
            // Both time-to-live values are whole seconds.
            aOutgoingMessage.Write(PlayerTtl);
            aOutgoingMessage.Write(EmptyRoomTtl);
        }

        /// <summary>
        /// The object initializer assigns in the order written, so the listed order is the read
        /// order.
        /// </summary>
        public static RoomOptions Read(NetIncomingMessage aIncomingMessage)
        {
            return new RoomOptions
            {
                IsVisible = aIncomingMessage.ReadBoolean(),
                IsOpen = aIncomingMessage.ReadBoolean(),
                CheckUserOnJoin = aIncomingMessage.ReadBoolean(),
                PlayerTtl = aIncomingMessage.ReadInt32(),
                EmptyRoomTtl = aIncomingMessage.ReadInt32()
            };
        }
    }
}
