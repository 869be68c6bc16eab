/*
 * Converts an IServerSession reference to and from a single int stub id on the wire. A client
 * sends the id of the proxy it holds and turns incoming ids into proxies. A server finds or
 * creates a stub for the local object and turns incoming ids back into that original object.
 */
using System.IO;

namespace Ixvera.IFace.Ulogi
{
    public static class ServerSessionMarshaller
    {
        public static int SizeOf(IServerSession value)
        {
            // The value is one int id, written with BinaryWriter.Write(int), which takes four
            // bytes.
            return 4;
        }
        public static void Encode(BinaryWriter toSend, IServerSession serverSession, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            if (ch.IsServer == false)
            {
                // On the client only proxies can be passed; a local implementation gives null here
                // and reading StubId throws.
                var proxy = serverSession as Ixvera.Proglibs.Ipc2.IProxy;
                toSend.Write(proxy.StubId);
            }
            else
            {
                var stub = ch.GetOrCreateStub(serverSession, typeof(IServerSession), (key, id, handler) => brokers.Ulogi.MakeServerSessionStub(key, id, handler, brokers, serverSession));
                toSend.Write(stub.Id);
            }
        }
        public static IServerSession Decode(BinaryReader data, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            IServerSession ret = null;
            int id = data.ReadInt32();
            if (ch.IsServer == false)
            {
                ret = ch.GetOrCreateProxy(id, (stubId, handler) => brokers.Ulogi.MakeServerSessionProxy(stubId, handler, brokers)) as IServerSession;
            }
            else
            {
                var stub = ch.GetStub(id);
                ret = brokers.Ulogi.GetServerSessionInstance(stub);
            }
            return ret;
        }
    }
}
