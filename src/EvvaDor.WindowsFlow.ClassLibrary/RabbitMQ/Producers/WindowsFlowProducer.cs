/*
 * Sends an object as UTF-8 JSON to the shared exchange with the status routing key, the same way
 * WebAgentProducer does, over the channel it was given.
 */
using RabbitMQ.Client;
using System.Text;

namespace EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ.Producers;

public class WindowsFlowProducer
{
    private readonly IChannel _channel;

    public WindowsFlowProducer(IChannel channel)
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
