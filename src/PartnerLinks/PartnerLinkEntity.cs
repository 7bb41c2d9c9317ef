/*
 * Ties a local entity to the key that a partner knows it by.
 */
using System;

namespace Melteria.Integration.PartnerLinks;

public class PartnerLinkEntity
{
    public Guid Id { get; set; }

    public Guid? TenantId { get; set; }

    public string Partner { get; set; } = null!;

    public string EntityType { get; set; } = null!;

    public Guid EntityId { get; set; }

    public string? ExternalKey { get; set; }

    public int State { get; set; }

    public string? Fingerprint { get; set; }

    public Guid? ParentId { get; set; }
}
