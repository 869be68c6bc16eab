/*
 * Creates the ulogi proxies and stubs for the two remote interfaces, and unwraps stubs back to
 * their local objects. The marshallers and the connector reach these methods through the Ulogi
 * property of the brokers object they are given. Every method is virtual, so a derived broker can
 * return its own proxy or stub objects.
 */
namespace Ixvera.IFace.Ulogi
{
    public class InterfaceBroker
    {
        public virtual Ixvera.Proglibs.Ipc2.IProxy MakeServerSessionProxy(int id, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new ServerSessionProxy(id, ch, brokers);
        }
        public virtual Ixvera.Proglibs.Ipc2.IStub MakeServerSessionStub(object key, int id, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers, IServerSession instance)
        {
            return new ServerSessionStub(key, id, ch, brokers, instance);
        }
        public virtual IServerSession GetServerSessionInstance(Ixvera.Proglibs.Ipc2.IStub stub)
        {
            // The stub must be a ServerSessionStub; for any other type the as cast yields null and
            // reading Instance throws.
            return (stub as ServerSessionStub).Instance;
        }

        public virtual Ixvera.Proglibs.Ipc2.IProxy MakeUsagelogServerProxy(int id, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            return new UsagelogServerProxy(id, ch, brokers);
        }
        public virtual Ixvera.Proglibs.Ipc2.IStub MakeUsagelogServerStub(object key, int id, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers, IUsagelogServer instance)
        {
            return new UsagelogServerStub(key, id, ch, brokers, instance);
        }
        public virtual IUsagelogServer GetUsagelogServerInstance(Ixvera.Proglibs.Ipc2.IStub stub)
        {
            return (stub as UsagelogServerStub).Instance;
        }
    }
}
