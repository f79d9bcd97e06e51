// The example's own types: the product table, its messages, the get-all responder and the
// synchronization's state machine.
using dalrimex.Bus.Saga;
using dalrimex.Bus.Saga.Contracts;
using dalrimex.Bus.Saga.Services;
using MassTransit;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Sieve.Services;
using SagaState = dalrimex.Bus.Saga.Persistence.Base.SagaState;

namespace dalrimex.Bus.Example;

public class Product
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
}

public class ProductsDbContext(DbContextOptions<ProductsDbContext> options) : DbContext(options)
{
    public DbSet<Product> Products => Set<Product>();
}

public record ProductMessage(Guid Id, string Name, decimal Price);
public record StartProductsSynchronization : CorrelatedByGuid;
public record GetProducts;
public record ProductsQuery : GetAllQuerySieve<Product>;
public record ProductsResponse : EntityResponseGetAllBase<ProductMessage>;

public class StartProductsSynchronizationHandler(IPublishEndpoint bus) : SynchronizeDomain.Handler<StartProductsSynchronization>(bus);

public class ProductsHandler(ProductsDbContext db, ISieveProcessor sieve)
    : EntityGetAllHandlerBase<ProductsDbContext, ProductsQuery, Product>(db, sieve);

public class ProductsConsumer(IMediator mediator, AutoMapper.IMapper mapper)
    : ConsumerGetAllBase<GetProducts, ProductsResponse, ProductMessage, ProductsQuery, Product>(mediator, mapper, "Name");

public class KeepProducts : ActivityBase<SagaState, ProductsResponse>
{
    /// <summary>
    /// The list is shared by every KeepProducts instance and is never cleared, so it grows across
    /// runs in one process. The lock guards it because pages may be consumed concurrently.
    /// </summary>
    public static readonly List<ProductMessage> Received = [];

    public override Task Execute(BehaviorContext<SagaState, ProductsResponse> context, IBehavior<SagaState, ProductsResponse> next)
    {
        // The page's items are added before the base Execute runs.
        lock (Received) Received.AddRange(context.Message.Data);
        return base.Execute(context, next);
    }
}

public class ProductsSynchronization : SagaStateMachineBase
{
    public ProductsSynchronization(SagaBusContext sagaBusContext) : base(sagaBusContext)
    {
        // Started opens the "Products" segment and moves the saga to Receiving, where every later
        // ProductsResponse is handled.
        Initially(WhenInitial(Started, Receiving, "Products"));
        // The key and the state passed here are those used when the segment still has assemblies
        // that are not completed: the saga returns to Receiving and the "Products" commands go out
        // again.
        During(Receiving, WhenEntitiesFinal<ProductsResponse, ProductMessage, KeepProducts>(ProductsReceived, "Products", Receiving));
    }

    /// <summary>
    /// MassTransit assigns these State and Event properties when the state machine is built. That
    /// is why they have private setters and start as null!.
    /// </summary>
    public State Receiving { get; private set; } = null!;
    public Event<StartProductsSynchronization> Started { get; private set; } = null!;
    public Event<ProductsResponse> ProductsReceived { get; private set; } = null!;
}
