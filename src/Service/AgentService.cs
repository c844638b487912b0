/*
 * Owns a ProcessKiller for the agent's lifetime: Start creates and starts one, and Stop stops it.
 * The isStarted flag makes repeated calls to either do nothing. Dispose and the finalizer both go
 * through Internal_Dispose, which stops the service and drops the ProcessKiller reference even if
 * stopping throws.
 */
using System;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Services.Agent.Core.Termination;
using ZENMETRA.Services.Agent.Settings;

namespace ZENMETRA.Services.Agent.Service
{
    internal class AgentService : IDisposable
    {
        private bool isStarted;
        private ProcessKiller procKiller;

        public AgentService()
        {
            Settings = new AgentSettings();
        }

        public bool IsStarted()
        {
            return isStarted;
        }

        public void Start()
        {
            if (isStarted)
                return;

            //Step 01 - ProcKiller Servisi çalışmaya başlıyor ...
            procKiller = new ProcessKiller();
            procKiller.Start();

            // The flag is set only after procKiller.Start returns, so if that throws the service
            // still reports not started.
            isStarted = true;
        }

        public void Stop(bool fromDestructor)
        {
            if (!isStarted)
                return;

            //Step 01 - ProcKiller Servisi kapatılıyor ...
            if (procKiller.Assigned())
                procKiller.Stop(fromDestructor);

            isStarted = false;
        }

        public AgentSettings Settings { get; set; }

        private void Internal_Dispose(bool fromDestructor)
        {
            try
            {
                Stop(fromDestructor);
            }
            finally
            {
                procKiller = null;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Internal_Dispose(false);
            // Once Dispose has stopped the service, the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        #endregion

        ~AgentService()
        {
            Internal_Dispose(true);
        }
    }
}
