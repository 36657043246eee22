using Microsoft.Data.SqlClient;
using Microsoft.Data.SqlTypes;

namespace VelleTor.Backup.Sql;

/// <summary>The kinds of backup the collector takes.</summary>
public enum BackupKind
{
    /// <summary>
    /// The order of members fixes their numeric values.
    /// </summary>
    Full,
    Differential,
    Log,
}

internal enum CompressionOption
{
    /// <summary>
    /// Omitted is the zero value, so a default instance means no compression choice.
    /// </summary>
    Omitted,
    On,
    Off
}
