using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelleTor.Core.Results;
using VelleTor.Desktop.Services;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// History: past outcomes from the result store. Only the essentials — time, status, job and the
/// one line that matters — because this is a list that should be read at a glance.
/// </summary>
public sealed partial class HistoryViewModel : PageViewModel
{
    public const int DefaultRangeDays = 7;

    /// <summary>
    /// Chooses the target of an export. Production uses the OS save dialog; tests do not show UI
    /// and therefore inject a deterministic temporary path.
    /// </summary>
    public static Func<string, string?>? PickExportFile { get; set; }

    private readonly AppState state;
    private readonly TimeProvider _clock;
    private IReadOnlyList<JobResult> _all = Array.Empty<JobResult>();
    private int _linesVersion;

    public HistoryViewModel(AppState state, TimeProvider? clock = null)
    {
        this.state = state;
        // A null clock falls back to the system clock so the default range and export file name
        // use real local time.
        _clock = clock ?? TimeProvider.System;
        LogLines = new System.Collections.ObjectModel.ObservableCollection<HistoryLogRow>();
        // The range shows the last few days by default — a log page should not default "forever".
        DateFrom = (clock ?? TimeProvider.System).GetLocalNow().Date.AddDays(-(DefaultRangeDays - 1));
        DateTo = (clock ?? TimeProvider.System).GetLocalNow().Date;
        LinesLoaded = Task.CompletedTask;
    }

    /// <summary>Oldest timestamp to show; the default covers the last few days.</summary>
    [ObservableProperty] private DateTime? _dateFrom;

    /// <summary>Most recent timestamp to show; the default is today.</summary>
    [ObservableProperty] private DateTime? _dateTo;

    public System.Collections.ObjectModel.ObservableCollection<HistoryLogRow> LogLines { get; }

    /// <summary>Shown instead of an empty list when there is no line to produce.</summary>
    [ObservableProperty] private string _logNote = string.Empty;

    /// <summary>Completes after the rows of the latest selected execution have been materialized.</summary>
    internal Task LinesLoaded { get; private set; }
    public ObservableCollection<HistoryRow> Rows { get; } = new();
    public static IReadOnlyList<string> Filters { get; } = ["All", "Problems", "Success"];

    [ObservableProperty] private string _filter = "All";

    [ObservableProperty] private string _search = string.Empty;

    [ObservableProperty] private HistoryRow? _selected;

    [RelayCommand]
    private Task ExportAsync() => RunAsync(async () =>
    {
        // With no results database there is nothing to export, and opening a store here could
        // create the file.
        if (!File.Exists(state.Paths.ResultsDatabase))
            return;

        // With no picker set, targetPath is null and the export is silently skipped.
        var targetPath = PickExportFile?.Invoke(
            string.Create(CultureInfo.InvariantCulture,
                $"velletor-log-{_clock.GetLocalNow():yyyyMMdd-HHmmss}.txt"));
        if (string.IsNullOrWhiteSpace(targetPath))
            // A dismissed dialog is an explicit and successful user choice: not an error.
            return;

        var (from, to) = RangeUtc();
        try
        {
            await NewExporter().ExportToFileAsync(targetPath, from, to, ExecutionTitle, IncludeExecution);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SetStatus(StatusKind.Error, Ui.Format("History_ExportFailed", exception.Message));
            return;
        }

        SetStatus(StatusKind.Success, Ui.Format("History_Exported", targetPath));
    });

    [RelayCommand]
    private Task RefreshAsync() => OnShownAsync();

    [RelayCommand]
    private void OpenLogFolder()
        => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(state.Paths.LogDirectory) { UseShellExecute = true });

    public override async Task OnShownAsync()
    {
        // Without results, History must not create the database: an open page must not change the
        // state of the machine. The Dashboard already conveys the "never done anything" state.
        if (!File.Exists(state.Paths.ResultsDatabase))
            return;

        // Only the 5,000 most recent results are held in memory; the date and text filters apply
        // to this set only.
        _all = await new SqliteResultStore(state.Paths.ResultsDatabase).GetRecentResultsAsync(5_000);
        // Apply reruns on every filter change without going back to the store; only Refresh
        // reloads _all.
        Apply();
    }

    /// <summary>The subject is traduced when rendering, not persisted as a sentence.</summary>
    private string JobName(JobResult r)
        => JobName(r.Module, r.Job);

    private string JobName(string module, string jobId)
    {
        // Backup jobs take the user's own job name while the job still exists; a deleted job falls
        // through to the catalog lookup.
        if (string.Equals(module, "backup", StringComparison.Ordinal)
            && state.Backup.FindJob(jobId) is { } job)
            return job.Name;

        var catalogKey = "Job_" + module + "_" + jobId;
        var localized = Ui.Get(catalogKey);
        // Ui.Get appears to hand back the key itself when the catalog has no entry; a result still
        // starting with "Job_" is treated as missing and falls back to "module/jobId".
        return localized.StartsWith("Job_", StringComparison.Ordinal) ? module + "/" + jobId : localized;
    }

    internal string ExecutionTitle(JobExecution execution)
    {
        var name = JobName(execution.Module, execution.Job);
        if (!string.Equals(execution.Module, "backup", StringComparison.Ordinal)
            || state.Backup.FindJob(execution.Job) is not { } job)
            return name;

        // Only a backup job still found in the state gets its kind appended, for example "Nightly
        // - Full".
        return name + " - " + Ui.Get($"Enum_BackupKind_{job.Kind}");
    }

    internal static bool IsProblem(JobStatus status)
        => status is JobStatus.Warning or JobStatus.Failed
            or JobStatus.Interrupted;

    /// <summary>
    /// Fills the log area below the grid with the lines of the selected execution.
    /// </summary>
    private async Task LoadLinesAsync(HistoryRow? row)
    {
        // Each selection bumps the version so a slower earlier load, finishing after a newer
        // click, sees the mismatch at the check below and drops its lines instead of mixing them
        // into the current list.
        var version = ++_linesVersion;
        LogLines.Clear();
        LogNote = string.Empty;

        if (row is null)
            return;
        if (row.ExecutionId is null)
        {
            LogNote = Ui.Get("History_NoDetailedLog");
            return;
        }

        IReadOnlyList<RunLogLine> lines;
        try
        {
            lines = await new SqliteResultStore(state.Paths.ResultsDatabase)
                .GetLogLinesAsync(row.ExecutionId.Value);
        }
        catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException or IOException)
        {
            // Purged away between the list load and this click (retention): degrades to empty.
            LogNote = Ui.Get("History_NoDetailedLog");
            return;
        }

        // The store query awaited above; if the user picked another row meanwhile, this load is
        // stale and must not touch LogLines or LogNote.
        if (version != _linesVersion)
            return;
        // Lines are shown in Seq order rather than the order the store returned them.
        foreach (var line in lines.OrderBy(static l => l.Seq))
            LogLines.Add(new HistoryLogRow(
                line.TimestampUtc.ToLocalTime().ToString("T", Ui.Culture),
                line.Level,
                RunLogRenderer.TextWithSubject(line, Ui.Catalog, Ui.Culture)));
        if (LogLines.Count == 0)
            LogNote = Ui.Get("History_NoLogLines");
    }

    /// <summary>
    /// Returns a half-open UTC range [from, to) from local calendar days: with DateFrom and DateTo
    /// both a given day, from is that local midnight and to is the next one, each converted with
    /// the local zone's offset on that date.
    /// </summary>
    internal (DateTimeOffset From, DateTimeOffset To) RangeUtc()
    {
        // Calendar days in the user's local time, exclusive at the end (until the next midnight).
        static DateTimeOffset Utc(DateTime localMidnight)
            => new(TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(localMidnight, DateTimeKind.Unspecified),
                TimeZoneInfo.Local), TimeSpan.Zero);

        // An empty picker means no lower bound, so the Unix epoch stands in; an empty upper picker
        // becomes a point a century ahead.
        var from = DateFrom is { } f ? Utc(f.Date) : DateTimeOffset.UnixEpoch;
        var to = DateTo is { } t ? Utc(t.Date.AddDays(1)) : DateTimeOffset.UtcNow.AddYears(100);
        return (from, to);
    }

    internal Task<string> BuildExportAsync(CancellationToken cancellationToken = default)
    {
        var (from, to) = RangeUtc();
        return NewExporter().BuildAsync(from, to, ExecutionTitle, IncludeExecution, cancellationToken);
    }

    private RunLogExporter NewExporter() => new(
        new SqliteResultStore(state.Paths.ResultsDatabase),
        Ui.Catalog,
        new RunLogExportLabels(
            Ui.Get("Export_LogExportDate"),
            Ui.Get("Export_Milliseconds"),
            Ui.Get("Export_DateTimeFormat")),
        Ui.Culture, TimeZoneInfo.Local, _clock);

    /// <summary>The export honors the same filters the grid applies.</summary>
    private bool IncludeExecution(JobExecution execution, IReadOnlyList<RunLogLine> lines)
    {
        // A null status never counts as a problem, so such executions are left out under
        // "Problems".
        if (Filter == "Problems" && !(execution.Status is { } status && IsProblem(status)))
            return false;
        if (Filter == "Success" && execution.Status is not JobStatus.Success)
            return false;
        if (Search.Length is 0)
            return true;

        // Search matches the rendered title or any rendered log line, case-insensitively, so the
        // export text is filtered by what the user reads rather than by stored keys.
        return ExecutionTitle(execution).Contains(Search, StringComparison.OrdinalIgnoreCase)
            || lines.Any(line => RunLogRenderer.TextWithSubject(line, Ui.Catalog, Ui.Culture)
                .Contains(Search, StringComparison.OrdinalIgnoreCase));
    }

    partial void OnDateFromChanged(DateTime? value) => Apply();
    partial void OnDateToChanged(DateTime? value) => Apply();
    partial void OnFilterChanged(string value) => Apply();
    partial void OnSearchChanged(string value) => Apply();
    /// <summary>
    /// The task is kept so callers can await the lines of the latest selection.
    /// </summary>
    partial void OnSelectedChanged(HistoryRow? value) => LinesLoaded = LoadLinesAsync(value);

    /// <summary>The grid holds local times so the user reads their own; the range with UTC for SQL.</summary>
    private void Apply()
    {
        Rows.Clear();
        // The pickers may carry a time part, so only the date is compared; both ends are inclusive
        // here because rows are compared by local calendar day, matching the exclusive
        // next-midnight end in RangeUtc.
        DateTime? from = DateFrom?.Date, to = DateTo?.Date; // the pickers bring only the date
        foreach (var r in _all)
        {
            // Filtering is on the local date of FinishedUtc, so a run finishing just after local
            // midnight counts for the new day even if UTC still shows the old one.
            var local = r.FinishedUtc.ToLocalTime().Date;
            if (from is not null && local < from) continue;
            if (to is not null && local > to) continue;

            if (Filter == "Problems" && !IsProblem(r.Status)) continue;
            if (Filter == "Success" && r.Status != JobStatus.Success) continue;

            // A null Subject counts as empty so only Description can match.
            if (Search.Length > 0 && !(r.Subject ?? string.Empty).Contains(Search,
                    StringComparison.OrdinalIgnoreCase)
                && !r.Description.Contains(Search, StringComparison.OrdinalIgnoreCase)) continue;
            Rows.Add(new HistoryRow(
                Formats.LocalTime(r.FinishedUtc), JobName(r), r.Subject ?? "–",
                r.Status, Ui.Get($"Enum_JobStatus_{r.Status}"),
                Formats.Size(r.SizeBytes is > 0 ? r.SizeBytes : null), Formats.Duration(r.Duration),
                r.Description, r.Checksum, r.FinishedUtc, r.SizeBytes ?? 0, r.Duration, r.ExecutionId));
        }
    }
}
