/*
 * xUnit tests that run a usage-log server and its client in this one process and check what
 * reaches the server, and in what order. Most tests register a RecordingServer, call through the
 * returned proxies and compare its Received list. Others build requests by hand with SendRaw to
 * reach the stubs' error paths, whose messages go to standard error, where StandardError captures
 * them. Tests that do not disconnect on their own leave their proxy in mProxy, so that Dispose,
 * which xUnit calls after each test, can disconnect it and unregister the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using LicenseName = Ixvera.IFace.Licenses.LicenseName;
using LogMessage = Ixvera.IFace.Logmonitor.LogMessage;
using ModuleType = Ixvera.IFace.Systemconfig.ModuleType;
using Ixvera.IFace.Ulogi;
using Ixvera.Proglibs.Ipc2;
using Xunit;

// The connector is one per process, so no two tests may use it at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConnectorTests : IDisposable
{
    /// <summary>
    /// The client proxy that Dispose disconnects. Tests that connect without ServeAndConnect assign
    /// it themselves.
    /// </summary>
    IUsagelogServer mProxy;

    IUsagelogServer ServeAndConnect(IUsagelogServer server)
    {
        UsagelogServerConnector.RegisterServer(server);
        return mProxy = UsagelogServerConnector.Connect("localhost");
    }

    /// <summary>
    /// Unregistering runs even when no proxy was kept, which frees the port for the next test. It
    /// also runs after the first test has already unregistered, so a second call has to be
    /// harmless.
    /// </summary>
    public void Dispose()
    {
        if (mProxy != null)
        {
            UsagelogServerConnector.Disconnect(mProxy);
        }
        UsagelogServerConnector.UnregisterServer();
    }

    /// <summary>
    /// Console.SetError replaces the process-wide writer, so text written on the serving thread
    /// while action runs is captured too. The finally restores the real stream even when action
    /// throws.
    /// </summary>
    static string StandardError(Action action)
    {
        var error = new StringWriter();
        var standardError = Console.Error;
        Console.SetError(error);
        try
        {
            action();
        }
        finally
        {
            Console.SetError(standardError);
        }
        return error.ToString();
    }

    // A request of the test's own making on the client's connection: the stub id, module 0, the
    // function id and, where given, one int argument.
    static ByteStream SendRaw(IUsagelogServer proxy, int stubId, FunctionID function, params int[] arguments)
    {
        // The buffer has a fixed size, so it must match what is written. The stub id takes 4
        // bytes, the module 1 and the function id 4, which makes 9, plus 4 per argument, so one
        // argument gives 13.
        var ch = ((UsagelogServerProxy)proxy).GetConnectionHandler();
        var data = ch.Allocate(9 + 4 * arguments.Length);
        IntMarshaller.Encode(data.Writer, stubId, ch);
        ByteMarshaller.Encode(data.Writer, 0, ch);
        IntMarshaller.Encode(data.Writer, (int)function, ch);
        foreach (var argument in arguments)
        {
            IntMarshaller.Encode(data.Writer, argument, ch);
        }
        return ch.Send(data, true);
    }

    [Fact]
    public void ClientRegistersAndLogsSettingsOverTheConnection()
    {
        var server = new RecordingServer();
        UsagelogServerConnector.RegisterServer(server);
        var proxy = UsagelogServerConnector.Connect();
        var session = proxy.RegisterClient("client-a");
        session.LogSettings(new List<string> { "language=en", "units=mm" });
        Assert.Equal(new[] { "register client-a", "settings language=en|units=mm" }, server.Received);
        UsagelogServerConnector.Disconnect(proxy);
        // The session proxy uses the closed connection, so this Flush returns without reaching the
        // server, and the list keeps its two entries.
        session.Flush();
        Assert.Equal(2, server.Received.Count);
        UsagelogServerConnector.UnregisterServer();
        // With the listener stopped, nothing accepts on the port, so opening the TCP connection
        // fails before any handshake.
        Assert.Throws<SocketException>(() => UsagelogServerConnector.Connect());
    }

    [Fact]
    public void EachLogCallArrivesIntactAndInOrder()
    {
        var server = new RecordingServer();
        var session = ServeAndConnect(server).RegisterClient("client-b");
        session.LogPrestart(new LogMessage("starting"));
        session.LogLicenses(new List<LicenseName> { new LicenseName("base"), new LicenseName("export") });
        // µ takes two bytes in UTF-8, so "units=µm" is 8 characters but 9 bytes, which tests that
        // lengths are counted in bytes. The empty string has to arrive as empty, which gives the
        // expected entry its trailing bar.
        session.LogSettings(new List<string> { "units=µm", "" });
        session.LogAccessoiries(new List<ModuleType> { new ModuleType("scanner"), new ModuleType("printer") });
        session.LogProductInformation(new List<string> { "version 4.2", "build 7" });
        session.LogInstallationInformation(new InstallationInformation { Description = "all users" });
        session.LogWorkflowInformation(new WorkflowInformation { Description = "import" });
        session.LogUiAction(new UiAction { Description = "clicked Export" });
        Assert.Equal(new[] { "register client-b", "prestart starting", "licenses base|export", "settings units=µm|",
            "accessoiries scanner|printer", "product version 4.2|build 7", "installation all users", "workflow import",
            "ui clicked Export" }, server.Received);
    }

    [Fact]
    public void FlushReturnsOnceTheServerAndTheSessionHaveFlushed()
    {
        var server = new RecordingServer();
        var proxy = ServeAndConnect(server);
        proxy.RegisterClient("client-c").Flush();
        Assert.Equal("session flush", server.Received[^1]);
        proxy.Flush();
        Assert.Equal("server flush", server.Received[^1]);
    }

    [Fact]
    public void UnregisterReachesTheSession()
    {
        var server = new RecordingServer();
        ServeAndConnect(server).RegisterClient("client-d").Unregister();
        Assert.Equal(new[] { "register client-d", "unregister" }, server.Received);
    }

    /// <summary>
    /// NoInlining keeps first local to this frame, so once the method returns nothing holds the
    /// proxy and a collection can finalize it. Only the stub id comes back.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int RegisterTwiceAndLetGo(IUsagelogServer proxy)
    {
        var first = proxy.RegisterClient("first");
        Assert.Same(first, proxy.RegisterClient("second"));
        return ((IProxy)first).StubId;
    }

    [Fact]
    public void OneSessionKeepsOneProxyAndReleasingItsCountDropsTheStub()
    {
        // A fixed Session makes every RegisterClient return the same instance, and the serving
        // side finds an existing stub by that key.
        var server = new RecordingServer { Session = new RecordingSession(new List<string>()) };
        var proxy = ServeAndConnect(server);
        int finalized = RegisterTwiceAndLetGo(proxy);
        // The wait lets the dropped proxy's finalizer finish releasing its references before the
        // next request is sent.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        // The server makes a new stub for its session only once the old one was dropped.
        var session = proxy.RegisterClient("third");
        Assert.NotEqual(finalized, ((IProxy)session).StubId);
        ((ServerSessionProxy)session).ReleaseReferences();
        // ReleaseReferences drops the count as the finalizer did, so "fourth" again gets a newly
        // built stub with a new id.
        Assert.NotEqual(((IProxy)session).StubId, ((IProxy)proxy.RegisterClient("fourth")).StubId);
    }

    /// <summary>
    /// The server and the client are given the same instance, so one list records the proxies and
    /// stubs built on both ends, each of them still built by the base.
    /// </summary>
    class CountingBroker : InterfaceBroker
    {
        public readonly List<string> Made = new List<string>();

        public override IProxy MakeUsagelogServerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            Made.Add("server proxy");
            return base.MakeUsagelogServerProxy(id, ch, brokers);
        }
        public override IStub MakeUsagelogServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IUsagelogServer instance)
        {
            Made.Add("server stub");
            return base.MakeUsagelogServerStub(key, id, ch, brokers, instance);
        }
        public override IProxy MakeServerSessionProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            Made.Add("session proxy");
            return base.MakeServerSessionProxy(id, ch, brokers);
        }
        public override IStub MakeServerSessionStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IServerSession instance)
        {
            Made.Add("session stub");
            return base.MakeServerSessionStub(key, id, ch, brokers, instance);
        }
    }

    class Brokers : IInterfaceBrokers
    {
        public Brokers(InterfaceBroker ulogi) => Ulogi = ulogi;
        public InterfaceBroker Ulogi { get; }
        public Ixvera.IFace.Licenses.InterfaceBroker Licenses { get; } = new Ixvera.IFace.Licenses.InterfaceBroker();
        public Ixvera.IFace.Logmonitor.InterfaceBroker Logmonitor { get; } = new Ixvera.IFace.Logmonitor.InterfaceBroker();
        public Ixvera.IFace.Datetime.InterfaceBroker Datetime { get; } = new Ixvera.IFace.Datetime.InterfaceBroker();
        public Ixvera.IFace.Systemconfig.InterfaceBroker Systemconfig { get; } = new Ixvera.IFace.Systemconfig.InterfaceBroker();
    }

    [Fact]
    public void CustomBrokerSetBuildsTheProxiesAndStubs()
    {
        var broker = new CountingBroker();
        var server = new RecordingServer();
        UsagelogServerConnector.RegisterServerUsingBrokers(server, new Brokers(broker));
        mProxy = UsagelogServerConnector.ConnectUsingBrokers(new Brokers(broker));
        mProxy.RegisterClient("client-e").LogSettings(new List<string> { "theme=dark" });
        // The handshake builds the server stub before it writes its answer, and the client builds
        // its proxy only after reading that answer. The session stub likewise comes before the
        // session proxy.
        Assert.Equal(new[] { "server stub", "server proxy", "session stub", "session proxy" }, broker.Made);
        Assert.Equal(new[] { "register client-e", "settings theme=dark" }, server.Received);
    }

    [Fact]
    public void UnknownFunctionIdReachesFatalInEitherStub()
    {
        var session = ServeAndConnect(new RecordingServer()).RegisterClient("client-f");
        // Dus.Fatal throws, the serving loop writes "Connection ended: " with the message to
        // standard error and closes the connection, and then Send on the client reads end of
        // stream and returns null.
        Assert.Contains("Fatal: Unsupported method: 99", StandardError(() => Assert.Null(SendRaw(mProxy, ((IProxy)session).StubId, (FunctionID)99))));
        // That connection is closed now, so stub 0, the registered server's, needs a new one.
        // Assigning it to mProxy lets Dispose close it.
        UsagelogServerConnector.Disconnect(mProxy);
        mProxy = UsagelogServerConnector.Connect();
        Assert.Contains("Fatal: Unsupported method: 99", StandardError(() => Assert.Null(SendRaw(mProxy, 0, (FunctionID)99))));
    }

    [Fact]
    public void ReferenceCountBelowZeroFailsTheAssertInEitherStub()
    {
        var session = ServeAndConnect(new RecordingServer()).RegisterClient("client-g");
        // Dus.Assert only writes and returns, so the stub still replies and the connection stays
        // open. The session was registered once, so removing 2 takes its count below zero.
        Assert.Contains("Negative reference count", StandardError(() => Assert.NotNull(SendRaw(mProxy, ((IProxy)session).StubId, FunctionID.SERVERSESSION__REMOVE_REF, 2))));
        // The connection holds stub 0 once and the proxy holds it once.
        Assert.Contains("Negative reference count", StandardError(() => Assert.NotNull(SendRaw(mProxy, 0, FunctionID.USAGELOGSERVER__REMOVE_REF, 3))));
        // This keeps the session proxy from being finalized earlier, which would send a release of
        // its own on this connection.
        GC.KeepAlive(session);
    }

    class FailingServer : IUsagelogServer
    {
        public IServerSession RegisterClient(string name) => throw new InvalidOperationException("no session for " + name);
        public void Flush() => throw new InvalidOperationException("nothing to flush");
    }

    [Fact]
    public void ReplyLostDuringRegisterClientFailsTheAssert()
    {
        var proxy = ServeAndConnect(new FailingServer());
        // Record.Exception absorbs whatever the proxy does after it loses the reply, so only the
        // text on standard error is checked.
        string error = StandardError(() => Record.Exception(() => proxy.RegisterClient("client-h")));
        Assert.Contains("The connection was lost unexpectedly during method call but 'UsagelogServer.RegisterClient'", error);
    }

    // Answers the bootstrap call as a server of another version would.
    class OtherVersionStub : IStub
    {
        public OtherVersionStub(object key, int id)
        {
            Key = key;
            Id = id;
        }
        public int Id { get; }
        public object Key { get; }
        /// <summary>
        /// The request is ignored, and the reply holds the id and then the version string. That is
        /// 4 bytes of id, 4 of length and 5 of text, 13 in all.
        /// </summary>
        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
        {
            var reply = ch.Allocate(4 + StringMarshaller.SizeOf("0.9.0"));
            IntMarshaller.Encode(reply.Writer, Id, ch);
            StringMarshaller.Encode(reply.Writer, "0.9.0", ch);
            return reply;
        }
        public void IncreaseReferenceCount() => throw new NotSupportedException();
        public int DecreaseReferenceCount(int amount) => throw new NotSupportedException();
    }

    class OtherVersionBroker : InterfaceBroker
    {
        public override IStub MakeUsagelogServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IUsagelogServer instance) => new OtherVersionStub(key, id);
    }

    [Fact]
    public void ServerVersionThatDiffersFailsTheAssertAndStillGivesTheProxy()
    {
        UsagelogServerConnector.RegisterServerUsingBrokers(new RecordingServer(), new Brokers(new OtherVersionBroker()));
        // Dus.Assert only writes the version mismatch to standard error, so Connect still returns
        // a proxy.
        Assert.Contains("Server version differs from client version (0.9.0 != 1.0.0)", StandardError(() => mProxy = UsagelogServerConnector.Connect()));
        Assert.NotNull(mProxy);
    }
}
