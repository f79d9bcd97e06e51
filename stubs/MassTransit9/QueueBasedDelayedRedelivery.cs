// Stand-in for MassTransit 9's UseQueueBasedDelayedRedelivery, which the served MassTransit 8.5.12
// lacks: delayed redelivery through plain RabbitMQ queues, with no broker plug-in. MassTransit 8's
// own redelivery retry filter decides (intervals, exception filters, redelivery count); this only
// moves the message to a delay queue whose x-message-ttl is the interval and which dead-letters it
// back to the endpoint's queue with its redelivery count raised.
using System.Text.Json;
using System.Text.Json.Nodes;
using MassTransit.Configuration;
using MassTransit.RabbitMqTransport;
using RabbitMQ.Client;

namespace MassTransit;

public static class QueueBasedDelayedRedeliveryExtensions
{
    public static void UseQueueBasedDelayedRedelivery(this IRabbitMqReceiveEndpointConfigurator configurator,
        Action<IRedeliveryConfigurator> configure)
    {
        // Ahead of the message type's pipe, so that MassTransit's redelivery finds this context first.
        configurator.AddPrePipeSpecification(new InlineFilterPipeSpecification<ConsumeContext>((context, next) =>
        {
            context.GetOrAddPayload<MessageRedeliveryContext>(() => new QueueBasedRedeliveryContext(context));
            return next.Send(context);
        }));
        configurator.UseDelayedRedelivery(configure);
    }

    private sealed class QueueBasedRedeliveryContext(ConsumeContext context) : MessageRedeliveryContext
    {
        public async Task ScheduleRedelivery(TimeSpan delay, Action<ConsumeContext, SendContext>? callback = null)
        {
            var receive = context.ReceiveContext;
            var received = receive.GetPayload<RabbitMqBasicConsumeContext>();
            await using var channel = await receive.GetPayload<ChannelContext>().ConnectionContext
                .CreateChannel(null, context.CancellationToken);

            var queue = receive.InputAddress.AbsolutePath.Split('/')[^1];
            var milliseconds = (long)delay.TotalMilliseconds;
            var delayQueue = $"{queue}_delay_{milliseconds}";
            await channel.QueueDeclareAsync(delayQueue, true, false, false, new Dictionary<string, object?>
            {
                ["x-message-ttl"] = milliseconds,
                ["x-dead-letter-exchange"] = "",
                ["x-dead-letter-routing-key"] = queue
            }, cancellationToken: context.CancellationToken);

            // The redelivery count is read from the message envelope's headers.
            var envelope = JsonNode.Parse(receive.Body.GetBytes())!.AsObject();
            var headers = envelope["headers"] as JsonObject ?? [];
            headers[MessageHeaders.RedeliveryCount] = context.GetRedeliveryCount() + 1;
            envelope["headers"] = headers;

            await channel.BasicPublishAsync("", delayQueue, true, new BasicProperties(received.Properties),
                JsonSerializer.SerializeToUtf8Bytes(envelope), context.CancellationToken);
        }
    }
}
