// Stand-in for MassTransit.EntityFrameworkCore (not served here): the base map of a saga type.
using MassTransit.EntityFrameworkCoreIntegration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MassTransit;

/// <summary>Keys the saga by its CorrelationId, which the database never generates, then applies
/// <see cref="Configure(EntityTypeBuilder{TSaga}, ModelBuilder)"/>.</summary>
public class SagaClassMap<TSaga> : ISagaClassMap
    where TSaga : class, ISaga
{
    public void Configure(ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<TSaga>();
        entity.HasKey(nameof(ISaga.CorrelationId));
        entity.Property(nameof(ISaga.CorrelationId)).ValueGeneratedNever();

        Configure(entity, modelBuilder);
    }

    protected virtual void Configure(EntityTypeBuilder<TSaga> entity, ModelBuilder model)
    {
    }
}
