/*
 * EF Core context that persists saga state through MassTransit's saga context, adding step and
 * step-page entities and Postgres naming conventions to the model.
 */
using dalrimex.Bus.Saga.Extensions;
using dalrimex.Bus.Saga.Persistence.Base;
using dalrimex.Bus.Saga.Persistence.Base.Configuration;
using MassTransit.EntityFrameworkCoreIntegration;
using Microsoft.EntityFrameworkCore;

namespace dalrimex.Bus.Saga.Persistence;

public class SagaDbContext : MassTransit.EntityFrameworkCoreIntegration.SagaDbContext
{
    public SagaDbContext(DbContextOptions<SagaDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Protected constructor accepts untyped options so a derived context can pass its own options
    /// type.
    /// </summary>
    protected SagaDbContext(DbContextOptions options)
        : base(options)
    {
    }

    public DbSet<Base.SagaState> SynchroSagaStates => Set<Base.SagaState>();

    protected override IEnumerable<ISagaClassMap> Configurations
    {
        get
        {
            yield return new Base.Configuration.SagaStateConfiguration();
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base call runs first and registers the saga class maps yielded by Configurations.
        base.OnModelCreating(modelBuilder);

        modelBuilder.ApplyConfiguration(new StepConfiguration());
        modelBuilder.ApplyConfiguration(new StepPageConfiguration());

        // Applied last so the naming reaches the entities configured above.
        modelBuilder.ApplyPostgresNamingConventions();
    }
}
