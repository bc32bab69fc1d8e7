// Stand-in for Apache.NMS.ActiveMQ (the ActiveMQ provider of NMS). Debian's activemq broker has no AMQP
// transport, so this client speaks STOMP 1.2 (which that broker has) over one TCP connection.
// Broker URI: the first tcp://host:port in it is used as is, whatever wraps it
// (activemq:tcp://h:61616, tcp://h:61616?..., failover:(tcp://a:61616,tcp://b:61616)); the broker
// listens there with an "auto" transport connector, which takes OpenWire and STOMP on one port
// (.ci/activemq-start). Topics are /topic/<name>, queues /queue/<name>; text messages carry NMSType in
// the STOMP "type" header, which the broker keeps as JMSType (selectors: "JMSType = 'X'").
// Sends and subscriptions wait for the broker's receipt; listeners run on one dispatch thread per
// connection, once Start() was called.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Apache.NMS.ActiveMQ
{
    public class ConnectionFactory : IConnectionFactory
    {
        private readonly string host;
        private readonly int port;

        public ConnectionFactory(string brokerUri)
        {
            // Only host and port are kept; URI options are dropped, and a failover URI gets no
            // reconnection, whereas the real factory applies both.
            var m = Regex.Match(brokerUri ?? "", @"tcp://([^:/?,()]+):(\d+)");
            if (!m.Success)
            {
                throw new ArgumentException("No tcp://host:port in broker URI " + brokerUri);
            }
            host = m.Groups[1].Value;
            port = int.Parse(m.Groups[2].Value);
        }

        public IConnection CreateConnection(string userName, string password)
        {
            return new Connection(host, port, userName, password);
        }
    }

    public class Connection : IConnection
    {
        private static readonly TimeSpan ReceiptTimeout = TimeSpan.FromSeconds(30);
        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly Stream output;
        private readonly object writeLock = new object();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> receipts = new ConcurrentDictionary<string, TaskCompletionSource<bool>>();
        internal readonly ConcurrentDictionary<string, MessageConsumer> Consumers = new ConcurrentDictionary<string, MessageConsumer>();
        private readonly BlockingCollection<Action> dispatch = new BlockingCollection<Action>();
        private readonly ManualResetEventSlim started = new ManualResetEventSlim(false);
        private int lastId;
        private volatile bool closed;

        internal Connection(string host, int port, string userName, string password)
        {
            client = new TcpClient(host, port);
            output = client.GetStream();
            stream = new BufferedStream(output);
            var headers = new Dictionary<string, string> { { "accept-version", "1.2" }, { "host", host }, { "heart-beat", "0,0" } };
            if (!string.IsNullOrEmpty(userName))
            {
                headers["login"] = userName;
                headers["passcode"] = password ?? "";
            }
            Write("CONNECT", headers, null, false);
            var reply = ReadFrame();
            if (reply == null || reply.Command != "CONNECTED")
            {
                client.Close();
                throw new IOException("Broker refused the connection: " + (reply == null ? "closed" : reply.Header("message") + " " + reply.Body));
            }
            new Thread(ReadLoop) { IsBackground = true, Name = "NMS reader" }.Start();
            new Thread(() =>
            {
                foreach (var action in dispatch.GetConsumingEnumerable())
                {
                    started.Wait();
                    action();
                }
            }) { IsBackground = true, Name = "NMS dispatch" }.Start();
        }

        /// <summary>
        /// The acknowledgement mode is ignored in this stub, and every subscription uses STOMP ack
        /// auto; the real ActiveMQ session follows the mode it is given.
        /// </summary>
        public ISession CreateSession(AcknowledgementMode acknowledgementMode)
        {
            return new Session(this);
        }

        public void Start()
        {
            started.Set();
        }

        /// <summary>
        /// In this stub, Close does not close the sessions or their consumers; the real ActiveMQ
        /// connection closes all its sessions when it is closed.
        /// </summary>
        public void Close()
        {
            if (closed)
            {
                return;
            }
            closed = true;
            try
            {
                Request("DISCONNECT", new Dictionary<string, string>(), null);
            }
            catch (Exception)
            {
                // The broker may be gone already; the socket is closed below anyway.
            }
            dispatch.CompleteAdding();
            client.Close();
        }

        public void Dispose()
        {
            Close();
        }

        internal string NextId()
        {
            return Interlocked.Increment(ref lastId).ToString();
        }

        /// <summary>Sends a frame and waits for the broker's RECEIPT (or ERROR) for it.</summary>
        internal void Request(string command, Dictionary<string, string> headers, string body)
        {
            var id = "r" + NextId();
            var waiter = new TaskCompletionSource<bool>();
            receipts[id] = waiter;
            headers["receipt"] = id;
            Write(command, headers, body, true);
            if (!waiter.Task.Wait(ReceiptTimeout))
            {
                receipts.TryRemove(id, out _);
                throw new TimeoutException("No receipt from the broker for " + command);
            }
            waiter.Task.GetAwaiter().GetResult();
        }

        private void Write(string command, Dictionary<string, string> headers, string body, bool escape)
        {
            var sb = new StringBuilder(command).Append('\n');
            foreach (var h in headers)
            {
                sb.Append(escape ? Escape(h.Key) : h.Key).Append(':').Append(escape ? Escape(h.Value) : h.Value).Append('\n');
            }
            sb.Append('\n').Append(body).Append('\0');
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            lock (writeLock)
            {
                output.Write(bytes, 0, bytes.Length);
            }
        }

        private void ReadLoop()
        {
            Exception error = null;
            try
            {
                Frame frame;
                while ((frame = ReadFrame()) != null)
                {
                    var receiptId = frame.Header("receipt-id");
                    if (frame.Command == "MESSAGE")
                    {
                        if (Consumers.TryGetValue(frame.Header("subscription") ?? "", out var consumer))
                        {
                            var message = new TextMessage(frame.Body) { NMSType = frame.Header("type"), NMSDestination = consumer.Destination };
                            dispatch.Add(() => consumer.Deliver(message));
                        }
                    }
                    else if (receiptId != null && receipts.TryRemove(receiptId, out var waiter))
                    {
                        if (frame.Command == "ERROR")
                        {
                            waiter.SetException(new IOException("Broker error: " + frame.Header("message") + " " + frame.Body));
                        }
                        else
                        {
                            waiter.SetResult(true);
                        }
                    }
                    else if (frame.Command == "ERROR")
                    {
                        Console.Error.WriteLine("NMS: broker error: " + frame.Header("message") + " " + frame.Body);
                    }
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            if (!closed)
            {
                Console.Error.WriteLine("NMS: connection to the broker lost" + (error == null ? "" : ": " + error.Message));
            }
            foreach (var id in receipts.Keys)
            {
                if (receipts.TryRemove(id, out var waiter))
                {
                    waiter.TrySetException(new IOException("Connection to the broker lost"));
                }
            }
        }

        private Frame ReadFrame()
        {
            int b;
            do
            {
                b = stream.ReadByte();
            }
            while (b == '\n' || b == '\r');
            if (b < 0)
            {
                return null;
            }
            var head = new MemoryStream();
            var last = -1;
            while (!(b == '\n' && last == '\n'))
            {
                if (b < 0)
                {
                    return null;
                }
                if (b != '\r')
                {
                    head.WriteByte((byte)b);
                    last = b;
                }
                b = stream.ReadByte();
            }
            var lines = Encoding.UTF8.GetString(head.ToArray()).TrimEnd('\n').Split('\n');
            var frame = new Frame { Command = lines[0] };
            for (var i = 1; i < lines.Length; i++)
            {
                var colon = lines[i].IndexOf(':');
                var key = Unescape(lines[i].Substring(0, colon));
                if (!frame.Headers.ContainsKey(key))
                {
                    frame.Headers[key] = frame.Command == "CONNECTED" ? lines[i].Substring(colon + 1) : Unescape(lines[i].Substring(colon + 1));
                }
            }
            var body = new MemoryStream();
            if (int.TryParse(frame.Header("content-length"), out var length))
            {
                var buffer = new byte[length];
                for (var read = 0; read < length;)
                {
                    var n = stream.Read(buffer, read, length - read);
                    if (n <= 0)
                    {
                        return null;
                    }
                    read += n;
                }
                body.Write(buffer, 0, length);
                stream.ReadByte();
            }
            else
            {
                while ((b = stream.ReadByte()) > 0)
                {
                    body.WriteByte((byte)b);
                }
            }
            frame.Body = Encoding.UTF8.GetString(body.ToArray());
            return frame;
        }

        private static string Escape(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace(":", "\\c");
        }

        private static string Unescape(string value)
        {
            return Regex.Replace(value, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value == "c" ? ":" : m.Groups[1].Value);
        }

        private class Frame
        {
            public string Command;
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
            public string Body;

            public string Header(string name)
            {
                return Headers.TryGetValue(name, out var value) ? value : null;
            }
        }
    }

    public class Session : ISession
    {
        private readonly Connection connection;
        private readonly List<MessageConsumer> consumers = new List<MessageConsumer>();

        internal Session(Connection connection)
        {
            this.connection = connection;
        }

        public ITopic GetTopic(string name)
        {
            return new Destination("/topic/", name);
        }

        public IQueue GetQueue(string name)
        {
            return new Destination("/queue/", name);
        }

        public IMessageProducer CreateProducer(IDestination destination)
        {
            return new MessageProducer(connection, (Destination)destination);
        }

        public IMessageConsumer CreateConsumer(IDestination destination, string selector)
        {
            var consumer = new MessageConsumer(connection, (Destination)destination, connection.NextId());
            connection.Consumers[consumer.Id] = consumer;
            var headers = new Dictionary<string, string> { { "id", consumer.Id }, { "destination", consumer.Destination.Address }, { "ack", "auto" } };
            if (!string.IsNullOrEmpty(selector))
            {
                headers["selector"] = selector;
            }
            connection.Request("SUBSCRIBE", headers, null);
            lock (consumers)
            {
                consumers.Add(consumer);
            }
            return consumer;
        }

        public ITextMessage CreateTextMessage(string text)
        {
            return new TextMessage(text);
        }

        public void Close()
        {
            lock (consumers)
            {
                consumers.ForEach(c => c.Close());
                consumers.Clear();
            }
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class Destination : ITopic, IQueue
    {
        public Destination(string prefix, string name)
        {
            Address = prefix + name;
        }

        public string Address { get; }
        public string TopicName => Address.Substring("/topic/".Length);
        public string QueueName => Address.Substring("/queue/".Length);

        public override string ToString()
        {
            return Address;
        }
    }

    public class TextMessage : ITextMessage
    {
        public TextMessage(string text)
        {
            Text = text;
        }

        public string Text { get; set; }
        public string NMSType { get; set; }
        public IDestination NMSDestination { get; internal set; }
    }

    public class MessageProducer : IMessageProducer
    {
        private readonly Connection connection;
        private readonly Destination destination;

        internal MessageProducer(Connection connection, Destination destination)
        {
            this.connection = connection;
            this.destination = destination;
        }

        public void Send(IMessage message)
        {
            var headers = new Dictionary<string, string> { { "destination", destination.Address }, { "persistent", "true" } };
            if (!string.IsNullOrEmpty(message.NMSType))
            {
                headers["type"] = message.NMSType;
            }
            // No content-length header: the broker then keeps the body as a text message.
            connection.Request("SEND", headers, ((ITextMessage)message).Text);
        }

        /// <summary>
        /// Empty in this stub; disposing a producer in Apache.NMS.ActiveMQ closes it.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class MessageConsumer : IMessageConsumer
    {
        private readonly Connection connection;

        internal MessageConsumer(Connection connection, Destination destination, string id)
        {
            this.connection = connection;
            Destination = destination;
            Id = id;
        }

        internal string Id { get; }
        internal Destination Destination { get; }

        public event MessageListener Listener;

        internal void Deliver(IMessage message)
        {
            try
            {
                Listener?.Invoke(message);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("NMS: message listener failed: " + e);
            }
        }

        public void Close()
        {
            if (connection.Consumers.TryRemove(Id, out _))
            {
                connection.Request("UNSUBSCRIBE", new Dictionary<string, string> { { "id", Id } }, null);
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
