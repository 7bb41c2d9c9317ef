/*
 * EF Core context for the outbox, inbox and partner-link tables, opened on the connection string
 * named Ris. Its model is built from ABP's base setup followed by the entity configurations in
 * this assembly.
 */
using Melteria.Integration.Inbound;
using Melteria.Integration.Outbox;
using Melteria.Integration.PartnerLinks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Data;
using Volo.Abp.EntityFrameworkCore;

namespace Melteria.Integration.EntityFrameworkCore;

[ConnectionStringName("Ris")]
public class IntegrationDbContext :
    AbpDbContext<IntegrationDbContext>,
    IIntegrationDbContext
{
    public DbSet<OutgoingMessageEntity> OutgoingMessages { get; set; } = null!;

    public DbSet<IncomingMessageEntity> IncomingMessages { get; set; } = null!;

    public DbSet<PartnerLinkEntity> PartnerLinks { get; set; } = null!;

    public IntegrationDbContext(DbContextOptions<IntegrationDbContext> options)
        : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // The base setup runs first, so the per-entity configuration applied next can override it.
        base.OnModelCreating(builder);
        builder.ConfigureIntegration();
    }
}
