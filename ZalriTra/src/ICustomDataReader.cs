/*
 * Pluggable serializer that writes an object into a NetBuffer and reads it back.
 */
using Lidgren.Network;

namespace ZalriTra
{
    public interface ICustomDataReader
    {
        void Write(NetBuffer aNetBuffer, object aData);
        object Read(NetBuffer aNetBuffer);
    }
}
