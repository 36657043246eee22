/*
 * Checks the rights of the current SQL login and shows them as two panes, one for backup and one
 * for the restore test, each with its missing rights and a repair script. CheckAsync reads the
 * connection and resolver, runs the check, and hands the report to Apply. Apply can also be called
 * directly with a report, and it rebuilds the panes and the status.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelleTor.Backup.Sql;
using VelleTor.Core.Security;
using VelleTor.Desktop.Services;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// The "Permissions" tab: runs <see cref="RestoreTestPermissions.CheckAsync"/>
/// on the current connection and shows one pane per rights set, each with the
/// matching repair script to copy.
/// </summary>
public sealed partial class PermissionsPanelViewModel(
    AppState state, SqlSetupService sql,
    Func<(SqlConnectionOptions Connection, Func<string, Secret> Resolver)> connection) : ViewModelBase
{
    [ObservableProperty]
    public partial bool HasResult { get; set; }

    /// <summary>One pane per rights set.</summary>
    public ObservableCollection<PermissionGroup> Groups { get; } = [];

    [RelayCommand]
    private Task CheckAsync()
        => RunAsync(async () =>
        {
            // The delegate is called on every check, so the check uses the connection settings as
            // they stand when it runs, not as they were at construction.
            var (connectionOptions, resolver) = connection();
            Apply(await RestoreTestPermissions.CheckAsync(sql, connectionOptions, resolver, state.Backup.Jobs));
        }, Ui.Get("Permissions_Checking"));

    public void Apply(PermissionReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // Clearing first means a repeated check replaces the two panes instead of adding more.
        Groups.Clear();

        // Backup rights, always.
        var backupIssues = RestoreTestPermissions.BackupIssues(report);
        Groups.Add(new PermissionGroup(
            Ui.Get("Permissions_BackupTitle"),
            Ui.Get("Permissions_BackupHint"),
            [.. backupIssues.Select(i => Ui.Message(i.Message))],
            RestoreTestPermissions.Script(backupIssues),
            Ui.Get("Permissions_Ok")));

        // The restore test's own rights.
        var restoreIssues = RestoreTestPermissions.RestoreTestIssues(report);
        // Always added second, so the restore pane follows the backup pane even when neither has
        // issues.
        Groups.Add(new PermissionGroup(
            Ui.Get("Permissions_RestoreTitle"),
            Ui.Get("RestorePerm_Reason"),
            [.. restoreIssues.Select(i => Ui.Message(i.Message))],
            RestoreTestPermissions.Script(restoreIssues),
            Ui.Get("Permissions_Ok")));

        HasResult = true;
        // Any backup or restore-test issue turns the status into a warning. The message names the
        // login that was checked.
        SetStatus(
            report.HasRestoreTestIssues || report.HasRequiredIssues ? StatusKind.Warning : StatusKind.Success,
            Ui.Format("Permissions_Login", report.LoginName));
    }
}
