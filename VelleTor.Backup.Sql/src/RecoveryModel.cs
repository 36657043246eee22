namespace VelleTor.Backup.Sql;

/// <summary>A database's recovery model.</summary>
public enum RecoveryModel
{
    /// <summary>
    /// Full is the zero value and so the default when none is set.
    /// </summary>
    Full,
    BulkLogged,
    Simple,
}
