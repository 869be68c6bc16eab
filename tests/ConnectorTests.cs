using System.Collections.Generic;
using Ixvera.IFace.Ulogi;
using Xunit;

// The connector is one per process, so no two tests may use it at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConnectorTests
{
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
        UsagelogServerConnector.UnregisterServer();
    }
}
