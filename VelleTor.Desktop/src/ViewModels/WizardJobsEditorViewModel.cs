using CommunityToolkit.Mvvm.ComponentModel;
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Core.Localization;
using VelleTor.Desktop.Services;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// Third wizard step: which backups to configure. A user who knows
/// nothing can take the defaults as-is; one who knows SQL Server can adjust. The daily
/// backup, the transaction log backup and the restore test are ticked by default; the
/// weekly and monthly backups stay off until they are asked for. The explanation text
/// refreshes as choices change, so the step teaches the concepts step by step.
/// </summary>
public sealed partial class WizardJobsEditorViewModel : EditorViewModel
{
    private readonly FreePlanAdvisor? _freePlan;

    /// <summary>
    /// Whether the log backup has been decided: by an existing configuration, or
    /// once from the first known database list. After that the choice
    /// stays with the user.
    /// </summary>
    private bool _logDecided;

    public WizardJobsEditorViewModel(SqlSetupService sql, FreePlanAdvisor? freePlan = null)
    {
        _freePlan = freePlan;
        Databases = new DatabasesEditorViewModel(sql);

        Templates = new[]
        {
            new JobTemplate("daily", "Wizard_JobDaily", "Wizard_JobDailyHint", JobKind.Full,
                ScheduleSpec.Daily(new TimeOnly(23, 0)),
                new RetentionPolicy { Daily = 14, Weekly = 0, Monthly = 0 },
                isSelected: true),
            new JobTemplate("weekly", "Wizard_JobWeekly", "Wizard_JobWeeklyHint", JobKind.Full,
                ScheduleSpec.Weekly(new[] { DayOfWeek.Sunday }, new TimeOnly(2, 0)),
                new RetentionPolicy { Daily = 0, Weekly = 8, Monthly = 0 }),
            new JobTemplate("monthly", "Wizard_JobMonthly", "Wizard_JobMonthlyHint", JobKind.Full,
                ScheduleSpec.Monthly(1, new TimeOnly(3, 0)),
                new RetentionPolicy { Daily = 0, Weekly = 0, Monthly = 12 }),
            new JobTemplate("log", "Wizard_JobLog", "Wizard_JobLogHint", JobKind.Log,
                ScheduleSpec.EveryMinutes(15), new RetentionPolicy { Daily = 3, Weekly = 0, Monthly = 0 },
                isSelected: true),
            new JobTemplate("restore-test", "Wizard_JobRestoreTest", "Wizard_JobRestoreTestHint", JobKind.RestoreTest,
                ScheduleSpec.Weekly(new[] { DayOfWeek.Sunday }, new TimeOnly(4, 0)), new RetentionPolicy(),
                isSelected: true),
        };

        foreach (var template in Templates)
        {
            // Any change to a template, such as ticking it, rebuilds the summary and the advice,
            // so both always follow the current choices.
            template.PropertyChanged += (_, _) => Refresh();
        }

        // Selection changes go through OnDatabasesChanged, not Refresh directly, so that the first
        // known database list can still decide the log backup.
        Databases.SelectionChanged += (_, _) => OnDatabasesChanged();
        // Builds the summary and advice once before any database list is known; until then the
        // simple-recovery warning stays empty.
        Refresh();
    }

    /// <summary>The database picker shared with the Databases editor.</summary>
    public DatabasesEditorViewModel Databases { get; }

    /// <summary>Every template the wizard can configure.</summary>
    public IReadOnlyList<JobTemplate> Templates { get; }

    /// <summary>The current plain-language summary of the chosen jobs.</summary>
    [ObservableProperty]
    public partial string Summary { get; set; } = string.Empty;

    /// <summary>
    /// Advice about the choice itself: selected databases in the simple recovery
    /// model that the transaction log backup cannot cover, and jobs the free plan limits.
    /// </summary>
    [ObservableProperty]
    public partial string AdviceText { get; set; } = string.Empty;

    /// <summary>The templates the user ticked.</summary>
    public IEnumerable<JobTemplate> Chosen => Templates.Where(t => t.IsSelected);

    /// <summary>Whether the restore-test template is chosen — its options live here.</summary>
    public bool RestoreTestChosen => Chosen.Any(t => t.Kind == JobKind.RestoreTest);

    /// <summary>Seeds the step from an existing configuration (back navigation keeps progress).</summary>
    public void Load(BackupOptions options,
        Func<(SqlConnectionOptions Connection, Func<string, Core.Security.Secret> Unprotect)>? connection)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (options.Jobs.Count > 0)
        {
            foreach (var template in Templates)
            {
                // Templates are matched to saved jobs by id, ordinal and case-sensitive; a
                // template with no matching job is unticked, even one that is a default.
                template.IsSelected = options.Jobs.Any(j => string.Equals(j.Id, template.Id, StringComparison.Ordinal));
            }

            // An existing configuration is a decision already made.
            _logDecided = true;
        }

        // Every job shares one database selection, so the first job's selection stands for all;
        // with no jobs the picker starts with nothing chosen rather than all user databases.
        Databases.Load(options.Jobs.FirstOrDefault()?.Databases ?? new DatabaseSelection { AllUserDatabases = false }, connection);
        Refresh();
    }

    /// <summary>Writes the chosen jobs into the configuration being built by the wizard.</summary>
    /// <param name="restoreTestEnabled">
    /// Whether <b>this</b> installation walks the full sequence. Only a
    /// reinstall on a properly licensed installation may set it; a reinstall anywhere
    /// else arms nothing — the agent has no license, so a restore test would not run
    /// either, and the jobs must not ship ready to run on a machine where they never
    /// would. It is not data: nothing in the configuration file can switch it on.
    /// </param>
    public void Apply(BackupOptions options, bool restoreTestEnabled = true)
    {
        ArgumentNullException.ThrowIfNull(options);

        var selection = Databases.BuildSelection();
        var previous = options.Jobs;
        // Only the restore test depends on restoreTestEnabled; every backup job is always written
        // enabled.
        options.Jobs = Chosen.Select(t => t.ToJob(selection,
            enabled: t.Kind != JobKind.RestoreTest || restoreTestEnabled)).ToList();

        // A regenerated restore-test job keeps the source and the time limit that the
        // previous job with the same id had.
        foreach (var job in options.Jobs.Where(j => j.Kind == JobKind.RestoreTest))
        {
            // Matched on both kind and id, so an unrelated job that happens to share the id cannot
            // pass its source or time limit on.
            var old = previous.FirstOrDefault(j => j.Kind == JobKind.RestoreTest
                && string.Equals(j.Id, job.Id, StringComparison.Ordinal));
            if (old is not null)
            {
                job.SourceTargetId = old.SourceTargetId;
                job.MaxDurationMinutes = old.MaxDurationMinutes;
            }
        }
    }

    /// <summary>Keeps the editor state when the user comes back.</summary>
    public override Task ActivateAsync() => Databases.ActivateAsync();

    public override async Task<bool> ValidateAsync()
    {
        // At least one real backup must be chosen; a restore test alone has nothing to restore
        // from.
        if (!Chosen.Any(t => t.Kind.IsBackup()))
        {
            SetStatus(StatusKind.Error, Ui.Message(new LocalizedMessage("BKP-1002")));
            return false;
        }

        // The picker validates under a name made from the chosen templates, e.g. "Daily, Log", so
        // its messages refer to these jobs.
        Databases.JobName = string.Join(", ", Chosen.Select(t => t.Name));
        if (!await Databases.ValidateAsync())
        {
            SetStatus(StatusKind.Error, Databases.StatusText);
            return false;
        }

        ClearStatus();
        return true;
    }

    /// <summary>Plain-language line for the summary step.</summary>
    public string SummaryLine() => Ui.Format("Finish_SummaryJobs",
        string.Join("; ", Chosen.Select(t => $"{t.Name} ({t.WhenText})")));

    /// <summary>
    /// While the transaction log has not been decided, the first known database list
    /// decides it: it is ticked exactly when some selected database — or,
    /// with none selected, some user database — does not use the simple recovery model.
    /// </summary>
    private void OnDatabasesChanged()
    {
        // Runs only once, when the first known list arrives; later selection changes never
        // override the user's own log choice.
        if (!_logDecided && Databases.KnownDatabases is { Count: > 0 } all)
        {
            _logDecided = true;
            // The selection is resolved against the actual list, so "all user databases" turns
            // into concrete databases with their recovery models.
            var selected = DatabaseSelector.Select(all, Databases.BuildSelection()).Selected;
            var log = Templates.First(t => t.Kind == JobKind.Log);
            // With nothing resolved yet, all non-system databases are weighed instead, so the log
            // default still reflects the server.
            var relevant = selected.Count > 0 ? selected : all.Where(d => !d.IsSystem);
            // The log backup is ticked if any relevant database is outside the simple model; if
            // all use simple, it is unticked.
            log.IsSelected = relevant.Any(d => d.RecoveryModel != RecoveryModel.Simple);
        }

        Refresh();
    }

    private void Refresh()
    {
        Summary = SummaryLine();
        var advice = new List<string>();

        var log = Templates.First(t => t.Kind == JobKind.Log);
        // The warning needs the recovery models, so it waits until a database list is known.
        if (log.IsSelected && Databases.KnownDatabases is { Count: > 0 } all)
        {
            var simpleNames = DatabaseSelector.Select(all, Databases.BuildSelection()).Selected
                .Where(d => d.RecoveryModel == RecoveryModel.Simple)
                .Select(d => d.Name)
                .ToList();
            if (simpleNames.Count > 0)
            {
                advice.Add(Ui.Message(new LocalizedMessage("BKP-1020", log.Name, string.Join(", ", simpleNames))));
            }
        }

        if (_freePlan is not null)
        {
            // The free-plan check runs on a throwaway configuration with every job enabled, so it
            // also counts a restore test that Apply might write disabled.
            var preview = new BackupOptions
            {
                Jobs = Chosen.Select(t => t.ToJob(Databases.BuildSelection(), enabled: true)).ToList(),
            };
            var limited = _freePlan.LimitedJobIds(preview);
            if (limited.Count > 0)
            {
                var names = preview.Jobs.Where(j => limited.Contains(j.Id)).Select(j => j.Name);
                advice.Add(Ui.Format("Free_WizardLimited", string.Join(", ", names)));
            }
        }

        // Advice sentences are joined by a space; with none, the text is empty.
        AdviceText = string.Join(" ", advice);
    }
}
