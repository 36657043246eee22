/*
 * Checks that PermissionRules.Evaluate turns a permission snapshot into ordered findings, where a
 * login that lacks backup rights on a full-recovery database gets a required finding whose fix
 * script quotes the login correctly.
 */
using VelleTor.Backup.Sql;

namespace VelleTor.Tests.Sql;

public sealed class PermissionRulesTests
{
    [Fact]
    public void MissingBackupRights_GiveQuotedFixScripts()
    {
        // The login holds a closing bracket and an apostrophe, so the expected script shows both
        // escapings: ] is doubled inside [brackets] and ' is doubled inside the N'' literal.
        const string login = "app]o'x";
        var snapshot = new PermissionSnapshot(login, false, true, true, true, true,
        [
            new DatabasePermissions("Sales", "ONLINE", RecoveryModel.Full, true, false),
            new DatabasePermissions("Scratch", "ONLINE", RecoveryModel.Simple, true, false),
            new DatabasePermissions("Archive", "OFFLINE", RecoveryModel.Full, null, null, null),
        ], HasControlServer: true);

        var report = PermissionRules.Evaluate(snapshot);

        // Only Sales yields a per-database finding. Scratch has the same flags but simple
        // recovery, and offline Archive has unknown (null) rights.
        Assert.Equal(["SQL-3007", "SQL-3002", "SQL-3006"], report.Issues.Select(i => i.Message.Code));
        var sales = report.Issues[1];
        Assert.Equal(PermissionSeverity.Required, sales.Severity);
        Assert.Equal(["Sales", "BACKUP LOG"], sales.Message.Args);
        Assert.Equal(
            "USE [Sales];\nIF DATABASE_PRINCIPAL_ID(N'app]o''x') IS NULL CREATE USER [app]]o'x] FOR LOGIN [app]]o'x];\n" +
            "ALTER ROLE [db_backupoperator] ADD MEMBER [app]]o'x];",
            sales.FixScript);
        // A database that lacked a right makes the new-databases finding required too.
        Assert.Equal(PermissionSeverity.Required, report.Issues[2].Severity);
        Assert.True(report.HasRequiredIssues);
    }
}
