/*
 * Claims up to 20 due incoming messages in one SQL statement, then reloads them in Sequence order.
 * The statement locks eligible rows, skipping any that another transaction holds, and stamps
 * status 1, the claim time, the worker name and one more attempt. The ids it returns drive the
 * reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;
using Melteria.Integration.EntityFrameworkCore;

namespace Melteria.Integration.Inbound;

/// <summary>
/// Claims a batch of due incoming messages with FOR UPDATE SKIP LOCKED,
/// keeping per-ordering-key sequence order.
/// </summary>
public class EfCoreIncomingMessageClaimer
    : IIncomingMessageClaimer, ITransientDependency
{
    /// <summary>
    /// A row is eligible in two cases: status 0 with NextAttemptAt empty or reached, or status 1
    /// locked over five minutes ago, which retakes a stalled claim. A row waits while an earlier
    /// Sequence with the same tenant (nulls equal), partner and ordering key is in status 0, 1 or
    /// 5, or in 3 unless the key is 'catalogue'. Example: rows 10 and 11 share a key and 10 is
    /// status 0, so only 10 is claimed.
    /// </summary>
    private const string ClaimSql = """
        WITH next AS (
           SELECT i."Id", i."TenantId" FROM "IntegrationIncomingMessages" i
           WHERE ((i."Status" = 0 AND (i."NextAttemptAt" IS NULL OR i."NextAttemptAt" <= {0}))
               OR (i."Status" = 1 AND i."LockedAt" < {0} - interval '5 minutes'))
             AND NOT EXISTS (SELECT 1 FROM "IntegrationIncomingMessages" p
                 WHERE p."TenantId" IS NOT DISTINCT FROM i."TenantId" AND p."Partner" = i."Partner"
                   AND p."OrderingKey" = i."OrderingKey" AND p."Sequence" < i."Sequence"
                   AND (p."Status" IN (0, 1, 5) OR (p."Status" = 3 AND i."OrderingKey" <> 'catalogue')))
           ORDER BY i."Sequence" LIMIT 20
           FOR UPDATE SKIP LOCKED)
         UPDATE "IntegrationIncomingMessages" t
            SET "Status" = 1, "LockedAt" = {0}, "LockedBy" = {1}, "Attempts" = t."Attempts" + 1
          FROM next WHERE t."Id" = next."Id"
         RETURNING t."Id", t."TenantId"
        """;

    private readonly IDbContextProvider<IntegrationDbContext> _dbContextProvider;

    public EfCoreIncomingMessageClaimer(IDbContextProvider<IntegrationDbContext> dbContextProvider)
    {
        _dbContextProvider = dbContextProvider;
    }

    public async Task<List<IncomingMessageEntity>> ClaimAsync(DateTime now, string lockedBy)
    {
        var dbContext = await _dbContextProvider.GetDbContextAsync();

        var claimed = await dbContext.Database
            .SqlQueryRaw<ClaimedRow>(ClaimSql, now, lockedBy)
            .ToListAsync();

        if (claimed.Count == 0) return [];

        var ids = claimed.Select(x => x.Id).ToList();
        // Query filters are ignored because the claim spans all tenants. The rows come back
        // untracked, so edits must be attached before saving.
        return await dbContext.Set<IncomingMessageEntity>()
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(x => ids.Contains(x.Id))
            .OrderBy(x => x.Sequence)
            .ToListAsync();
    }

    private sealed class ClaimedRow
    {
        public Guid Id { get; set; }

        public Guid? TenantId { get; set; }
    }
}
