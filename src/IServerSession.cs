/*
 * Declares the session contract a client works through: each Log method hands the session one kind
 * of usage data (a prestart message, license names, settings, accessory module types, product
 * strings, installation, workflow or UI-action records), while Flush and Unregister take no
 * arguments.
 */
using System.Collections.Generic;

using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;
using Ixvera.IFace.Datetime;
using Ixvera.IFace.Licenses;
using Ixvera.IFace.Logmonitor;
using Ixvera.IFace.Systemconfig;

namespace Ixvera.IFace.Ulogi
{
    public interface IServerSession
    {
        void LogPrestart(LogMessage prestartEvent);

        void LogLicenses(List<LicenseName> licenses);

        void LogSettings(List<string> settings);

        void LogAccessoiries(List<ModuleType> accessories);

        void LogProductInformation(List<string> productInformation);

        void LogInstallationInformation(InstallationInformation installationInformation);

        void LogWorkflowInformation(WorkflowInformation workflowInformation);

        void LogUiAction(UiAction uiAction);

        void Flush();

        void Unregister();
    }
}
