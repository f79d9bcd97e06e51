/*
 * Maps a Step entity, or a subclass of it, to the "saga"."Step" table through Entity Framework
 * Core. Configure sets the table and then calls ConfigureProperties, which sets the key, the
 * unique index and the column mappings. ConfigureProperties is static and protected, so a subclass
 * that overrides Configure can still reuse the column setup. The private Columns and Table structs
 * only hold constant names.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace dalrimex.Bus.Saga.Persistence.Configuration;

public abstract class StepConfigurationBase<TStep> : IEntityTypeConfiguration<TStep>
    where TStep : Step
{
    public virtual void Configure(EntityTypeBuilder<TStep> builder)
    {
        builder.ToTable(Table.Name, Table.Schema);

        // Runs after ToTable, so the columns below belong to the saga.Step table.
        ConfigureProperties(builder);
    }

    protected static void ConfigureProperties(EntityTypeBuilder<TStep> builder)
    {
        builder.HasKey(t => t.Id);
        // Allows at most one row for a given CorrelationId, AssemblyName and Name. A second insert
        // of the same three values fails at the database.
        builder.HasIndex(t => new { t.CorrelationId, t.AssemblyName, t.Name }).IsUnique();

        builder.Property(t => t.Id)
            .IsRequired()
            .HasColumnName(Columns.Id)
            .HasDefaultValueSql("uuid_generate_v4()");
        builder.Property(t => t.Order)
            .IsRequired()
            .HasColumnName(Columns.Order);
        builder.Property(t => t.AssemblyName)
            .IsRequired()
            .HasColumnName(Columns.AssemblyName);
        builder.Property(t => t.Name)
            .IsRequired()
            .HasColumnName(Columns.Name);
        builder.Property(t => t.StartTime)
            .IsRequired()
            .HasColumnName(Columns.StartTime);
        // Not marked required, because EndTime is null until the step has finished.
        builder.Property(t => t.EndTime)
            .HasColumnName(Columns.EndTime);
        builder.Property(t => t.MessageTotal)
            .IsRequired()
            .HasColumnName(Columns.MessageTotal);
        builder.Property(t => t.CorrelationId)
            .IsRequired()
            .HasColumnName(Columns.CorrelationId);
    }

    private readonly struct Columns
    {
        public const string Id = "Id";
        public const string Order = "Order";
        public const string AssemblyName = "AssemblyName";
        public const string Name = "Name";
        public const string StartTime = "StartTime";
        public const string EndTime = "EndTime";
        public const string MessageTotal = "MessageTotal";
        public const string CorrelationId = "CorrelationId";
    }

    private readonly struct Table
    {
        public const string Schema = "saga";
        public const string Name = "Step";
    }
}
