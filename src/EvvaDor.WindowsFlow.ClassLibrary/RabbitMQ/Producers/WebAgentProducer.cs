/*
 * Publishes any object as UTF-8 JSON to the shared exchange under the status routing key, on the
 * channel given at construction, without message properties.
 */
using RabbitMQ.Client;
using System.Text;

namespace EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ.Producers;

public class WebAgentProducer
{
    private readonly IChannel _channel;

    public WebAgentProducer(IChannel channel)
    {
        _channel = channel;
    }

    public async Task SendTask(object task)
    {
        var routingKey = RabbitMqConstants.statusRoutingKey;
        var message = Encoding.UTF8.GetBytes(Utils.SerializeToJson(task));

        await _channel.BasicPublishAsync(RabbitMqConstants.exchangeName, routingKey, message);
    }
}
