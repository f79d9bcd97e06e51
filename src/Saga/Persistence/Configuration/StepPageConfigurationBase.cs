/*
 * Maps StepPage, or a subclass of it, to the "saga"."StepPage" table through Entity Framework
 * Core. Its layout matches the Step mapping: Configure sets the table and then calls the reusable
 * static ConfigureProperties.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace dalrimex.Bus.Saga.Persistence.Configuration;

public abstract class StepPageConfigurationBase<TStepPage> : IEntityTypeConfiguration<TStepPage>
    where TStepPage : StepPage
{
    public virtual void Configure(EntityTypeBuilder<TStepPage> builder)
    {
        builder.ToTable(Table.Name, Table.Schema);

        ConfigureProperties(builder);
    }

    protected static void ConfigureProperties(EntityTypeBuilder<TStepPage> builder)
    {
        // The composite key allows each page number only once per step. For example, (stepA, 1)
        // and (stepA, 2) are both valid, but a second (stepA, 1) is rejected.
        builder.HasKey(t => new { t.StepId, t.PageNumber });

        builder.Property(t => t.StepId)
            .IsRequired()
            .HasColumnName(Columns.StepId);
        builder.Property(t => t.PageNumber)
            .IsRequired()
            .HasColumnName(Columns.PageNumber);
    }

    private readonly struct Columns
    {
        public const string StepId = "StepId";
        public const string PageNumber = "PageNumber";
    }

    private readonly struct Table
    {
        public const string Schema = "saga";
        public const string Name = "StepPage";
    }
}
