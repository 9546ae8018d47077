/*
 * The one message that the plugin sends over its ZRpc method: a request, or the reply to one,
 * which keeps the request's RequestId and SessionId and has no Action.
 */
using System;

namespace ServerManager
{
    internal sealed class AdminPacket
    {
        internal Guid RequestId;
        internal byte[] SessionId;
        internal string Action = "";
        internal string[] Arguments;
        internal long Revision;

        internal void Write(ZPackage package)
        {
            package.Write(RequestId.ToByteArray());
            package.Write(SessionId);
            package.Write(Action);
            package.Write(Arguments.Length);
            foreach (string argument in Arguments) package.Write(argument);
            package.Write(Revision);
        }

        internal static AdminPacket Read(ZPackage package)
        {
            AdminPacket packet = new AdminPacket {
                RequestId = new Guid(package.ReadByteArray()), SessionId = package.ReadByteArray(),
                Action = package.ReadString(), Arguments = new string[package.ReadInt()]
            };
            for (int i = 0; i < packet.Arguments.Length; ++i)
                packet.Arguments[i] = package.ReadString();
            packet.Revision = package.ReadLong();
            return packet;
        }
    }
}
