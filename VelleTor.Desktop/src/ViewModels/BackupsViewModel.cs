/*
 * Backs a page that lists backup jobs and lets the user add, copy, edit, delete, toggle or queue
 * them. OnShownAsync rebuilds Rows from a fresh copy of the backup options, recent results from a
 * SQLite store and the cached KnownDatabases list. Every command changes a copy from
 * state.CopyBackup, stores it with state.SaveBackup, then calls OnShownAsync so the list matches
 * what was saved. Dialogs, confirmations and permission notices go through static delegates: an
 * unset Confirm or ShowPermissionNotice lets the action go ahead, while an unset ShowDialog drops
 * the edit. Restore-test jobs pass a permission check before they are turned on or run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Core.Localization;
using VelleTor.Core.Results;
using VelleTor.Core.Scheduling;
using VelleTor.Core.Security;
using VelleTor.Desktop.Services;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

public sealed partial class BackupsViewModel : PageViewModel
{
    private readonly AppState state;
    private readonly SqlSetupService sql;
    private readonly AgentServiceControl service;

    public BackupsViewModel(AppState state, SqlSetupService sql, AgentServiceControl service, ProgressMonitor? progress = null)
    {
        this.state = state;
        this.sql = sql;
        this.service = service;
        // With no monitor passed in, one is built over the progress files in the state's progress
        // directory.
        Progress = progress ?? new ProgressMonitor(new BackupProgressFiles(state.Paths.ProgressDirectory), null);
        Rows = new ObservableCollection<BackupJobRow>();
        AdviceText = string.Empty;
    }

    public ProgressMonitor Progress { get; }

    /// <summary>
    /// Static, so the handler is shared by every instance of this view model.
    /// </summary>
    public static Func<JobDialogViewModel, bool>? ShowDialog { get; set; }

    public static Func<string, bool>? Confirm { get; set; }

    public static Func<PermissionNotice, string, bool>? ShowPermissionNotice { get; set; }

    /// <summary>
    /// When set, CheckRestorePermissionsAsync calls this instead of
    /// RestoreTestPermissions.CheckAsync.
    /// </summary>
    internal Func<IReadOnlyList<BackupJobOptions>, CancellationToken, Task<PermissionReport>>? PermissionCheck { get; set; }

    public ObservableCollection<BackupJobRow> Rows { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditCommand), nameof(CopyCommand), nameof(DeleteCommand), nameof(ToggleCommand), nameof(RunNowCommand))]
    [NotifyPropertyChangedFor(nameof(ToggleText))]
    public partial BackupJobRow? Selected { get; set; }

    [ObservableProperty]
    public partial string AdviceText { get; set; }

    /// <summary>
    /// Shows the turn-on text only when the selected row is disabled; with no selection it shows
    /// the turn-off text.
    /// </summary>
    public string ToggleText => Ui.Get(Selected is { Enabled: false } ? "Backups_TurnOn" : "Backups_TurnOff");

    public IReadOnlyList<DatabaseInfo>? KnownDatabases { get; set; }

    public override async Task OnShownAsync()
    {
        var options = state.CopyBackup();
        // The database list is fetched only while the cache is null, so a failed lookup returning
        // null is retried on the next show, and RefreshAsync clears the cache to force a new
        // query.
        KnownDatabases ??= await TryListDatabasesAsync();

        IReadOnlyList<JobResult> results = Array.Empty<JobResult>();
        // Without a results database file the rows are built with no history instead of creating
        // the store.
        if (System.IO.File.Exists(state.Paths.ResultsDatabase))
        {
            results = await new SqliteResultStore(state.Paths.ResultsDatabase).GetRecentResultsAsync(5000, "backup", default);
        }

        // The selected id is kept before Rows is cleared and restored by ordinal id match
        // afterward; if that job is gone, nothing is selected.
        var selectedId = Selected?.Id;
        Rows.Clear();
        // A null FreePlan gives a null set, which both the row builder and AdviceMessages receive
        // as no limit.
        var limited = state.FreePlan?.LimitedJobIds(options);
        foreach (var row in BackupJobList.Build(options, results, DateTimeOffset.UtcNow, null, KnownDatabases, limited))
        {
            Rows.Add(row);
        }

        Selected = selectedId == null ? null : Rows.FirstOrDefault(r => string.Equals(r.Id, selectedId, StringComparison.Ordinal));
        // All advice messages are joined into one line separated by spaces.
        AdviceText = string.Join(" ", AdviceMessages(options, KnownDatabases, limited));
    }

    internal static IEnumerable<string> AdviceMessages(BackupOptions options, IReadOnlyList<DatabaseInfo>? known, IReadOnlySet<string>? freeLimited = null)
    {
        // Limited jobs are listed by name, falling back to the id when the name is blank.
        if (freeLimited != null && freeLimited.Count > 0)
        {
            var names = options.Jobs
                .Where(j => freeLimited.Contains(j.Id))
                .Select(j => string.IsNullOrWhiteSpace(j.Name) ? j.Id : j.Name);
            yield return Ui.Format("Free_JobsLimited", string.Join(", ", names));
        }

        var withoutTarget = BackupJobRules.JobsWithoutTarget(options);
        if (withoutTarget.Count > 0)
        {
            yield return Ui.Format("Backups_JobsWithoutTarget", string.Join(", ", withoutTarget));
        }

        foreach (LocalizedMessage warning in BackupJobRules.Warnings(options, known))
        {
            yield return Ui.Message(warning);
        }
    }

    private async Task<IReadOnlyList<DatabaseInfo>?> TryListDatabasesAsync()
    {
        // The lookup is capped at eight seconds; any failure, cancellation included, yields null,
        // which is cached as unknown.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        try
        {
            return await sql.ListDatabasesAsync(state.Backup.Connection, state.Resolver(null), timeout.Token);
        }
        catch (Exception)
        {
            return null;
        }
    }

    [RelayCommand]
    private Task RefreshAsync()
    {
        // Clearing the cache makes OnShownAsync query the server again.
        KnownDatabases = null;
        return OnShownAsync();
    }

    [RelayCommand]
    private Task NewAsync()
    {
        var options = state.CopyBackup();
        // A new job starts as a full backup with an empty schedule, fourteen daily copies and no
        // databases chosen, leaving the selection to the dialog.
        var job = new BackupJobOptions
        {
            Name = string.Empty,
            Kind = JobKind.Full,
            Schedule = string.Empty,
            Retention = new RetentionPolicy { Daily = 14, Weekly = 0, Monthly = 0 },
        };
        job.Databases.AllUserDatabases = false;
        return EditAsync(job, true, options);
    }

    /// <summary>
    /// EditAsync later replaces the entry in the options copy whose id matches this job.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task EditAsync() => EditAsync(Selected!.Job, false, state.CopyBackup());

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task CopyAsync()
    {
        var options = state.CopyBackup();
        // The source is read from the fresh options copy, and its lists are copied into new
        // collections so edits to the copy leave the source unchanged.
        var source = options.FindJob(Selected!.Id);
        var copy = new BackupJobOptions
        {
            Name = Ui.Format("Backups_CopyName", source.Name),
            Enabled = source.Enabled,
            Kind = source.Kind,
            Databases = new DatabaseSelection
            {
                AllUserDatabases = source.Databases.AllUserDatabases,
                Include = [.. source.Databases.Include],
                Exclude = [.. source.Databases.Exclude],
            },
            Schedule = source.Schedule,
            TargetIds = source.TargetIds.ToList(),
            Retention = new RetentionPolicy
            {
                Daily = source.Retention.Daily,
                Weekly = source.Retention.Weekly,
                Monthly = source.Retention.Monthly,
            },
            SourceTargetId = source.SourceTargetId,
            MaxDurationMinutes = source.MaxDurationMinutes,
        };
        return EditAsync(copy, true, options);
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task DeleteAsync()
    {
        var row = Selected!;
        // Only an explicit false cancels; with no Confirm handler the job is deleted.
        if (Confirm?.Invoke(Ui.Format("Backups_DeleteConfirm", row.Name)) == false)
        {
            return;
        }

        var options = state.CopyBackup();
        // Every job with the matching id is removed.
        options.Jobs.RemoveAll(j => string.Equals(j.Id, row.Id, StringComparison.Ordinal));
        state.SaveBackup(options);
        await OnShownAsync();
        SetStatus(StatusKind.Success, Ui.Get("Common_Saved"));
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task ToggleAsync()
    {
        var options = state.CopyBackup();
        var job = options.FindJob(Selected!.Id);
        // Only turning a restore test on runs the permission check; turning any job off never
        // prompts.
        if (!job.Enabled && job.Kind == JobKind.RestoreTest
            && !await ConfirmRestorePermissionsAsync(job, "RestorePerm_TurnOnAnyway"))
        {
            return;
        }

        job.Enabled = !job.Enabled;
        state.SaveBackup(options);
        await OnShownAsync();
        SetStatus(StatusKind.Success, Ui.Get("Common_Saved"));
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task RunNowAsync()
    {
        var row = Selected!;
        // Checks run in order: the job must be enabled, the agent service running, and a restore
        // test's permissions accepted, before a backup trigger is queued with no parameters under
        // the current user.
        if (!row.Enabled)
        {
            SetStatus(StatusKind.Error, Ui.Get("Backups_JobDisabled"));
            return;
        }

        if (service.GetState() != AgentServiceState.Running)
        {
            SetStatus(StatusKind.Error, Ui.Get("Dashboard_ServiceNotRunning"));
            return;
        }

        if (row.IsRestoreTest && !await ConfirmRestorePermissionsAsync(row.Job, "RestorePerm_RunAnyway"))
        {
            return;
        }

        new TriggerInbox(state.Paths.TriggerDirectory).Enqueue(
            "backup",
            row.Id,
            new Dictionary<string, string>(StringComparer.Ordinal),
            DateTimeOffset.UtcNow,
            TriggerInbox.CurrentUser());
        SetStatus(StatusKind.Success, Ui.Get("Dashboard_BackupQueued"));
    }

    internal async Task<bool> ConfirmRestorePermissionsAsync(BackupJobOptions job, string continueKey)
    {
        var notice = await CheckRestorePermissionsAsync(job);
        if (notice is null)
        {
            return true;
        }

        // No notice means go ahead; a notice with no handler to show it also goes ahead.
        return ShowPermissionNotice?.Invoke(notice, Ui.Get(continueKey)) ?? true;
    }

    internal async Task<PermissionNotice?> CheckRestorePermissionsAsync(BackupJobOptions job)
    {
        // The check is capped at twenty seconds, and any exception becomes a check-failed notice
        // with secrets redacted from its message, so errors reach the user as a notice instead of
        // being thrown.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            var check = PermissionCheck;
            PermissionReport report;
            if (check != null)
            {
                report = await check([job], timeout.Token);
            }
            else
            {
                report = await RestoreTestPermissions.CheckAsync(sql, state.Backup.Connection, state.Resolver(null), [job], KnownDatabases, timeout.Token);
            }

            // A null from Describe is treated by ConfirmRestorePermissionsAsync as nothing to
            // report.
            return RestoreTestPermissions.Describe(report);
        }
        catch (Exception ex)
        {
            return RestoreTestPermissions.CheckFailed(SecretRedactor.Redact(ex.Message));
        }
    }

    /// <summary>
    /// Reuses the first restore-test job or builds a disabled one with a fresh unique id, the cron
    /// schedule Sunday at 04:00, and the databases covered by enabled backup jobs.
    /// </summary>
    public async Task EnableRestoreTestAsync()
    {
        var options = state.CopyBackup();
        var job = options.Jobs.FirstOrDefault(j => j.Kind == JobKind.RestoreTest);
        var isNew = job is null;
        if (job is null)
        {
            job = new BackupJobOptions
            {
                Id = BackupJobRules.NewJobId("restore-test", options.Jobs.Select(j => j.Id)),
                Name = Ui.Get("Wizard_JobRestoreTest"),
                Kind = JobKind.RestoreTest,
                Schedule = "0 4 * * 0",
                Enabled = false,
                Databases = new DatabaseSelection
                {
                    AllUserDatabases = false,
                    Include = [.. BackedUpDatabases(options)],
                },
            };
        }

        // A restore test that is already on is left as it is.
        if (job.Enabled)
        {
            return;
        }

        // A new job with no databases opens the dialog already enabled, and EditAsync then runs
        // the permission check once the dialog is saved.
        if (isNew && job.Databases.Include.Count == 0)
        {
            job.Enabled = true;
            await EditAsync(job, true, options);
            return;
        }

        // If the user declines, nothing is saved and the page reloads.
        if (!await ConfirmRestorePermissionsAsync(job, "RestorePerm_TurnOnAnyway"))
        {
            await OnShownAsync();
            return;
        }

        job.Enabled = true;
        // An existing job is the same object already held in options.Jobs, so only a new job is
        // added.
        if (isNew)
        {
            options.Jobs.Add(job);
        }

        state.SaveBackup(options);
        await OnShownAsync();
        Selected = Rows.FirstOrDefault(r => string.Equals(r.Id, job.Id, StringComparison.Ordinal));
        SetStatus(StatusKind.Success, Ui.Get("Common_Saved"));
    }

    private IReadOnlyList<string> BackedUpDatabases(BackupOptions options)
    {
        // Only enabled jobs of a backup kind count.
        var backupJobs = options.Jobs.Where(j => j is not null && j.Enabled && j.Kind.IsBackup()).ToList();
        var known = KnownDatabases;
        // Without a server list, only names listed explicitly by jobs that do not use all user
        // databases are taken, compared without regard to case, so "Sales" and "sales" give one
        // entry.
        if (known is null)
        {
            return
            [
                .. backupJobs
                    .Where(j => !j.Databases.AllUserDatabases)
                    .SelectMany(j => j.Databases.Include)
                    .Distinct(StringComparer.OrdinalIgnoreCase),
            ];
        }

        return RestoreTestPermissions.DatabaseNames(backupJobs, known);
    }

    private async Task EditAsync(BackupJobOptions job, bool isNew, BackupOptions options)
    {
        var dialog = new JobDialogViewModel(state, sql, job, isNew, options, KnownDatabases);
        // A cancelled dialog, a missing handler or a null result leaves the options untouched.
        if (ShowDialog?.Invoke(dialog) != true || dialog.Result is not { } saved)
        {
            return;
        }

        var warnedOff = false;
        // The check runs only when a restore test becomes enabled, either as a new job or when the
        // job before editing was off; if the user declines, the job is saved disabled and a
        // warning is shown.
        if (saved.Kind == JobKind.RestoreTest && saved.Enabled && (isNew || !job.Enabled)
            && !await ConfirmRestorePermissionsAsync(saved, "RestorePerm_TurnOnAnyway"))
        {
            saved.Enabled = false;
            warnedOff = true;
        }

        // The original job's id locates the entry; if it is no longer there, the saved job is
        // appended.
        var index = options.Jobs.FindIndex(j => string.Equals(j.Id, job.Id, StringComparison.Ordinal));
        if (isNew || index < 0)
        {
            options.Jobs.Add(saved);
        }
        else
        {
            options.Jobs[index] = saved;
        }

        state.SaveBackup(options);
        // Clearing the selection first stops OnShownAsync from restoring the old one, and the
        // saved job is then selected by its own id.
        Selected = null;
        await OnShownAsync();
        Selected = Rows.FirstOrDefault(r => string.Equals(r.Id, saved.Id, StringComparison.Ordinal));
        if (warnedOff)
        {
            SetStatus(StatusKind.Warning, Ui.Get("RestorePerm_Turned_Off"));
        }
        else
        {
            SetStatus(StatusKind.Success, Ui.Get("Common_Saved"));
        }
    }

    /// <summary>
    /// Selected changes notify every selection-based command, so this is re-evaluated whenever the
    /// selection moves.
    /// </summary>
    private bool HasSelection() => Selected is not null;
}
