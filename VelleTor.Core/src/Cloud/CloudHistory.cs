namespace VelleTor.Core.Cloud;

/// <summary>
/// Zustand des einmaligen Cloud-Exports der lokalen Historie: seitenweise
/// Laeufe und Logs, mit Fortschritt und Abschlusszeitpunkt.
/// </summary>
public sealed class CloudHistory
{
    public bool Started { get; set; }

    public bool Done { get; set; }

    /// <summary>
    /// Only the sign of the sent total is meaningful here as a flag: zero means nothing sent yet.
    /// </summary>
    public long Top { get; set; }

    public long RunsBefore { get; set; }

    public bool RunsListed { get; set; }

    /// <summary>Beginn des lokalen Historienfensters.</summary>
    public DateTimeOffset SinceUtc { get; set; }

    public int RunsTotal { get; set; }

    /// <summary>Lokal ermittelte Laeufe.</summary>
    public int RunsListedCount { get; set; }

    /// <summary>
    /// Paging position for logs; null means the first page has not been requested.
    /// </summary>
    public DateTimeOffset? LogsBeforeUtc { get; set; }

    public bool LogsDone { get; set; }

    public int LogsTotal { get; set; }

    public int LogsSent { get; set; }

    /// <summary>
    /// Null until the export has finished.
    /// </summary>
    public DateTimeOffset? FinishedUtc { get; set; }
}

/// <summary>Fortschritt des Historienexports.</summary>
public sealed record CloudHistoryProgress(bool Done, int Sent, int Total);
