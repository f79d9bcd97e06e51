// Stand-in for MassTransit.EntityFrameworkCore (not served here): the saga repository on an
// existing, scoped DbContext. The saga is loaded, added, updated and deleted through the consume
// scope's TContext, the same instance that the state machine's activities get, and saved after the
// state machine has run. Each message runs in a database transaction on that TContext: committed once
// the saga is saved, rolled back when the message faults.
using MassTransit.Configuration;
using MassTransit.Saga;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MassTransit;

public static class EntityFrameworkSagaRepositoryRegistrationExtensions
{
    public static ISagaRegistrationConfigurator<TSaga> EntityFrameworkRepository<TSaga>(
        this ISagaRegistrationConfigurator<TSaga> configurator,
        Action<EntityFrameworkSagaRepositoryConfigurator<TSaga>> configure)
        where TSaga : class, ISaga
    {
        var repository = new EntityFrameworkSagaRepositoryConfigurator<TSaga>();
        configure(repository);

        return configurator.Repository(services => repository.Register(services));
    }
}

public sealed class EntityFrameworkSagaRepositoryConfigurator<TSaga>
    where TSaga : class, ISaga
{
    internal Action<IServiceCollection> Register { get; private set; } =
        _ => throw new InvalidOperationException("No DbContext was named for the saga repository.");

    /// <summary>Uses the TContext that the host registers (AddDbContext), resolved from the consume scope.</summary>
    public void ExistingDbContext<TContext>()
        where TContext : DbContext
    {
        Register = services => services.RegisterSagaRepository<TSaga, TContext,
            SagaConsumeContextFactory<TContext, TSaga>, DbContextSagaRepositoryContextFactory<TContext, TSaga>>();
    }
}

public sealed class DbContextSagaRepositoryContextFactory<TContext, TSaga>(
    TContext dbContext,
    ISagaConsumeContextFactory<TContext, TSaga> factory) : ISagaRepositoryContextFactory<TSaga>
    where TContext : DbContext
    where TSaga : class, ISaga
{
    public void Probe(ProbeContext context)
    {
        context.Add("persistence", "entityFramework");
    }

    public async Task Send<T>(ConsumeContext<T> context, IPipe<SagaRepositoryContext<TSaga, T>> next)
        where T : class
    {
        await using var transaction = await dbContext.Database.BeginTransactionAsync(context.CancellationToken);
        await next.Send(new DbContextSagaRepositoryContext<TContext, TSaga, T>(dbContext, context, factory));
        await transaction.CommitAsync(context.CancellationToken);
    }

    public async Task SendQuery<T>(ConsumeContext<T> context, ISagaQuery<TSaga> query,
        IPipe<SagaRepositoryQueryContext<TSaga, T>> next)
        where T : class
    {
        await using var transaction = await dbContext.Database.BeginTransactionAsync(context.CancellationToken);
        var ids = await dbContext.Set<TSaga>()
            .Where(query.FilterExpression)
            .Select(x => x.CorrelationId)
            .ToListAsync(context.CancellationToken);

        var repositoryContext = new DbContextSagaRepositoryContext<TContext, TSaga, T>(dbContext, context, factory);
        await next.Send(new DefaultSagaRepositoryQueryContext<TSaga, T>(repositoryContext, ids));
        await transaction.CommitAsync(context.CancellationToken);
    }
}

public sealed class DbContextSagaRepositoryContext<TContext, TSaga, TMessage>(
    TContext dbContext,
    ConsumeContext<TMessage> context,
    ISagaConsumeContextFactory<TContext, TSaga> factory)
    : MassTransit.Context.ConsumeContextScope<TMessage>(context), SagaRepositoryContext<TSaga, TMessage>
    where TContext : DbContext
    where TSaga : class, ISaga
    where TMessage : class
{
    public Task<SagaConsumeContext<TSaga, T>> CreateSagaConsumeContext<T>(ConsumeContext<T> consumeContext, TSaga instance,
        SagaConsumeContextMode mode)
        where T : class
    {
        return factory.CreateSagaConsumeContext(dbContext, consumeContext, instance, mode);
    }

    public Task<SagaConsumeContext<TSaga, TMessage>> Add(TSaga instance)
    {
        dbContext.Set<TSaga>().Add(instance);
        return CreateSagaConsumeContext(this, instance, SagaConsumeContextMode.Add);
    }

    public async Task<SagaConsumeContext<TSaga, TMessage>> Insert(TSaga instance)
    {
        dbContext.Set<TSaga>().Add(instance);
        try
        {
            await dbContext.SaveChangesAsync(CancellationToken);
        }
        catch (DbUpdateException)
        {
            // Another message inserted the same saga first; the caller loads it instead.
            dbContext.Entry(instance).State = EntityState.Detached;
            return null!;
        }

        return await CreateSagaConsumeContext(this, instance, SagaConsumeContextMode.Insert);
    }

    public async Task<SagaConsumeContext<TSaga, TMessage>> Load(Guid correlationId)
    {
        // Load uses FindAsync and takes no row lock in this stub. MassTransit's own repository, in
        // its default pessimistic mode, locks the saga row when it loads it.
        var instance = await dbContext.Set<TSaga>().FindAsync([correlationId], CancellationToken);
        return instance is null ? null! : await CreateSagaConsumeContext(this, instance, SagaConsumeContextMode.Load);
    }

    public Task Save(SagaConsumeContext<TSaga> context) => dbContext.SaveChangesAsync(CancellationToken);

    public Task Update(SagaConsumeContext<TSaga> context) => dbContext.SaveChangesAsync(CancellationToken);

    public Task Delete(SagaConsumeContext<TSaga> context)
    {
        dbContext.Set<TSaga>().Remove(context.Saga);
        return dbContext.SaveChangesAsync(CancellationToken);
    }

    public Task Discard(SagaConsumeContext<TSaga> context) => Task.CompletedTask;

    public Task Undo(SagaConsumeContext<TSaga> context)
    {
        dbContext.ChangeTracker.Clear();
        return Task.CompletedTask;
    }
}
