/*
 * Maps the saga state entity for EF Core: a table in the "saga" schema, a length-capped state
 * name, a concurrency token and child steps.
 */
using MassTransit;
using MassTransit.EntityFrameworkCoreIntegration;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace dalrimex.Bus.Saga.Persistence;

public class SagaStateConfiguration : SagaClassMap<SagaState>
{
    protected override void Configure(EntityTypeBuilder<SagaState> entity, ModelBuilder model)
    {
        model.Entity<SagaState>().ToTable(nameof(SagaState), "saga");

        entity.Property(x => x.CurrentState).HasMaxLength(64);
        // Makes the row version a store-generated concurrency token, so conflicting concurrent
        // updates to one saga raise a concurrency exception.
        entity.Property(x => x.RowVersion).IsRowVersion();

        // Steps have no navigation back to the saga and are linked through their own
        // CorrelationId.
        entity.HasMany(x => x.Steps)
            .WithOne()
            .HasForeignKey(t => t.CorrelationId);
    }
}
