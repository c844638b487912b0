// Stands in for the NamedPipeWrapper library, which no package registry here serves: the members
// the agent calls, over System.IO.Pipes. A message is one line of UTF-8 text.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace NamedPipeWrapper
{
    public delegate void ConnectionEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection);

    public delegate void ConnectionMessageEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection, TRead message);

    /// <summary>One client of a server, read on its own thread.</summary>
    public class NamedPipeConnection<TRead, TWrite>
    {
        private readonly NamedPipeServerStream stream;
        private readonly StreamWriter writer;

        internal NamedPipeConnection(int id, NamedPipeServerStream stream)
        {
            Id = id;
            this.stream = stream;
            writer = new StreamWriter(stream, new UTF8Encoding(false));
        }

        public int Id { get; }

        /// <summary>A client that has gone takes no message; its reader reports it.</summary>
        public void PushMessage(TWrite message)
        {
            try
            {
                lock (writer)
                {
                    // Writes on the caller's thread under a lock; the NamedPipeWrapper library
                    // instead queues each message and writes it from the connection's own worker
                    // thread.
                    writer.WriteLine(message);
                    writer.Flush();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
        }

        public void Close()
        {
            stream.Dispose();
        }

        internal void Read(Action<TRead> onMessage)
        {
            try
            {
                var reader = new StreamReader(stream, Encoding.UTF8);
                string line;
                // Each line is cast straight to TRead, so only string messages work here; the
                // library instead deserializes any serializable object with BinaryFormatter.
                while ((line = reader.ReadLine()) != null)
                    onMessage((TRead)(object)line);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
            finally
            {
                stream.Dispose();
            }
        }
    }

    /// <summary>Takes any number of clients at once, each a connection with its own Id.</summary>
    public class NamedPipeServer<T>
    {
        private readonly string pipeName;
        private readonly object sync = new object();
        private readonly ConcurrentDictionary<int, NamedPipeConnection<T, T>> connections = new ConcurrentDictionary<int, NamedPipeConnection<T, T>>();
        private NamedPipeServerStream waiting;
        private bool listening;
        private int lastId;

        public NamedPipeServer(string pipeName)
        {
            this.pipeName = pipeName;
        }

        public event ConnectionEventHandler<T, T> ClientConnected;

        public event ConnectionEventHandler<T, T> ClientDisconnected;

        public event ConnectionMessageEventHandler<T, T> ClientMessage;

        public void Start()
        {
            lock (sync)
                listening = true;
            new Thread(Listen) { IsBackground = true, Name = pipeName }.Start();
        }

        /// <summary>Ends listening and every connection.</summary>
        public void Stop()
        {
            lock (sync)
            {
                listening = false;
                waiting?.Dispose();
            }
            foreach (var connection in connections.Values)
                connection.Close();
        }

        private void Listen()
        {
            while (true)
            {
                // Every client connects to this one pipe name; the library instead hands each
                // client a fresh data pipe name over a handshake pipe.
                var stream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                lock (sync)
                {
                    if (!listening)
                    {
                        stream.Dispose();
                        return;
                    }
                    waiting = stream;
                }
                try
                {
                    stream.WaitForConnection();
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    stream.Dispose();
                    continue;
                }
                var connection = new NamedPipeConnection<T, T>(Interlocked.Increment(ref lastId), stream);
                connections[connection.Id] = connection;
                lock (sync)
                {
                    if (!listening)
                        connection.Close();
                }
                ClientConnected?.Invoke(connection);
                new Thread(() => Serve(connection)) { IsBackground = true, Name = pipeName + "#" + connection.Id }.Start();
            }
        }

        private void Serve(NamedPipeConnection<T, T> connection)
        {
            connection.Read(message => ClientMessage?.Invoke(connection, message));
            connections.TryRemove(connection.Id, out _);
            ClientDisconnected?.Invoke(connection);
        }
    }
}
