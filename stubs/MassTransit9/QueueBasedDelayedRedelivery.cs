// Stand-in for MassTransit 9's UseQueueBasedDelayedRedelivery, which the served MassTransit 8.5.12
// lacks: delayed redelivery through plain RabbitMQ queues, with no broker plug-in. MassTransit 8's
// own redelivery retry filter decides (intervals, exception filters, redelivery count); this only
// moves the message to a delay queue whose x-message-ttl is the interval and which dead-letters it
// back to the endpoint's queue with its redelivery count raised.
using MassTransit.RabbitMqTransport;
using RabbitMQ.Client;

namespace MassTransit;

public static class QueueBasedDelayedRedeliveryExtensions
{
    public static void UseQueueBasedDelayedRedelivery(this IRabbitMqReceiveEndpointConfigurator configurator,
        Action<IRedeliveryConfigurator> configure)
    {
        configurator.UseFilter(new QueueBasedRedeliveryFilter());
        configurator.UseDelayedRedelivery(configure);
    }

    private sealed class QueueBasedRedeliveryFilter : IFilter<ConsumeContext>
    {
        public Task Send(ConsumeContext context, IPipe<ConsumeContext> next)
        {
            context.GetOrAddPayload<MessageRedeliveryContext>(() => new QueueBasedRedeliveryContext(context));
            return next.Send(context);
        }

        public void Probe(ProbeContext context)
        {
            context.CreateFilterScope("queueBasedRedelivery");
        }
    }

    private sealed class QueueBasedRedeliveryContext(ConsumeContext context) : MessageRedeliveryContext
    {
        public async Task ScheduleRedelivery(TimeSpan delay, Action<ConsumeContext, SendContext>? callback = null)
        {
            var receive = context.ReceiveContext;
            var channel = receive.GetPayload<ChannelContext>();
            var received = receive.GetPayload<RabbitMqBasicConsumeContext>();

            var queue = receive.InputAddress.AbsolutePath.Split('/')[^1];
            var milliseconds = (long)delay.TotalMilliseconds;
            var delayQueue = $"{queue}_delay_{milliseconds}";
            await channel.QueueDeclare(delayQueue, true, false, false, new Dictionary<string, object?>
            {
                ["x-message-ttl"] = milliseconds,
                ["x-dead-letter-exchange"] = "",
                ["x-dead-letter-routing-key"] = queue
            }!, context.CancellationToken);

            var properties = new BasicProperties(received.Properties)
            {
                Headers = new Dictionary<string, object?>(received.Properties.Headers ?? new Dictionary<string, object?>())
                {
                    [MessageHeaders.RedeliveryCount] = context.GetRedeliveryCount() + 1
                }
            };
            await channel.BasicPublishAsync("", delayQueue, true, properties, receive.Body.GetBytes(), true,
                context.CancellationToken);
        }
    }
}
