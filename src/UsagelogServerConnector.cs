/*
 * Static entry points for serving and reaching the usage-log server, all working through one
 * shared connector instance. Registration sets the protocol checksum and module dependencies, and
 * supplies a factory that wraps the given implementation in a stub. Connecting opens a connection,
 * asks stub id 0 for the server object, checks the server's version string and returns a proxy.
 * Overloads without brokers create a fresh InterfaceBrokers, and those without allowRemote pass
 * false.
 */
using System.Collections.Generic;

namespace Ixvera.IFace.Ulogi
{
    public class UsagelogServerConnector : Ixvera.Proglibs.Ipc2.Connector
    {
        /// <summary>
        /// A single connector is shared by every static method, so register, unregister, connect
        /// and disconnect all act on the same connector state.
        /// </summary>
        static UsagelogServerConnector sInstance = new UsagelogServerConnector();
        const string CLIENT_VERSION = "1.0.0";
        public static void RegisterServer(IUsagelogServer instance)
        {
            RegisterServerUsingBrokers(instance, false, new InterfaceBrokers());
        }
        public static void RegisterServer(IUsagelogServer instance, bool allowRemote)
        {
            RegisterServerUsingBrokers(instance, allowRemote, new InterfaceBrokers());
        }
        public static void RegisterServerUsingBrokers(IUsagelogServer instance, IInterfaceBrokers brokers)
        {
            RegisterServerUsingBrokers(instance, false, brokers);
        }
        public static void RegisterServerUsingBrokers(IUsagelogServer instance, bool allowRemote, IInterfaceBrokers brokers)
        {
            sInstance.SetProtocolChksum("A61E409E7656B658A9680EFCE61E0E3C");
            var dependencies = new List<string>();
            dependencies.Add("ulogi");
            dependencies.Add("licenses");
            dependencies.Add("logmonitor");
            dependencies.Add("datetime");
            dependencies.Add("systemconfig");
            sInstance.RegisterServerImpl(Defines.ModuleName, allowRemote, typeof(IUsagelogServer), instance, (key, id, ch) => brokers.Ulogi.MakeUsagelogServerStub(key, id, ch, brokers, instance), dependencies);
        }
        public static void UnregisterServer()
        {
            sInstance.UnregisterServerImpl();
        }
        public static IUsagelogServer Connect()
        {
            return ConnectUsingBrokers(null, new InterfaceBrokers());
        }
        public static IUsagelogServer Connect(string host)
        {
            return ConnectUsingBrokers(host, new InterfaceBrokers());
        }
        public static IUsagelogServer ConnectUsingBrokers(IInterfaceBrokers brokers)
        {
            return ConnectUsingBrokers(null, brokers);
		}
        public static IUsagelogServer ConnectUsingBrokers(string host, IInterfaceBrokers brokers)
        {
            var dependencies = new List<string>();
            dependencies.Add("ulogi");
            dependencies.Add("licenses");
            dependencies.Add("logmonitor");
            dependencies.Add("datetime");
            dependencies.Add("systemconfig");
            Ixvera.Proglibs.Ipc2.ConnectionHandler ch = sInstance.ConnectImpl(Defines.ModuleName, host, dependencies);
            var data = ch.Allocate(9);
            // Stub id 0 and module id 0 are sent because no server object id is known before this
            // call; the reply carries that id.
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, 0, ch);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(data.Writer, 0, ch);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, (int)FunctionID.USAGELOGSERVER__CONNECT, ch);
            var receiveData = ch.Send(data, true);
            // The reply holds the server object's id first, which is decoded into a proxy, and
            // then the version string.
            IUsagelogServer ret = UsagelogServerMarshaller.Decode(receiveData.Reader, ch, brokers);
            string version = Ixvera.Proglibs.Ipc2.StringMarshaller.Decode(receiveData.Reader, ch);
            ch.Free(receiveData);
            // This is checked only after the proxy is created; for example, a server reporting
            // 1.0.1 fails the assertion against 1.0.0.
            Ixvera.Proglibs.Dus.Dus.Assert(version == CLIENT_VERSION, "Server version differs from client version (" + version + " != " + CLIENT_VERSION + ")");
            return ret;
        }
        public static void Disconnect(IUsagelogServer connectorProxy)
        {
            // Only a proxy returned by Connect works here; any other IUsagelogServer gives null
            // from the cast and throws.
            sInstance.DisconnectImpl((connectorProxy as UsagelogServerProxy).GetConnectionHandler());
        }
    }
}
