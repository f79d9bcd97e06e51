/*
 * Checks, against a Postgres database and the MassTransit test harness, that get-all requests
 * published on the bus come back as ordered paged responses, that the Sieve query handler filters,
 * sorts and pages in the database, that replicated messages wait while their assembly
 * synchronizes, and that mediator notifications and commands reach the bus. Every test calls
 * Start, which seeds the Items table with rows numbered from 1 and starts the harness, and each
 * test disposes the returned provider itself. The Handled bags are static and never cleared, so
 * tests look for their own Guids rather than counting entries.
 */
using System.Collections.Concurrent;
using dalrimex.Bus.Replication;
using dalrimex.Bus.Saga;
using dalrimex.Bus.Saga.Contracts;
using dalrimex.Bus.Saga.Services;
using dalrimex.CQRS.Base.Query;
using MassTransit;
using MassTransit.Testing;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Sieve.Models;
using Sieve.Services;

namespace dalrimex.Bus.Tests;

public class Item
{
    /// <summary>
    /// Left unset by the seeding in Start; EF Core generates Guid keys when rows are added, and the
    /// ids test counts 150 distinct values.
    /// </summary>
    public Guid Id { get; set; }
    public int Number { get; set; }
    public string Group { get; set; } = "";
}

/// <summary>
/// Target of the Item map registered in Start; Group has no counterpart here, so it is dropped when
/// mapped.
/// </summary>
public record ItemMessage(Guid Id, int Number);

public class ItemsDbContext(DbContextOptions<ItemsDbContext> options) : DbContext(options)
{
    public DbSet<Item> Items => Set<Item>();
}

public record GetItems;
public record GetItemIds;
public record ItemsQuery : GetAllQuerySieve<Item>;
public record ItemIdsQuery : QueryBase<IList<Guid>>;
public record ItemsResponse : EntityResponseGetAllBase<ItemMessage>;
public record ItemIdsResponse : EntityResponseGetAllBase<Guid>;
public record ItemChanged(Guid Id) : INotification;
public record Replicated(Guid Id);
public record ReplicatedWithResult(Guid Id);

/// <summary>
/// The database test reaches this through the mediator and expects the query's SieveModel filter,
/// sort and paging to come back applied, with a total count of the filtered rows.
/// </summary>
public class ItemsHandler(ItemsDbContext db, ISieveProcessor sieve) : EntityGetAllHandlerBase<ItemsDbContext, ItemsQuery, Item>(db, sieve);

public class ItemIdsHandler(ItemsDbContext db) : IRequestHandler<ItemIdsQuery, IList<Guid>>
{
    /// <summary>
    /// Returns every id in one list, with no paging or ordering.
    /// </summary>
    public async Task<IList<Guid>> Handle(ItemIdsQuery request, CancellationToken cancellationToken) =>
        await db.Items.Select(x => x.Id).ToListAsync(cancellationToken);
}

/// <summary>
/// "-Number" is Sieve sort syntax for descending Number; the paged test expects numbers to run from
/// the highest row down across all pages.
/// </summary>
public class ItemsConsumer(IMediator mediator, AutoMapper.IMapper mapper)
    : ConsumerGetAllBase<GetItems, ItemsResponse, ItemMessage, ItemsQuery, Item>(mediator, mapper, "-Number");

/// <summary>
/// The ids test expects each request to get a single response holding every id, marked page 1 of 1.
/// </summary>
public class ItemIdsConsumer(IMediator mediator, AutoMapper.IMapper mapper)
    : ConsumerGetAllIdsBase<GetItemIds, ItemIdsResponse, ItemIdsQuery, Guid>(mediator, mapper, "");

/// <summary>
/// The domain-event test expects an ItemChanged sent as a mediator notification to show up among
/// bus publishes.
/// </summary>
public class ItemChangedRelay(IPublishEndpoint bus) : DomainEventHandlerBase<ItemChanged>(bus);

/// <summary>
/// The synchronize test expects exactly one StartSync to be published, with a non-empty correlation
/// id.
/// </summary>
public class StartSyncHandler(IPublishEndpoint bus) : SynchronizeDomain.Handler<StartSync>(bus);

public class ReplicatedConsumer(SagaBusContext context) : MessageConsumerBase<Replicated>(context)
{
    /// <summary>
    /// ReplicatedWithResultConsumer adds to this same bag, so one collection holds both ids the
    /// replication test waits for.
    /// </summary>
    public static readonly ConcurrentBag<Guid> Handled = [];

    public override Task Consume(ConsumeContext<Replicated> context) =>
        Consume(context, c =>
        {
            // The replication test expects this callback not to run while the message's assembly
            // is synchronizing.
            Handled.Add(c.Message.Id);
            return Task.CompletedTask;
        });
}

/// <summary>Another service's subscriber to <see cref="Replicated"/>.</summary>
public class ReplicatedAudit : IConsumer<Replicated>
{
    public static readonly ConcurrentBag<Guid> Handled = [];

    /// <summary>
    /// Implements IConsumer directly, without MessageConsumerBase; the replication test expects it
    /// to see the plain message exactly once.
    /// </summary>
    public Task Consume(ConsumeContext<Replicated> context)
    {
        Handled.Add(context.Message.Id);
        return Task.CompletedTask;
    }
}

public class ReplicatedWithResultConsumer(SagaBusContext context) : MessageConsumerBase<ReplicatedWithResult, Guid>(context)
{
    public override Task Consume(ConsumeContext<ReplicatedWithResult> context) =>
        Consume(context, c =>
        {
            ReplicatedConsumer.Handled.Add(c.Message.Id);
            return Task.FromResult(c.Message.Id);
        });
}

public class GetAllTests
{
    /// <summary>
    /// Builds a fresh container per test with scope validation on, seeds rows numbered 1 to rows,
    /// then starts the harness; the caller owns and must dispose the provider.
    /// </summary>
    private static async Task<(ServiceProvider, ITestHarness)> Start(int rows)
    {
        // Keeps the shared server settings but switches to a separate database, so the items table
        // stays apart from the saga tables.
        var items = new NpgsqlConnectionStringBuilder(Settings.Postgres) { Database = "dalrimex_bus_items" }.ConnectionString;
        var provider = new ServiceCollection()
            .AddDbContext<ItemsDbContext>(o => o.UseNpgsql(items))
            .AddScoped<ISieveProcessor, SieveProcessor>()
            .AddMediatR(c => c.RegisterServicesFromAssemblyContaining<GetAllTests>())
            .AddAutoMapper(c => c.CreateMap<Item, ItemMessage>())
            .AddSingleton(SagaBusContext.Instance)
            .AddMassTransitTestHarness(x => x.AddConsumers(typeof(ItemsConsumer), typeof(ItemIdsConsumer),
                typeof(ReplicatedConsumer), typeof(ReplicatedWithResultConsumer), typeof(ReplicatedAudit)))
            .BuildServiceProvider(true);
        // The DbContext is scoped, and with scope validation on it cannot be resolved from the
        // root provider.
        await using (var scope = provider.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ItemsDbContext>();
            await db.Database.EnsureCreatedAsync();
            // EnsureCreated leaves an existing database as it is, so rows left by an earlier test
            // are deleted first.
            await db.Items.ExecuteDeleteAsync();
            // For rows = 3 this inserts Numbers 1, 2, 3 with groups odd, even, odd; rows = 0
            // inserts nothing.
            db.Items.AddRange(Enumerable.Range(1, rows).Select(n => new Item { Number = n, Group = n % 2 == 0 ? "even" : "odd" }));
            await db.SaveChangesAsync();
        }

        var harness = provider.GetTestHarness();
        await harness.Start();
        return (provider, harness);
    }

    /// <summary>
    /// Polls up to 100 times at 100 ms until at least count messages of type T are published, then
    /// returns whatever is there, which can be fewer after about 10 seconds, or more if extras
    /// arrived.
    /// </summary>
    private static async Task<List<IPublishedMessage<T>>> Published<T>(ITestHarness harness, int count) where T : class
    {
        for (var i = 0; i < 100 && harness.Published.Select<T>().Count() < count; i++) await Task.Delay(100);
        return harness.Published.Select<T>().ToList();
    }

    /// <summary>
    /// 250 rows are expected as pages of 100, 100 and 50; with no rows a single empty page is still
    /// expected.
    /// </summary>
    [Theory]
    [InlineData(250, new[] { 100, 100, 50 })]
    [InlineData(0, new[] { 0 })]
    public async Task Get_all_answers_one_response_a_page_in_the_consumers_order(int rows, int[] pages)
    {
        var (provider, harness) = await Start(rows);
        await using var _ = provider;
        var correlationId = Guid.NewGuid();

        await harness.Bus.Publish(new GetItems(), c => c.CorrelationId = correlationId);
        var responses = await Published<ItemsResponse>(harness, pages.Length);

        Assert.Equal(pages, responses.Select(x => x.Context.Message.Data.Count));
        Assert.Equal(Enumerable.Range(1, pages.Length), responses.Select(x => x.Context.Headers.Get<int>("page")!.Value));
        // messageTotal equals the page count, except that an empty table reports 0 even though one
        // response is sent.
        Assert.All(responses, x => Assert.Equal(rows == 0 ? 0 : pages.Length, x.Context.Headers.Get<int>("messageTotal")));
        // The request's correlation id is expected both in the message body and on the envelope.
        Assert.All(responses, x => Assert.Equal((correlationId, correlationId), (x.Context.Message.CorrelationId, x.Context.CorrelationId!.Value)));
        // Concatenated in publish order, the pages must hold 250 down to 1 with no gaps or
        // repeats.
        Assert.Equal(Enumerable.Range(1, rows).Reverse(), responses.SelectMany(x => x.Context.Message.Data.Select(d => d.Number)));
    }

    [Fact]
    public async Task Get_all_handler_filters_sorts_counts_and_pages_in_the_database()
    {
        var (provider, _) = await Start(250);
        await using var __ = provider;
        using var scope = provider.CreateScope();

        // Example: Group==even keeps 125 of 250 rows and -Number sorts them 250, 248 and on; page
        // 2 of size 10 skips the first ten (250 to 232) and yields 230 down to 212, matching 230 -
        // 2n.
        var response = await scope.ServiceProvider.GetRequiredService<IMediator>().Send(new ItemsQuery
        {
            SieveModel = new SieveModel { Filters = "Group==even", Sorts = "-Number", Page = 2, PageSize = 10 }
        });

        Assert.Equal(125, response.Pagination.TotalCount);
        Assert.Equal(Enumerable.Range(0, 10).Select(n => 230 - 2 * n), response.Data.Select(x => x.Number));
    }

    [Fact]
    public async Task Get_all_ids_answers_every_id_in_one_response()
    {
        var (provider, harness) = await Start(150);
        await using var _ = provider;
        var correlationId = Guid.NewGuid();

        await harness.Bus.Publish(new GetItemIds(), c => c.CorrelationId = correlationId);
        // Published without a correlation id, so its response is expected to carry Guid.Empty.
        await harness.Bus.Publish(new GetItemIds());
        var responses = await Published<ItemIdsResponse>(harness, 2);

        // Ordering by the boolean puts the correlated response first, whatever order the two
        // arrived in.
        Assert.Equal([correlationId, Guid.Empty], responses.Select(x => x.Context.Message.CorrelationId).OrderByDescending(x => x == correlationId));
        Assert.All(responses, x => Assert.Equal(150, x.Context.Message.Data.Distinct().Count()));
        Assert.All(responses, x => Assert.Equal((1, 1), (x.Context.Headers.Get<int>("page"), x.Context.Headers.Get<int>("messageTotal"))));
    }

    [Fact]
    public async Task Replicated_message_is_sent_back_to_its_queue_while_its_assembly_synchronizes()
    {
        var (provider, harness) = await Start(0);
        await using var _ = provider;
        var assembly = typeof(Replicated).Assembly;
        // Registers segment "A" with the test assembly mapped to a GetItems command, then marks
        // that assembly as synchronizing, so messages handled through MessageConsumerBase are
        // expected to be sent back rather than consumed.
        SagaBusContext.Instance.Init(typeof(GetAllTests), new() { ["A"] = new() { [assembly] = new GetItems() } });
        SagaBusContext.Instance.Run(typeof(GetAllTests), "A", assembly);
        var (plain, withResult) = (Guid.NewGuid(), Guid.NewGuid());

        await harness.Bus.Publish(new Replicated(plain));
        await harness.Bus.Publish(new ReplicatedWithResult(withResult));
        // A fixed wait, because the check is that nothing happened; both ids must still be
        // missing.
        await Task.Delay(1000);
        Assert.DoesNotContain(plain, ReplicatedConsumer.Handled);
        Assert.DoesNotContain(withResult, ReplicatedConsumer.Handled);
        // Ending synchronization is expected to let the sent-back messages through.
        SagaBusContext.Instance.Stop(typeof(GetAllTests), "A", assembly);

        for (var i = 0; i < 100 && !(ReplicatedConsumer.Handled.Contains(plain) && ReplicatedConsumer.Handled.Contains(withResult)); i++)
            await Task.Delay(100);
        // Extra time so that any duplicate delivery would land before the Single checks.
        await Task.Delay(500);
        Assert.Single(ReplicatedConsumer.Handled, plain);
        Assert.Single(ReplicatedConsumer.Handled, withResult);
        Assert.Single(ReplicatedAudit.Handled, plain);
    }

    [Fact]
    public async Task Domain_event_published_through_mediator_reaches_the_bus()
    {
        var (provider, harness) = await Start(0);
        await using var _ = provider;
        using var scope = provider.CreateScope();
        var id = Guid.NewGuid();

        await scope.ServiceProvider.GetRequiredService<IMediator>().Publish(new ItemChanged(id));

        Assert.True(await harness.Published.Any<ItemChanged>(x => x.Context.Message.Id == id));
    }

    [Fact]
    public async Task Synchronize_command_publishes_the_start_with_a_new_correlation_id()
    {
        var (provider, harness) = await Start(0);
        await using var _ = provider;
        using var scope = provider.CreateScope();

        await scope.ServiceProvider.GetRequiredService<IMediator>().Publish(new SynchronizeDomain.Command());

        Assert.True(await harness.Published.Any<StartSync>());
        Assert.NotEqual(Guid.Empty, harness.Published.Select<StartSync>().Single().Context.Message.CorrelationId);
    }
}
