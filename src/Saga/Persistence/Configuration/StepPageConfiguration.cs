/*
 * Maps StepPage to the "saga.StepPage" table, with one row per page received for a step. It is
 * keyed on the step id and page number together.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace dalrimex.Bus.Saga.Persistence.Configuration
{
    public class StepPageConfiguration : IEntityTypeConfiguration<StepPage>
    {
        internal struct Table
        {
            internal const string Schema = "saga";
            internal const string Name = nameof(StepPage);
        }

        internal struct Columns
        {
            internal const string StepId = nameof(StepPage.StepId);
            internal const string PageNumber = nameof(StepPage.PageNumber);
        }

        public void Configure(EntityTypeBuilder<StepPage> builder)
        {
            builder.ToTable(Table.Name, Table.Schema);
            // With this composite key, a step can hold each page number only once, and inserting
            // the same page number again for that step fails.
            builder.HasKey(t => new { t.StepId, t.PageNumber });

            builder.Property(t => t.StepId).HasColumnName(Columns.StepId).IsRequired();
            builder.Property(t => t.PageNumber).HasColumnName(Columns.PageNumber).IsRequired();
        }
    }
}
