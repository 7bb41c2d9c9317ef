/*
 * Maps outgoing messages to the outbox table and indexes it for ordered delivery per partner and
 * tenant. Unlike the inbox, Id and Status have no database defaults configured, so the application
 * supplies both.
 */
using Melteria.Integration.EntityFrameworkCore;
using Melteria.Integration.Outbox;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Melteria.Integration.Configurations;

internal class OutgoingMessageEntityConfiguration : IEntityTypeConfiguration<OutgoingMessageEntity>
{
    public void Configure(EntityTypeBuilder<OutgoingMessageEntity> builder)
    {
        builder.ToTable(IntegrationDbProperties.DbTablePrefix + "OutgoingMessages",
            IntegrationDbProperties.DbSchema);

        builder.ConfigureByConvention();
        builder.HasKey(x => x.Id);

        // The database assigns a unique Sequence on insert, and this value orders messages within
        // the indexes below.
        builder.Property(x => x.Sequence).ValueGeneratedOnAdd();

        builder.Property(x => x.Partner).IsRequired().HasMaxLength(32);
        builder.Property(x => x.EventType).IsRequired();
        builder.Property(x => x.Action).HasMaxLength(32);
        builder.Property(x => x.EventKey).IsRequired().HasMaxLength(200);
        builder.Property(x => x.OrderingKey).IsRequired().HasMaxLength(64);
        builder.Property(x => x.PatientCode).HasMaxLength(64);
        builder.Property(x => x.OrderCode).HasMaxLength(64);
        builder.Property(x => x.SchemaVersion).IsRequired();

        builder.Property(x => x.Payload).HasColumnType("jsonb");
        builder.Property(x => x.PayloadHash).IsRequired().HasMaxLength(64);

        builder.Property(x => x.Status).IsRequired();
        builder.Property(x => x.Attempts).IsRequired().HasDefaultValue(0);
        builder.Property(x => x.ClaimedBy).HasMaxLength(64);
        builder.Property(x => x.MessageControlId).HasMaxLength(64);

        // The acknowledgement code is capped at 4 characters, so a longer value fails on insert.
        builder.Property(x => x.AckCode).HasMaxLength(4);
        builder.Property(x => x.AckMessage).HasColumnType("text");
        builder.Property(x => x.LastError).HasColumnType("text");

        // At most one row per tenant, partner and event key: inserting the same event key twice
        // fails.
        builder.HasIndex(x => new { x.TenantId, x.Partner, x.EventKey }).IsUnique();
        builder.HasIndex(x => x.Sequence).IsUnique();
        // Partial index holding only status 0 and 1 rows, keyed by partner, tenant and then
        // Sequence, for scanning pending work in order.
        builder.HasIndex(x => new { x.Partner, x.TenantId, x.Sequence })
            .HasFilter("\"Status\" IN (0, 1)");
        // Covers lookups of earlier rows that share an ordering key.
        builder.HasIndex(x => new { x.Partner, x.TenantId, x.OrderingKey, x.Sequence });
        builder.HasIndex(x => x.OrderCode);
        builder.HasIndex(x => x.PatientCode);
        builder.HasIndex(x => x.CreationTime);
    }
}
