/*
 * Sets up delayed redelivery on a RabbitMQ receive endpoint, with an optional concurrency cap.
 */
using MassTransit;

namespace dalrimex.Bus.Configurations;

public static class ReceiveEndpointExtensions
{
    public static void UseKey4Redelivery(
        this IRabbitMqReceiveEndpointConfigurator endpoint,
        int? concurrency = null,
        Action<IExceptionConfigurator>? exceptions = null,
        TimeSpan[]? intervals = null
    )
    {
        endpoint.SetQuorumQueue(null);
        endpoint.UseQueueBasedDelayedRedelivery(r =>
        {
            // When no intervals are passed, the shared constant schedule is used.
            r.Intervals(intervals ?? Constants.RedeliveryIntervals);
            // Callers can add exception filters after the intervals have been set.
            exceptions?.Invoke(r);
        });

        // Prefetch and the concurrent message limit are both set to the same value, so the broker
        // never delivers more messages than the endpoint can process at once.
        if (concurrency.HasValue)
        {
            endpoint.PrefetchCount = concurrency.Value;
            endpoint.ConcurrentMessageLimit = concurrency.Value;
        }
    }
}
