/*
 * Tests of the integration module in an ABP application on the PostgreSQL database that
 * ConnectionStrings__Ris names. The schema is created once; the tables are emptied before each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melteria.Integration.EntityFrameworkCore;
using Melteria.Integration.Inbound;
using Melteria.Integration.Outbox;
using Melteria.Integration.PartnerLinks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Modularity;
using Xunit;

namespace Melteria.Integration.Tests;

/// <summary>
/// Its dependency is what brings the integration context and the claimer into the container that
/// the tests resolve from.
/// </summary>
[DependsOn(typeof(IntegrationEntityFrameworkCoreModule))]
public class IntegrationTestModule : AbpModule
{
}

/// <summary>
/// Through IClassFixture one application is built per test class and shared by all its tests; each
/// test opens its own DI scopes on it.
/// </summary>
public sealed class ApplicationFixture : IAsyncLifetime
{
    public IAbpApplicationWithInternalServiceProvider Application { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Application = await AbpApplicationFactory.CreateAsync<IntegrationTestModule>();
        await Application.InitializeAsync();
        using var scope = Application.ServiceProvider.CreateScope();
        // Creates the tables from the model only when the database has none; an existing schema is
        // reused as it is, not updated to a changed model.
        await scope.ServiceProvider.GetRequiredService<IntegrationDbContext>().Database.EnsureCreatedAsync();
    }

    /// <summary>
    /// Shuts the shared application down after the last test of the class.
    /// </summary>
    public async Task DisposeAsync() => await Application.ShutdownAsync();
}

public class IntegrationModuleTests : IClassFixture<ApplicationFixture>, IAsyncLifetime
{
    /// <summary>
    /// Every ClaimAsync call gets this fixed time, so due and stale cases are exact offsets from
    /// it.
    /// </summary>
    private static readonly DateTime Now = new(2026, 1, 1, 12, 0, 0);
    private static readonly Guid Tenant = Guid.Parse("11111111-1111-1111-1111-111111111111");
    private readonly ApplicationFixture _fixture;

    public IntegrationModuleTests(ApplicationFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Runs before every test and empties all three tables, so claims and SingleAsync see only that
    /// test's rows.
    /// </summary>
    public Task InitializeAsync() => WithContext(db => db.Database.ExecuteSqlRawAsync(
        "TRUNCATE \"IntegrationIncomingMessages\", \"IntegrationOutgoingMessages\", \"IntegrationPartnerLinks\""));

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Each call gets a new scope and so a new context, which means nothing tracked in one call
    /// leaks into the next and reads go to the database.
    /// </summary>
    private async Task<T> WithContext<T>(Func<IntegrationDbContext, Task<T>> action)
    {
        using var scope = _fixture.Application.ServiceProvider.CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<IntegrationDbContext>());
    }

    // One save per row, so that Sequence follows the order of the arguments.
    private async Task Save(params object[] entities)
    {
        foreach (var entity in entities)
        {
            // WithContext awaits the save before its scope and context are disposed.
            await WithContext(db => { db.Add(entity); return db.SaveChangesAsync(); });
        }
    }

    /// <summary>
    /// Also a new scope per call, so repeated claims in one test share no context or tracked rows.
    /// </summary>
    private async Task<List<IncomingMessageEntity>> Claim(string worker = "w1")
    {
        using var scope = _fixture.Application.ServiceProvider.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IIncomingMessageClaimer>().ClaimAsync(Now, worker);
    }

    /// <summary>
    /// Reduces a claim by the default worker to its control ids in claim order.
    /// </summary>
    private async Task<string[]> ClaimIds() => (await Claim()).Select(x => x.MessageControlId).ToArray();

    /// <summary>
    /// Builds an unsaved inbox row; status is taken as a number because the enum names only
    /// Pending, and Sequence is left for the database.
    /// </summary>
    private static IncomingMessageEntity Incoming(string controlId, string key, int status = 0,
        Guid? tenant = null, string partner = "GTS", DateTime? lockedAt = null, DateTime? nextAttemptAt = null) => new()
    {
        TenantId = tenant, Partner = partner, EventType = "ORM", MessageControlId = controlId, OrderingKey = key,
        Payload = "{}", Status = (IncomingMessageStatus)status, LockedAt = lockedAt, NextAttemptAt = nextAttemptAt,
    };

    /// <summary>
    /// Each call gets a new Id, so a duplicate failure comes from EventKey and not from the key.
    /// </summary>
    private static OutgoingMessageEntity Outgoing(string eventKey, string? ackCode = null) => new()
    {
        Id = Guid.NewGuid(), TenantId = Tenant, Partner = "GTS", EventType = "ORM", EventKey = eventKey,
        OrderingKey = "A", SchemaVersion = 1, Payload = "{\"a\": 1}", PayloadHash = "h", AckCode = ackCode, CreationTime = Now,
    };

    /// <summary>
    /// A new Id each time; two links for one entity id differ only in Id.
    /// </summary>
    private static PartnerLinkEntity Link(Guid entityId) => new()
    {
        Id = Guid.NewGuid(), TenantId = Tenant, Partner = "GTS", EntityType = "Order", EntityId = entityId, State = 1,
    };

    [Fact]
    public async Task Claim_stamps_due_rows_in_sequence_order_once()
    {
        // The ordering keys differ, so no row holds another back and all three are due in one
        // call.
        await Save(Incoming("m1", "A"), Incoming("m2", "B"), Incoming("m3", "C"));

        var claimed = await Claim("w1");

        Assert.Equal(["m1", "m2", "m3"], claimed.Select(x => x.MessageControlId));
        Assert.True(claimed[0].Sequence < claimed[1].Sequence && claimed[1].Sequence < claimed[2].Sequence);
        Assert.All(claimed, x =>
        {
            // 1 is the status a claim writes, and the first claim moves Attempts from 0 to 1.
            Assert.Equal(1, (int)x.Status);
            Assert.Equal("w1", x.LockedBy);
            Assert.Equal(Now, x.LockedAt);
            Assert.Equal(1, x.Attempts);
        });
        // Rows that were just claimed are not due for another worker.
        Assert.Empty(await Claim("w2"));
    }

    [Fact]
    public async Task Schema_gives_inbox_defaults_and_saves_outbox_and_links()
    {
        var entityId = Guid.NewGuid();
        // The raw insert leaves out Id, Sequence, Partner, Status, Attempts and ReceivedAt, so the
        // asserts below read column defaults; {0} to {3} become parameters.
        await WithContext(db => db.Database.ExecuteSqlRawAsync(
            "INSERT INTO \"IntegrationIncomingMessages\" (\"EventType\", \"MessageControlId\", \"OrderingKey\", \"Payload\") " +
            "VALUES ({0}, {1}, {2}, {3}::jsonb)", "ORM", "m1", "A", "{}"));
        await Save(Outgoing("e1"), Link(entityId));

        var incoming = await WithContext(db => db.IncomingMessages.SingleAsync());
        Assert.NotEqual(Guid.Empty, incoming.Id);
        Assert.True(incoming.Sequence > 0);
        Assert.Equal("GTS", incoming.Partner);
        Assert.Equal(IncomingMessageStatus.Pending, incoming.Status);
        Assert.Equal(0, incoming.Attempts);
        // The window is wide because ReceivedAt comes from the database rather than from Now.
        Assert.InRange(incoming.ReceivedAt, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1));
        var outgoing = await WithContext(db => db.OutgoingMessages.SingleAsync());
        Assert.Equal(("e1", 0), (outgoing.EventKey, outgoing.Attempts));
        Assert.True(outgoing.Sequence > 0);
        Assert.Equal(entityId, (await WithContext(db => db.PartnerLinks.SingleAsync())).EntityId);
    }

    [Fact]
    public async Task Claim_waits_for_next_attempt_and_retakes_only_stale_claims()
    {
        // "later" is one minute ahead and waits, while "reached" equals the claim time and is due.
        // A status-1 claim six minutes old is stale and taken over; one four minutes old is left
        // alone.
        await Save(
            Incoming("later", "A", nextAttemptAt: Now.AddMinutes(1)),
            Incoming("reached", "B", nextAttemptAt: Now),
            Incoming("stale", "C", status: 1, lockedAt: Now.AddMinutes(-6)),
            Incoming("fresh", "D", status: 1, lockedAt: Now.AddMinutes(-4)));

        var claimed = await Claim("w2");

        Assert.Equal(["reached", "stale"], claimed.Select(x => x.MessageControlId));
        // A retaken stale row is stamped with the new worker and the new claim time.
        Assert.Equal(("w2", Now), (claimed[1].LockedBy, claimed[1].LockedAt));
    }

    [Fact]
    public async Task Claim_holds_back_rows_behind_an_open_predecessor_of_the_same_stream()
    {
        // Each p row opens a stream and the matching f row follows it on the same key; the last
        // three differ from p0 in tenant or partner, or use a new key.
        await Save(
            Incoming("p0", "K0"), Incoming("p1", "K1", status: 1, lockedAt: Now), Incoming("p5", "K5", status: 5),
            Incoming("p3", "K3", status: 3), Incoming("pc", "catalogue", status: 3),
            Incoming("f0", "K0"), Incoming("f1", "K1"), Incoming("f5", "K5"), Incoming("f3", "K3"), Incoming("fc", "catalogue"),
            Incoming("tenant", "K0", tenant: Tenant), Incoming("partner", "K0", partner: "LAB"), Incoming("key", "K9"));

        // p0 is pending and claimed, yet it still blocks f0. p1 (a fresh claim), p5 and p3 are not
        // due, and they block f1, f5 and f3. Status 3 on the catalogue key does not block fc. The
        // tenant, partner and K9 rows are separate streams.
        Assert.Equal(["p0", "fc", "tenant", "partner", "key"], await ClaimIds());
    }

    [Fact]
    public async Task Claim_takes_at_most_20_rows_a_call()
    {
        // There are 21 rows on distinct keys, all due and none blocking another.
        await Save(Enumerable.Range(1, 21).Select(i => (object)Incoming("m" + i, "K" + i)).ToArray());

        Assert.Equal(20, (await Claim()).Count);
        // The second claim finds only the row the first call left.
        Assert.Equal(["m21"], await ClaimIds());
    }

    [Fact]
    public async Task Claim_skips_a_row_that_another_transaction_holds()
    {
        await Save(Incoming("held", "A"), Incoming("free", "B"));
        using var scope = _fixture.Application.ServiceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IntegrationDbContext>();
        // The open transaction holds the row lock until it is disposed, after the assert.
        await using var transaction = await db.Database.BeginTransactionAsync();
        await db.Database.ExecuteSqlRawAsync(
            "SELECT 1 FROM \"IntegrationIncomingMessages\" WHERE \"MessageControlId\" = {0} FOR UPDATE", "held");

        // The claim must pass over the locked row rather than wait for it; the ten-second timeout
        // turns waiting into a failure instead of a hang.
        Assert.Equal(["free"], await ClaimIds().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Schema_rejects_duplicates_invalid_json_and_long_ack_codes()
    {
        var entityId = Guid.NewGuid();
        await Save(Incoming("m1", "A", tenant: Tenant), Outgoing("e1"), Link(entityId));

        // This row has the same tenant and control id as m1 but another ordering key, and it is
        // still rejected as a duplicate.
        await Assert.ThrowsAsync<DbUpdateException>(() => Save(Incoming("m1", "B", tenant: Tenant)));
        await Assert.ThrowsAsync<DbUpdateException>(() => Save(Outgoing("e1")));
        await Assert.ThrowsAsync<DbUpdateException>(() => Save(Link(entityId)));
        var notJson = Incoming("m2", "A");
        notJson.Payload = "not json";
        // The payload column accepts only valid JSON, so this text fails on save.
        await Assert.ThrowsAsync<DbUpdateException>(() => Save(notJson));
        await Assert.ThrowsAsync<DbUpdateException>(() => Save(Outgoing("e2", ackCode: "12345")));
    }
}
