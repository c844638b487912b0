/*
 * Installer found through RunInstaller(true) when Program runs /i or /u. It supplies only the base
 * service name and description to NWindowsServiceInstaller.
 */
using System.ComponentModel;
using System.Configuration.Install;
using ZENMETRA.Platform.Services.Hosting.WinServiceInstaller;

namespace ZENMETRA.Services.Agent.Service
{
    [RunInstaller(true)]
    public class AgentWindowsServiceInstaller : NWindowsServiceInstaller
    {
        #region [Overrides]

        protected override string GetBaseServiceName()
        {
            return "ContosoServicesAgentLight";
        }

        protected override string GetInstallerDescription()
        {
            return "Contoso Services Agent (Light)";
        }

        #endregion
    }
}
