/*
 * Runs against a live RabbitMQ broker to check the UseKey4Redelivery endpoint setup (quorum queue,
 * prefetch and concurrency, delayed redelivery intervals, ignored exceptions and the error queue)
 * and that the consume and publish observers log each message's page and total. FlakyConsumer
 * fails a chosen number of times and records the time and redelivery count of every delivery in a
 * static dictionary keyed by message id, which Deliveries polls. Each test starts its own bus
 * through StartBus and stops it in a finally block.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using dalrimex.Bus.Configurations;
using dalrimex.Bus.Observer;
using MassTransit;
using RabbitMQ.Client;
using Constants = dalrimex.Bus.Configurations.Constants;

namespace dalrimex.Bus.Tests;

/// <summary>Fails <c>Failures</c> times (-1: always), with an InvalidOperationException when <c>Ignored</c>.</summary>
public record Flaky(Guid Id, int Failures, bool Ignored = false);

public record Observed(Guid Id);

public class FlakyConsumer : IConsumer<Flaky>
{
    /// <summary>
    /// Keyed by message id, so tests that share this consumer and its static state never read each
    /// other's deliveries.
    /// </summary>
    public static readonly ConcurrentDictionary<Guid, ConcurrentQueue<(TimeSpan At, int RedeliveryCount)>> Deliveries = new();
    /// <summary>
    /// One monotonic clock for the whole process; only differences between entries are used.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public Task Consume(ConsumeContext<Flaky> context)
    {
        var deliveries = Deliveries.GetOrAdd(context.Message.Id, _ => new());
        deliveries.Enqueue((Clock.Elapsed, context.GetRedeliveryCount()));
        // Example: Failures = 2 throws on deliveries 1 and 2 and returns on delivery 3, when the
        // count 3 exceeds 2; Failures = -1 throws on every delivery.
        if (context.Message.Failures != -1 && deliveries.Count > context.Message.Failures) return Task.CompletedTask;
        throw context.Message.Ignored ? new InvalidOperationException("ignored") : new ApplicationException("retried");
    }
}

public class RabbitMqTests
{
    /// <summary>
    /// The caller adds its endpoints through configure, and the bus is started before it is
    /// returned, so the caller must stop it.
    /// </summary>
    private static async Task<IBusControl> StartBus(Action<IRabbitMqBusFactoryConfigurator> configure)
    {
        var bus = MassTransit.Bus.Factory.CreateUsingRabbitMq(cfg =>
        {
            cfg.Host(Settings.RabbitMqHost, "/", h =>
            {
                h.Username("guest");
                h.Password("guest");
            });
            configure(cfg);
        });
        await bus.StartAsync();
        return bus;
    }

    private static async Task<List<(TimeSpan At, int RedeliveryCount)>> Deliveries(Guid id, int count)
    {
        // Waits up to 300 × 100 ms = 30 seconds for count deliveries, then 500 ms more so any
        // extra redelivery is captured; returns an empty list if none arrived.
        for (var i = 0; i < 300 && (FlakyConsumer.Deliveries.GetValueOrDefault(id)?.Count ?? 0) < count; i++) await Task.Delay(100);
        await Task.Delay(500);
        return FlakyConsumer.Deliveries.GetValueOrDefault(id)?.ToList() ?? [];
    }

    [Fact]
    public async Task Failed_message_is_redelivered_after_each_interval_from_a_quorum_queue()
    {
        var bus = await StartBus(cfg =>
        {
            cfg.ReceiveEndpoint("dalrimex-bus-tests-redelivery", e =>
            {
                // Two redeliveries, 1 and 2 seconds apart, with two messages processed at once;
                // the second endpoint takes the defaults.
                e.UseKey4Redelivery(concurrency: 2, intervals: [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)]);
                e.Consumer<FlakyConsumer>();
            });
            cfg.ReceiveEndpoint("dalrimex-bus-tests-default-redelivery", e =>
            {
                e.UseKey4Redelivery();
                e.Consumer<FlakyConsumer>();
            });
        });
        try
        {
            // Reads the endpoint's settings back from the bus probe serialized to JSON; Single
            // throws if no endpoint has this name.
            var transport = JsonSerializer.SerializeToNode(bus.GetProbeResult())!["Results"]!["bus"]!["host"]!["receiveEndpoint"]!
                .AsArray().Single(x => (string?)x!["name"] == "dalrimex-bus-tests-redelivery")!["receiveTransport"]!;
            Assert.Equal("quorum", (string?)transport["queueArguments"]!["x-queue-type"]);
            // Both prefetch and the concurrent message limit are expected to equal the concurrency
            // passed above.
            Assert.Equal((2, 2), ((int)transport["prefetchCount"]!, (int)transport["concurrentMessageLimit"]!));
            var (twice, once) = (Guid.NewGuid(), Guid.NewGuid());
            // Fails twice, so the third delivery succeeds, with redelivery counts 0, 1, 2.
            await (await bus.GetSendEndpoint(new Uri("exchange:dalrimex-bus-tests-redelivery"))).Send(new Flaky(twice, 2));
            await (await bus.GetSendEndpoint(new Uri("exchange:dalrimex-bus-tests-default-redelivery"))).Send(new Flaky(once, 1));

            var deliveries = await Deliveries(twice, 3);
            Assert.Equal([0, 1, 2], deliveries.Select(x => x.RedeliveryCount));
            // Lower bounds sit 0.1 s under each configured interval for timer slack; upper bounds
            // are wide to allow for broker delay.
            Assert.InRange(deliveries[1].At - deliveries[0].At, TimeSpan.FromSeconds(0.9), TimeSpan.FromSeconds(4));
            Assert.InRange(deliveries[2].At - deliveries[1].At, TimeSpan.FromSeconds(1.9), TimeSpan.FromSeconds(5));

            deliveries = await Deliveries(once, 2);
            Assert.Equal([0, 1], deliveries.Select(x => x.RedeliveryCount));
            // Only a lower bound, taken from the library's first default interval.
            Assert.True(deliveries[1].At - deliveries[0].At >= Constants.RedeliveryIntervals[0] - TimeSpan.FromSeconds(0.1));
        }
        finally
        {
            await bus.StopAsync();
        }
    }

    [Fact]
    public async Task Ignored_exception_faults_at_once_and_the_last_interval_faults_to_the_error_queue()
    {
        const string queue = "dalrimex-bus-tests-error";
        var bus = await StartBus(cfg => cfg.ReceiveEndpoint(queue, e =>
        {
            // InvalidOperationException skips redelivery; any other exception gets a single
            // redelivery after 1 second.
            e.UseKey4Redelivery(exceptions: x => x.Ignore<InvalidOperationException>(), intervals: [TimeSpan.FromSeconds(1)]);
            e.Consumer<FlakyConsumer>();
        }));
        var (ignored, always) = (Guid.NewGuid(), Guid.NewGuid());
        try
        {
            var endpoint = await bus.GetSendEndpoint(new Uri($"exchange:{queue}"));
            await endpoint.Send(new Flaky(ignored, -1, Ignored: true));
            await endpoint.Send(new Flaky(always, -1));
            // The always-failing message gets its first delivery and one redelivery, after which
            // no interval is left.
            Assert.Equal([0, 1], (await Deliveries(always, 2)).Select(x => x.RedeliveryCount));

            var errors = new List<string>();
            // Reads the {queue}_error queue with the plain RabbitMQ client, outside the bus.
            await using var connection = await new ConnectionFactory { HostName = Settings.RabbitMqHost }.CreateConnectionAsync();
            await using var channel = await connection.CreateChannelAsync();
            for (var i = 0; i < 100 && !(errors.Any(x => x.Contains($"{ignored}")) && errors.Any(x => x.Contains($"{always}"))); i++)
            {
                // autoAck removes each message as it is read; a null result means the queue is
                // empty for now, so the loop waits and retries, up to 100 attempts.
                var error = await channel.BasicGetAsync($"{queue}_error", autoAck: true);
                if (error is null) await Task.Delay(100);
                else errors.Add(Encoding.UTF8.GetString(error.Body.Span));
            }

            Assert.Contains(errors, x => x.Contains($"{ignored}"));
            Assert.Contains(errors, x => x.Contains($"{always}"));
            // The ignored message was delivered once and never redelivered.
            Assert.Equal([0], (await Deliveries(ignored, 1)).Select(x => x.RedeliveryCount));
        }
        finally
        {
            await bus.StopAsync();
        }
    }

    [Fact]
    public async Task Observers_log_each_message_with_its_page_and_total()
    {
        var (consumed, published) = (new ListLogger<ConsumeObserver>(), new ListLogger<PublishObserver>());
        // Completed by the handler on its second message, so the test waits for both instead of
        // sleeping a fixed time.
        var received = new TaskCompletionSource();
        var count = 0;
        var bus = await StartBus(cfg => cfg.ReceiveEndpoint("dalrimex-bus-tests-observers", e =>
            e.Handler<Observed>(_ =>
            {
                // Interlocked because handler calls can run at the same time.
                if (Interlocked.Increment(ref count) == 2) received.TrySetResult();
                return Task.CompletedTask;
            })));
        bus.ConnectConsumeObserver(new ConsumeObserver(consumed));
        bus.ConnectPublishObserver(new PublishObserver(published));
        try
        {
            await bus.Publish(new Observed(Guid.NewGuid()), c =>
            {
                // Message 2 of 3; the second publish sets no headers and is expected to be logged
                // as 1/1.
                c.Headers.Set("page", 2);
                c.Headers.Set("messageTotal", 3);
            });
            await bus.Publish(new Observed(Guid.NewGuid()));
            // Throws a TimeoutException if both messages are not handled within 30 seconds.
            await received.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            await bus.StopAsync();
        }

        const string type = "dalrimex.Bus.Tests.Observed";
        Assert.Equal([$"Sent {type} message 2/3 in the bus.", $"Sent {type} message 1/1 in the bus."], published.Lines);
        // Consumed lines are sorted because the two messages may be consumed in either order;
        // publish lines keep publish order.
        Assert.Equal([$"Received {type} message 1/1 from the bus.", $"Received {type} message 2/3 from the bus."], consumed.Lines.Order());
    }
}
