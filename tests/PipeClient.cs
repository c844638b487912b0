/*
 * Connects to one of the agent's named pipes, found by a prefix plus the public key token of the
 * agent's assembly, and trades newline-ended text with it. Ask sends one line and parses the reply
 * line as an NAgentResponse, and Register builds that line as JSON from a PID, a process type and
 * a timeout. Disposing the client closes the pipe.
 */
using System;
using System.IO;
using System.IO.Pipes;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Utils.Serialization;
using ZENMETRA.Services.Agent.Service;
using ZENMETRA.Services.Agent.Types.Result;

namespace ZENMETRA.Services.Agent.Tests
{
    /// <summary>A desktop program's side of one of the agent's pipes: one line a message.</summary>
    internal sealed class PipeClient : IDisposable
    {
        private readonly NamedPipeClientStream stream;
        private readonly StreamReader reader;
        private readonly StreamWriter writer;

        public PipeClient(string prefix, int connectTimeoutMs = 5000)
        {
            var name = prefix + typeof(AgentServiceStarter).Assembly.GetPublicKeyTokenStr();
            stream = new NamedPipeClientStream(".", name, PipeDirection.InOut);
            // Throws TimeoutException when no server takes the connection in time; the Stop test
            // relies on this.
            stream.Connect(connectTimeoutMs);
            reader = new StreamReader(stream);
            writer = new StreamWriter(stream) { AutoFlush = true };
        }

        public void Send(string line)
        {
            writer.WriteLine(line);
        }

        public string ReadLine()
        {
            // Gives null once the agent closes its end, which the heartbeat tests read as the
            // agent dropping the connection.
            return reader.ReadLine();
        }

        public NAgentResponse Ask(string line)
        {
            Send(line);
            return NSerializer.JSONSimple.Deserialize<NAgentResponse>(ReadLine());
        }

        public NAgentResponse Register(int pid, object processType, int timeoutSecs)
        {
            // ProcessType is an object so that a test can send a member name or a bare number such
            // as 7.
            return Ask(NSerializer.JSONSimple.Serialize(new { ProcessID = pid, ProcessType = processType, AgentKillProcessTimeoutSecs = timeoutSecs }));
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
