/*
 * Carries the app ID, user ID and nickname that describe a user, written as three strings in that
 * order. Read expects exactly that order.
 */
using Lidgren.Network;

namespace ZalriTra.Data
{
    public class UserDescription
    {
        public string AppId { get; set; }
        public string UserId { get; set; }
        public string NickName { get; set; }

        public static UserDescription Read(NetIncomingMessage aIncomingMessage)
        {
            return new UserDescription
                   {
                       AppId = aIncomingMessage.ReadString(),
                       UserId = aIncomingMessage.ReadString(),
                       NickName = aIncomingMessage.ReadString()
                   };
        }

        public void Write(NetOutgoingMessage aOutgoingMessage)
        {
            aOutgoingMessage.Write(AppId);
            aOutgoingMessage.Write(UserId);
            aOutgoingMessage.Write(NickName);
        }
    }
}
