// Stand-in for MassTransit.EntityFrameworkCore (not served here): the saga DbContext base.
using Microsoft.EntityFrameworkCore;

namespace MassTransit.EntityFrameworkCoreIntegration;

/// <summary>A DbContext whose model holds the saga class maps of <see cref="Configurations"/>.</summary>
public abstract class SagaDbContext : DbContext
{
    protected SagaDbContext(DbContextOptions options)
        : base(options)
    {
    }

    protected abstract IEnumerable<ISagaClassMap> Configurations { get; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        foreach (var configuration in Configurations)
            configuration.Configure(modelBuilder);
    }
}

/// <summary>Maps one saga type into a <see cref="ModelBuilder"/>.</summary>
public interface ISagaClassMap
{
    void Configure(ModelBuilder modelBuilder);
}
