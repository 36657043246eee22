/*
 * Holds the stored outcome of one job run as an immutable record. The required init-only members
 * make callers set the run id, module, job, times, status, message code, description and language
 * when creating it.
 */
using System.Text.Json.Nodes;
namespace VelleTor.Core.Results;

/// <summary>Resultado persistido de uma execução de um Job.</summary>
public sealed record JobResult
{
    public long Id { get; init; }
    public required Guid RunId { get; init; }
    public Guid? ExecutionId { get; init; }
    public required string Module { get; init; }
    public required string Job { get; init; }
    public string? Subject { get; init; }
    public required DateTimeOffset StartedUtc { get; init; }
    public required DateTimeOffset FinishedUtc { get; init; }
    /// <summary>
    /// Computed from the two timestamps on every read, so it is negative if FinishedUtc is earlier
    /// than StartedUtc; a run from 10:00:00 to 10:00:05 gives 5 seconds.
    /// </summary>
    public TimeSpan Duration => FinishedUtc - StartedUtc;
    public long? SizeBytes { get; init; }
    public string? Checksum { get; init; }
    public required JobStatus Status { get; init; }
    public required string MessageCode { get; init; }
    /// <summary>
    /// Starts as an empty list when no arguments are given.
    /// </summary>
    public IReadOnlyList<string> MessageArgs { get; init; } = [];
    public required string Description { get; init; }
    public required string Language { get; init; }
    public JsonObject? Details { get; init; }
}
