/*
 * Pairs an operation type with a result code and puts them on the wire as one byte followed by a
 * 16-bit value. Both enums must therefore have values that fit those sizes, and Read expects the
 * same order.
 */
using Lidgren.Network;

namespace ZalriTra.Data
{
    public class OperationResponse
    {
        public OperationType Operation { get; private set; }

        public ResultCode Result { get; private set; }

        public OperationResponse(OperationType aOperation, ResultCode aResult)
        {
            Operation = aOperation;
            Result = aResult;
        }

        public static OperationResponse Read(NetIncomingMessage aIncomingMessage)
        {
            return new OperationResponse((OperationType)aIncomingMessage.ReadByte(), (ResultCode)aIncomingMessage.ReadInt16());
        }

        public void Write(NetOutgoingMessage aOutgoingMessage)
        {
            aOutgoingMessage.Write((byte) Operation);
            aOutgoingMessage.Write((short) Result);
        }
    }
}
