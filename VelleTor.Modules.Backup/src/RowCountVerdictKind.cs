namespace VelleTor.Modules.Backup;

/// <summary>Outcome of comparing a restored database's row counts with the saved ones.</summary>
public enum RowCountVerdictKind
{
    /// <summary>
    /// Only Equal means the restored counts match the saved baseline.
    /// </summary>
    Equal,
    Different,
    MissingTable,
    SnapshotMissing,
    NotComparable,
}
