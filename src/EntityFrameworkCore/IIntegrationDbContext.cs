/*
 * Contract for the integration context, exposing the outbox, inbox and partner-link sets on the
 * connection string named Ris.
 */
using Melteria.Integration.Inbound;
using Melteria.Integration.Outbox;
using Melteria.Integration.PartnerLinks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Data;
using Volo.Abp.EntityFrameworkCore;

namespace Melteria.Integration.EntityFrameworkCore;

[ConnectionStringName("Ris")]
public interface IIntegrationDbContext : IEfCoreDbContext
{
    DbSet<OutgoingMessageEntity> OutgoingMessages { get; }

    DbSet<IncomingMessageEntity> IncomingMessages { get; }

    DbSet<PartnerLinkEntity> PartnerLinks { get; }
}
