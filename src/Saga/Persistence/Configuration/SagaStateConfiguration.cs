/*
 * Maps SagaState to the table "saga.SagaState" and caps CurrentState at 64 characters. It uses
 * RowVersion as the optimistic concurrency token and links each saga to its Steps through
 * Step.CorrelationId.
 */
using MassTransit;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace dalrimex.Bus.Saga.Persistence.Configuration
{
    public class SagaStateConfiguration : SagaClassMap<SagaState>
    {
        private const int CurrentStateMaxLength = 64;

        protected override void Configure(EntityTypeBuilder<SagaState> entity, ModelBuilder model)
        {
            model.Entity<SagaState>().ToTable(
                nameof(SagaState),
                "saga");

            entity.Property(x => x.CurrentState).HasMaxLength(CurrentStateMaxLength);
            entity.Property(x => x.RowVersion).IsRowVersion();

            entity
                .HasMany(x => x.Steps)
                .WithOne()
                .HasForeignKey(t => t.CorrelationId);
        }
    }
}
