namespace VelleTor.Backup.Sql;

/// <summary>
/// Informazioni su un database tratte dalle DMV di SQL Server.
/// </summary>
public sealed record DatabaseInfo(
    int DatabaseId,
    string Name,

    /// <summary>
    /// Stato operativo (<c>ONLINE</c>, <c>OFFLINE</c>, <c>RESTORING</c>, <c>RECOVERING</c>,
    /// <c>SUSPECT</c>, <c>EMERGENCY</c>), proveniente da <c>sys.databases.state_desc</c>.
    /// </summary>
    string StateDesc,

    RecoveryModel RecoveryModel,

    /// <summary>
    /// <c>true</c> se il database è in sola lettura (<c>is_read_only</c> o
    /// <c>is_in_standby</c>): il log non può essere troncato, quindi recupero
    /// point-in-time non applicabile.
    /// </summary>
    bool IsReadOnly,

    /// <summary>
    /// <c>true</c> se il database è in standby (log shipping / Always On readable
    /// secondary, <c>is_in_standby</c>): anch'esso in sola lettura, e sostanzialmente
    /// incompatibile con un limite <c>STOPAT</c>.
    /// </summary>
    bool IsInStandby,

    string UserAccessDesc,
    bool IsSnapshot,

    /// <summary>
    /// <c>true</c> se il database è membro di un Availability Group (Always On)
    /// — <c>sys.databases.replica_id</c> non nullo. Default <c>false</c> per
    /// retrocompatibilità: i consumer precedenti non valorizzano questi campi.
    /// </summary>
    bool IsAvailabilityGroupMember = false,

    /// <summary>
    /// <c>true</c> se questa replica è la preferita per il backup del database
    /// in questione secondo <c>sys.fn_hadr_backup_is_preferred_replica</c>.
    /// Default <c>true</c> (assume backup eseguibile) — sarà <c>false</c> solo
    /// per i replicati non-backup-preferred.
    /// </summary>
    bool IsPreferredBackupReplica = true,

    /// <summary>
    /// <c>true</c> se questa replica local è una SECONDARIA dell'AG (cioè la
    /// primaria è altrove), <c>false</c> se è la primaria del DB, <c>null</c>
    /// se non è in un AG o in versioni SQL Server &lt; 2016 / DMV non disponibile.
    /// </summary>
    bool? IsAvailabilityGroupSecondary = null,

    /// <summary>
    /// Dimensione dei file dati (<c>type_desc = 'ROWS'</c>) in
    /// <c>sys.master_files</c>, in byte. Null se non letta (versioni precedenti
    /// o DB temporaneamente non accessibile).
    /// </summary>
    long? DataSizeBytes = null,

    /// <summary>
    /// Dimensione dei file di log (<c>type_desc = 'LOG'</c>) in
    /// <c>sys.master_files</c>, in byte.
    /// </summary>
    long? LogSizeBytes = null)
{
    /// <summary>Dimensione totale data + log, in byte. Null se entrambe le letture mancano.</summary>
    public long? TotalSizeBytes => (DataSizeBytes, LogSizeBytes) switch
    {
        (null, null) => null,
        _ => (DataSizeBytes ?? 0) + (LogSizeBytes ?? 0),
    };

    /// <summary>
    /// <c>true</c> per i database di sistema (master, tempdb, model, msdb).
    /// </summary>
    public bool IsSystem => DatabaseId is >= 1 and <= 4;

    public bool IsTempDb => DatabaseId == 2;

    public bool IsMaster => DatabaseId == 1;

    /// <summary>
    /// <c>true</c> se il database è pienamente operativo. Stati come <c>SUSPECT</c>,
    /// <c>OFFLINE</c>, <c>RESTORING</c>, <c>RECOVERING</c>, <c>EMERGENCY</c> sono
    /// tutti non-<c>ONLINE</c>.
    /// </summary>
    public bool IsOnline => string.Equals(StateDesc, "ONLINE", StringComparison.Ordinal);
}
