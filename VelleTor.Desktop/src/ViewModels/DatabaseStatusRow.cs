using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelleTor.Backup.Sql;
using VelleTor.Core.Config;
using VelleTor.Core.Results;
using VelleTor.Core.Scheduling;
using VelleTor.Desktop.Services;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

/// <summary>One prepared database row shown on the Backups page.</summary>
/// <remarks>
/// Holds one row rendered in the Backups database table.
/// </remarks>
public sealed class DatabaseStatusRow : ObservableObject
{
    /// <summary>SQL Server name of the database.</summary>
    public required string Database { get; init; }
    /// <summary>Finish date/time of the latest full backup.</summary>
    public string LastFull { get; init; } = "–";
    /// <summary>Finish date/time of the latest differential backup.</summary>
    public string LastDiff { get; init; } = "–";
    /// <summary>Finish date/time of the latest transaction-log backup.</summary>
    public string LastLog { get; init; } = "–";
    /// <summary>Date/time of the last full backup.</summary>
    public DateTimeOffset? LastFullAt { get; init; }
    /// <summary>Finish date/time of the most recent scratch-server restore test.</summary>
    public string LastTest { get; init; } = "–";
    /// <summary>Outcome of the latest backup command.</summary>
    public JobStatus? LastStatus { get; init; }
    /// <summary>Date/time of the last differential backup.</summary>
    public DateTimeOffset? LastDiffAt { get; init; }
    /// <summary>Date/time of the last transaction-log backup.</summary>
    public DateTimeOffset? LastLogAt { get; init; }
    /// <summary>Date/time of the last restore test.</summary>
    public DateTimeOffset? LastTestAt { get; init; }
    /// <summary>Result message of the last backup command.</summary>
    public string LastMessage { get; init; } = string.Empty;
}
