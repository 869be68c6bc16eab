using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ixvera.IFace.Licenses;
using Ixvera.IFace.Logmonitor;
using Ixvera.IFace.Systemconfig;
using Ixvera.IFace.Ulogi;

// The test's own server objects, as the usage-log server would hand them in: each call they receive
// is written down, in the order it arrives.
class RecordingServer : IUsagelogServer
{
    public readonly List<string> Received = new List<string>();
    // When set, every client gets this one session.
    public IServerSession Session;

    public IServerSession RegisterClient(string name)
    {
        Received.Add("register " + name);
        return Session ?? new RecordingSession(Received);
    }

    // Takes a while, so a flush that did not wait for the server would be seen.
    public void Flush()
    {
        Thread.Sleep(50);
        Received.Add("server flush");
    }
}

class RecordingSession : IServerSession
{
    readonly List<string> mReceived;

    public RecordingSession(List<string> received) => mReceived = received;

    public void LogPrestart(LogMessage prestartEvent) => mReceived.Add("prestart " + prestartEvent.Text);
    public void LogLicenses(List<LicenseName> licenses) => mReceived.Add("licenses " + string.Join("|", licenses.Select(l => l.Name)));
    public void LogSettings(List<string> settings) => mReceived.Add("settings " + string.Join("|", settings));
    public void LogAccessoiries(List<ModuleType> accessories) => mReceived.Add("accessoiries " + string.Join("|", accessories.Select(a => a.Name)));
    public void LogProductInformation(List<string> productInformation) => mReceived.Add("product " + string.Join("|", productInformation));
    public void LogInstallationInformation(InstallationInformation installationInformation) => mReceived.Add("installation " + installationInformation.Description);
    public void LogWorkflowInformation(WorkflowInformation workflowInformation) => mReceived.Add("workflow " + workflowInformation.Description);
    public void LogUiAction(UiAction uiAction) => mReceived.Add("ui " + uiAction.Description);
    public void Flush()
    {
        Thread.Sleep(50);
        mReceived.Add("session flush");
    }

    public void Unregister() => mReceived.Add("unregister");
}
