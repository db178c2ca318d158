using System.Net.Sockets;
using System.Text;
using EvvaDor.WindowsFlow.ClassLibrary;
using EvvaDor.WindowsFlow.ClassLibrary.AMQ;
using EvvaDor.WindowsFlow.ClassLibrary.AMQ.Model;
using Apache.NMS;

namespace EvvaDor.WindowsFlow.Tests;

/// <summary>
/// The ActiveMQ listener against the CI broker (.ci/activemq.sh, auto:// on 61616). Its login comes
/// from the installation settings of this process, which these tests write; they share them, so
/// they run one after another.
/// </summary>
public class ActiveMqTests : IDisposable
{
    private const string Broker = "tcp://127.0.0.1:61616";
    private readonly string _logs = TempFolder.Create();
    /// <summary>
    /// tasks_ plus the first 8 hex digits of a GUID, so messages left by one test never reach
    /// another.
    /// </summary>
    private readonly string _queue = "tasks_" + Guid.NewGuid().ToString("N")[..8];
    private readonly ApacheActiveMQ _listener = new();

    public ActiveMqTests() => Settings("evvador");

    public void Dispose()
    {
        _listener.CleanUp();
        Settings("evvador");
    }

    /// <summary>
    /// Writes Tools/Settings.json with the evvador login, the given password and a new destination
    /// folder, then reloads it so the library's next connection uses these values.
    /// </summary>
    private static void Settings(string password)
    {
        Directory.CreateDirectory(Utils.ToolsPath);
        File.WriteAllText(Path.Combine(Utils.ToolsPath, "Settings.json"),
            $$"""{ "brokerconsolelogin": "evvador", "brokerconsolepassword": "{{password}}", "destinationFolder": "{{TempFolder.Create()}}" }""");
        Utils.ReloadInstallationSettings();
    }

    /// <summary>
    /// Empty until the listener has written its log file, so Contains checks fail instead of
    /// throwing.
    /// </summary>
    private string Log => File.Exists(Path.Combine(_logs, "EvvaDor_ApacheActiveMQLog.txt")) ? File.ReadAllText(Path.Combine(_logs, "EvvaDor_ApacheActiveMQLog.txt")) : "";

    [Fact]
    public void SetConnection_connects_with_the_settings_login_whatever_the_url_says_and_refuses_a_wrong_one()
    {
        Assert.True(_listener.SetConnection(Broker, null!, _logs));
        Assert.True(new ApacheActiveMQ().SetConnection("amqp://127.0.0.1:61616", null!, _logs));

        Settings("wrong");
        // With the wrong password in settings, the connect fails and the broker's refusal is
        // logged. Port 1 has nothing listening, so that connect fails too.
        Assert.False(new ApacheActiveMQ().SetConnection(Broker, null!, _logs));
        Assert.Contains("User name [evvador] or password is invalid", Log);
        Assert.False(new ApacheActiveMQ().SetConnection("tcp://127.0.0.1:1", null!, _logs));
    }

    [Fact]
    public void Listeners_take_windows_tasks_to_processing_leave_other_agents_tasks_and_drop_non_text_messages()
    {
        Assert.True(_listener.SetConnection(Broker, null!, _logs));
        _listener.SetListeners(_queue, QueueType.Tasks, 2);
        var task = TaskMessageTests.Message("amq-" + _queue);
        using var platform = new Stomp();

        platform.Send(_queue, task, ("operatorType", "windows"));
        platform.Send(_queue, "{\"for\":\"web\"}", ("operatorType", "web"));
        // A content-length header makes the broker deliver this as a bytes message, not a text
        // one.
        platform.Send(_queue, "binary", ("operatorType", "windows"), ("content-length", "6"));

        // The task has reached processing once the library log holds its refusal line; up to 20
        // seconds are allowed.
        Eventually.True(() => File.Exists(Path.Combine(AppContext.BaseDirectory, "EvvaDor_UtilsLog.txt"))
                              && File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "EvvaDor_UtilsLog.txt")).Contains("REFUSING TASK amq-" + _queue),
            20, () => "the task did not reach processing");
        Assert.Contains($"Listening to queue: {_queue} with 2 consumers.", Log);
        Assert.Contains($"Received message ({task.Length} chars)", Log);
        // Waits one second so any late delivery would be logged before the count: only the windows
        // task may be logged as received.
        Thread.Sleep(1000);
        Assert.Single(Log.Split('\n'), line => line.Contains("Received message"));
        _listener.CleanUp();
        // After CleanUp no consumer is left, so the web task still waits on the queue, while the
        // binary message is no longer there within 2 seconds.
        var left = platform.Receive(_queue, 5);
        Assert.Equal("{\"for\":\"web\"}", left?.Body);
        Assert.Null(platform.Receive(_queue, 2));
    }

    [Fact]
    public void UploadStatus_sends_a_persistent_text_message_with_its_header_and_the_heartbeat_a_transient_one()
    {
        Assert.True(_listener.SetConnection(Broker, null!, _logs));
        using var platform = new Stomp();

        _listener.UploadStatus(_queue, "{\"status\":\"SUCCESS\"}", "processId", "42");
        var status = platform.Receive(_queue, 10)!;
        // The body, the processId header and persistent:true, which the broker adds to a
        // persistent message, are checked together.
        Assert.Equal(("{\"status\":\"SUCCESS\"}", "42", "true"), (status.Body, status.Headers["processId"], status.Headers["persistent"]));

        Assert.True(_listener.SendHeartbeat(_queue));
        var heartbeat = platform.Receive(_queue, 10)!;
        Assert.Equal(("Heartbeat", "windows"), (heartbeat.Body, heartbeat.Headers["operatorType"]));
        // The absence of a persistent header means the heartbeat was sent non-persistent.
        Assert.False(heartbeat.Headers.ContainsKey("persistent"));
    }

    [Fact]
    public void CleanUp_closes_the_consumers_and_is_harmless_with_nothing_open()
    {
        // CleanUp on an instance that never connected must not throw.
        new ApacheActiveMQ().CleanUp();
        Assert.True(_listener.SetConnection(Broker, null!, _logs));
        _listener.SetListeners(_queue, QueueType.Tasks, 1);

        _listener.CleanUp();
        using var platform = new Stomp();
        // Sent after CleanUp, the message stays on the queue, which shows that no consumer is
        // left.
        platform.Send(_queue, "{\"after\":\"cleanup\"}", ("operatorType", "windows"));

        Assert.Equal("{\"after\":\"cleanup\"}", platform.Receive(_queue, 5)?.Body);
        // A heartbeat sent after CleanUp returns false.
        Assert.False(_listener.SendHeartbeat(_queue + "-closed"));
    }

    /// <summary>The platform's side: raw STOMP to the broker.</summary>
    private sealed class Stomp : IDisposable
    {
        /// <summary>
        /// Connects in the field initializer, so the socket is open before the constructor sends
        /// CONNECT.
        /// </summary>
        private readonly TcpClient _client = new("127.0.0.1", 61616);
        private readonly NetworkStream _stream;

        public Stomp()
        {
            _stream = _client.GetStream();
            // A STOMP 1.2 CONNECT with the evvador login; the broker must answer CONNECTED within
            // 10 seconds.
            Write("CONNECT\naccept-version:1.2\nhost:localhost\nlogin:evvador\npasscode:evvador\n\n");
            Assert.Equal("CONNECTED", Read(10)?.Command);
        }

        /// <summary>
        /// The frame carries the given headers, then a blank line and the body; no content-length
        /// is added unless a caller passes one.
        /// </summary>
        public void Send(string queue, string body, params (string Name, string Value)[] headers)
            => Write($"SEND\ndestination:/queue/{queue}\n" + string.Concat(headers.Select(h => $"{h.Name}:{h.Value}\n")) + "\n" + body);

        public Message? Receive(string queue, int seconds)
        {
            // Each call uses a fresh subscription id. ack:auto lets the broker count the message
            // as consumed on delivery, and unsubscribing after one frame leaves the rest on the
            // queue.
            var id = Guid.NewGuid().ToString("N");
            Write($"SUBSCRIBE\nid:{id}\ndestination:/queue/{queue}\nack:auto\n\n");
            var message = Read(seconds);
            Write($"UNSUBSCRIBE\nid:{id}\n\n");
            return message;
        }

        private void Write(string frame)
        {
            // Every STOMP frame ends with a NUL byte.
            var bytes = Encoding.UTF8.GetBytes(frame + "\0");
            _stream.Write(bytes, 0, bytes.Length);
        }

        private Message? Read(int seconds)
        {
            // A read that times out throws IOException, which the catch below turns into null.
            _client.ReceiveTimeout = seconds * 1000;
            var bytes = new List<byte>();
            try
            {
                int b;
                while ((b = _stream.ReadByte()) >= 0)
                {
                    if (b == 0) break;
                    // Newlines before a frame's first byte are skipped, because STOMP allows
                    // end-of-line heart-beats between frames.
                    if (bytes.Count == 0 && b == '\n') continue;
                    bytes.Add((byte)b);
                }
            }
            catch (IOException)
            {
                return null;
            }
            var text = Encoding.UTF8.GetString(bytes.ToArray());
            // Headers end at the first blank line. For
            // MESSAGE\ndestination:/queue/q\npersistent:true\n\nbody, the command is MESSAGE, two
            // headers are kept and the body is body.
            var split = text.IndexOf("\n\n", StringComparison.Ordinal);
            var lines = text[..split].Split('\n');
            // Each header line is split at its first colon only, and for a repeated header name
            // the first value wins.
            return new Message(lines[0], lines.Skip(1).Select(l => l.Split(':', 2)).GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First()[1]), text[(split + 2)..]);
        }

        public void Dispose() => _client.Dispose();
    }

    private sealed record Message(string Command, Dictionary<string, string> Headers, string Body);
}
