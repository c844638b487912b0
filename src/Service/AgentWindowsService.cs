/*
 * Windows-service host for the agent. GetWcfServiceStarter hands back the singleton
 * AgentServiceStarter after passing it the command-line arguments. OnStop stops that same
 * singleton and swallows any exception, so a failed shutdown does not escape the stop handler.
 */
using System.Collections.Generic;
using System.Configuration.Install;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Platform.Services.Hosting.Execution;
using ZENMETRA.Platform.Services.Hosting.WinServices;
using ZENMETRA.Platform.Services.Hosting.WinServiceInstaller;
using ZENMETRA.Services.Agent.Service;

namespace ZENMETRA.Services.Agent.Service
{
    public class AgentWindowsService : NWindowsService
    {
        #region [Properties]

        public string[] Args { get; set; }
        
        #endregion
        
        #region [Overrides]

        protected override string GetServiceName()
        {
            return "Services Agent";
        }

        protected override IEnumerable<INWcfServiceStarter> GetWcfServiceStarter()
        {
            // Args is set on the singleton before it is returned, so the starter sees the
            // arguments the service was launched with.
            NSingleton<AgentServiceStarter>.Instance().Args = Args;

            return new INWcfServiceStarter[] { NSingleton<AgentServiceStarter>.Instance() };
        }

        protected override void OnStop()
        {
            try
            {
                NSingleton<AgentServiceStarter>.Instance().Stop();
            }
            catch (System.Exception)
            {
                
            }
        }

        #endregion
    }
}
