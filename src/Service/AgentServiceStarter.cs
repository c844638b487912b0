/*
 * Hosts one AgentService for the hosting framework through INWcfServiceStarter. Construction does
 * the one-time setup: it sets up the localization pool with AgentResourcePoolProvider, reads
 * settings from app configuration into tempSettings and configures the shared trace instance.
 * Start builds a new AgentService that carries those settings and starts it. Stop disposes it and
 * clears the field, so a later Start creates a fresh one.
 */
using System;
using ZENMETRA.Common.Localization.ResourcePool;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Types.Settings;
using ZENMETRA.Common.Types.Trace;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Utils.Settings;
using ZENMETRA.Platform.Services.Hosting.Execution;
using ZENMETRA.Services.Agent.Resource;
using ZENMETRA.Services.Agent.Settings;

namespace ZENMETRA.Services.Agent.Service
{
    internal class AgentServiceStarter : NSingleton<AgentServiceStarter>, INWcfServiceStarter
    {
        #region [ Fields ]

        private AgentService agentService;
        private AgentSettings tempSettings;

        #endregion

        #region [ Ctor ]

        public AgentServiceStarter()
        {
            DoInitializeLocalization();
            DoInitializeSettings();
        }

        #endregion

        #region [ Properties ]

        public string[] Args { get; set; }

        #endregion

        #region [ Initializers ]

        private void DoInitializeLocalization()
        {
            NLanguageResourcePoolManager.Initialize(new AgentResourcePoolProvider());
        }

        private void DoInitializeSettings()
        {
            tempSettings = new AgentSettings();

            #region LoadSettings
            // The second argument is the fallback value, here 60; the assignment replaces the 30
            // set by the AgentSettings constructor.
            tempSettings.ServiceKeepAliveTimer = NAppSettings.ReadSetting("ServiceKeepAliveTimer", (byte)60);
            // This new object replaces the trace settings built by the AgentSettings constructor,
            // so its EventLogSourceName is not carried over.
            tempSettings.TraceSettings = new NTraceSettings
            {
                AutoFlush = NAppSettings.ReadSetting("ntrace.autoflush", false),
                EnableEventLog = NAppSettings.ReadSetting("ntrace.enableeventlog", false),
                EnableConsoleLog = NAppSettings.ReadSetting("ntrace.enableconsolelog", false),
                EnableFileLog = NAppSettings.ReadSetting("ntrace.enablefilelog", false),
                TraceLevel = (NTraceLevel)NAppSettings.ReadSetting("ntrace.level", 0),
                FileLogPath = NAppSettings.ReadSetting("ntrace.logfilepath", @"Logs\log.txt"),
                FileMaxSize = NAppSettings.ReadSetting("ntrace.filemaxsize", 10),
                FileMaxCount = NAppSettings.ReadSetting("ntrace.filemaxcount", 10)
            };
            #endregion

            #region PopulateSettingsToTraceBaseInstance
            // The static root path and settings are assigned before Configure is called on the
            // shared NTrace instance.
            NTraceBase<NTraceMsgPack, NTrace>.RootPath = AppDomain.CurrentDomain.BaseDirectory;
            NTraceBase<NTraceMsgPack, NTrace>.TraceSettings = tempSettings.TraceSettings;
            NSingleton<NTrace>.Instance().Configure(true);
            #endregion
        }

        #endregion

        #region [ INWcfServiceStarter Implementations ]

        public bool IsStarted()
        {
            // An unassigned service counts as not started, so this is safe before the first Start
            // and after Stop.
            return agentService.Assigned() && agentService.IsStarted();
        }

        /// <summary>
        /// The setter ignores assignments, so the name stays fixed.
        /// </summary>
        public string ServiceName { get => "Agent Service"; set { } }

        public bool Start()
        {
            if (IsStarted()) return true;

            // tempSettings is assigned by reference, so every AgentService created here shares one
            // settings object.
            agentService = new AgentService { Settings = tempSettings };
            agentService.Start();

            // Returns the real state rather than true, so a start that leaves the service
            // unstarted reports false.
            return IsStarted();
        }

        public void Stop()
        {
            if (!IsStarted()) return;
            try
            {
                agentService.Dispose();
            }
            finally
            {
                // The field is cleared even if Dispose throws, so IsStarted reports false
                // afterwards.
                agentService = null;
            }
        }

        #endregion
    }
}
