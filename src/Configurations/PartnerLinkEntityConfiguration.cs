/*
 * Maps partner links to their table; each link ties a local entity to a partner's external key.
 * Its indexes hold one link per entity per partner and find child links by parent.
 */
using Melteria.Integration.EntityFrameworkCore;
using Melteria.Integration.PartnerLinks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Melteria.Integration.Configurations;

internal class PartnerLinkEntityConfiguration : IEntityTypeConfiguration<PartnerLinkEntity>
{
    public void Configure(EntityTypeBuilder<PartnerLinkEntity> builder)
    {
        builder.ToTable(IntegrationDbProperties.DbTablePrefix + "PartnerLinks",
            IntegrationDbProperties.DbSchema);

        builder.ConfigureByConvention();
        builder.HasKey(x => x.Id);

        builder.Property(x => x.Partner).IsRequired().HasMaxLength(32);
        builder.Property(x => x.EntityType).IsRequired();
        builder.Property(x => x.EntityId).IsRequired();
        builder.Property(x => x.ExternalKey).HasMaxLength(64);
        builder.Property(x => x.State).IsRequired();
        builder.Property(x => x.Fingerprint).HasMaxLength(256);

        // One link per tenant, partner, entity type and entity id, so linking the same entity
        // twice fails.
        builder.HasIndex(x => new { x.TenantId, x.Partner, x.EntityType, x.EntityId }).IsUnique();
        // Serves lookups of a parent's child links within one tenant and partner.
        builder.HasIndex(x => new { x.TenantId, x.Partner, x.ParentId });
    }
}
