/*
 * A message to send to a partner, held in the outbox table until it is delivered.
 */
using System;

namespace Melteria.Integration.Outbox;

public class OutgoingMessageEntity
{
    public Guid Id { get; set; }

    /// <summary>
    /// The database assigns it on insert; a saved row reads back with a value above zero.
    /// </summary>
    public long Sequence { get; set; }

    public Guid? TenantId { get; set; }

    public string Partner { get; set; } = null!;

    public string EventType { get; set; } = null!;

    public string? Action { get; set; }

    /// <summary>
    /// The schema keeps it unique: saving a second row with an EventKey already stored fails with
    /// DbUpdateException, even under a new Id.
    /// </summary>
    public string EventKey { get; set; } = null!;

    public string OrderingKey { get; set; } = null!;

    public string? PatientCode { get; set; }

    public string? OrderCode { get; set; }

    public int SchemaVersion { get; set; }

    public string? Payload { get; set; }

    public string PayloadHash { get; set; } = null!;

    public int Status { get; set; }

    public int Attempts { get; set; }

    public string? ClaimedBy { get; set; }

    public string? MessageControlId { get; set; }

    /// <summary>
    /// The column rejects a five-character code such as "12345", so acknowledgement codes must be
    /// shorter.
    /// </summary>
    public string? AckCode { get; set; }

    public string? AckMessage { get; set; }

    public string? LastError { get; set; }

    public DateTime CreationTime { get; set; }
}
