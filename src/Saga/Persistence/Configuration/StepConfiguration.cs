/*
 * Maps Step to the "saga.Step" table, with column names taken from the property names through the
 * nested constant structs. It declares Id as the key, generated by the database. It also makes
 * every column except EndTime required. A unique index on correlation id, assembly name and step
 * name lets each saga instance hold at most one row for a given message type from a given
 * assembly.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace dalrimex.Bus.Saga.Persistence.Configuration
{
    public class StepConfiguration : IEntityTypeConfiguration<Step>
    {
        internal struct Table
        {
            internal const string Schema = "saga";
            internal const string Name = nameof(Step);
        }

        internal struct Columns
        {
            internal const string Id = nameof(Step.Id);
            internal const string Order = nameof(Step.Order);
            internal const string AssemblyName = nameof(Step.AssemblyName);
            internal const string Name = nameof(Step.Name);
            internal const string StartTime = nameof(Step.StartTime);
            internal const string EndTime = nameof(Step.EndTime);
            internal const string MessageTotal = nameof(Step.MessageTotal);
            internal const string CorrelationId = nameof(Step.CorrelationId);
        }

        public void Configure(EntityTypeBuilder<Step> builder)
        {
            builder.ToTable(Table.Name, Table.Schema);
            builder.HasKey(t => t.Id);
            builder.HasIndex(t => new { t.CorrelationId, t.AssemblyName, t.Name }).IsUnique();

            // uuid_generate_v4() is a PostgreSQL function, so this default only works where it is
            // installed; it fills Id when an insert leaves it unset.
            builder.Property(t => t.Id).HasColumnName(Columns.Id).IsRequired().HasDefaultValueSql("uuid_generate_v4()");
            builder.Property(t => t.Order).HasColumnName(Columns.Order).IsRequired();
            builder.Property(t => t.AssemblyName).HasColumnName(Columns.AssemblyName).IsRequired();
            builder.Property(t => t.Name).HasColumnName(Columns.Name).IsRequired();
            builder.Property(t => t.StartTime).HasColumnName(Columns.StartTime).IsRequired();
            // EndTime stays nullable because a step row is created when its first message arrives,
            // before it can have finished.
            builder.Property(t => t.EndTime).HasColumnName(Columns.EndTime);
            builder.Property(t => t.MessageTotal).HasColumnName(Columns.MessageTotal).IsRequired();
            builder.Property(t => t.CorrelationId).HasColumnName(Columns.CorrelationId).IsRequired();
        }
    }
}
