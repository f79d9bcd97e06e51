// A host service's part, and no more: it synchronizes a product table through the library's saga on
// RabbitMQ, PostgreSQL and Redis, and prints the finished run.
using dalrimex.Bus.Configurations;
using dalrimex.Bus.Example;
using dalrimex.Bus.Observer;
using dalrimex.Bus.Saga;
using dalrimex.Bus.Saga.Contracts;
using dalrimex.Bus.Saga.Helpers;
using dalrimex.Bus.Saga.Persistence;
using dalrimex.Bus.Saga.Services;
using MassTransit;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using Sieve.Services;
using StackExchange.Redis;
using SagaState = dalrimex.Bus.Saga.Persistence.Base.SagaState;

// Each setting falls back to a local default when its environment variable is unset.
var postgres = Environment.GetEnvironmentVariable("POSTGRES_CONNECTION")
    ?? "Host=localhost;Username=postgres;Password=postgres;Database=dalrimex_bus";
var redis = Environment.GetEnvironmentVariable("REDIS_CONNECTION") ?? "localhost:6379";
var rabbitMq = Environment.GetEnvironmentVariable("RABBITMQ_HOST") ?? "localhost";

// One segment, "Products", maps the assembly that holds ProductsResponse to a GetProducts command.
// The key must match the "Products" that ProductsSynchronization passes to its handlers.
SagaBusContext.Instance.Init(typeof(SagaState), new()
{
    ["Products"] = new() { [typeof(ProductsResponse).Assembly] = new GetProducts() }
});

// BuildServiceProvider(true) validates scopes, so scoped services such as the DbContexts are taken
// from a created scope below. ProductsDbContext keeps the connection but changes the database
// name, so dropping it spares the saga tables.
await using var provider = new ServiceCollection()
    .AddLogging(b => b.AddSimpleConsole(o => o.SingleLine = true).AddFilter("Microsoft", LogLevel.Warning).AddFilter("MassTransit", LogLevel.Warning))
    .AddDbContext<SagaDbContext>(o => o.UseNpgsql(postgres))
    .AddDbContext<ProductsDbContext>(o => o.UseNpgsql(new NpgsqlConnectionStringBuilder(postgres) { Database = "dalrimex_bus_example" }.ConnectionString))
    .AddSagaServices(o => o.ConnectionMultiplexerFactory = _ => ConnectionMultiplexer.Connect(redis))
    .AddScoped<ISieveProcessor, SieveProcessor>()
    .AddMediatR(c => c.RegisterServicesFromAssemblyContaining<Product>())
    .AddAutoMapper(c => c.CreateMap<Product, ProductMessage>())
    .AddMassTransit(x =>
    {
        x.AddConsumeObserver<ConsumeObserver>();
        x.AddPublishObserver<PublishObserver>();
        // The in-memory outbox holds what the saga publishes until the state machine has handled
        // the message. Saga rows go through the SagaDbContext registered above.
        x.AddSagaStateMachine<ProductsSynchronization, SagaState>((context, saga) => saga.UseInMemoryOutbox(context))
            .EntityFrameworkRepository(r => r.ExistingDbContext<SagaDbContext>());
        x.AddConsumer<ProductsConsumer>();
        // The cast holds only because the transport is RabbitMQ.
        x.AddConfigureEndpointsCallback((_, e) => ((IRabbitMqReceiveEndpointConfigurator)e).UseKey4Redelivery(concurrency: 1));
        x.UsingRabbitMq((context, bus) =>
        {
            bus.Host(rabbitMq, "/", h =>
            {
                h.Username("guest");
                h.Password("guest");
            });
            bus.UseKey4BusConverters();
            bus.ConfigureEndpoints(context);
        });
    })
    .BuildServiceProvider(true);

// Saga tables are created if missing and kept. The products database is rebuilt with 250 rows
// priced 1 to 250, so every run starts from the same products.
await using (var scope = provider.CreateAsyncScope())
{
    await scope.ServiceProvider.GetRequiredService<SagaDbContext>().Database.EnsureCreatedAsync();
    var products = scope.ServiceProvider.GetRequiredService<ProductsDbContext>();
    await products.Database.EnsureDeletedAsync();
    await products.Database.EnsureCreatedAsync();
    products.Products.AddRange(Enumerable.Range(1, 250).Select(n => new Product { Name = $"Product {n}", Price = n }));
    await products.SaveChangesAsync();
}

var bus = provider.GetRequiredService<IBusControl>();
await bus.StartAsync();
try
{
    await using (var scope = provider.CreateAsyncScope())
        await scope.ServiceProvider.GetRequiredService<IMediator>().Publish(new SynchronizeDomain.Command());

    // The deadline is checked before each 200 ms wait. The loop therefore gives up after about a
    // minute and returns 1, and the finally block still stops the bus.
    using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(1));
    SagaState? saga = null;
    // saga stays null until a row for the current correlation id exists, so the loop also waits
    // for the first event to be stored.
    while (saga?.EndTime is null)
    {
        if (timeout.IsCancellationRequested)
        {
            await Console.Error.WriteLineAsync("The synchronization did not finish within a minute.");
            return 1;
        }

        await Task.Delay(200);
        // Each poll uses a new scope and an untracked query, so it reads the row and its steps as
        // they are now, not a cached entity.
        await using var scope = provider.CreateAsyncScope();
        saga = await scope.ServiceProvider.GetRequiredService<SagaDbContext>().SynchroSagaStates.AsNoTracking()
            .Include(s => s.Steps).SingleOrDefaultAsync(s => s.CorrelationId == SagaBusContext.Instance.CorrelationId);
    }

    Console.WriteLine($"Synchronization {saga.CorrelationId} {saga.CurrentState}: {saga.StartTime:O} - {saga.EndTime:O}");
    foreach (var step in saga.Steps.OrderBy(s => s.Order))
        Console.WriteLine($"  step {step.Order} {step.Name}: {step.MessageTotal} pages, {step.StartTime:O} - {step.EndTime:O}");
    // Received is a static list filled in this process, so the count covers every page the saga
    // kept.
    Console.WriteLine($"{KeepProducts.Received.Count} products arrived.");
    return 0;
}
finally
{
    await bus.StopAsync();
}
