/*
 * A message received from a partner, held in the inbox table until it is processed.
 */
using System;

namespace Melteria.Integration.Inbound;

/// <summary>
/// Claiming a row sets Status to 1, LockedBy, LockedAt and Attempts.
/// </summary>
public class IncomingMessageEntity
{
    public Guid Id { get; set; }

    /// <summary>
    /// The database assigns it on insert, and claims return rows in ascending Sequence.
    /// </summary>
    public long Sequence { get; set; }

    public Guid? TenantId { get; set; }

    public string Partner { get; set; } = null!;

    public string EventType { get; set; } = null!;

    public string MessageControlId { get; set; } = null!;

    /// <summary>
    /// Together with TenantId and Partner it forms a stream; a row waits while an earlier row of
    /// that stream is still open.
    /// </summary>
    public string OrderingKey { get; set; } = null!;

    public string? PatientCode { get; set; }

    public string? OrderCode { get; set; }

    public string? OrderServiceId { get; set; }

    public string Payload { get; set; } = null!;

    public IncomingMessageStatus Status { get; set; }

    public int Attempts { get; set; }

    public string? LockedBy { get; set; }

    public DateTime? LockedAt { get; set; }

    /// <summary>
    /// The row is due only once this is at or before the claim time.
    /// </summary>
    public DateTime? NextAttemptAt { get; set; }

    public string? LastError { get; set; }

    public DateTime ReceivedAt { get; set; }
}
