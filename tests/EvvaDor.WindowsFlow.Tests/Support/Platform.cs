using System.Text;
using RabbitMQ.Client;

namespace EvvaDor.WindowsFlow.Tests;

/// <summary>
/// The platform's side of the broker (.ci/rabbitmq.sh): the exchange, an operator's queues, a
/// licence message, and what the agent publishes.
/// </summary>
internal sealed class Platform : IAsyncDisposable
{
    public const string User = "evvador";
    public const string Password = "evvador";
    public const string Exchange = "tasks";

    private readonly IConnection _connection;
    public IChannel Channel { get; }

    private Platform(IConnection connection, IChannel channel)
    {
        _connection = connection;
        Channel = channel;
    }

    public static async Task<Platform> ConnectAsync()
    {
        var factory = new ConnectionFactory { HostName = "localhost", Port = 5671, UserName = User, Password = Password };
        factory.Ssl.Enabled = true;
        factory.Ssl.ServerName = "localhost";
        var connection = await factory.CreateConnectionAsync();
        var channel = await connection.CreateChannelAsync();
        await channel.ExchangeDeclareAsync(Exchange, ExchangeType.Topic, durable: true);
        return new Platform(connection, channel);
    }

    public async Task DeclareOperatorQueues(string operatorId)
    {
        await Channel.QueueDeclareAsync("tasks_win.op." + operatorId, durable: true, exclusive: false, autoDelete: false);
        await Channel.QueueDeclareAsync("tasks_win.op." + operatorId + ".license", durable: true, exclusive: false, autoDelete: false);
    }

    public Task Send(string queue, string body)
        => Channel.BasicPublishAsync("", queue, Encoding.UTF8.GetBytes(body)).AsTask();

    public async Task<uint> Count(string queue) => (await Channel.QueueDeclarePassiveAsync(queue)).MessageCount;

    /// <summary>A queue of this test's own that receives what the agent publishes under the routing key.</summary>
    public async Task<string> Listen(string routingKey)
    {
        var queue = (await Channel.QueueDeclareAsync("", durable: false, exclusive: true, autoDelete: true)).QueueName;
        await Channel.QueueBindAsync(queue, Exchange, routingKey);
        return queue;
    }

    /// <summary>The next message on the queue that contains <paramref name="text"/>, waiting up to the given time.</summary>
    public async Task<string?> Receive(string queue, string text, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            var message = await Channel.BasicGetAsync(queue, autoAck: true);
            if (message is null) { await Task.Delay(250); continue; }
            var body = Encoding.UTF8.GetString(message.Body.ToArray());
            if (body.Contains(text)) return body;
        }
        return null;
    }

    public async ValueTask DisposeAsync()
    {
        await Channel.DisposeAsync();
        await _connection.DisposeAsync();
    }
}
