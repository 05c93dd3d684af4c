/*
 * Writes the header of a streaming event into a caller-supplied outgoing message and records where
 * the payload will begin. The caller then appends the payload to Msg; IsEmpty stays true until at
 * least one bit has been added after the header.
 */
using Lidgren.Network;
using ZalriTra.Data;

namespace ZalriTra.Data
{
    public class StreamingDataEvent
    {
        public NetOutgoingMessage Msg { get; }

        public long DataStartPosition { get; }

        public bool IsEmpty => DataStartPosition == Msg.LengthBits;

        public StreamingDataEvent(NetOutgoingMessage aMessage, byte aEventCode, RaiseEventOptions aRaiseEventOptions, ulong aClientId)
        {
            Msg = aMessage;

            Msg.Write((byte)OperationType.ServerEventData);
            aRaiseEventOptions.Write(Msg);

            Msg.Write((byte)EventType.StreamingData);
            Msg.Write(aEventCode);
            Msg.Write(aClientId);

            // Pads to a byte boundary, so DataStartPosition is always a multiple of 8 and the
            // payload starts byte-aligned.
            Msg.WritePadBits();

            DataStartPosition = Msg.LengthBits;
        }
    }
}
