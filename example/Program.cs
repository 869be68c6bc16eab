// Plays both callers of the library in one process: the usage-log server, which registers its own
// IUsagelogServer and prints each call as it arrives, and a client, which connects and logs its data.
using System;
using System.Collections.Generic;
using Ixvera.IFace.Licenses;
using Ixvera.IFace.Logmonitor;
using Ixvera.IFace.Systemconfig;
using Ixvera.IFace.Ulogi;

// Registering starts the serving side first, so the Connect below finds it listening in this same
// process.
UsagelogServerConnector.RegisterServer(new Server());

// With no host, the client connects to this machine. Every call through this proxy and the session
// waits for its reply, so each printed line appears before its call returns.
var server = UsagelogServerConnector.Connect();
// The first command-line argument, when given, names the client; otherwise a fixed name is used.
var session = server.RegisterClient(args.Length > 0 ? args[0] : "example-client");
session.LogPrestart(new LogMessage("application starting"));
session.LogLicenses(new List<LicenseName> { new LicenseName("base"), new LicenseName("export") });
session.LogSettings(new List<string> { "language=en", "units=mm" });
session.LogAccessoiries(new List<ModuleType> { new ModuleType("scanner"), new ModuleType("printer") });
session.LogProductInformation(new List<string> { "version 4.2", "build 1187" });
session.LogInstallationInformation(new InstallationInformation { Description = "installed for all users" });
session.LogWorkflowInformation(new WorkflowInformation { Description = "import, edit, export" });
session.LogUiAction(new UiAction { Description = "clicked Export" });
session.Flush();
server.Flush();
// Unregister must come before Disconnect, because once the connection is closed, calls on the
// session no longer reach the server.
session.Unregister();
UsagelogServerConnector.Disconnect(server);

// This stops listening, so a later Connect would fail because nothing accepts on the port.
UsagelogServerConnector.UnregisterServer();

class Server : IUsagelogServer
{
    public IServerSession RegisterClient(string name)
    {
        Console.WriteLine("server: client registered: " + name);
        // A new Session for each registration gives each one its own stub on the serving side,
        // since stubs are shared only for the same instance.
        return new Session();
    }

    public void Flush() => Console.WriteLine("server: flush");
}

class Session : IServerSession
{
    public void LogPrestart(LogMessage prestartEvent) => Console.WriteLine("session: prestart: " + prestartEvent.Text);
    public void LogLicenses(List<LicenseName> licenses) => Console.WriteLine("session: licenses: " + string.Join(", ", licenses.ConvertAll(l => l.Name)));
    public void LogSettings(List<string> settings) => Console.WriteLine("session: settings: " + string.Join(", ", settings));
    public void LogAccessoiries(List<ModuleType> accessories) => Console.WriteLine("session: accessoiries: " + string.Join(", ", accessories.ConvertAll(a => a.Name)));
    public void LogProductInformation(List<string> productInformation) => Console.WriteLine("session: product information: " + string.Join(", ", productInformation));
    /// <summary>
    /// Concatenation takes the text from the object's ToString, and a null argument prints nothing
    /// after the prefix.
    /// </summary>
    public void LogInstallationInformation(InstallationInformation installationInformation) => Console.WriteLine("session: " + installationInformation);
    public void LogWorkflowInformation(WorkflowInformation workflowInformation) => Console.WriteLine("session: " + workflowInformation);
    public void LogUiAction(UiAction uiAction) => Console.WriteLine("session: " + uiAction);
    public void Flush() => Console.WriteLine("session: flush");
    public void Unregister() => Console.WriteLine("session: unregister");
}
