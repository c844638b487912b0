/*
 * Runs the agent's pipe jobs end to end: xUnit makes a new instance for each test, so each test
 * gets its own started AgentServiceStarter and a `sleep 60` child process as the watched program,
 * and Dispose stops the agent and kills the child if it still runs. Clients register on the
 * HeartBeatReg_ pipe and beat on the HeartBeat_ pipe. A null ReadLine on a heartbeat connection
 * means the agent closed it because it does not list that PID. Tests run one at a time because
 * each one starts an agent on the same pipe names.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Services.Agent.Service;
using ZENMETRA.Services.Agent.Types.Result;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZENMETRA.Services.Agent.Tests
{
    /// <summary>The pipe jobs against an agent started as the console run starts it, watching a `sleep`.</summary>
    public class PipeJobTests : IDisposable
    {
        private readonly AgentServiceStarter agent = new AgentServiceStarter();
        /// <summary>
        /// Sixty seconds outlasts the longest wait in any test, so an exit before then is the
        /// agent's kill.
        /// </summary>
        private readonly Process watched = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });

        public PipeJobTests()
        {
            Assert.True(agent.Start());
        }

        public void Dispose()
        {
            agent.Stop();
            if (!watched.HasExited)
                watched.Kill();
        }

        private static void AssertError(NAgentResponse response, string text)
        {
            Assert.Equal(NServiceCallStatus.Error, response.Status);
            Assert.Contains(text, response.StatusText);
        }

        private void BeatFor(TimeSpan span)
        {
            using (var beat = new PipeClient("HeartBeat_"))
            {
                // One beat every 300 ms, so over 2.5 s about nine beats arrive, each well inside a
                // one-second kill timeout.
                for (var end = DateTime.UtcNow + span; DateTime.UtcNow < end; Thread.Sleep(300))
                    beat.Send(watched.Id.ToString());
            }
        }

        [Fact]
        public void Register_AnswersOkForARunningProcess()
        {
            using (var client = new PipeClient("HeartBeatReg_"))
                Assert.Equal(NServiceCallStatus.OK, client.Register(watched.Id, "WindowsTerminalApp", 30).Status);
        }

        [Fact]
        public void Register_RefusesWhatItCannotWatch_WithItsResourceText()
        {
            // `true` exits at once, so after WaitForExit its PID names no running process.
            var gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            gone.WaitForExit();
            using (var client = new PipeClient("HeartBeatReg_"))
            {
                // Text that is not JSON of a registration gets the unhandled data type answer.
                AssertError(client.Ask("not a registration"), "Unhandled DataType is processed");
                // PID 0 fails IsValid, which needs ProcessID above 0.
                AssertError(client.Register(0, "WindowsDesktopApp", 30), "Error occurred while registering PIDs");
                // 7 names no NProcessType member, since only 1 and 2 are defined.
                AssertError(client.Register(watched.Id, 7, 30), "Only Desktop Apps Can be Terminated");
                AssertError(client.Register(gone.Id, "WindowsDesktopApp", 30), "Error occured while adding PID to TerminationList");
                Assert.Equal(NServiceCallStatus.OK, client.Register(watched.Id, "WindowsDesktopApp", 30).Status);
                AssertError(client.Register(watched.Id, "WindowsDesktopApp", 30), "PID " + watched.Id + " is already registered");
                using (var other = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
                {
                    // The connection already holds watched's registration, so a second PID is
                    // refused with a message naming the first; with a 1 s timeout that is never
                    // armed, the other process is still alive 2.5 s later.
                    AssertError(client.Register(other.Id, "WindowsDesktopApp", 1), "PID " + watched.Id + " is already registered");
                    Assert.False(other.WaitForExit(2500));
                    other.Kill();
                }
            }
        }

        [Fact]
        public void Heartbeat_KeepsARegisteredProcessAlive_AndClosesAnUnknownPid()
        {
            using (var client = new PipeClient("HeartBeatReg_"))
            {
                // The registering client stays open while beating, so the registration holds; 2.5
                // s of beats outlasts the 1 s timeout.
                Assert.Equal(NServiceCallStatus.OK, client.Register(watched.Id, "WindowsDesktopApp", 1).Status);
                BeatFor(TimeSpan.FromSeconds(2.5));
                Assert.False(watched.HasExited);
            }
            using (var stranger = new PipeClient("HeartBeat_"))
            {
                // 999999 is taken to be no registered PID, so the agent closes this connection
                // without replying.
                stranger.Send("999999");
                Assert.Null(stranger.ReadLine());
            }
        }

        [Fact]
        public void AutoTermination_KillsASilentProcess_WhichLeavesTheList()
        {
            using (var client = new PipeClient("HeartBeatReg_"))
            {
                Assert.Equal(NServiceCallStatus.OK, client.Register(watched.Id, "WindowsDesktopApp", 1).Status);
                // No beats are sent, so with a 1 s timeout the agent kills the process within the
                // 5 s allowed.
                Assert.True(watched.WaitForExit(5000));
                // Gives the agent time to drop the killed PID before the heartbeat checks that it
                // no longer listed.
                Thread.Sleep(500);
                using (var beat = new PipeClient("HeartBeat_"))
                {
                    beat.Send(watched.Id.ToString());
                    Assert.Null(beat.ReadLine());
                }
            }
        }

        [Fact]
        public void Unregister_WhenTheClientGoes_LeavesTheProcessAliveAndUnlisted()
        {
            // Disposing right after registering closes the pipe, which ends the registration
            // before the 1 s timeout can fire.
            using (var client = new PipeClient("HeartBeatReg_"))
                Assert.Equal(NServiceCallStatus.OK, client.Register(watched.Id, "WindowsDesktopApp", 1).Status);
            Thread.Sleep(2500);
            Assert.False(watched.HasExited);
            using (var again = new PipeClient("HeartBeatReg_"))
                Assert.Equal(NServiceCallStatus.OK, again.Register(watched.Id, "WindowsDesktopApp", 30).Status);
        }

        [Fact]
        public void Stop_ClosesThePipes_AndANewStartAnswersAgain()
        {
            agent.Stop();
            // With the agent stopped, nothing serves the pipe, so connecting fails within 500 ms.
            Assert.Throws<TimeoutException>(() => new PipeClient("HeartBeatReg_", 500));
            Assert.True(agent.Start());
            using (var client = new PipeClient("HeartBeatReg_"))
                Assert.Equal(NServiceCallStatus.OK, client.Register(watched.Id, "WindowsDesktopApp", 30).Status);
        }
    }
}
