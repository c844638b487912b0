/*
 * Watches registered desktop or terminal processes and kills any that stop sending heartbeats
 * within their configured timeout. A registration named pipe receives one JSON
 * ProcessHeartBeatRegistration per client connection. A valid registration becomes a
 * ProcessInfoTimer, stored in procConnList under that connection's id, and the client gets a
 * serialized NAgentResponse back. A second pipe receives a process ID as text, and each match
 * resets that entry's LastActivity and restarts its timer. When a timer elapses with no recent
 * heartbeat, the process is killed and its entry removed; a registration client disconnecting, or
 * a call to Stop, also removes and disposes entries.
 */
using ZENMETRA.Common;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Utils.Serialization;
using ZENMETRA.Health.Types.Process;
using ZENMETRA.Monitoring.Types;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Services.Agent.Resource;
using ZENMETRA.Services.Agent.Types.Result;
using NamedPipeWrapper;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace ZENMETRA.Services.Agent.Core.Termination
{
    internal class ProcessKiller
    {
        // Variables...
        private ConcurrentDictionary<int, ProcessInfoTimer> procConnList = new ConcurrentDictionary<int, ProcessInfoTimer>();
        private ProcessHeartBeat heartBeat;
        private NamedPipeServer<string> pipeHeartBeatReg;
        /// <summary>
        /// Guards Start and Stop against repeated calls; it is set only after every startup step
        /// has succeeded.
        /// </summary>
        private bool isStarted = false;

        // Methods...
        private string HeartBeatRegPipeName()
        {
            // The suffix comes from the executing assembly's public key token, so the pipe name
            // changes with the signing key and a client must build the same name to connect.
            return "HeartBeatReg_" + Assembly.GetExecutingAssembly().GetPublicKeyTokenStr();
        }
        private string HeartBeatPipeName()
        {
            // Uses the same suffix as the registration pipe, so both pipe names change together.
            return "HeartBeat_" + Assembly.GetExecutingAssembly().GetPublicKeyTokenStr();
        }

        /// <summary>
        /// Linear scan over a snapshot of the keys, so an entry removed concurrently is skipped by
        /// the failed TryGetValue instead of breaking the loop; returns the first match, or null.
        /// </summary>
        private ProcessInfoTimer FindRegisteredProcessByID(int PID)
        {
            foreach (var connectionID in procConnList.Keys.ToList())
            {
                ProcessInfoTimer proc = null;

                if (procConnList.TryGetValue(connectionID, out proc))
                {
                    if (proc.ProcReg.ProcessID == PID)
                    {
                        return proc;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same scan as FindRegisteredProcessByID but returns the key, which the timer uses to
        /// remove its own entry after a kill.
        /// </summary>
        private int? FindConnectionByPID(int PID)
        {
            foreach (var connectionID in procConnList.Keys.ToList())
            {
                ProcessInfoTimer proc = null;

                if (procConnList.TryGetValue(connectionID, out proc))
                {
                    if (proc.ProcReg.ProcessID == PID)
                    {
                        return connectionID;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns false with a translated message in errorMsg for a wrong process type, a
        /// duplicate, or any exception. The ProcessInfoTimer constructor throws when the process is
        /// not running or the timeout gives an invalid interval, and that lands in the catch below.
        /// </summary>
        private bool TryAddProcess(int connectionID, ProcessHeartBeatRegistration procReg, out string errorMsg)
        {
            errorMsg = string.Empty;
            try
            {
                // Only the two Windows app types are accepted; any other type is refused before
                // any lookup.
                if (procReg.ProcessType != NProcessType.WindowsDesktopApp 
                    && 
                    procReg.ProcessType != NProcessType.WindowsTerminalApp)
                {
                    errorMsg = AgentResources.OnlyDesktopAppsCanBeKilled.Translate().Value;
                    return false;
                }

                ProcessInfoTimer procInfo = FindRegisteredProcessByID(procReg.ProcessID);

                // Rejects the registration when the PID is already watched under any connection,
                // or when this connection already has an entry; in the second case the out
                // parameter holds that existing entry, so the message shows its PID.
                if (procInfo.Assigned() || procConnList.TryGetValue(connectionID, out procInfo))
                {
                    errorMsg = AgentResources.PIDIsAlreadyRegistered.Translate(true, procInfo.ProcReg.ProcessID).Value;
                    return false;
                }

                // The update delegate keeps the stored value, so if another thread added this key
                // first, its entry wins.
                procConnList.AddOrUpdate(connectionID, new ProcessInfoTimer(this, procReg),
                          (key, value) => value);

                NTrace.Instance().Info("Registration : " + connectionID + " - Timeout : " + procReg.AgentKillProcessTimeoutSecs);
                return true;
            }
            catch (Exception ex)
            {
                // Reached mainly when the ProcessInfoTimer constructor throws, for example for a
                // PID that is no longer running.
                errorMsg = AgentResources.ErrorAddingPIDtoTerminList.Translate(true, procReg.ProcessID).Value;
                NTrace.Instance().Error(errorMsg, ex);
                return false;
            }
        }

        /// <summary>
        /// Runs on the thread pool and returns true when nothing is stored for the id or when an
        /// entry was removed; it returns false when TryRemove fails. The removed entry is disposed,
        /// which stops its timer so the process is no longer watched.
        /// </summary>
        private async Task<bool> TryRemoveConnection(int connectionID)
        {
            return await Task.Run(() =>
            {
                if (!procConnList.ContainsKey(connectionID))
                {
                    return true;
                }

                ProcessInfoTimer proc = null;

                var result = procConnList.TryRemove(connectionID, out proc)
                    && proc.Assigned();

                if (result)
                {
                    proc.Dispose();
                }

                return result;
            });
        }

        /// <summary>
        /// Every reply on the registration pipe goes through here as a JSON-serialized
        /// NAgentResponse pushed back on the same connection.
        /// </summary>
        private static void SendResult(NamedPipeConnection<string, string> connection, NServiceCallStatus status, string message)
        {
            var result = new NAgentResponse(status, message);
            connection.PushMessage(NSerializer.JSONSimple.Serialize(result));
        }

        private void SendUnAcknowledged(NamedPipeConnection<string, string> connection, string message)
        {
            SendResult(connection, NServiceCallStatus.Error, message);
        }

        private void SendAcknowledgement(NamedPipeConnection<string, string> connection)
        {
            SendResult(connection, NServiceCallStatus.OK, string.Empty);
        }

        private void HandleProcessRegistrationError(NamedPipeConnection<string, string> connection,
            ProcessHeartBeatRegistration registrationData)
        {
            SendResult(connection, NServiceCallStatus.Error, AgentResources.ErrorPIDReg.Translate(true, registrationData.ProcessID).Value);
        }

        private void HandleUnknownData(NamedPipeConnection<string, string> connection)
        {
            // A new GUID is formatted into each message, so no two such replies carry the same
            // text.
            SendResult(connection, NServiceCallStatus.Error, AgentResources.UnknownDataSkippedProcessing.Translate(true, Guid.NewGuid()).Value);
        }

        public bool IsStarted()
        {
            // Both conditions must hold because Stop clears the pipe field in its finally block
            // even when it throws before resetting isStarted.
            return pipeHeartBeatReg.Assigned() && isStarted;
        }

        /// <summary>
        /// Handlers are attached before the registration pipe starts, so no connection events are
        /// missed. The heartbeat pipe starts afterwards, and isStarted is set last, so a throw
        /// leaves the killer marked as not started and Start can run again.
        /// </summary>
        public void Start()
        {
            if (isStarted)
            {
                return;
            }

            NTrace.Instance().Info(AgentResources.StartingProcessKiller.Translate());

            pipeHeartBeatReg = new NamedPipeServer<string>(HeartBeatRegPipeName());
            pipeHeartBeatReg.ClientConnected += connection =>
            {
                NTrace.Instance().Info(AgentResources.ClientConnected.Translate(true, connection.Id));
            };
            // Dropping the registration connection removes and disposes its entry, so a client has
            // to keep that connection open for its process to stay watched.
            pipeHeartBeatReg.ClientDisconnected += async connection =>
            {
                var result = await TryRemoveConnection(connection.Id);
                if (!result)
                {
                    NTrace.Instance().Info(AgentResources.ConNotRemovedFromAutoTermList.Translate(true, connection.Id));
                }
            };
            // Expects one JSON registration per message. A null result from deserializing gets an
            // unknown-data reply and an invalid one a registration error; otherwise TryAddProcess
            // decides between an acknowledgement and an error carrying its message.
            pipeHeartBeatReg.ClientMessage += (connection, message) =>
            {
                var registrationData = NSerializer.JSONSimple.Deserialize<ProcessHeartBeatRegistration>(message);

                if (registrationData.NotAssigned())
                {
                    HandleUnknownData(connection);
                }
                else
                {
                    if (!registrationData.IsValid())
                    {
                        HandleProcessRegistrationError(connection, registrationData);
                    }
                    else
                    {
                        string errorMsg = string.Empty;
                        if (TryAddProcess(connection.Id, registrationData, out errorMsg))
                        {
                            SendAcknowledgement(connection);
                        }
                        else
                        {
                            SendUnAcknowledged(connection, errorMsg);
                        }
                    }
                }
            };

            pipeHeartBeatReg.Start();

            heartBeat = new ProcessHeartBeat(this);
            heartBeat.Start();

            NTrace.Instance().Info(AgentResources.ProcessKillerStarted.Translate());
            isStarted = true;
        }

        /// <summary>
        /// With fromDestructor true, the registration pipe is not stopped, only dropped. Entries
        /// are disposed before the dictionary is cleared so their timers are stopped, and the
        /// finally block nulls both fields even if a step throws.
        /// </summary>
        public void Stop(bool fromDestructor)
        {
            if (!isStarted)
            {
                return;
            }

            try
            {
                NTrace.Instance().Info(AgentResources.StoppingProcessKiller.Translate());

                if (!fromDestructor && pipeHeartBeatReg.Assigned())
                {
                    pipeHeartBeatReg.Stop();
                }

                if (heartBeat.Assigned())
                {
                    heartBeat.Stop();
                }

                procConnList.Values.ToList().ForEach(pit => pit.Dispose());

                procConnList.Clear();

                NTrace.Instance().Info(AgentResources.ProcessKillerStopped.Translate());
                isStarted = false;
            }
            finally
            {
                heartBeat = null;
                pipeHeartBeatReg = null;
            }
        }

        /// <summary>
        /// Listens on the heartbeat pipe and turns each message into a LastActivity update on the
        /// matching entry of the owning ProcessKiller.
        /// </summary>
        private class ProcessHeartBeat
        {
            private NamedPipeServer<string> pipeHeartBeat;
            ProcessKiller fOwner;

            public ProcessHeartBeat(ProcessKiller owner)
            {
                if (owner.NotAssigned())
                {
                    throw new ArgumentNullException("owner");
                }

                fOwner = owner;

                pipeHeartBeat = new NamedPipeServer<string>(owner.HeartBeatPipeName());
                pipeHeartBeat.ClientMessage += pipeHeartBeat_ClientMessage;
            }

            /// <summary>
            /// The message must be the decimal PID. A non-numeric one throws in Convert.ToInt32 and
            /// is only logged, while a PID that is not registered closes the sending connection.
            /// </summary>
            private void pipeHeartBeat_ClientMessage(NamedPipeConnection<string, string> connection, string message)
            {
                try
                {
                    int PID = Convert.ToInt32(message);

                    ProcessInfoTimer pit = fOwner.FindRegisteredProcessByID(PID);
                    if (pit.NotAssigned())
                    {
                        NTrace.Instance().Info(AgentResources.ClosingAppTermConnection.Translate(true, connection.Id));
                        connection.Close();
                        return;
                    }

                    NTrace.Instance().Info("Heart Beat Message : " + message + " (" + DateTimeOffset.Now.ToString() + ")");
                    // Setting LastActivity also restarts the entry's timer, so the next check
                    // comes one full timeout after this heartbeat.
                    pit.LastActivity = DateTimeOffset.Now;
                }
                catch (Exception ex)
                {
                    NTrace.Instance().Error(AgentResources.ErrorProcMsgFromAppTermConnection.Translate(true, connection.Id), ex);
                }
            }

            public void Start()
            {
                if (pipeHeartBeat.Assigned())
                {
                    pipeHeartBeat.Start();
                }
            }

            public void Stop()
            {
                if (pipeHeartBeat.Assigned())
                {
                    pipeHeartBeat.Stop();
                }
            }
        }

        /// <summary>
        /// Holds one watched process: its registration, its Process handle and a repeating timer
        /// whose interval equals the timeout.
        /// </summary>
        private class ProcessInfoTimer : IDisposable
        {
            // Properties...
            public Process BoundProcess
            {
                get;
                private set;
            }

            public ProcessHeartBeatRegistration ProcReg
            {
                get;
                private set;
            }

            public System.Timers.Timer Timer
            {
                get;
                private set;
            }

            /// <summary>
            /// The setter stops the timer, stores the time and restarts it under the write lock, so
            /// the interval is measured from the latest heartbeat. Until the first heartbeat the
            /// backing field is default(DateTimeOffset), so the first tick always exceeds the
            /// timeout: with 30 seconds and no heartbeat, the process is killed about 30 seconds
            /// after registration.
            /// </summary>
            public DateTimeOffset LastActivity
            {
                get
                {
                    try
                    {
                        lastActivityLocker.EnterReadLock();
                        return fLastActivity;
                    }
                    finally
                    {
                        lastActivityLocker.ExitReadLock();
                    }
                }
                set
                {
                    try
                    {
                        lastActivityLocker.EnterWriteLock();
                        Timer.Stop();
                        fLastActivity = value;
                    }
                    finally
                    {
                        // Restarts the timer even when a step above threw; the write lock is
                        // released only if it was actually taken.
                        if (!Timer.Enabled)
                        {
                            Timer.Start();
                        }

                        if (lastActivityLocker.IsWriteLockHeld)
                        {
                            lastActivityLocker.ExitWriteLock();
                        }
                    }
                }
            }

            // Variables...
            private System.DateTimeOffset fLastActivity;
            private ProcessKiller fProcKiller;
            private System.Threading.ReaderWriterLockSlim lastActivityLocker = new System.Threading.ReaderWriterLockSlim();

            // Methods...
            public ProcessInfoTimer(ProcessKiller procKiller, ProcessHeartBeatRegistration procReg)
            {
                fProcKiller = procKiller;

                ProcReg = procReg;

                // Throws if the process is not running, so construction fails instead of producing
                // an entry without a live process.
                DetectProcess(procReg);

                // The timer is created and started only after the process check succeeds.
                InitializeTimer(procReg);
            }

            private void InitializeTimer(ProcessHeartBeatRegistration procReg)
            {
                NTrace.Instance().Info("Timer Initialized : " + procReg.AgentKillProcessTimeoutSecs + " Second");
                NTrace.Instance().Info("Timer Initialized : " + TimeSpan.FromSeconds(procReg.AgentKillProcessTimeoutSecs).TotalMilliseconds + " Milisecond");
                // Converts the timeout to milliseconds, e.g. 30 seconds gives 30000.
                // System.Timers.Timer rejects a non-positive interval with ArgumentException,
                // which TryAddProcess catches.
                Timer = new System.Timers.Timer(TimeSpan.FromSeconds(procReg.AgentKillProcessTimeoutSecs).TotalMilliseconds);
                // AutoReset keeps the timer ticking until a kill turns it off, so a tick that
                // finds a recent heartbeat just waits for the next one.
                Timer.AutoReset = true;
                Timer.Enabled = false;
                Timer.Elapsed += Timer_Elapsed;
                Timer.Start();
            }

            private void DetectProcess(ProcessHeartBeatRegistration procReg)
            {
                // ProcessIsRunning is checked first because GetProcessById throws for a PID that
                // does not exist.
                BoundProcess = CommonExtensions.ProcessIsRunning(procReg.ProcessID)
                    ? Process.GetProcessById(procReg.ProcessID)
                    : null;

                if (BoundProcess.NotAssigned() || BoundProcess.HasExited)
                {
                    throw new Exception(AgentResources.ProcessWithIDNotFound.Translate(true, procReg.ProcessID).Value);
                }
            }

            /// <summary>
            /// The kill happens only when the time since LastActivity is at least the timeout. With
            /// a 30 second timeout, a last heartbeat 31 seconds ago triggers it, while one 29
            /// seconds ago leaves it to the next tick.
            /// </summary>
            private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
            {
                NTrace.Instance().Info("Now : " + DateTimeOffset.Now.ToString());
                NTrace.Instance().Info("LastActivity : " + LastActivity.ToString());
                NTrace.Instance().Info("Difference : " + DateTimeOffset.Now.Subtract(LastActivity).TotalSeconds + " second");
                NTrace.Instance().Info("Process Second : " + ProcReg.AgentKillProcessTimeoutSecs);
                if (DateTimeOffset.Now.Subtract(LastActivity).TotalSeconds >= ProcReg.AgentKillProcessTimeoutSecs)
                {
                    try
                    {
                        NTrace.Instance().Info("Process Kill..");
                        // The timer is stopped and AutoReset cleared before the kill, so no later
                        // tick tries to kill the same process.
                        Timer.Stop();
                        Timer.AutoReset = false;
                        NTrace.Instance().Info(AgentResources.KillingPID.Translate(true, ProcReg.ProcessID));
                        BoundProcess.Kill();
                        NTrace.Instance().Info(AgentResources.PIDTerminated.Translate(true, ProcReg.ProcessID));
                    }
                    catch (Exception ex)
                    {
                        NTrace.Instance().Error(AgentResources.ErrorWhileKillingPID.Translate(true, ProcReg.ProcessID), ex);
                    }
                    finally
                    {
                        // The entry is removed whether or not Kill succeeded, and removal disposes
                        // this instance, releasing its timer and process handle. The returned task
                        // is not awaited.
                        int? conID = fProcKiller.FindConnectionByPID(ProcReg.ProcessID);

                        if (conID.Assigned())
                        {
                            fProcKiller.TryRemoveConnection(conID.Value);
                        }

                    }
                }
            }

            #region IDisposable
            /// <summary>
            /// Shared by Dispose and the finalizer; each resource is checked before use and both
            /// properties are nulled afterwards, so a second call does nothing.
            /// </summary>
            private void Internal_Dispose()
            {
                try
                {
                    if (Timer.Assigned())
                    {
                        Timer.Stop();
                        Timer.Dispose();
                    }

                    if (BoundProcess.Assigned())
                    {
                        BoundProcess.Dispose();
                    }
                }
                finally
                {
                    BoundProcess = null;
                    Timer = null;
                }
            }

            public void Dispose()
            {
                // This object will be cleaned up by the Dispose method.
                // Therefore, you should call GC.SuppressFinalize to
                // take this object off the finalization queue
                // and prevent finalization code for this object
                // from executing a second time.
                Internal_Dispose();
                GC.SuppressFinalize(this);

            }

            // Use C# destructor syntax for finalization code.
            // This destructor will run only if the Dispose method
            // does not get called.
            ~ProcessInfoTimer()
            {
                Internal_Dispose();
            }
            #endregion

        }
    }
}
