/*
 * Turns a PermissionSnapshot into an ordered list of PermissionIssue findings. Each finding has a
 * severity, a localized message key and, where a grant can fix it, a ready T-SQL script. A
 * sysadmin gets a single Info finding and nothing else. For any other login, per-database findings
 * come first in name order, then the server-level checks follow, and a model-database finding
 * closes the list. The database-scoped scripts all begin with EnsureUser.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using VelleTor.Core.Localization;

namespace VelleTor.Backup.Sql;

/// <summary>Snapshot der Rechte eines Logins.</summary>
public sealed record PermissionSnapshot(
    string LoginName,
    bool IsSysadmin,
    bool CanCreateDatabase,
    bool CanReadBackupSet,
    bool CanReadBackupMediaFamily,
    bool HasViewServerState,
    IReadOnlyList<DatabasePermissions> Databases,
    bool HasControlServer = false)
{
}

/// <summary>
/// Leserechte eines Kandidaten in seiner Datenbank. Werte <c>null</c> bedeuten:
/// Rechte liessen sich nicht pruefen (z. B. Datenbank offline oder nicht erreichbar);
/// das gilt als eigener Finding, nicht als "fehlt".
/// </summary>
public sealed record DatabasePermissions(
    string Name,
    string StateDesc,
    RecoveryModel RecoveryModel,
    bool? CanBackupDatabase,
    bool? CanBackupLog,
    bool? CanViewDefinition = true)
{
}

/// <summary>
/// Reine Berechtigungslogik. Sie fuehrt kein SQL aus und spricht nur ueber den
/// Snapshot, wodurch jeder Fall deterministisch testbar bleibt.
/// </summary>
public static class PermissionRules
{
    /// <param name="snapshot">Gelesene Server- und Datenbankrechte des uebergebenen Logins.</param>
    public static PermissionReport Evaluate(PermissionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var login = snapshot.LoginName;
        var issues = new List<PermissionIssue>();

        // Sysadmin umgeht die DENY-Logik und braucht keine weiteren Abschaltungen.
        if (snapshot.IsSysadmin)
        {
            // This returns before any database or server check, so a sysadmin snapshot yields
            // exactly this one issue, whatever its database list holds.
            issues.Add(new PermissionIssue(PermissionSeverity.Info,
                new LocalizedMessage("SQL-3001", login),
                null, null, PermissionFeature.Backup));
            return new PermissionReport(login, true, issues);
        }

        // Becomes true once any database lacks a backup right; it raises the closing
        // model-database finding from Optional to Required.
        var missingBackup = false;

        // Sorting case-insensitively by name makes the order of findings independent of the order
        // in which rows were read.
        foreach (var db in snapshot.Databases.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            // An unknown BACKUP DATABASE right marks the whole database as not checkable. It gets
            // one Optional SQL-3007 finding with its state text and no script, and the VIEW
            // DEFINITION and backup checks below are skipped.
            if (db.CanBackupDatabase is null)
            {
                issues.Add(new PermissionIssue(
                    PermissionSeverity.Optional,
                    new LocalizedMessage("SQL-3007", db.Name, db.StateDesc),
                    null, db.Name, PermissionFeature.Backup));
                continue;
            }

            // Only an explicit false reports SQL-3008; null, like the record's default of true,
            // raises nothing here.
            if (db.CanViewDefinition == false)
            {
                issues.Add(new PermissionIssue(
                    PermissionSeverity.Optional,
                    new LocalizedMessage("SQL-3008", db.Name, login),
                    ViewDefinitionScript(db.Name, login),
                    db.Name, PermissionFeature.RestoreTest));
            }

            var missing = new List<string>();
            if (db.CanBackupDatabase != true)
            {
                missing.Add("BACKUP DATABASE");
            }

            // Im einfachen Modell gibt es keinen Log-Bereich; ein fehlendes BACKUP LOG
            // ist dort nicht relevant.
            if (db.RecoveryModel != RecoveryModel.Simple && db.CanBackupLog != true)
            {
                // A null CanBackupLog counts as missing here. For example, a database outside the
                // simple model with (true, null) gets a finding that lists only BACKUP LOG.
                missing.Add("BACKUP LOG");
            }

            // All missing rights of one database go into a single Required finding, such as
            // 'BACKUP DATABASE, BACKUP LOG'. Its script adds the login to db_backupoperator, which
            // covers both rights.
            if (missing.Count > 0)
            {
                missingBackup = true;

                issues.Add(new PermissionIssue(
                    PermissionSeverity.Required,
                    new LocalizedMessage("SQL-3002", db.Name, string.Join(", ", missing)),
                    BackupOperatorScript(db.Name, login),
                    db.Name, PermissionFeature.Backup));
            }
        }

        if (!snapshot.CanCreateDatabase)
        {
            issues.Add(new PermissionIssue(
                PermissionSeverity.Required,
                new LocalizedMessage("SQL-3003", login),
                "USE [master];\nGRANT CREATE ANY DATABASE TO " + SqlIdentifier.Quote(login) + ";",
                null, PermissionFeature.Backup));
        }

        // A missing read right on either msdb table triggers one finding. Its script first ensures
        // the login has a user in msdb, then grants SELECT on both tables.
        if (!snapshot.CanReadBackupSet || !snapshot.CanReadBackupMediaFamily)
        {
            issues.Add(new PermissionIssue(
                PermissionSeverity.Required,
                new LocalizedMessage("SQL-3004", login),
                EnsureUser("msdb", login) +
                "GRANT SELECT ON [dbo].[backupset] TO " + SqlIdentifier.Quote(login) + ";\n" +
                "GRANT SELECT ON [dbo].[backupmediafamily] TO " + SqlIdentifier.Quote(login) + ";",
                null, PermissionFeature.Backup));
        }

        if (!snapshot.HasViewServerState)
        {
            issues.Add(new PermissionIssue(
                PermissionSeverity.Optional,
                new LocalizedMessage("SQL-3005", login),
                "USE [master];\nGRANT VIEW SERVER STATE TO " + SqlIdentifier.Quote(login) + ";",
                null, PermissionFeature.Backup));
        }

        // HasControlServer defaults to false in the record, so a snapshot built without it always
        // gets this Optional restore-test finding.
        if (!snapshot.HasControlServer)
        {
            issues.Add(new PermissionIssue(
                PermissionSeverity.Optional,
                new LocalizedMessage("SQL-3009", login),
                "USE [master];\nGRANT CONTROL SERVER TO " + SqlIdentifier.Quote(login) + ";",
                null, PermissionFeature.RestoreTest));
        }

        // This finding is added for every non-sysadmin login. The script creates the user and its
        // db_backupoperator membership in model, which SQL Server copies into databases created
        // later. The VIEW DEFINITION grant also runs in model, because the preceding USE is still
        // in effect.
        issues.Add(new PermissionIssue(missingBackup ? PermissionSeverity.Required : PermissionSeverity.Optional,
            new LocalizedMessage("SQL-3006", login),
            BackupOperatorScript("model", login) + "\n" + ViewDefinitionGrant(login),
            null, PermissionFeature.Backup));

        return new PermissionReport(login, false, issues);
    }

    /// <summary>Legt den Benutzer in der Datenbank an und nimmt ihn in die Rolle db_backupoperator auf.</summary>
    public static string BackupOperatorScript(string database, string login) =>
        EnsureUser(database, login) +
        "ALTER ROLE [db_backupoperator] ADD MEMBER " + SqlIdentifier.Quote(login) + ";";

    /// <summary>Explizite Leseerlaubnis fuer den optionalen Wiederherstellungstest.</summary>
    public static string ViewDefinitionScript(string database, string login) =>
        EnsureUser(database, login) + ViewDefinitionGrant(login);

    /// <summary>
    /// Has no USE of its own and applies to whichever database the script last switched to.
    /// </summary>
    private static string ViewDefinitionGrant(string login) =>
        "GRANT VIEW DEFINITION TO " + SqlIdentifier.Quote(login) + ";";

    /// <summary>
    /// Creates the database user only when no principal of that name exists, and names the user
    /// after the login. The login appears once as a string literal for DATABASE_PRINCIPAL_ID and
    /// otherwise as a quoted identifier. The trailing newline lets callers append further
    /// statements directly.
    /// </summary>
    private static string EnsureUser(string database, string login) =>
        $"USE {SqlIdentifier.Quote(database)};\n" +
        $"IF DATABASE_PRINCIPAL_ID({SqlIdentifier.Literal(login)}) IS NULL " +
        $"CREATE USER {SqlIdentifier.Quote(login)} FOR LOGIN {SqlIdentifier.Quote(login)};\n";
}
