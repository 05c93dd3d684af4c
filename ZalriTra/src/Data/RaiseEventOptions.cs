/*
 * Holds event routing options: caching mode, receiver group, room ID and an optional list of
 * target actor IDs. They are serialized as a caching byte, a receiver byte, the 64-bit room ID,
 * then the target array through LidgrenExt's generic object encoding.
 */
using Lidgren.Network;
using ZalriTra.Data;

namespace ZalriTra.Data
{
    public class RaiseEventOptions
    {
        public EventCaching CachingOption;

        public ReceiverGroup Receivers;

        public ulong RoomId;

        public ulong[] TargetActors;

        /// <summary>
        /// Mirrors Write's order. Both enums are limited to byte-sized values.
        /// </summary>
        public static RaiseEventOptions Read(NetBuffer aIncomingMessage)
        {
            return new RaiseEventOptions
            {
                CachingOption = (EventCaching)aIncomingMessage.ReadByte(),
                Receivers = (ReceiverGroup)aIncomingMessage.ReadByte(),
                RoomId = aIncomingMessage.ReadUInt64(),
                TargetActors = (ulong[])LidgrenExt.ReadObject(aIncomingMessage),
            };
        }

        public void Write(NetBuffer aOutgoingMessage)
        {
            aOutgoingMessage.Write((byte)CachingOption);
            aOutgoingMessage.Write((byte)Receivers);
            aOutgoingMessage.Write(RoomId);
            LidgrenExt.Write(aOutgoingMessage, TargetActors);
        }
    }
}
