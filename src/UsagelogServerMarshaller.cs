/*
 * Turns an IUsagelogServer reference into a four-byte stub id and back. Clients send the id of
 * their proxy and get proxies for the ids they receive. Servers find or create a stub keyed by the
 * local object and resolve incoming ids to that same object.
 */
using System.IO;

namespace Ixvera.IFace.Ulogi
{
    public static class UsagelogServerMarshaller
    {
        public static int SizeOf(IUsagelogServer value)
        {
            return 4;
        }
        public static void Encode(BinaryWriter toSend, IUsagelogServer usagelogServer, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            if (ch.IsServer == false)
            {
                // The client side accepts only proxies; anything else yields null here and reading
                // StubId throws.
                var proxy = usagelogServer as Ixvera.Proglibs.Ipc2.IProxy;
                toSend.Write(proxy.StubId);
            }
            else
            {
                // Reuses an existing stub for this object when the handler has one, so the same
                // object keeps one id.
                var stub = ch.GetOrCreateStub(usagelogServer, typeof(IUsagelogServer), (key, id, handler) => brokers.Ulogi.MakeUsagelogServerStub(key, id, handler, brokers, usagelogServer));
                toSend.Write(stub.Id);
            }
        }
        public static IUsagelogServer Decode(BinaryReader data, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IUsagelogServer ret = null;
            int id = data.ReadInt32();
            if (ch.IsServer == false)
            {
                ret = ch.GetOrCreateProxy(id, (stubId, handler) => brokers.Ulogi.MakeUsagelogServerProxy(stubId, handler, brokers)) as IUsagelogServer;
            }
            else
            {
                var stub = ch.GetStub(id);
                ret = brokers.Ulogi.GetUsagelogServerInstance(stub);
            }
            return ret;
        }
    }
}
