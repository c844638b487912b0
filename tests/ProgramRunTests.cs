/*
 * Runs the agent executable as a child process in three ways: under mono with /console, under
 * mono-service, and from a copied folder with file logging switched on. It also checks the
 * installer's service name and description. The nested Run class starts the process, collects its
 * output lines in the background, and lets a test wait for a text or for exit. Each process test
 * first waits for the start message, then triggers a stop, and then waits for exit.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Xunit;
using ZENMETRA.Services.Agent.Service;

namespace ZENMETRA.Services.Agent.Tests
{
    /// <summary>The program as a user starts it: under mono with /console, under mono-service, installed.</summary>
    public class ProgramRunTests
    {
        /// <summary>
        /// Resolved against the test output folder, so the agent executable and its config must be
        /// copied there.
        /// </summary>
        private static readonly string AgentExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZENMETRA.Services.Agent.exe");

        private sealed class Run : IDisposable
        {
            /// <summary>
            /// Uses a concurrent queue because output lines arrive on a background thread while
            /// WaitFor reads the queue from the test thread.
            /// </summary>
            private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

            public Run(string fileName, string arguments)
            {
                var info = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                Process = Process.Start(info);
                // A null Data signals end of stream, so it is not queued. The handler is attached
                // before BeginOutputReadLine, so no line is missed.
                Process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
                Process.BeginOutputReadLine();
            }

            public Process Process { get; }

            public void WaitFor(string text)
            {
                // Polls every 100 ms for up to 30 seconds. On timeout, the assertion fails and
                // lists every line captured so far.
                for (var end = DateTime.UtcNow.AddSeconds(30); !lines.Any(line => line.Contains(text)); Thread.Sleep(100))
                    Assert.True(DateTime.UtcNow < end, "no line with '" + text + "' in:\n" + string.Join("\n", lines));
            }

            public void WaitForExit()
            {
                // The timed wait fails the test after 15 seconds. The untimed wait that follows
                // also waits for the redirected output to drain, so shutdown messages are queued
                // before the next WaitFor.
                Assert.True(Process.WaitForExit(15000));
                Process.WaitForExit();
            }

            public void Dispose()
            {
                // Kills a process that is still running, so a failed assertion does not leave an
                // agent behind.
                if (!Process.HasExited)
                    Process.Kill();
            }
        }

        [Fact]
        public void Console_StartsBothPipes_AndEnterStopsIt()
        {
            using (var run = new Run("mono", "\"" + AgentExe + "\" /console"))
            {
                run.WaitFor("Process Killer started");
                // Both pipe clients stay open until the empty line, which stops a console run, has
                // been written.
                using (new PipeClient("HeartBeatReg_"))
                using (new PipeClient("HeartBeat_"))
                    run.Process.StandardInput.WriteLine();
                run.WaitForExit();
                run.WaitFor("Process Killer stopped");
            }
        }

        [Fact]
        public void Service_StartsUnderMonoService_AndSigtermStopsIt()
        {
            // Each run gets a unique lock file, so mono-service does not find a lock left by
            // another run.
            var lockFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lock");
            using (var run = new Run("mono-service", "--no-daemon -l:" + lockFile + " \"" + AgentExe + "\""))
            {
                run.WaitFor("Process Killer started");
                using (new PipeClient("HeartBeatReg_"))
                    Process.Start("kill", "-TERM " + run.Process.Id).WaitForExit();
                run.WaitForExit();
                run.WaitFor("Process Killer stopped");
            }
        }

        [Fact]
        public void Installer_CarriesTheServiceNameAndDescription()
        {
            var installer = new AgentWindowsServiceInstaller().Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("ContosoServicesAgentLight", installer.ServiceName);
            Assert.Equal("Contoso Services Agent (Light)", installer.Description);
        }

        [Fact]
        public void Trace_WithFileLogOn_WritesTheLogPathUnderTheExeFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var from = Path.GetDirectoryName(AgentExe);
            // The copied folder holds only these three files plus the edited config, so the log is
            // written under this folder.
            foreach (var file in new[] { "ZENMETRA.Services.Agent.exe", "ZENMETRA.Framework.Stubs.dll", "Newtonsoft.Json.dll" })
                File.Copy(Path.Combine(from, file), Path.Combine(folder, file));
            var exe = Path.Combine(folder, "ZENMETRA.Services.Agent.exe");
            File.WriteAllText(exe + ".config", File.ReadAllText(AgentExe + ".config")
                .Replace("\"ntrace.enablefilelog\" value=\"false\"", "\"ntrace.enablefilelog\" value=\"true\""));

            using (var run = new Run("mono", "\"" + exe + "\" /console"))
            {
                run.WaitFor("Process Killer started");
                // Closing standard input also ends the console run, as the exit wait that follows
                // requires.
                run.Process.StandardInput.Close();
                run.WaitForExit();
            }

            // The log is read only after the process has exited, so the stop message is present.
            var log = File.ReadAllText(Path.Combine(folder, "Logs", "log.txt"));
            Assert.Contains("Process Killer started", log);
            Assert.Contains("Process Killer stopped", log);
        }
    }
}
