using System.Runtime.CompilerServices;
using Polly;
using VelleTor.Core;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Targets;

/// <summary>Retry policy for target operations.</summary>
public sealed class RetryOptions
{
    /// <summary>Attempts per operation, including the first.</summary>
    public int MaxAttempts { get; set; } = 4;

    /// <summary>
    /// The wait before the first retry; later delays are bounded by MaxDelay.
    /// </summary>
    public TimeSpan InitialDelay { get; set; } = TimeSpan.FromSeconds(5);

    public TimeSpan MaxDelay { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>Adds random jitter to the delays.</summary>
    public bool UseJitter { get; set; } = true;
}

/// <summary>
/// What one distribution pass is allowed to rely on.
/// </summary>
public sealed class TargetDispatcherOptions
{
    /// <summary>The server time zone retention rules speak in.</summary>
    public TimeZoneInfo? TimeZone { get; set; }

    public RetryOptions Retry { get; set; } = new();

    /// <summary>
    /// How long a <c>.uploading</c> file must have been idle before a pass may adopt it.
    /// </summary>
    public TimeSpan StaleUploadAge { get; set; } = TimeSpan.FromHours(12);

    public TimeProvider TimeProvider { get; set; } = TimeProvider.System;
}

/// <summary>
/// One local backup file queued for upload, with its manifest entry.
/// </summary>
public sealed class BackupUpload
{
    public required string LocalFile { get; init; }

    public required ManifestEntry Entry { get; init; }

    /// <summary>
    /// Gives the retention policy that applies to an entry, if one is set.
    /// </summary>
    public Func<ManifestEntry, RetentionPolicy>? Retention { get; init; }
}
