using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cronos;
using VelleTor.Core.Results;
using VelleTor.Desktop.Services;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// Start page — the first thing the user sees. Answers the day's questions
/// at a glance: is the service running, did the recent jobs succeed,
/// when was each database last backed up, do they still restore.
/// <para>
/// Reads the result store directly from its SQLite file.
/// </para>
/// </summary>
public sealed partial class DashboardViewModel : PageViewModel
{
    private readonly AppState _state;
    private readonly AgentServiceControl _service;

    public DashboardViewModel(
        AppState state,
        AgentServiceControl service,
        ProgressMonitor? progress = null)
    {
        _state = state;
        _service = service;
        // A page constructed without sharing app state gets its own
        // monitor; the real app always passes the shared one.
        Progress = progress ?? new ProgressMonitor(
            new Modules.Backup.BackupProgressFiles(_state.Paths.ProgressDirectory));
        ServiceState = AgentServiceState.Unknown;
    }

    /// <summary>
    /// The backup progress monitor, shared with other pages when one is passed in.
    /// </summary>
    public ProgressMonitor Progress { get; }

    // ---- Hero band -----------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ServiceStateText), nameof(IsRunning), nameof(IsStopped), nameof(IsInstalled))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(StopCommand), nameof(RestartCommand))]
    public partial AgentServiceState ServiceState { get; set; }

    public string ServiceStateText => Ui.Get($"Enum_AgentServiceState_{ServiceState}");
    public bool IsRunning => ServiceState == AgentServiceState.Running;
    public bool IsStopped => ServiceState == AgentServiceState.Stopped;

    /// <summary>
    /// Any state other than NotInstalled counts as installed, Unknown included.
    /// </summary>
    public bool IsInstalled => ServiceState != AgentServiceState.NotInstalled;

    // one row per database, ordered by name — last backups and last
    // restore test side by side
    public ObservableCollection<DatabaseStatusRow> Databases { get; } = [];

    // all enabled jobs with a valid schedule, ordered by next calculated run
    public ObservableCollection<UpcomingJob> NextRuns { get; } = [];

    [ObservableProperty] public partial int SuccessCount { get; set; }
    [ObservableProperty] public partial int WarningCount { get; set; }
    [ObservableProperty] public partial int FailedCount { get; set; }
    [ObservableProperty] public partial string LastBackupText { get; set; } = "–";

    // names the backup jobs without a target — empty when fine
    [ObservableProperty] public partial string JobsWarningText { get; set; } = string.Empty;

    [ObservableProperty] public partial RestoreTestCard RestoreTest { get; set; }
        = new("–", string.Empty, string.Empty, StatusKind.None, false);

    /// <summary>Raised by the restore-test card's enable button.</summary>
    public event EventHandler? EnableRestoreTestRequested;

    [RelayCommand]
    private void EnableRestoreTest() => EnableRestoreTestRequested?.Invoke(this, EventArgs.Empty);

    // one bar per day for the last seven days
    public ObservableCollection<DayBar> Last7Days { get; } = [];

    // ---- PageViewModel -------------------------------------------------

    public override async Task OnShownAsync()
    {
        RefreshService();
        await RefreshResultsAsync();
        RefreshNextRuns();
        // Evaluated on every refresh, so the warning clears as soon as each job has a target.
        var noTarget = BackupJobRules.JobsWithoutTarget(_state.Backup);
        JobsWarningText = noTarget.Count == 0
            ? string.Empty
            : Ui.Format("Backups_JobsWithoutTarget", string.Join(", ", noTarget));
    }

    public void RefreshService()
    {
        // Raises change notifications for the derived flags and re-evaluates the start, stop and
        // restart commands.
        ServiceState = _service.GetState();
    }

    /// <summary>
    /// Start is offered only while stopped, and stop and restart only while running; in Unknown or
    /// transitional states all three stay disabled.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsStopped))]
    private Task StartAsync() => RunAsync(
        async () => { await _service.StartAsync(); RefreshService(); SetStatus(StatusKind.Success, Ui.Get("Dashboard_Started")); },
        Ui.Get("Dashboard_Starting"));

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private Task StopAsync() => RunAsync(
        async () => { await _service.StopAsync(); RefreshService(); SetStatus(StatusKind.Warning, Ui.Get("Dashboard_Stopped")); },
        Ui.Get("Dashboard_Stopping"));

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private Task RestartAsync() => RunAsync(
        async () => { await _service.RestartAsync(); RefreshService(); SetStatus(StatusKind.Success, Ui.Get("Dashboard_Started")); },
        Ui.Get("Dashboard_Starting"));

    [RelayCommand]
    private Task RefreshAsync() => OnShownAsync();

    // ---- internals -----------------------------------------------------

    private async Task RefreshResultsAsync()
    {
        // With no results file yet, the restore-test card is still built from an empty status so
        // it reflects the configuration, while the counts and the per-database and chart lists
        // keep their previous values.
        if (!File.Exists(_state.Paths.ResultsDatabase))
        {
            RestoreTest = RestoreTestCard.Build(new RestoreTestStatus(), _state.Backup, DateTimeOffset.UtcNow, null);
            return;
        }
        var store = new SqliteResultStore(_state.Paths.ResultsDatabase);
        // Restore-test runs are logged under the backup module too; this set of job ids is used to
        // filter them out of every count, the chart and the per-database rows.
        var restoreJobs = RestoreTestStatus.JobIds(_state.Backup).ToHashSet(StringComparer.Ordinal);
        // everything since yesterday, backup runs only, restore-test runs
        // left out
        var results = await store.GetResultsSinceAsync(DateTimeOffset.UtcNow.AddDays(-1));
        var backup = results
            .Where(r => r.Module == "backup" && !restoreJobs.Contains(r.Job))
            .ToList();
        SuccessCount = backup.Count(r => r.Status == JobStatus.Success);
        WarningCount = backup.Count(r => r.Status == JobStatus.Warning);
        // Aborted runs are counted as failures; any other status is left out of all three counts.
        FailedCount = backup.Count(r => r.Status is JobStatus.Failed or JobStatus.Interrupted);
        // the newest successful backup, even one from days ago
        var recent = await store.GetRecentResultsAsync(2000, module: "backup");
        var recentBackups = recent
            .Where(r => !restoreJobs.Contains(r.Job))
            .ToList();
        var newest = recentBackups.FirstOrDefault(r => r.Status == JobStatus.Success);
        LastBackupText = newest is null ? Ui.Get("Dashboard_NoBackupYet") : Formats.LocalTime(newest.FinishedUtc);
        // results of the last eight days feed the seven-day chart
        var now = DateTimeOffset.UtcNow;
        // Eight days back rather than seven, so the oldest local day is fully covered whatever the
        // offset between UTC and local time; the chart builder keeps only seven days.
        var seven = await store.GetResultsSinceAsync(now.AddDays(-8));
        Last7Days.Clear();
        foreach (var day in BackupChart.LastDays(
                     seven.Where(r => r.Module == "backup" && !restoreJobs.Contains(r.Job)),
                     now, TimeZoneInfo.Local, 7))
        {
            Last7Days.Add(day);
        }
        // restore-test status for every database seen in the recent results
        var restoreStatus = await RestoreTestStatus.ReadAsync(
            store, restoreJobs, recent.Where(r => r.Subject is not null).Select(r => r.Subject!).Distinct(StringComparer.Ordinal).ToList());
        RestoreTest = RestoreTestCard.Build(restoreStatus, _state.Backup, now, null);
        Databases.Clear();
        foreach (var group in recentBackups
                     .Where(r => r.Subject is not null)
                     .GroupBy(r => r.Subject!, StringComparer.OrdinalIgnoreCase)
                     .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            // the newest successful or warned backup of the given kind
            DateTimeOffset? LastBackupAt(JobKind kind) => group.FirstOrDefault(r => KindOfJob(r.Job) == kind && r.Status is JobStatus.Success or JobStatus.Warning)?.FinishedUtc;
            // Relies on newest-first order, so this is the database's most recent run whatever its
            // status or kind.
            var last = group.First();
            Databases.Add(new DatabaseStatusRow
            {
                Database = group.Key,
                LastFull = Formats.LocalTime(LastBackupAt(JobKind.Full)),
                LastDiff = Formats.LocalTime(LastBackupAt(JobKind.Differential)),
                LastLog = Formats.LocalTime(LastBackupAt(JobKind.Log)),
                // the same instants, for the relative display
                LastFullAt = LastBackupAt(JobKind.Full),
                LastDiffAt = LastBackupAt(JobKind.Differential),
                LastLogAt = LastBackupAt(JobKind.Log),
                LastStatus = last.Status,
                LastMessage = last.Description,
                LastTest = restoreStatus.PerDatabase.TryGetValue(group.Key, out var ok) ? Formats.LocalTime(ok.Result.FinishedUtc) : "–",
                LastTestAt = restoreStatus.PerDatabase.TryGetValue(group.Key, out var ok2) ? ok2.Result.FinishedUtc : null,
            });
        }
    }

    // the job's configured kind, falling back to the default job ids
    private JobKind? KindOfJob(string job)
    {
        // A configured job's kind takes precedence over its id, so a job named "full" configured
        // as a log backup counts as a log backup. Unknown ids give null and fall into no column.
        var configured = _state.Backup.FindJob(job);
        if (configured is not null) return configured.Kind;
        return job switch
        {
            "full" => JobKind.Full,
            "diff" => JobKind.Differential,
            "log" => JobKind.Log,
            _ => null,
        };
    }

    private void RefreshNextRuns()
    {
        NextRuns.Clear();
        var now = DateTimeOffset.UtcNow;
        foreach (var job in _state.Backup.Jobs
                     .Where(j => j.Enabled && ScheduleSpec.IsValidCron(j.Schedule))
                     .Select(j => (j, next: CronExpression.Parse(j.Schedule).GetNextOccurrence(now, TimeZoneInfo.Local, false)))
                     .OrderBy(j => j.next ?? DateTimeOffset.MaxValue))
        {
            NextRuns.Add(new UpcomingJob(job.j.Name, Ui.Get($"Enum_BackupKind_{job.j.Kind}"), Formats.LocalTime(job.next)));
        }
    }
}
