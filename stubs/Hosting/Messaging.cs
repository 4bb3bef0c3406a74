// Stand-in for the outside service-messaging library (Privobex.Messaging): the service control channel, one JSON line per message over a loopback TCP port derived from the pipe name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privobex.Diagnostics;

namespace Privobex.Messaging
{
    public abstract class ServiceMessageBase
    {
    }

    /// <summary>
    /// The control channel of a "pipe://NAME" endpoint: TCP on the loopback addresses, port
    /// 40000 + (POSIX cksum CRC of NAME's UTF-8 bytes) mod 20000, i.e. in bash
    /// <c>$((40000 + $(printf %s NAME | cksum | cut -d' ' -f1) % 20000))</c>.
    /// A request is one line <c>{"Type":"RunExecuterMessage","Body":{"Name":"Server Checker"}}</c> (Type: the message
    /// class name; Body: its properties, may be left out); the server answers one line <c>{"Ok":true,"Result":...}</c>
    /// (Result null for messages without a reply) or <c>{"Ok":false,"Error":"..."}</c>. A message the server sends
    /// (<see cref="SendMessage"/>) goes to every connected client as a line <c>{"Type":"...","Body":{...}}</c>.
    /// </summary>
    public sealed class ServiceMessenger : IDisposable
    {
        private static readonly Dictionary<int, ServiceMessenger> Servers = new Dictionary<int, ServiceMessenger>();
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
        private readonly Dictionary<string, Handler> handlers = new Dictionary<string, Handler>(StringComparer.OrdinalIgnoreCase);
        private Listening listening;

        private ServiceMessenger(string endpoint)
        {
            this.Endpoint = endpoint;
            this.Port = GetPort(endpoint);
        }

        public string Endpoint { get; }
        public int Port { get; }

        public static ServiceMessenger CreateServer(string endpoint) => new ServiceMessenger(endpoint);

        public static int GetPort(string endpoint)
        {
            const string scheme = "pipe://";
            if (endpoint == null || !endpoint.StartsWith(scheme, StringComparison.OrdinalIgnoreCase) || endpoint.Length == scheme.Length)
                throw new ArgumentException("The endpoint must be written pipe://NAME.", nameof(endpoint));
            return 40000 + (int)(PosixCksum(Encoding.UTF8.GetBytes(endpoint.Substring(scheme.Length))) % 20000);
        }

        public void AddHandler<TMessage>(Action<TMessage> handler) where TMessage : ServiceMessageBase
        {
            lock (this.handlers)
                this.handlers[typeof(TMessage).Name] = new Handler(typeof(TMessage), m => { handler((TMessage)m); return null; });
        }

        public void AddHandler<TMessage, TResult>(Func<TMessage, TResult> handler) where TMessage : ServiceMessageBase
        {
            lock (this.handlers)
                this.handlers[typeof(TMessage).Name] = new Handler(typeof(TMessage), m => handler((TMessage)m));
        }

        /// <summary>
        /// Starts serving. A server of the same endpoint in this process (a service restarting) hands over its
        /// listening sockets and connections, whose messages then go to this server's handlers; a port that another
        /// process holds makes this throw.
        /// </summary>
        public void Start()
        {
            lock (Servers)
            {
                if (Servers.TryGetValue(this.Port, out var previous) && previous.listening != null)
                {
                    this.listening = previous.listening;
                    previous.listening = null;
                }
                else
                {
                    var listening = new Listening();
                    foreach (var address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
                    {
                        var listener = new TcpListener(address, this.Port);
                        try
                        {
                            listener.Start();
                        }
                        catch (SocketException) when (address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            continue;
                        }
                        listening.Listeners.Add(listener);
                    }
                    this.listening = listening;
                    foreach (var listener in listening.Listeners)
                        Task.Run(() => AcceptLoopAsync(listener, listening, this.Port));
                }
                Servers[this.Port] = this;
            }
            Logger.Debug($"Control channel {this.Endpoint} listening on the loopback port {this.Port}.");
        }

        /// <summary>Sends the message to every connected client.</summary>
        public void SendMessage(ServiceMessageBase message)
        {
            var line = Envelope(message).ToString(Formatting.None);
            foreach (var connection in this.listening?.Current() ?? new Connection[0])
            {
                try
                {
                    connection.WriteLine(line);
                }
                catch (Exception)
                {
                    connection.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Listening listening;
            lock (Servers)
            {
                if (Servers.TryGetValue(this.Port, out var current) && current == this)
                    Servers.Remove(this.Port);
                listening = this.listening;
                this.listening = null;
            }
            if (listening != null)
            {
                foreach (var listener in listening.Listeners)
                    listener.Stop();
                foreach (var connection in listening.Current())
                    connection.Dispose();
            }
        }

        private static JObject Envelope(ServiceMessageBase message) => new JObject
        {
            ["Type"] = message.GetType().Name,
            ["Body"] = JObject.FromObject(message, JsonSerializer.Create(JsonSettings))
        };

        private static async Task AcceptLoopAsync(TcpListener listener, Listening listening, int port)
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                var connection = new Connection(tcp);
                lock (listening.Connections)
                    listening.Connections.Add(connection);
                _ = Task.Run(() => Serve(connection, listening, port));
            }
        }

        /// <summary>Answers each request line with the handlers of the server registered for the port at that moment.</summary>
        private static void Serve(Connection connection, Listening listening, int port)
        {
            try
            {
                string line;
                while ((line = connection.Reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0)
                        continue;
                    ServiceMessenger server;
                    lock (Servers)
                        Servers.TryGetValue(port, out server);
                    connection.WriteLine(server != null ? server.Handle(line) : new JObject { ["Ok"] = false, ["Error"] = "The server has stopped." }.ToString(Formatting.None));
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (listening.Connections)
                    listening.Connections.Remove(connection);
                connection.Dispose();
            }
        }

        private string Handle(string line)
        {
            JObject reply;
            try
            {
                var request = JObject.Parse(line);
                var typeName = request.Value<string>("Type") ?? throw new InvalidDataException("The message has no Type.");
                Handler handler;
                lock (this.handlers)
                    this.handlers.TryGetValue(typeName.Substring(typeName.LastIndexOf('.') + 1), out handler);
                if (handler == null)
                    throw new InvalidOperationException("No handler for message type " + typeName + ".");
                var body = request["Body"] as JObject ?? new JObject();
                var result = handler.Invoke(body.ToObject(handler.MessageType));
                reply = new JObject { ["Ok"] = true, ["Result"] = result == null ? JValue.CreateNull() : JToken.FromObject(result, JsonSerializer.Create(JsonSettings)) };
            }
            catch (Exception ex)
            {
                reply = new JObject { ["Ok"] = false, ["Error"] = ex.Message };
            }
            return reply.ToString(Formatting.None);
        }

        /// <summary>The CRC of the POSIX cksum utility (polynomial 0x04C11DB7, length appended, complemented).</summary>
        private static uint PosixCksum(byte[] data)
        {
            uint crc = 0;
            void Add(byte b)
            {
                uint c = (crc >> 24) ^ b;
                uint t = c << 24;
                for (int i = 0; i < 8; i++)
                    t = (t & 0x80000000) != 0 ? (t << 1) ^ 0x04C11DB7 : t << 1;
                crc = (crc << 8) ^ t;
            }
            foreach (var b in data)
                Add(b);
            for (long n = data.Length; n != 0; n >>= 8)
                Add((byte)(n & 0xFF));
            return ~crc;
        }

        private sealed class Handler
        {
            public Handler(Type messageType, Func<object, object> invoke)
            {
                this.MessageType = messageType;
                this.Invoke = invoke;
            }

            public Type MessageType { get; }
            public Func<object, object> Invoke { get; }
        }

        /// <summary>The listening sockets of a port and its open connections; handed from server to server on restart.</summary>
        private sealed class Listening
        {
            public List<TcpListener> Listeners { get; } = new List<TcpListener>();
            public List<Connection> Connections { get; } = new List<Connection>();

            public Connection[] Current()
            {
                lock (this.Connections)
                    return this.Connections.ToArray();
            }
        }

        private sealed class Connection : IDisposable
        {
            private readonly TcpClient tcp;
            private readonly StreamWriter writer;

            public Connection(TcpClient tcp)
            {
                this.tcp = tcp;
                var stream = tcp.GetStream();
                this.Reader = new StreamReader(stream, new UTF8Encoding(false));
                this.writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            }

            public StreamReader Reader { get; }

            public void WriteLine(string line)
            {
                lock (this.writer)
                    this.writer.WriteLine(line);
            }

            public void Dispose() => this.tcp.Close();
        }
    }
}
