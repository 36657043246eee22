/*
 * Reads the current login's server-level rights and per-database backup rights from SQL Server
 * with two queries on one connection, and builds a PermissionSnapshot from them. CheckAsync reads
 * the snapshot and passes it to PermissionRules.Evaluate; ReadSnapshotAsync can be called alone
 * when only the raw rights are needed. The server query runs first and yields a single row. The
 * database query then streams one row per database, and those rows are filtered in memory against
 * the requested names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.SqlClient;

namespace VelleTor.Backup.Sql;

/// <summary>
/// Liest die Rechte des Logins ueber HAS_PERMS_BY_NAME aus. Server- und Datenbankrechte
/// kommen aus je einer Abfrage.
/// </summary>
public sealed class PermissionChecker
{
    // Ein Round-Trip fuer alle Server-Rechte.
    private const string ServerQuery =
        """
        SELECT
            SUSER_SNAME(),
            ISNULL(IS_SRVROLEMEMBER('sysadmin'), 0),
            ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, 'CREATE ANY DATABASE'), 0),
            ISNULL(HAS_PERMS_BY_NAME(N'msdb.dbo.backupset', 'OBJECT', 'SELECT'), 0),
            ISNULL(HAS_PERMS_BY_NAME(N'msdb.dbo.backupmediafamily', 'OBJECT', 'SELECT'), 0),
            ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW SERVER STATE'), 0),
            ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, 'CONTROL SERVER'), 0);
        """;

    /// <summary>
    /// Skips tempdb (database_id 2) and database snapshots (source_database_id set). Permission
    /// columns are evaluated only for ONLINE databases (state 0); in any other state the CASE
    /// yields NULL, which later becomes a not-checkable finding rather than a missing right. Only
    /// the VIEW DEFINITION column is wrapped in ISNULL, so an online database can still return NULL
    /// in the two BACKUP columns if HAS_PERMS_BY_NAME returns NULL.
    /// </summary>
    private const string DatabasesQuery =
        """
        SELECT d.name, d.state_desc, d.recovery_model_desc,
               CASE WHEN d.state = 0 THEN HAS_PERMS_BY_NAME(d.name, 'DATABASE', 'BACKUP DATABASE') END,
               CASE WHEN d.state = 0 THEN HAS_PERMS_BY_NAME(d.name, 'DATABASE', 'BACKUP LOG') END,
               CASE WHEN d.state = 0 THEN ISNULL(HAS_PERMS_BY_NAME(d.name, 'DATABASE', 'VIEW DEFINITION'), 0) END
        FROM sys.databases AS d
        WHERE d.database_id <> 2 AND d.source_database_id IS NULL;
        """;

    private readonly SqlConnectionFactory factory;

    public PermissionChecker(SqlConnectionFactory factory)
    {
        this.factory = factory;
    }

    /// <summary>Prueft die Rechte der verwendeten Datenbanken und liefert den fertig ausgewerteten Bericht.</summary>
    /// <param name="databaseNames">Zu pruefende Datenbanken; werden gegen die Namen der vorhandenen Datenbanken geschnitten.</param>
    /// <param name="cancellationToken">Bricht die Abfrage von aussen ab.</param>
    /// <returns>Fundliste je Login; nicht pruefbare Datenbanken erscheinen als eigene Findings.</returns>
    public async Task<PermissionReport> CheckAsync(IReadOnlyCollection<string> databaseNames,
        CancellationToken cancellationToken = default)
    {
        var snapshot = await ReadSnapshotAsync(databaseNames, cancellationToken).ConfigureAwait(false);
        return PermissionRules.Evaluate(snapshot);
    }

    /// <summary>Liest den Rechte-Snapshot ohne Auswertung.</summary>
    /// <param name="databaseNames">Nur diese Datenbanken werden uebernommen.</param>
    /// <param name="cancellationToken">Bricht die Abfrage von aussen ab.</param>
    public async Task<PermissionSnapshot> ReadSnapshotAsync(IReadOnlyCollection<string> databaseNames,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(databaseNames);

        // The set is case-insensitive, so 'Sales' matches a server database named 'SALES', and
        // duplicate names collapse into one entry. A requested name with no row in sys.databases
        // produces no entry and therefore no finding.
        var wanted = databaseNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var context = new SqlErrorContext(SqlOperation.Query, factory.Server);

        return await SqlExec.RunAsync(factory, context, async connection =>
        {
            string login;
            bool sysadmin, createDb, backupSet, mediaFamily, viewState, controlServer;

            using (var command = SqlExec.Command(connection, ServerQuery, SqlExec.MetadataTimeoutSeconds))
            {
                var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                await using (reader.ConfigureAwait(false))
                {
                    // The server query has no FROM clause, so it returns one row and the result of
                    // ReadAsync is not checked.
                    await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                    // SUSER_SNAME() can return NULL; the factory's display name is used instead so
                    // the snapshot carries a login name.
                    login = SqlExec.GetStringOrNull(reader, 0) ?? factory.LoginDisplayName;
                    // Each flag counts only an exact 1 as granted; NULL and 0 both mean not
                    // granted.
                    sysadmin = (SqlExec.GetInt32OrNull(reader, 1) ?? 0) == 1;
                    createDb = (SqlExec.GetInt32OrNull(reader, 2) ?? 0) == 1;
                    backupSet = (SqlExec.GetInt32OrNull(reader, 3) ?? 0) == 1;
                    mediaFamily = (SqlExec.GetInt32OrNull(reader, 4) ?? 0) == 1;
                    viewState = (SqlExec.GetInt32OrNull(reader, 5) ?? 0) == 1;
                    controlServer = (SqlExec.GetInt32OrNull(reader, 6) ?? 0) == 1;
                }
            }

            var databases = new List<DatabasePermissions>();
            using (var command = SqlExec.Command(connection, DatabasesQuery, SqlExec.MetadataTimeoutSeconds))
            {
                var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                await using (reader.ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var name = reader.GetString(0);
                        if (!wanted.Contains(name))
                        {
                            continue;
                        }

                        // A NULL permission column stays null rather than false. For example, an
                        // OFFLINE database yields (null, null, null) and is later reported as not
                        // checkable. A missing state text becomes UNKNOWN.
                        databases.Add(new DatabasePermissions(
                            name,
                            SqlExec.GetStringOrNull(reader, 1) ?? "UNKNOWN",
                            BackupTag.ParseRecoveryModel(SqlExec.GetStringOrNull(reader, 2)),
                            reader.IsDBNull(3) ? null : (SqlExec.GetInt32OrNull(reader, 3) ?? 0) == 1,
                            reader.IsDBNull(4) ? null : (SqlExec.GetInt32OrNull(reader, 4) ?? 0) == 1,
                            reader.IsDBNull(5) ? null : (SqlExec.GetInt32OrNull(reader, 5) ?? 0) == 1));
                    }
                }
            }

            // controlServer is passed last because it fills the record's optional trailing
            // parameter.
            return new PermissionSnapshot(login, sysadmin, createDb, backupSet, mediaFamily, viewState, databases,
                controlServer);
        }, cancellationToken).ConfigureAwait(false);
    }
}
