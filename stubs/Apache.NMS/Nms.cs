// Stand-in for the Apache.NMS messaging API (Apache.NMS, Apache.NMS.ActiveMQ, Apache.NMS.AMQP),
// which no package registry serves here: only the types and members that ApacheActiveMQ.cs calls,
// doing the real work over STOMP 1.2 against a real broker. Both connection factories speak STOMP
// to the host and port of their URI, so one ActiveMQ auto:// port serves a tcp:// or an amqp://
// broker URL; a consumer's selector goes to the broker, which does the filtering.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Apache.NMS
{
    public enum AcknowledgementMode { AutoAcknowledge, DupsOkAcknowledge, ClientAcknowledge, Transactional, IndividualAcknowledge }

    public enum MsgDeliveryMode { Persistent, NonPersistent }

    public delegate void MessageListener(IMessage message);

    public class NMSException : Exception
    {
        public NMSException(string message) : base(message) { }
    }

    public interface IConnectionFactory
    {
        IConnection CreateConnection(string userName, string password);
    }

    public interface IConnection
    {
        bool IsStarted { get; }
        void Start();
        ISession CreateSession(AcknowledgementMode acknowledgementMode);
        void Close();
    }

    public interface ISession
    {
        IDestination GetQueue(string name);
        IMessageConsumer CreateConsumer(IDestination destination, string selector);
        IMessageProducer CreateProducer(IDestination destination);
        ITextMessage CreateTextMessage(string text);
        void Close();
    }

    public interface IDestination { }

    public interface IMessageConsumer
    {
        event MessageListener Listener;
        void Close();
    }

    public interface IMessageProducer : IDisposable
    {
        MsgDeliveryMode DeliveryMode { get; set; }
        void Send(IMessage message);
    }

    public interface IMessage
    {
        IPrimitiveMap Properties { get; }
    }

    public interface ITextMessage : IMessage
    {
        string Text { get; }
    }

    public interface IPrimitiveMap
    {
        void SetString(string key, string value);
    }

    namespace Stomp
    {
        /// <summary>One STOMP frame: command, headers and body.</summary>
        internal sealed class Frame
        {
            public string Command;
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
            public byte[] Body = new byte[0];

            public void Write(Stream stream)
            {
                var head = new StringBuilder(Command).Append('\n');
                foreach (var header in Headers) head.Append(Escape(header.Key)).Append(':').Append(Escape(header.Value)).Append('\n');
                var bytes = Encoding.UTF8.GetBytes(head.Append('\n').ToString());
                stream.Write(bytes, 0, bytes.Length);
                stream.Write(Body, 0, Body.Length);
                stream.WriteByte(0);
                stream.Flush();
            }

            /// <summary>The next frame, or null when the connection has closed.</summary>
            public static Frame Read(Stream stream)
            {
                string line;
                do
                {
                    line = ReadLine(stream);
                    if (line == null) return null;
                } while (line.Length == 0); // heart-beats and the newline after a frame's NUL
                var frame = new Frame { Command = line };
                while ((line = ReadLine(stream)) != null && line.Length > 0)
                {
                    var colon = line.IndexOf(':');
                    var name = Unescape(line.Substring(0, colon));
                    if (!frame.Headers.ContainsKey(name)) frame.Headers[name] = Unescape(line.Substring(colon + 1));
                }
                var body = new MemoryStream();
                if (frame.Headers.TryGetValue("content-length", out var length))
                {
                    var buffer = new byte[int.Parse(length)];
                    for (var read = 0; read < buffer.Length;)
                    {
                        var count = stream.Read(buffer, read, buffer.Length - read);
                        if (count <= 0) return null;
                        read += count;
                    }
                    body.Write(buffer, 0, buffer.Length);
                    stream.ReadByte();
                }
                else
                {
                    int b;
                    while ((b = stream.ReadByte()) > 0) body.WriteByte((byte)b);
                }
                frame.Body = body.ToArray();
                return frame;
            }

            private static string ReadLine(Stream stream)
            {
                var bytes = new MemoryStream();
                int b;
                while ((b = stream.ReadByte()) != '\n')
                {
                    if (b < 0) return null;
                    if (b != '\r') bytes.WriteByte((byte)b);
                }
                return Encoding.UTF8.GetString(bytes.ToArray());
            }

            private static string Escape(string text) =>
                text.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace(":", "\\c");

            private static string Unescape(string text)
            {
                var result = new StringBuilder();
                for (var i = 0; i < text.Length; i++)
                {
                    if (text[i] != '\\' || i + 1 == text.Length) { result.Append(text[i]); continue; }
                    var next = text[++i];
                    result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 'c' ? ':' : next);
                }
                return result.ToString();
            }
        }

        /// <summary>Both NMS connection factories: STOMP to the host and port of the broker URI.</summary>
        public abstract class StompConnectionFactory : IConnectionFactory
        {
            private readonly Uri _brokerUri;

            protected StompConnectionFactory(string brokerUri)
            {
                _brokerUri = new Uri(brokerUri);
            }

            public IConnection CreateConnection(string userName, string password)
                => new StompConnection(_brokerUri.Host, _brokerUri.Port > 0 ? _brokerUri.Port : 61616, userName, password);
        }

        internal sealed class StompConnection : IConnection
        {
            private readonly TcpClient _client;
            private readonly Stream _stream;
            private readonly object _writeLock = new object();
            private readonly ConcurrentDictionary<string, StompConsumer> _consumers = new ConcurrentDictionary<string, StompConsumer>();
            private readonly ManualResetEventSlim _disconnected = new ManualResetEventSlim();
            private int _nextId;
            private Thread _reader;

            public StompConnection(string host, int port, string userName, string password)
            {
                _client = new TcpClient(host, port);
                _stream = _client.GetStream();
                var connect = new Frame { Command = "CONNECT" };
                connect.Headers["accept-version"] = "1.2";
                connect.Headers["host"] = host;
                connect.Headers["heart-beat"] = "0,0";
                if (userName != null) connect.Headers["login"] = userName;
                if (password != null) connect.Headers["passcode"] = password;
                connect.Write(_stream);
                var answer = Frame.Read(_stream);
                if (answer?.Command != "CONNECTED")
                {
                    _client.Close();
                    throw new NMSException(answer == null ? "The broker closed the connection."
                        : answer.Headers.TryGetValue("message", out var message) ? message : Encoding.UTF8.GetString(answer.Body));
                }
            }

            public bool IsStarted { get; private set; }

            public void Start()
            {
                if (IsStarted) return;
                _reader = new Thread(Dispatch) { IsBackground = true, Name = "STOMP reader" };
                _reader.Start();
                IsStarted = true;
            }

            public ISession CreateSession(AcknowledgementMode acknowledgementMode) => new StompSession(this, acknowledgementMode);

            internal string NextId() => Interlocked.Increment(ref _nextId).ToString();

            internal void Send(Frame frame)
            {
                lock (_writeLock) frame.Write(_stream);
            }

            internal void Register(string id, StompConsumer consumer) => _consumers[id] = consumer;

            internal void Unregister(string id) => _consumers.TryRemove(id, out _);

            private void Dispatch()
            {
                try
                {
                    Frame frame;
                    while ((frame = Frame.Read(_stream)) != null)
                    {
                        if (frame.Command == "MESSAGE" && frame.Headers.TryGetValue("subscription", out var id)
                            && _consumers.TryGetValue(id, out var consumer))
                            consumer.Deliver(frame);
                        else if (frame.Command == "RECEIPT")
                            _disconnected.Set();
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }

            /// <summary>Disconnects once the broker confirms it has handled every frame before.</summary>
            public void Close()
            {
                if (!_client.Connected) return;
                try
                {
                    var disconnect = new Frame { Command = "DISCONNECT" };
                    disconnect.Headers["receipt"] = "disconnect";
                    Send(disconnect);
                    if (IsStarted) _disconnected.Wait(TimeSpan.FromSeconds(5));
                    else Frame.Read(_stream);
                }
                catch (IOException) { }
                _client.Close();
                IsStarted = false;
            }
        }

        internal sealed class StompSession : ISession
        {
            private readonly StompConnection _connection;
            private readonly AcknowledgementMode _mode;
            private readonly List<StompConsumer> _consumers = new List<StompConsumer>();

            public StompSession(StompConnection connection, AcknowledgementMode mode)
            {
                _connection = connection;
                _mode = mode;
            }

            public IDestination GetQueue(string name) => new StompDestination("/queue/" + name);

            public IMessageConsumer CreateConsumer(IDestination destination, string selector)
            {
                var consumer = new StompConsumer(_connection, _connection.NextId(), _mode);
                var subscribe = new Frame { Command = "SUBSCRIBE" };
                subscribe.Headers["id"] = consumer.Id;
                subscribe.Headers["destination"] = ((StompDestination)destination).Name;
                // A Transactional session subscribes with auto acknowledgement here, so each
                // message counts as consumed on delivery. In NMS, a transacted session's messages
                // are acknowledged only when it commits, and this ISession has no Commit.
                subscribe.Headers["ack"] = consumer.AcknowledgesEach ? "client-individual" : "auto";
                if (!string.IsNullOrEmpty(selector)) subscribe.Headers["selector"] = selector;
                _connection.Register(consumer.Id, consumer);
                _connection.Send(subscribe);
                _consumers.Add(consumer);
                return consumer;
            }

            public IMessageProducer CreateProducer(IDestination destination) => new StompProducer(_connection, (StompDestination)destination);

            public ITextMessage CreateTextMessage(string text) => new StompTextMessage(text);

            public void Close()
            {
                foreach (var consumer in _consumers) consumer.Close();
                _consumers.Clear();
            }
        }

        internal sealed class StompDestination : IDestination
        {
            public StompDestination(string name) => Name = name;

            public string Name { get; }
        }

        internal sealed class StompConsumer : IMessageConsumer
        {
            private readonly StompConnection _connection;

            public StompConsumer(StompConnection connection, string id, AcknowledgementMode mode)
            {
                _connection = connection;
                Id = id;
                AcknowledgesEach = mode == AcknowledgementMode.ClientAcknowledge || mode == AcknowledgementMode.IndividualAcknowledge;
            }

            public string Id { get; }
            public bool AcknowledgesEach { get; }
            private bool _closed;

            public event MessageListener Listener;

            /// <summary>A frame with a content-length is a bytes message; one without is a text message.</summary>
            internal void Deliver(Frame frame)
            {
                IMessage message = frame.Headers.ContainsKey("content-length")
                    ? new StompBytesMessage(frame.Body)
                    : (IMessage)new StompTextMessage(Encoding.UTF8.GetString(frame.Body));
                foreach (var header in frame.Headers) ((StompProperties)message.Properties).Values[header.Key] = header.Value;
                Listener?.Invoke(message);
                // With ClientAcknowledge, the stub acknowledges each message itself once the
                // listener returns. In NMS, the message stays unacknowledged until the application
                // calls Acknowledge on it, which this IMessage lacks.
                if (AcknowledgesEach && frame.Headers.TryGetValue("ack", out var ack))
                {
                    var frameAck = new Frame { Command = "ACK" };
                    frameAck.Headers["id"] = ack;
                    _connection.Send(frameAck);
                }
            }

            public void Close()
            {
                if (_closed) return;
                _closed = true;
                _connection.Unregister(Id);
                var unsubscribe = new Frame { Command = "UNSUBSCRIBE" };
                unsubscribe.Headers["id"] = Id;
                try
                {
                    _connection.Send(unsubscribe);
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }

        internal sealed class StompProducer : IMessageProducer
        {
            private readonly StompConnection _connection;
            private readonly StompDestination _destination;

            public StompProducer(StompConnection connection, StompDestination destination)
            {
                _connection = connection;
                _destination = destination;
            }

            public MsgDeliveryMode DeliveryMode { get; set; } = MsgDeliveryMode.Persistent;

            public void Send(IMessage message)
            {
                var frame = new Frame { Command = "SEND" };
                foreach (var property in ((StompProperties)message.Properties).Values) frame.Headers[property.Key] = property.Value;
                frame.Headers["destination"] = _destination.Name;
                frame.Headers["persistent"] = DeliveryMode == MsgDeliveryMode.Persistent ? "true" : "false";
                frame.Body = Encoding.UTF8.GetBytes(((ITextMessage)message).Text ?? string.Empty);
                _connection.Send(frame);
            }

            /// <summary>
            /// Disposing does nothing here, while an NMS producer closes itself on Dispose.
            /// </summary>
            public void Dispose() { }
        }

        internal sealed class StompProperties : IPrimitiveMap
        {
            public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

            public void SetString(string key, string value) => Values[key] = value;
        }

        internal class StompMessage : IMessage
        {
            public IPrimitiveMap Properties { get; } = new StompProperties();
        }

        internal sealed class StompTextMessage : StompMessage, ITextMessage
        {
            public StompTextMessage(string text) => Text = text;

            public string Text { get; }
        }

        internal sealed class StompBytesMessage : StompMessage
        {
            public StompBytesMessage(byte[] content) => Content = content;

            public byte[] Content { get; }
        }
    }

    namespace ActiveMQ
    {
        public class ConnectionFactory : Stomp.StompConnectionFactory
        {
            public ConnectionFactory(string brokerUri) : base(brokerUri) { }
        }
    }

    namespace AMQP
    {
        public class ConnectionFactory : Stomp.StompConnectionFactory
        {
            public ConnectionFactory(string brokerUri) : base(brokerUri) { }
        }
    }
}
