/*
 * Publishes an operator heartbeat to RabbitMQ. The heartbeat is serialized to JSON, encoded as
 * UTF-8 and sent on the caller's channel to the shared exchange under the telemetry routing key.
 */
using RabbitMQ.Client;
using EvvaDor.WindowsFlow.ClassLibrary.Model.Telemetry;
using System.Text;
using System.Text.Json;

namespace EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ.Producers;

public class TelemetryProducer
{
    private readonly IChannel _channel;

    public TelemetryProducer(IChannel channel)
    {
        _channel = channel;
    }

    public async Task SendHeartbeat(OperatorHeartbeat heartbeat, CancellationToken cancellationToken = default)
    {
        var body = Encoding.UTF8.GetBytes(Serialize(heartbeat));

        // Transient delivery means the broker does not persist heartbeats, so they are lost if the
        // broker restarts.
        var properties = new BasicProperties
        {
            ContentType = "application/json",
            DeliveryMode = DeliveryModes.Transient
        };

        // With mandatory false, a heartbeat that no queue matches is dropped rather than returned.
        await _channel.BasicPublishAsync(
            exchange: RabbitMqConstants.exchangeName,
            routingKey: RabbitMqConstants.telemetryRoutingKey,
            mandatory: false,
            basicProperties: properties,
            body: body,
            cancellationToken: cancellationToken);
    }

    public static string Serialize(OperatorHeartbeat heartbeat) => JsonSerializer.Serialize(heartbeat);
}
