namespace VelleTor.Modules.Backup;

/// <summary>A deliberate hole in restore continuity: the file after which
/// <paramref name="SkippedLogs"/> log backups are missing.</summary>
public sealed record RestoreChainGap(string AfterFileName, int SkippedLogs);
