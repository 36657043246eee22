/*
 * Holds how one unit of work ended: a status and a localized message, plus optional size, checksum
 * and JSON details that callers add with an initializer or a with expression.
 */
using System.Text.Json.Nodes;
using VelleTor.Core.Localization;
using VelleTor.Core.Results;

namespace VelleTor.Core.Jobs;

/// <summary>What one unit of work ended with; <see cref="JobContext.RunWorkAsync"/> records it.</summary>
public sealed record JobOutcome(JobStatus Status, LocalizedMessage Message)
{
    /// <summary>
    /// The three factories leave these extras null.
    /// </summary>
    public long? SizeBytes { get; init; }
    public string? Checksum { get; init; }
    public JsonObject? Details { get; init; }

    public static JobOutcome Success(LocalizedMessage message) => new(JobStatus.Success, message);
    public static JobOutcome Warning(LocalizedMessage message) => new(JobStatus.Warning, message);
    public static JobOutcome Failed(LocalizedMessage message) => new(JobStatus.Failed, message);
}
