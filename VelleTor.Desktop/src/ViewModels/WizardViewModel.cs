using System.Linq;
using System.Threading;
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Core;
using VelleTor.Core.Security;
using VelleTor.Desktop.Services;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// Runs when there is no configuration, takes it through every decision, and ends with a
/// working setup. The same editors the pages use, in one order decided by a class.
/// </summary>
public sealed partial class WizardViewModel : ViewModelBase
{
    private readonly AppState _state;
    private readonly SqlSetupService _sql;
    private readonly AgentServiceControl _service;
    private readonly BackupOptions _options;

    public WizardViewModel(AppState state, SqlSetupService sql, AgentServiceControl service)
    {
        _state = state;
        _sql = sql;
        _service = service;
        // The wizard edits a copy, and nothing reaches the saved state until the apply saves it.
        _options = state.CopyBackup();

        Welcome = new WelcomeEditorViewModel(state);
        Connection = new ConnectionEditorViewModel(state, sql);
        Jobs = new WizardJobsEditorViewModel(sql, state.FreePlan);
        Targets = new TargetsEditorViewModel(state);
        Encryption = new EncryptionEditorViewModel(state);
        Notifications = new NotificationsEditorViewModel(state);
        Finish = new FinishEditorViewModel(state);

        Welcome.Load();
        Connection.Load(_options);
        // Names come from the server. They arrive when there is one to ask.
        Jobs.Load(
            _options,
            () => (Connection.CurrentOptions(), Connection.Secrets()));
        Targets.Load(_options);
        Encryption.Load();
        Notifications.Load(state.Config.Notifications);

        Steps =
        [
            new WizardStep("Wizard_Welcome", "Wizard_WelcomeText", Welcome) { Number = 1 },
            new WizardStep("Wizard_Connection", "Wizard_ConnectionText", Connection) { Number = 2 },
            new WizardStep("Wizard_Jobs", "Wizard_JobsText", Jobs) { Number = 3 },
            new WizardStep("Wizard_Targets", "Wizard_TargetsText", Targets) { Number = 4 },
            new WizardStep("Wizard_Encryption", "Wizard_EncryptionText", Encryption) { Number = 5 },
            new WizardStep("Wizard_Notifications", "Wizard_NotificationsText", Notifications) { Number = 6 },
            new WizardStep("Wizard_Finish", "Wizard_FinishText", Finish) { Number = 7 },
        ];
        // Exactly one step is current at a time; MoveTo keeps this by clearing the old one before
        // setting the new.
        Steps[0].IsCurrent = true;
    }

    public WelcomeEditorViewModel Welcome { get; }
    public ConnectionEditorViewModel Connection { get; }
    public WizardJobsEditorViewModel Jobs { get; }

    /// <summary>What to keep. The same page for all three jobs.</summary>
    public DatabasesEditorViewModel Databases => Jobs.Databases;
    public TargetsEditorViewModel Targets { get; }
    public EncryptionEditorViewModel Encryption { get; }
    public NotificationsEditorViewModel Notifications { get; }
    public FinishEditorViewModel Finish { get; }
    public IReadOnlyList<WizardStep> Steps { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Current))]
    [NotifyPropertyChangedFor(nameof(IsFirst))]
    [NotifyPropertyChangedFor(nameof(IsLast))]
    [NotifyPropertyChangedFor(nameof(NextText))]
    [NotifyCanExecuteChangedFor(nameof(BackCommand))]
    private int index;

    public WizardStep Current => Steps[Index];
    public bool IsFirst => Index == 0;
    public bool IsLast => Index == Steps.Count - 1;

    public string NextText => Ui.Get(IsLast ? "Wizard_FinishButton" : "Wizard_Next");

    /// <summary>Raised once the setup has been applied, so the window can open Settings.</summary>
    public event EventHandler? Completed;

    /// <summary>
    /// Back and Next must mean the same thing on the last step. Otherwise pressing Back
    /// after the work has run sends you through the whole thing again.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BackCommand))]
    private bool isCompleted;

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back() => MoveTo(Index - 1);

    private bool CanGoBack() => Index > 0 && !IsBusy && !IsCompleted;

    [RelayCommand]
    private async Task NextAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // After the apply, Next only hands over to the window and never runs the work a second
        // time.
        if (IsCompleted)
        {
            Completed?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Busy during validation so a second press cannot run two validations or two moves at
        // once.
        IsBusy = true;
        try
        {
            if (!await Current.Editor.ValidateAsync())
            {
                return;
            }
        }
        finally
        {
            IsBusy = false;
        }

        // The last step is not marked done here; IsCompleted stands for it once the apply has run.
        if (IsLast)
        {
            await ApplyAsync();
            return;
        }

        Current.IsDone = true;
        MoveTo(Index + 1);
    }

    internal void GoTo(int index) => MoveTo(index);

    private void MoveTo(int index)
    {
        Current.IsCurrent = false;
        // Clearing, moving and setting happen in this order so the old step loses its mark before
        // Current points elsewhere.
        Index = index;
        Current.IsCurrent = true;

        if (Current.Editor == Finish)
        {
            // Rebuilt on each arrival so edits made on earlier steps after a Back show up in the
            // summary.
            Finish.Show(BuildSummary(), !Connection.UseSqlLogin, Jobs.RestoreTestChosen);
        }

        // Not awaited, so the page appears at once while the editor fills itself in.
        _ = Current.Editor.ActivateAsync();
    }

    /// <summary>The one-line summary of each setting, written from the fields.</summary>
    private IEnumerable<string> BuildSummary()
    {
        yield return Ui.Format(
            "Finish_SummaryServer",
            string.IsNullOrEmpty(Connection.ServerSummary) ? Connection.Server : Connection.ServerSummary);
        yield return Jobs.SummaryLine();
        yield return Databases.Summary;
        yield return Ui.Format(
            "Finish_SummaryTargets",
            string.Join(", ", Targets.Targets.Where(t => t.Enabled).Select(t => $"{t.Name} ({t.Location})")));
        yield return Ui.Format("Finish_SummaryKey", Encryption.KeyId);
        yield return Notifications.Enabled
            ? Ui.Format("Finish_SummaryMail", Notifications.Recipients)
            : Ui.Get("Finish_SummaryNoMail");
    }

    /// <summary>
    /// Everything the user was asked about happens here, in order, and each step says what
    /// it did in the user's words. A step that fails stops nothing after it, because the
    /// configuration is already saved and every step is safe to do again.
    /// </summary>
    private async Task ApplyAsync()
    {
        IsBusy = true;
        Finish.Progress.Clear();
        var ok = true;

        try
        {
            // The editors write into the copy before anything is saved, so the save below holds
            // every choice.
            Connection.Apply(_options);
            Targets.Apply(_options);
            Notifications.Apply();
            Encryption.Apply();
            _options.Enabled = true;

            var secrets = _state.Resolver();
            // Keep what the user chose. If that turns out not to be possible, the job is
            // still created without it and the finish says so.
            var restoreTest = Jobs.RestoreTestChosen;
            // Kept apart from restoreTest so the finish can report a test restore that was chosen
            // but had to be left off.
            var restoreTestAllowed = restoreTest;
            if (restoreTestAllowed)
            {
                restoreTestAllowed = await RestoreTestAllowedAsync(secrets);
            }

            Jobs.Apply(_options, restoreTestAllowed);
            // Saved before any grant or service step, so a later failure leaves the configuration
            // in place.
            _state.SaveBackup(_options);
            Finish.Report(true, Ui.Get("Finish_Saved"));
            if (restoreTest && !restoreTestAllowed)
            {
                Finish.Report(false, Ui.Get("Finish_RestoreTestOff"));
            }

            // Each step ands into ok but never returns early, so one failure turns the result into
            // warnings and the rest still run.
            ok &= await Step("Finish_FolderSecured", () =>
            {
                DataFolderSecurity.Restrict(_state.Paths.Root);
                return Task.CompletedTask;
            });

            // The account is the service's. Giving permissions to any other one would do
            // nothing and report success.
            var sql = _options.Connection;
            if (Finish.UsesWindowsAuth && Finish.GrantPermissions)
            {
                // Sysadmin already covers CONTROL SERVER, so it is asked for only without it.
                var control = restoreTest && Finish.GrantControlServer && !Finish.GrantSysadmin;
                ok &= await Step(
                    Finish.GrantSysadmin
                        ? "Finish_GrantedSysadmin"
                        : control
                            ? "Finish_GrantedMinimalControl"
                            : restoreTest
                                ? "Finish_GrantedMinimalViews"
                                : "Finish_GrantedMinimal",
                    () => _sql.GrantServiceAccountAsync(
                        sql, secrets, Databases.SelectedNames(), Finish.GrantSysadmin,
                        restoreTestView: restoreTest, controlServer: control));
            }

            // An empty staging path falls back to the application's own staging folder.
            var staging = string.IsNullOrWhiteSpace(_options.Staging.Path)
                ? _state.Paths.StagingDirectory
                : _options.Staging.Path;

            if (StagingRules.IsUnc(staging))
            {
                var check = await _sql.CheckSharedStagingAsync(sql, secrets, staging.Trim());
                // An unverified result from the server still counts as good; only other statuses
                // mark a failure.
                var good = check.Status is StagingCheckStatus.Ok or StagingCheckStatus.SqlUnverified;
                Finish.Report(good, ConnectionEditorViewModel.StagingCheckText(check, staging.Trim()));
                ok &= good;
            }
            else
            {
                var engineAccount = await _sql.GetEngineServiceAccountAsync(sql, secrets);
                // When the engine's account cannot be found, the user is told to grant the folder
                // by hand.
                if (engineAccount is not null)
                {
                    ok &= await Step(
                        "Finish_StagingGranted",
                        () =>
                        {
                            SqlSetupService.GrantFolderWrite(staging, engineAccount);
                            return Task.CompletedTask;
                        },
                        engineAccount);
                }
                else
                {
                    Finish.Report(false, Ui.Format("Finish_StagingManual", staging));
                }

                // The default staging folder is skipped here; only a folder the user chose gets
                // the service's write right.
                if (!string.IsNullOrWhiteSpace(_options.Staging.Path))
                {
                    ok &= await Step(
                        "Finish_StagingServiceGranted",
                        () =>
                        {
                            SqlSetupService.GrantFolderWrite(staging, "NT SERVICE\\VelleTor");
                            return Task.CompletedTask;
                        });
                }
            }

            foreach (var target in _options.Targets.Where(
                t => t is { Enabled: true, Type: TargetType.Local } && !string.IsNullOrWhiteSpace(t.Path)))
            {
                // Trimmed so the grant and the reported name use the same path the user meant.
                var folder = target.Path!.Trim();
                ok &= await Step(
                        "Finish_TargetFolderGranted",
                        () =>
                        {
                            SqlSetupService.GrantFolderWrite(folder, "NT SERVICE\\VelleTor");
                            return Task.CompletedTask;
                        },
                        folder);
            }

            if (Finish.StartService)
            {
                ok &= await Step(
                    "Finish_ServiceStarted",
                    async () =>
                    {
                        // A running service is restarted so that it reads the new settings.
                        if (_service.GetState() == AgentServiceState.Running)
                        {
                            await _service.RestartAsync();
                        }
                        else
                        {
                            await _service.StartAsync();
                        }
                    });
            }

            // Set before the last report so Back is disabled as soon as the outcome is shown.
            IsCompleted = true;
            Finish.Report(ok, Ui.Get(ok ? "Finish_Done" : "Finish_DoneWithWarnings"));
            // The button wears its own name now, and nothing has told its binding so far.
            OnPropertyChanged(nameof(NextText));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Deciding is what the box is for, and it may only answer yes when the server already
    /// confirms it works, or when the user is allowed to give it what is missing.
    /// </summary>
    private async Task<bool> RestoreTestAllowedAsync(Func<string, Secret> secrets)
    {
        // With Windows authentication the answer rests on the grants the user has ticked, not on a
        // server check.
        if (Finish.UsesWindowsAuth)
        {
            return RestoreTestAllowed(true, Finish.GrantPermissions, Finish.GrantSysadmin, Finish.GrantControlServer);
        }

        try
        {
            // Bounds the permission check to thirty seconds; a timeout lands in the catch and
            // turns the test restore off.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // The choice before the job is configured, which is what the wizard has.
            var jobs = Jobs.Chosen.Where(t => t.Kind == JobKind.RestoreTest).Select(
                t => t.ToJob(Databases.BuildSelection(), enabled: true));
            var report = await RestoreTestPermissions.CheckAsync(_sql, _options.Connection, secrets, jobs, cancellationToken: timeout.Token);
            // Any reported issue is enough to leave the test restore off.
            return !report.HasRestoreTestIssues;
        }
        catch (Exception)
        {
            // It could not be checked, so it is not promised.
            return false;
        }
    }

    /// <summary>
    /// With Windows authentication the test restore is only possible when permissions are
    /// granted, either as sysadmin or as CONTROL SERVER.
    /// </summary>
    internal static bool RestoreTestAllowed(
        bool windowsAuth, bool grantPermissions, bool sysadmin, bool controlServer) =>
        windowsAuth && grantPermissions && (sysadmin || controlServer);

    private async Task<bool> Step(string key, Func<Task> action, params object[] args)
    {
        try
        {
            await action();
            Finish.Report(true, Ui.Format(key, args));
            return true;
        }
        catch (SdlException ex)
        {
            // A known error carries its own message for the user, so the step's own text is not
            // used.
            Finish.Report(false, Ui.Message(ex.UserMessage));
        }
        catch (Exception ex)
        {
            // The raw exception text passes through the redactor first, since it may hold
            // connection details.
            Finish.Report(false, Ui.Format("Finish_StepFailed", Ui.Format(key, args), SecretRedactor.Redact(ex.Message)));
        }

        return false;
    }
}
