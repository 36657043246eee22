using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Core.Localization;
using VelleTor.Desktop.Services;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// Dialog for creating and editing a backup job, offering the full model the service
/// runs: kind, databases, schedule, targets and, for the backup kinds, the retention
/// policy.
///
/// <para>
/// The dialog refuses invalid jobs through the same <see cref="BackupJobRules" /> the
/// service enforces, so the window can not save a job the service would discard: the
/// name is checked against the jobs of the configuration being edited, the schedule
/// through its editor, and a backup with no target is refused.
/// </para>
/// </summary>
public sealed partial class JobDialogViewModel : ViewModelBase
{
    /// <summary>
    /// The default duration cap, in minutes: the value the field is seeded with for a
    /// new job.
    /// </summary>
    public const int DefaultMaxDuration = BackupJobOptions.DefaultMaxDurationMinutes;

    private readonly BackupOptions _options;
    private readonly BackupJobOptions _source;
    private readonly FreePlanAdvisor? _freePlan;
    private bool _scheduleEdited;
    private bool _followsKind;

    // ----- Identity --------------------------------------------------------------

    /// <summary>The kinds offered, in the order of the enum.</summary>
    public static IReadOnlyList<JobKind> Kinds { get; } =
        [JobKind.Full, JobKind.Differential, JobKind.Log, JobKind.RestoreTest];

    /// <summary>The job's name.</summary>
    [ObservableProperty] private string _name = string.Empty;

    /// <summary>Whether the job is enabled.</summary>
    [ObservableProperty] private bool _enabled = true;

    /// <summary>The job's kind.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KindHint), nameof(IsRestoreTest), nameof(IsBackup))]
    private JobKind _kind;

    /// <summary>Whether the job is a restore test.</summary>
    public bool IsRestoreTest => Kind == JobKind.RestoreTest;

    /// <summary>
    /// Whether the job is a backup, and so offers the retention policy and the target
    /// choice: a restore test writes no file to prune and needs no target.
    /// </summary>
    public bool IsBackup => Kind != JobKind.RestoreTest;

    /// <summary>The kind's one-line description, refreshed as the kind changes.</summary>
    public string KindHint => Ui.Get($"JobDialog_KindHint_{Kind}");

    /// <summary>What the maximum-duration field is for.</summary>
    public string DurationHint =>
        Ui.Format("JobDialog_DurationHint", BackupJobOptions.MinMaxDurationMinutes, BackupJobOptions.MaxMaxDurationMinutes);

    /// <summary>Whether the job is new rather than an edited one.</summary>
    public bool IsNew { get; }

    /// <summary>The window title.</summary>
    public string Title => Ui.Get(IsNew ? "JobDialog_TitleNew" : "JobDialog_TitleEdit");

    /// <summary>The databases the job backs up.</summary>
    public DatabasesEditorViewModel Databases { get; }

    /// <summary>The cron schedule.</summary>
    public JobScheduleEditor Schedule { get; } = new();

    /// <summary>The retention policy, offered for the backup kinds.</summary>
    public RetentionEditor Retention { get; } = new();

    /// <summary>The targets the job writes to, one checkbox each.</summary>
    public ObservableCollection<TargetChoice> Targets { get; } = [];

    /// <summary>The maximum run duration, in minutes; the default unless set.</summary>
    [ObservableProperty] private int _maxDuration = DefaultMaxDuration;

    /// <summary>The per-job source target; empty picks it automatically.</summary>
    [ObservableProperty] private string _sourceTargetId = string.Empty;

    /// <summary>The configured targets, shaped for the choice list.</summary>
    public ObservableCollection<SourceChoice> Sources { get; } = [];

    /// <summary>Initializes a new dialog instance.</summary>
    public JobDialogViewModel(
        AppState state,
        SqlSetupService sql,
        BackupJobOptions job,
        bool isNew,
        BackupOptions options,
        IReadOnlyList<DatabaseInfo>? known)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _freePlan = state.FreePlan;
        _source = job;
        IsNew = isNew;
        Name = job.Name;
        Enabled = job.Enabled;
        Kind = job.Kind;
        Schedule.Load(job.Schedule);
        // A new job that arrives with no schedule of its own inherits the default for
        // its kind, so creating one from this dialog doesn't fall back to the service's
        // default. Freezes once the user edits the schedule: after that, changing the
        // kind leaves it alone.
        _followsKind = isNew && string.IsNullOrWhiteSpace(job.Schedule);
        // Only a new job with a blank schedule gets the kind's default; an edited job, or a new
        // one carrying a schedule, keeps what it loaded.
        if (_followsKind) Schedule.LoadDefault(job.Kind);
        // Subscribed only after Load and LoadDefault, so seeding the schedule does not count as a
        // user edit and the default can still follow the kind.
        Schedule.PropertyChanged += (_, _) => _scheduleEdited = true;
        Databases = new DatabasesEditorViewModel(sql);
        Databases.Load(job.Databases, () => (state.Backup.Connection, state.Resolver()));
        if (known is not null) Databases.Fill(known);
        Databases.SelectionChanged += (_, _) => RefreshWarnings();

        foreach (var target in options.Targets)
        {
            // A disabled target is never preselected. An empty TargetIds list means every target,
            // so each enabled one starts checked.
            var choice = new TargetChoice(target)
            {
                IsSelected = target.Enabled
                    && (job.TargetIds.Count == 0
                        || job.TargetIds.Contains(target.Id, StringComparer.Ordinal)),
            };
            // Ticking or clearing a target can change the warnings, so they are recomputed.
            choice.PropertyChanged += (_, _) => RefreshWarnings();
            Targets.Add(choice);
        }

        Retention.Load(job.Retention);
        Sources.Add(new SourceChoice(string.Empty, Ui.Get("JobDialog_SourceAuto")));
        foreach (var target in options.Targets.Where(t => t.Enabled))
            Sources.Add(new SourceChoice(target.Id, $"{target.Id}  {target.DisplayLocation}"));
        var wanted = job.SourceTargetId?.Trim() ?? string.Empty;
        // A saved source id that matches no enabled target still gets its own entry, so the picker
        // can show it and saving does not drop it.
        if (wanted.Length > 0 && Sources.All(s => !string.Equals(s.Id, wanted, StringComparison.Ordinal)))
            Sources.Add(new SourceChoice(wanted, wanted));
        SourceTargetId = wanted;

        // A job with no cap of its own shows the default; Build turns the default back into null.
        MaxDuration = job.MaxDurationMinutes ?? DefaultMaxDuration;

        // From here on, setter callbacks rebuild the job, so warnings are computed once now for
        // the loaded state.
        _loading = false;
        RefreshWarnings();
    }

    /// <summary>
    /// Starts true so the property setters run in the constructor (Name, Enabled, Kind) reach
    /// OnKindChanged and OnEnabledChanged while Build would still see a half-loaded form;
    /// RefreshWarnings returns early until the constructor clears this.
    /// </summary>
    private bool _loading = true;

    /// <summary>The warnings the job would raise, joined into one line.</summary>
    [ObservableProperty] private string _warningText = string.Empty;

    // ----- Validation ------------------------------------------------------------

    /// <summary>The job the dialog built; set once accepted.</summary>
    public BackupJobOptions? Result { get; private set; }

    /// <summary>Builds the job as the form describes it, without validating it.</summary>
    public BackupJobOptions Build()
    {
        // Compared by name against the enabled targets only. When every enabled one is ticked,
        // Build stores an empty list, which means "all targets".
        var selected = Targets.Where(t => t.IsSelected).Select(t => t.Name).ToList();
        var all = Targets.Where(t => t.Enabled).Select(t => t.Name).ToList();

        // A restore test writes no backup file, so it carries no retention and no
        // targets; it keeps its databases, its schedule and its source target.
        if (Kind == JobKind.RestoreTest)
        {
            return new BackupJobOptions
            {
                Id = IsNew
                    ? BackupJobRules.NewJobId(Name, _options.Jobs.Select(j => j.Id))
                    : _source.Id,
                Name = Name.Trim(),
                Enabled = Enabled,
                Kind = Kind,
                Databases = Databases.BuildSelection(),
                Schedule = Schedule.Build().Cron ?? string.Empty,
                SourceTargetId = string.IsNullOrWhiteSpace(SourceTargetId) ? null : SourceTargetId.Trim(),
                // Unset while the field sits at the default, so the saved JSON doesn't
                // pin the value and miss a later change to the default.
                MaxDurationMinutes = MaxDuration != DefaultMaxDuration ? MaxDuration : null,
            };
        }

        return new BackupJobOptions
        {
            Id = IsNew
                ? BackupJobRules.NewJobId(Name, _options.Jobs.Select(j => j.Id))
                : _source.Id,
            Name = Name.Trim(),
            Enabled = Enabled,
            Kind = Kind,
            Databases = Databases.BuildSelection(),
            Schedule = Schedule.Build().Cron ?? string.Empty,
            // An empty list when every enabled target is selected, meaning all of them.
            TargetIds = selected.Count == all.Count && selected.All(all.Contains)
                ? [] : selected,
            Retention = Retention.Build(),
        };
    }

    /// <summary>Accepts the dialog when the job survives save; false otherwise.</summary>
    public bool TrySave()
    {
        var job = Build();
        LocalizedMessage? error = null;
        // Kept apart from the job: Build keeps only the schedule text, and the editor's error key
        // is lost there.
        var scheduleError = Schedule.Build().Problem;

        // Excludes the job being edited both by reference and by id, so renaming it is not a clash
        // with itself.
        var siblings = _options.Jobs.Where(j => !ReferenceEquals(j, _source)
            && !string.Equals(j.Id, _source.Id, StringComparison.Ordinal)).ToList();

        // The checks run in order and the first error wins. The schedule error shows only when
        // these pass, and BackupJobRules only when both pass.
        if (job.Name.Length == 0)
            error = new LocalizedMessage("BKP-1010", job.Id);
        else if (siblings.Any(j => string.Equals(j.Name.Trim(), job.Name, StringComparison.OrdinalIgnoreCase)))
            error = new LocalizedMessage("BKP-1011", job.Name);
        else if (job.Kind.IsBackup() && Targets.All(t => !t.IsSelected))
            error = new LocalizedMessage("BKP-1012", job.Name);

        var text = error is null ? null : Ui.Message(error);
        if (text is null && scheduleError is not null) text = Ui.Get(scheduleError);

        // Everything else the service enforces, judged through the same rule, so the
        // dialog can't let through a job the service would discard.
        if (text is null)
        {
            // Only the first rule error is shown, so one fix at a time reveals the next.
            var errors = BackupJobRules.Errors(_options, job);
            if (errors.Count > 0)
                text = Ui.Message(errors[0]);
        }

        if (text is not null)
        {
            SetStatus(StatusKind.Error, text);
            return false;
        }

        Result = job;
        return true;
    }

    private void RefreshWarnings()
    {
        if (_loading) return;

        var job = Build();
        // The stored copy of this job is replaced by the form's version, so the rules judge the
        // job as currently edited alongside its siblings.
        var options = new BackupOptions
        {
            Targets = _options.Targets,
            Jobs = [.. _options.Jobs.Where(j => !string.Equals(j.Id, _source.Id, StringComparison.Ordinal)), job],
        };
        // Falls back to the id when the name is blank, matching how the rules label a job in the
        // first warning argument.
        var label = string.IsNullOrWhiteSpace(job.Name) ? job.Id : job.Name;
        // Keeps only the warnings about this job; warnings about the other jobs are left out.
        var warnings = BackupJobRules.Warnings(options, Databases.KnownDatabases)
            .Where(w => w.Args.Count > 0 && string.Equals(w.Args[0], label, StringComparison.Ordinal))
            .Select(w => Ui.Message(w))
            .ToList();
        // The free-plan note is added after the rule warnings, so it always comes last in the
        // line.
        if (IsFreeLimited(job)) warnings.Add(Ui.Get("Free_JobLimited"));
        WarningText = string.Join(" ", warnings);
    }

    private bool IsFreeLimited(BackupJobOptions job)
    {
        if (_freePlan is null) return false;

        // When editing, the stored entry is swapped for the form's job so the limit counts the job
        // as it would be saved.
        var jobs = _options.Jobs
            .Select(j => string.Equals(j.Id, _source.Id, StringComparison.Ordinal) && !IsNew ? job : j)
            .ToList();
        // A new job, or an edited one no longer in the list, is appended so it is counted too.
        if (IsNew || !_options.Jobs.Any(j => string.Equals(j.Id, _source.Id, StringComparison.Ordinal)))
            jobs.Add(job);
        return _freePlan.LimitedJobIds(new BackupOptions { Targets = _options.Targets, Jobs = jobs })
            .Contains(job.Id);
    }

    /// <summary>
    /// Enabling or disabling a job can change its warnings and the free-plan limit.
    /// </summary>
    partial void OnEnabledChanged(bool value) => RefreshWarnings();

    partial void OnKindChanged(JobKind value)
    {
        if (!_loading && _followsKind && !_scheduleEdited)
        {
            Schedule.LoadDefault(value);
            // LoadDefault raises PropertyChanged, which sets the flag through the handler above;
            // clearing it keeps the schedule following later kind changes until the user edits it.
            _scheduleEdited = false;
        }
        RefreshWarnings();
    }
}
