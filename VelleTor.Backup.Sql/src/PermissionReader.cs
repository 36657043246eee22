using Microsoft.Data.SqlClient;

namespace VelleTor.Backup.Sql;

/// <summary>How a screen names a permission reason.</summary>
public enum PermissionSeverity
{
    /// <summary>Points out an anomaly that otherwise runs, e.g. a membership nobody checks.</summary>
    Info,

    /// <summary>Degrades the feature, e.g. SQL Agent access next to direct execution.</summary>
    Optional,

    /// <summary>Blocks the feature, e.g. <c>CREATE ANY DATABASE</c> for the backup job.</summary>
    Required,
}

/// <summary>The two execution paths screened separately.</summary>
public enum PermissionFeature
{
    /// <summary>
    /// Backup is the zero value, so a default feature screens the backup path.
    /// </summary>
    Backup,

    /// <summary>Restore test and integration backup — they share the same power set.</summary>
    RestoreTest,
}
