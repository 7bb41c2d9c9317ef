/*
 * Maps incoming messages to the inbox table, with database defaults for id, arrival time, status
 * and attempts. Its indexes match the claimer: a partial index over statuses 0 and 1 finds due
 * rows, and a per-ordering-key index serves the predecessor check.
 */
using Melteria.Integration.EntityFrameworkCore;
using Melteria.Integration.Inbound;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Melteria.Integration.Configurations;

internal class IncomingMessageEntityConfiguration : IEntityTypeConfiguration<IncomingMessageEntity>
{
    public void Configure(EntityTypeBuilder<IncomingMessageEntity> builder)
    {
        builder.ToTable(IntegrationDbProperties.DbTablePrefix + "IncomingMessages",
            IntegrationDbProperties.DbSchema);

        builder.ConfigureByConvention();
        builder.HasKey(x => x.Id);

        builder.Property(x => x.Id).HasDefaultValueSql("gen_random_uuid()");
        // The database assigns Sequence on insert. It sets processing order within an ordering key
        // and is unique across the table.
        builder.Property(x => x.Sequence).ValueGeneratedOnAdd();

        // Rows inserted without a partner take this default value.
        builder.Property(x => x.Partner).IsRequired().HasMaxLength(32).HasDefaultValue("GTS");
        builder.Property(x => x.EventType).IsRequired();
        builder.Property(x => x.MessageControlId).IsRequired().HasMaxLength(64);
        builder.Property(x => x.OrderingKey).IsRequired().HasMaxLength(64);
        builder.Property(x => x.PatientCode).HasMaxLength(64);
        builder.Property(x => x.OrderCode).HasMaxLength(64);
        builder.Property(x => x.OrderServiceId).HasMaxLength(64);
        // jsonb stores the payload as parsed JSON, so invalid JSON fails the insert.
        builder.Property(x => x.Payload).IsRequired().HasColumnType("jsonb");
        builder.Property(x => x.Status).IsRequired().HasDefaultValue(IncomingMessageStatus.Pending);
        builder.Property(x => x.Attempts).IsRequired().HasDefaultValue(0);
        builder.Property(x => x.LockedBy).HasMaxLength(64);
        builder.Property(x => x.LastError).HasColumnType("text");
        builder.Property(x => x.ReceivedAt).IsRequired().HasDefaultValueSql("now()");

        // A second message with the same tenant, partner and control id fails the insert, which
        // rejects redelivered duplicates.
        builder.HasIndex(x => new { x.TenantId, x.Partner, x.MessageControlId }).IsUnique();
        builder.HasIndex(x => x.Sequence).IsUnique();
        builder.HasIndex(x => new { x.Status, x.NextAttemptAt, x.Sequence })
            .HasFilter("\"Status\" IN (0, 1)");
        builder.HasIndex(x => new { x.TenantId, x.Partner, x.OrderingKey, x.Sequence });
        builder.HasIndex(x => x.OrderServiceId);
        builder.HasIndex(x => x.OrderCode);
        builder.HasIndex(x => x.ReceivedAt);
    }
}
