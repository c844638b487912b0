/*
 * Gives the localization resource pool this agent's identity: a fixed application type and
 * version, and the tenant id from DefaultValueExtensions. It also reports null for extension
 * resource assemblies and an empty connection string.
 */
using System;
using ZENMETRA.Common.Localization;
using ZENMETRA.Common.Localization.ResourcePool;
using ZENMETRA.Common.Utils.Extensions;

namespace ZENMETRA.Services.Agent.Resource
{
    public class AgentResourcePoolProvider : INLanguageResourcePoolProvider
    {
        #region [Interface Implementations]

        public NLanguageResourceAssemblyInfo[] GetExtensionResources()
        {
            return null;
        }

        public string GetAppType()
        {
            return "Services-Agent";
        }

        public decimal GetAppVersion()
        {
            return 1.0m;
        }

        public Guid? GetTenantId()
        {
            return DefaultValueExtensions.LOGO_TenantGuid();
        }

        public string GetConnectionString()
        {
            return string.Empty;
        }

        #endregion
    }
}
