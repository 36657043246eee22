/*
 * Renders the product's windows to PNG files from sample data, with no user interaction and no
 * real installation involved. Render loads an AppState inside a fresh temporary folder and fills
 * the wizard view model directly. It then seeds the config, vault, cloud state file, result
 * database, health scans and protected-job list, so the main window's pages load sample data
 * through their normal OnShownAsync calls. Every image goes through Save, which shows the window
 * far off screen, lets layout settle, adds the visible texts to the shared _texts list and renders
 * the root element. Render blocks on every async call, so it must run on a WPF UI thread whose
 * Application defines the WindowBackground resource.
 */
using System.Windows;
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Core;
using VelleTor.Core.Cloud;
using VelleTor.Core.Config;
using VelleTor.Core.Jobs;
using VelleTor.Core.Licensing;
using VelleTor.Core.Localization;
using VelleTor.Core.Results;
using VelleTor.Desktop.Services;
using VelleTor.Desktop.ViewModels;
using VelleTor.Desktop.Views;
using VelleTor.Modules.Analysis;
using VelleTor.Modules.Backup;
using Finding = VelleTor.Modules.Analysis.Finding;
using WinFile = System.IO.File;

namespace VelleTor.Desktop;

/// <summary>
/// Headless renderer: builds the wizard, every main page and a set of dialogs
/// against sample data and writes one PNG per scenario. On request it also
/// writes every text shown on them to a file.
/// </summary>
internal static partial class Screenshots
{
    /// <summary>
    /// Every visible sample value in one place, per language.
    /// </summary>
    private sealed record SampleNames(
        string NasPath, string NasUser, string Bucket, string SftpHost, string SftpPath,
        string MailFrom, string MailRecipients, string Archive);

    /// <summary>
    /// The record is positional, so a new sample value has to be added at the same place in both
    /// this set and the Turkish one.
    /// </summary>
    private static readonly SampleNames English = new(
        @"\\nas01\backup\erpsrv", "NAS01\\backup", "company-backup", "backup.company.example", "/backup",
        "velletor@company.example", "it@company.example; cfo@company.example", "OLD_ARCHIVE");

    /// <summary>
    /// The Turkish set has the same field order as the English one; Names chooses it when the UI
    /// culture's two-letter code is "tr".
    /// </summary>
    private static readonly SampleNames Turkish = new(
        @"\\nas01\yedek\erpsrv", "NAS01\\yedek", "firma-yedek", "yedek.firma.com.tr", "/yedek",
        "velletor@firma.com.tr", "bilgiislem@firma.com.tr; cfo@firma.com.tr", "ESKI_ARSIV");

    /// <summary>
    /// This is computed on every read, so it follows Ui.Culture at the moment of use; every other
    /// language, including the invariant culture, gets the English set.
    /// </summary>
    private static SampleNames Names =>
        string.Equals(Ui.Culture.TwoLetterISOLanguageName, "tr", StringComparison.Ordinal) ? Turkish : English;

    /// <summary>A fixed license state that never reaches a license server.</summary>
    private sealed class SampleLicense(LicenseState state) : ILicenseAccess
    {
        /// <summary>
        /// Current is settable so that Render can switch this same instance to LicenseState.Free
        /// for the no-license screenshots without building a second MainViewModel.
        /// </summary>
        public LicenseState Current { get; set; } = state;
        public bool AcceptsKeys => true;

        /// <summary>
        /// Activation and deactivation throw, so a render that reaches either of them fails instead
        /// of contacting anything.
        /// </summary>
        public Task<LicenseActivation> ActivateAsync(string key, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public Task<LicenseDeactivation> DeactivateAsync(CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// The folder is created if it is missing, and existing PNGs of the same name are overwritten.
    /// A null or whitespace textsFile means no texts file is written.
    /// </summary>
    public static void Render(string folder, string language, string? textsFile = null)
    {
        Directory.CreateDirectory(folder);
        // _texts is static, so it is cleared here to keep a second Render in the same process from
        // repeating the first one's texts.
        _texts.Clear();
        // Each call gets its own folder, named with a dash-free GUID, so the seeded config, vault
        // and databases never touch a real installation; the finally block deletes it.
        var dir = Path.Combine(Path.GetTempPath(), "velletor-screens-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Every path the seeding methods use comes from state.Paths, so all of them resolve
            // inside this temporary folder.
            var state = AppState.Load(new AgentPaths(dir));
            state.Config.Language = language;
            Ui.SetLanguage(language);
            // Both the current and the default thread culture are set, so dates and numbers
            // formatted on this thread or on threads created later follow the chosen language.
            System.Globalization.CultureInfo.CurrentCulture = Ui.Culture;
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = Ui.Culture;
            var sql = new SqlSetupService();
            var service = new AgentServiceControl();

            var wizard = new WizardViewModel(state, sql, service);
            // The server name and the summary line are assigned directly, so the connection step
            // shows fixed edition and version text.
            wizard.Connection.Server = @"ERPSRV\SQLEXPRESS";
            var n = Names;
            wizard.Connection.ServerSummary = Ui.Format(
                "Connection_ServerSummary",
                @"ERPSRV\SQLEXPRESS", "Express Edition (64-bit)", "16.0.4135.4", Ui.Get("Connection_ExpressNote"));
            // The wizard gets its own two targets here; the main window's option set below uses
            // different ids.
            wizard.Databases.Fill(SampleDatabases());
            wizard.Targets.Targets.Add(new TargetItem(new TargetOptions
            {
                Id = "nas", Type = TargetType.Unc, Path = n.NasPath, UserName = n.NasUser,
            }));
            wizard.Targets.Targets.Add(new TargetItem(new TargetOptions
            {
                Id = "wasabi", Type = TargetType.S3, Endpoint = "https://s3.eu-central-1.wasabisys.com",
                Bucket = n.Bucket, Prefix = "erpsrv", Region = "eu-central-1",
            }));
            wizard.Notifications.Enabled = true;
            wizard.Notifications.Host = "smtp.office365.com";
            wizard.Notifications.From = n.MailFrom;
            wizard.Notifications.Recipients = n.MailRecipients;

            var window = new WizardWindow { DataContext = wizard };
            // Each step is selected with GoTo before it is saved. The file name uses the 1-based
            // index and the editor's type name without "EditorViewModel", lowercased; for example,
            // an editor named ConnectionEditorViewModel at index 0 would give
            // wizard-1-connection.png.
            for (var i = 0; i < wizard.Steps.Count; i++)
            {
                wizard.GoTo(i);
                var name = wizard.Steps[i].Editor.GetType().Name
                    .Replace("EditorViewModel", string.Empty, StringComparison.Ordinal).ToLowerInvariant();
                Save(window, Path.Combine(folder, $"wizard-{i + 1}-{name}.png"));
            }
            // The wizard is closed before the main window is built, so only one rendered window is
            // open at a time.
            window.Close();

            // Main window with data: the pages a customer works with every
            // day. The cloud card shows a paired, data-sending installation —
            // the most informative state for the manual.
            var mainOptions = AppState.NewBackupOptions();
            // The target ids "nas", "s3" and "ftp" are referenced by SampleJobs' TargetIds and
            // SourceTargetId and by the BKP-5037 and BKP-5038 log arguments, so renaming one means
            // changing those as well.
            mainOptions.Connection.Server = @"ERPSRV\SQLEXPRESS";
            mainOptions.Targets = [
                new TargetOptions { Id = "nas", Type = TargetType.Unc, Path = n.NasPath },
                new TargetOptions { Id = "s3", Type = TargetType.S3, Endpoint = "https://s3.eu-central-1.wasabisys.com",
                    Bucket = n.Bucket, Prefix = "erpsrv", Region = "eu-central-1" },
                new TargetOptions { Id = "ftp", Type = TargetType.Sftp, Host = n.SftpHost, Path = n.SftpPath },
            ];
            // All seeding has to finish before MainViewModel is constructed and its pages are
            // shown, because the pages read this data when OnShownAsync runs. SeedResults also
            // sets the two execution ids that the History screenshots select.
            mainOptions.Jobs = SampleJobs();
            SeedCloud(state);
            state.SaveBackup(mainOptions);
            SeedResults(state.Paths.ResultsDatabase);
            SeedScans(state);
            // The page screenshots start out licensed, with the analysis module and an active key;
            // the Health and Backups variants later switch this same object to the free state.
            var subscription = new SampleLicense(new LicenseState
            {
                Plan = PlanType.Bundle, Modules = ["analysis"], Source = LicenseSource.Key, Status = LicenseStatus.Active,
            });
            var main = new MainViewModel(state, sql, service, null, subscription) { LiveUpdates = false };
            // A single running progress entry for the "daily" job is built at 45 percent, database
            // 1 of 2. Its three log lines are timestamped 95, 94 and 93 seconds before now and are
            // formatted through the catalog in the UI culture.
            main.Progress.Apply([new BackupProgress
            {
                JobId = "daily", JobName = Ui.Get("Wizard_JobDaily"), Kind = JobKind.Differential, Database = "LOGODB", Index = 1, Count = 2,
                Step = BackupStep.Package, Percent = 45,
                StartedUtc = DateTimeOffset.UtcNow, UpdatedUtc = DateTimeOffset.UtcNow,
                Lines =
                [
                    new BackupProgressLine(DateTimeOffset.UtcNow.AddSeconds(-95), RunLogLevel.Info,
                        Ui.Catalog.Format(new LocalizedMessage("BKP-5020", "FULL"), Ui.Culture)),
                    new BackupProgressLine(DateTimeOffset.UtcNow.AddSeconds(-94), RunLogLevel.Info,
                        Ui.Catalog.Format(new LocalizedMessage("BKP-5021", "DIFF", "DIFF"), Ui.Culture)),
                    new BackupProgressLine(DateTimeOffset.UtcNow.AddSeconds(-93), RunLogLevel.Info,
                        Ui.Catalog.Format(new LocalizedMessage("BKP-5030"), Ui.Culture)),
                ],
            }]);
            // ShowLines is set on the first progress job so that its log lines are expanded when
            // the window is rendered.
            main.Progress.Jobs[0].ShowLines = true;
            // The width is fixed for every main-window image; the height is set per page inside
            // the loop.
            var mainWindow = new MainWindow(main) { Width = 1360 };
            // KnownDatabases is assigned to every Backups page before any page is shown, so the
            // first Backups screenshot already lists the sample databases.
            foreach (var page in main.Pages.Select(p => p.Page).OfType<BackupsViewModel>())
                page.KnownDatabases = SampleDatabases();
            // Each page is selected, shown and saved in the order main.Pages gives. Each
            // OnShownAsync is waited on synchronously, so it has to complete without the
            // dispatcher being pumped.
            foreach (var item in main.Pages)
            {
                main.Selected = item;
                if (item.Page is DashboardViewModel dashboard)
                {
                    dashboard.OnShownAsync().GetAwaiter().GetResult();
                    dashboard.ServiceState = AgentServiceState.Running; // never ask the service control manager during a render
                }
                else if (item.Page is PageViewModel page)
                {
                    page.OnShownAsync().GetAwaiter().GetResult();
                    // The sample permission report is applied after OnShownAsync has finished, and
                    // it is the same report the permission prompt dialog shows later.
                    if (page is SettingsViewModel settings)
                        settings.Permissions.Apply(SamplePermissionReport());
                    if (page is HistoryViewModel history)
                    {
                        // The row is found by the id SeedResults stored for the weekly LOGODB_2025
                        // warning run. If no row matches, FirstOrDefault leaves nothing selected.
                        // Waiting on LinesLoaded makes sure the run's log is in the image.
                        history.Selected = history.Rows.FirstOrDefault(r => r.ExecutionId == _selectedExecution);
                        history.LinesLoaded.GetAwaiter().GetResult();
                    }
                }
                // Same defaults the customer sees after the grids' own
                // first sort pass (Backups and History only).
                if (item.Page is BackupsViewModel) SortFirstGrid(mainWindow, 6, System.ComponentModel.ListSortDirection.Ascending);
                else if (item.Page is HistoryViewModel) SortFirstGrid(mainWindow, 1, System.ComponentModel.ListSortDirection.Descending);
                // The Settings page gets 1320 pixels of height and every other page 780.
                mainWindow.Height = item.Page is SettingsViewModel ? 1320 : 780; // settings is long: look at its end as well
                // The file name is built from the page's 1-based position and its type name
                // without "ViewModel", lowercased; for example, a HistoryViewModel in third
                // position gives main-3-history.png.
                Save(mainWindow, Path.Combine(folder,
                    $"main-{main.Pages.ToList().IndexOf(item) + 1}-{item.Page.GetType().Name.Replace("ViewModel", string.Empty, StringComparison.Ordinal).ToLowerInvariant()}.png"));
            }

            // The History page again, opened on the restore-test run and its log.
            var historyItem = main.Pages.First(p => p.Page is HistoryViewModel);
            // The History page is selected and shown again, then switched to the restore-test row
            // that SeedResults recorded in _restoreExecution, and its log lines are waited on.
            main.Selected = historyItem;
            var restoreHistory = (HistoryViewModel)historyItem.Page;
            restoreHistory.OnShownAsync().GetAwaiter().GetResult();
            restoreHistory.Selected = restoreHistory.Rows.FirstOrDefault(r => r.ExecutionId == _restoreExecution);
            restoreHistory.LinesLoaded.GetAwaiter().GetResult();
            SortFirstGrid(mainWindow, 1, System.ComponentModel.ListSortDirection.Descending);
            // PageFile adds "-restore-test" to the usual name, so this image sits next to the
            // first History screenshot instead of replacing it.
            Save(mainWindow, Path.Combine(folder, PageFile(main, historyItem, "restore-test")));

            // Without a license: the Health page in its blocked state.
            var health = main.Pages.First(p => p.Page is HealthViewModel);
            // The license is switched to Free before Health is selected, so its OnShownAsync runs
            // in the unlicensed state. The license stays Free for the Backups variant that
            // follows.
            subscription.Current = LicenseState.Free;
            main.Selected = health;
            ((HealthViewModel)health.Page).OnShownAsync().GetAwaiter().GetResult();
            Save(mainWindow, Path.Combine(folder, PageFile(main, health, "no-license")));

            // Only the weekly and the log job stay protected, so the Backups
            // page shows the free version's limit.
            var backups = main.Pages.First(p => p.Page is BackupsViewModel);
            // Only "weekly" and "hourly-log" are written to protected-jobs.json under the state
            // root; the other three sample jobs ("daily", "monthly", "restore-test") are left out.
            new ProtectedJobStore(
                Path.Combine(state.Paths.Root, "protected-jobs.json")).Sync(["weekly", "hourly-log"]);

            // Backups is selected and shown again so that it reads the protected-job list that was
            // just written.
            main.Selected = backups;
            ((BackupsViewModel)backups.Page).OnShownAsync().GetAwaiter().GetResult();
            SortFirstGrid(mainWindow, 6, System.ComponentModel.ListSortDirection.Ascending); // what the grid's own first sort leaves behind
            Save(mainWindow, Path.Combine(folder, PageFile(main, backups, "free-limit")));
            // The main window is closed before the dialogs are built.
            mainWindow.Close();

            // One dialog per task, filled with the same sample data the
            // page screenshots show.
            var plan = SampleJobs()[0];
            // SampleJobs() returns a new list on every call, so this dialog edits its own copy of
            // the weekly job. mainOptions supplies the targets the job can choose from.
            var job = new JobDialog(new JobDialogViewModel(state, sql, plan, isNew: false, mainOptions, SampleDatabases()));
            // Save calls Show, not ShowDialog, so a dialog never blocks the render; each one is
            // closed right after its image is written.
            Save(job, Path.Combine(folder, "dialog-job.png"));
            job.Close();

            // The target dialog opens as a new UNC target with no other ids to clash with.
            var target = new TargetDialog(new TargetDialogViewModel(state,
                new TargetOptions { Id = "nas", Type = TargetType.Unc, Path = n.NasPath, UserName = n.NasUser }, isNew: true, otherIds: []));
            Save(target, Path.Combine(folder, "dialog-target.png"));
            target.Close();

            // The same dialog for the restore-test job.
            var restoreJob = new JobDialog(new JobDialogViewModel(
                state, sql, SampleJobs()[4], isNew: false, mainOptions, SampleDatabases()));
            Save(restoreJob, Path.Combine(folder, "dialog-job-restore-test.png"));
            restoreJob.Close();

            // The permission prompt with the fix script.
            var permissions = new PermissionPromptDialog(new PermissionPromptViewModel(
                RestoreTestPermissions.Describe(SamplePermissionReport()), Ui.Get("RestorePerm_TurnOnAnyway")));
            Save(permissions, Path.Combine(folder, "dialog-permissions.png"));
            permissions.Close();

            // A OneDrive target.
            var driveTarget = new TargetDialog(new TargetDialogViewModel(state,
                new TargetOptions { Id = "onedrive", Type = TargetType.OneDrive, Path = "VelleTor", ClientId = "sample-client-id" }, isNew: true, otherIds: []));
            Save(driveTarget, Path.Combine(folder, "dialog-target-drive.png"));
            driveTarget.Close();

            // Each line of the file is the screen file name, a tab and one text, written as UTF-8
            // without a byte-order mark. The file is written only after every image has been
            // saved.
            if (!string.IsNullOrWhiteSpace(textsFile))
                WinFile.WriteAllLines(textsFile, _texts, new System.Text.UTF8Encoding(false));
        }
        finally
        {
            // IOException from a file still in use is swallowed, so a failed cleanup cannot
            // replace an exception already thrown by the render.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    /// <summary>A paired installation that sends data, for the cloud card.</summary>
    private static void SeedCloud(AppState state)
    {
        // The cloud options are replaced as a whole. The sample key is stored in the vault under
        // "cloud.agentKey", and the state file records a pairing three days and a last success two
        // minutes before the render.
        state.Config.Cloud = new CloudOptions
        {
            ApiBaseUrl = "https://sample.supabase.co/functions/v1/agent-api", SendData = true,
        };
        state.Vault.Set("cloud.agentKey", "sample-device-key-not-real");
        new CloudStateStore(state.Paths.CloudStateFile).Update(s =>
        {
            s.ServerId = "3f2a9c1e-7b4d-4e0a-9d51-0c2f6a8b1e77";
            s.OrganizationId = "b81d4f20-55aa-4c3e-8f19-2e7d9c0a64b3";
            s.ServerName = "ERPSRV";
            s.PairedAtUtc = DateTimeOffset.UtcNow.AddDays(-3);
            s.LastSuccessUtc = DateTimeOffset.UtcNow.AddMinutes(-2);
        });
    }

    /// <summary>The service account lacks the right to run restore tests.</summary>
    private static VelleTor.Backup.Sql.PermissionReport SamplePermissionReport() =>
        new("NT SERVICE\\VelleTor", false,
            [
                new PermissionIssue(PermissionSeverity.Required,
                    new LocalizedMessage("SQL-3009", "NT SERVICE\\VelleTor"),
                    "USE [master];\nGRANT CONTROL SERVER TO [NT SERVICE\\VelleTor];", null,
                    PermissionFeature.RestoreTest),
            ]);

    /// <summary>
    /// Health scans for the Analysis page: eight weekly scans, oldest first,
    /// so the page has a history to compare against.
    /// </summary>
    private static void SeedScans(AppState state)
    {
        // The folder is created before the first Save, so the store can write all eight scans.
        var store = new HealthScanStore(AnalysisServices.DirectoryOf(state.Paths));
        Directory.CreateDirectory(store.Folder);
        var now = DateTimeOffset.UtcNow;
        // Each scan takes its red findings from the start of this array and its yellow findings
        // from the start of the weekly one. For example, a run of (2, 4) uses the first two red
        // findings and all four yellow ones.
        var daily = new[]
        {
            Red("ANL-2080", "ANL-4009", null, "D:", "18.4", "3.7"),
            Red("ANL-2023", "ANL-4003", "LOGODB"),
            Red("ANL-2021", "ANL-4003", "LOGODB_2025", "9"),
        };
        var weekly = new[]
        {
            Yellow("ANL-2041", "ANL-4005", "BORDRO"),
            Yellow("ANL-2031", "ANL-4004", "BORDRO", "45"),
            Yellow("ANL-2090", "ANL-4010", "LOGODB", "3", "dbo.STLINE"),
            Yellow("ANL-2003", "ANL-4001", null),
        };
        // Red and yellow finding counts per scan, oldest first; only the
        // newest scan has a check it could not run.
        (int red, int yellow)[] runs = [(3, 4), (3, 3), (3, 3), (2, 4), (2, 4), (2, 3), (2, 3), (1, 3)];
        // Scan i is dated two hours ago minus 7 × (7 − i) days: the first scan is 49 days and two
        // hours old, the last one two hours old. Only the last scan adds the NotChecked finding
        // and reports NotCheckedCount 1.
        for (var i = 0; i < runs.Length; i++)
        {
            var (red, yellow) = runs[i];
            var newest = i == runs.Length - 1;
            var findings = new List<Finding>();
            findings.AddRange(daily.Take(red));
            findings.AddRange(weekly.Take(yellow));
            if (newest) findings.Add(new Finding("ANL-2906", FindingPriority.NotChecked, "ANL-4011", null, ["The VIEW SERVER STATE permission was denied on object 'server', database 'master'."]));
            var scannedUtc = now.AddHours(-2).AddDays(-7 * (runs.Length - 1 - i));
            store.Save(new VelleTor.Modules.Analysis.HealthScan
            {
                ScannedUtc = scannedUtc,
                Server = new ScanServer(@"ERPSRV\SQLEXPRESS", "16.0.4135.4", "2022", "Express Edition (64-bit)",
                    scannedUtc.AddDays(-23), 23, scannedUtc, 4, new decimal(14.1)),
                Score = HealthScoring.Score(red, yellow),
                Level = HealthScoring.LevelOf(red, yellow),
                RedCount = red, YellowCount = yellow, NotCheckedCount = newest ? 1 : 0,
                Findings = findings,
                FragmentationChecked = true,
                Databases =
                [
                    new ScanDatabase("LOGODB", null, "ONLINE", "FULL",
                        7400, 900, new decimal(41.5), now.AddDays(-1), now.AddHours(-3), null, now.AddDays(-12), null),
                    new ScanDatabase("LOGODB_2025", null, "ONLINE", "SIMPLE",
                        5100, 200, 12.0m, now.AddDays(-9), null, null, now.AddDays(-20), null),
                    new ScanDatabase("BORDRO", null, "ONLINE", "FULL",
                        820, 120, new decimal(8.3), now.AddDays(-1), null, now.AddMinutes(-40), now.AddDays(-45), null),
                    new ScanDatabase(Names.Archive, null, "OFFLINE", "SIMPLE",
                        null, null, null, null, null, null, null, null),
                ],
                Disks =
                [
                    new ScanDisk("C:", new decimal(200), new decimal(62.5), new decimal(31.3)),
                    new ScanDisk("D:", new decimal(500), new decimal(18.4), new decimal(3.7)),
                ],
            });
        }

        // These local helpers only set the priority, so each array entry reads as code, category,
        // database and message arguments.
        static Finding Red(string code, string category, string? db, params string[] args)
            => new(code, FindingPriority.Red, category, db, args);

        static Finding Yellow(string code, string category, string? db, params string[] args)
            => new(code, FindingPriority.Yellow, category, db, args);
    }

    /// <summary>
    /// The list order matters: Render opens index 0 (weekly) and index 4 (restore-test). The ids
    /// also have to match the names used in SeedResults, the protected-job list and the progress
    /// entry. A new list is built on every call.
    /// </summary>
    private static List<BackupJobOptions> SampleJobs() =>
    [
        new()
        {
            Id = "weekly", Name = Ui.Get("Wizard_JobWeekly"), Kind = JobKind.Full, Schedule = "0 2 * * 0",
            Retention = new RetentionPolicy { Weekly = 8 },
        },
        new()
        {
            Id = "daily", Name = Ui.Get("Wizard_JobDaily"), Kind = JobKind.Differential, Schedule = "0 23 * * *",
            TargetIds = ["nas"],
            Databases = new DatabaseSelection { AllUserDatabases = false, Include = ["LOGODB", "BORDRO"] },
            Retention = new RetentionPolicy { Daily = 14 },
        },
        new()
        {
            Id = "monthly", Name = Ui.Get("Wizard_JobMonthly"), Kind = JobKind.Full, Schedule = "0 3 1 * *",
            TargetIds = ["ftp"],
            Retention = new RetentionPolicy { Monthly = 12 },
        },
        new()
        {
            Id = "hourly-log", Name = Ui.Get("Sample_JobLog"), Kind = JobKind.Log, Schedule = "*/15 * * * *",
            TargetIds = ["nas"],
            Databases = new DatabaseSelection { AllUserDatabases = false, Include = ["LOGODB"] },
            Retention = new RetentionPolicy { Daily = 3 },
        },
        new()
        {
            Id = "restore-test", Name = Ui.Get("Wizard_JobRestoreTest"), Kind = JobKind.RestoreTest,
            Schedule = "0 4 * * 0", SourceTargetId = "nas",
            Databases = new DatabaseSelection { AllUserDatabases = false, Include = ["LOGODB", "BORDRO"] },
        },
    ];

    /// <summary>
    /// Six databases are listed, two of them the system databases master and msdb. The archive
    /// database is OFFLINE and has no sizes set; its name comes from the language's sample set.
    /// </summary>
    private static IReadOnlyList<DatabaseInfo> SampleDatabases() =>
    [
        new(5, "LOGODB", "ONLINE", RecoveryModel.Full, false, false, "MULTI_USER", false, false, true) { DataSizeBytes = 7_400_000_000, LogSizeBytes = 900_000_000 },
        new(6, "LOGODB_2025", "ONLINE", RecoveryModel.Simple, false, false, "MULTI_USER", false, false, true) { DataSizeBytes = 5_100_000_000, LogSizeBytes = 200_000_000 },
        new(7, "BORDRO", "ONLINE", RecoveryModel.Full, false, false, "MULTI_USER", false, false, true) { DataSizeBytes = 820_000_000, LogSizeBytes = 120_000_000 },
        new(8, Names.Archive, "OFFLINE", RecoveryModel.Simple, false, false, "MULTI_USER", false, false, true),
        new(1, "master", "ONLINE", RecoveryModel.Simple, false, false, "MULTI_USER", false, false, true) { DataSizeBytes = 6_000_000, LogSizeBytes = 2_000_000 },
        new(4, "msdb", "ONLINE", RecoveryModel.Simple, false, false, "MULTI_USER", false, false, true) { DataSizeBytes = 60_000_000, LogSizeBytes = 20_000_000 },
    ];

    /// <summary>The backup run with a warning whose log the History screenshot opens.</summary>
    private static Guid? _selectedExecution;

    /// <summary>The restore-test run the second History screenshot opens.</summary>
    private static Guid? _restoreExecution;

    /// <summary>
    /// Each Run call writes one finished result: it begins the run, then completes it at 7 minutes
    /// for "weekly" and 1 minute for every other job. Only successful runs get a checksum. When
    /// withLog is set, the execution log is written first so that the result can point to it.
    /// </summary>
    private static void SeedResults(string path)
    {
        var store = new SqliteResultStore(path);
        var now = DateTimeOffset.UtcNow;
        void Run(string job, string db, JobStatus status, double hoursAgo, long size, string text,
            bool withLog = false, string code = "BKP-2001")
        {
            var id = Guid.NewGuid();
            var started = now.AddHours(-hoursAgo);
            Guid? executionId = null;
            if (withLog)
            {
                executionId = SeedExecution(store, job, db, started, status);
                // A warning run with a log becomes the History selection, and a restore-test run
                // with a log becomes the restore selection. If several calls match, the last one
                // wins.
                if (status == JobStatus.Warning) _selectedExecution = executionId;
                else if (string.Equals(job, "restore-test", StringComparison.Ordinal)) _restoreExecution = executionId;
            }
            store.BeginRunAsync(new JournalEntry(id, "backup", job, db, started, [])).GetAwaiter().GetResult();
            store.CompleteRunAsync(new JobResult
            {
                RunId = id, Module = "backup", Job = job, Subject = db,
                StartedUtc = started, FinishedUtc = started.AddMinutes(job == "weekly" ? 7 : 1),
                SizeBytes = size, Status = status, MessageCode = code, Description = text,
                ExecutionId = executionId, Language = Ui.Culture.Name,
                Checksum = status == JobStatus.Success ? "9f2c0d6a51e8b7c4a3d2e1f0b9c8d7e6f5a4b3c2d1e0f9a8b7c6d5e4f3a2b1c0" : null,
            }).GetAwaiter().GetResult();
        }

        // The run output of a restore test, as the History page shows it.
        string RestoreText(string db, string size, string tables, string took) =>
            Ui.Message(new LocalizedMessage("RST-2010", db, Formats.LocalTime(now.AddHours(-41)),
                "3", "1", "2", size, tables, took));

        // A weekly that finished with a warning: shown yellow in reports, with its log.
        Run("weekly", "LOGODB", JobStatus.Success, 30, 2_100_000_000, Ui.Get("Sample_FullOk"));
        // The runs are dated in hours before now, so the page always shows recent history whenever
        // the renderer is run.
        Run("weekly", "BORDRO", JobStatus.Success, 29.8, 240_000_000, Ui.Get("Sample_FullOk"));
        // This is the only warning run written with a log, so it is the one the first History
        // screenshot opens.
        Run("weekly", "LOGODB_2025", JobStatus.Warning, 29.6, 1_600_000_000, Ui.Get("Sample_Warning"), true);
        // Differential and log runs after the weekly backup.
        Run("daily", "LOGODB", JobStatus.Success, 1, 180_000_000, Ui.Get("Sample_DiffOk"), true);
        // The daily LOGODB run above has a log but is neither a warning nor a restore test, so it
        // sets neither selection.
        Run("daily", "BORDRO", JobStatus.Success, 0.9, 20_000_000, Ui.Get("Sample_DiffOk"));
        Run("hourly-log", "LOGODB", JobStatus.Success, 0.2, 12_000_000, Ui.Get("Sample_LogOk"));
        // One failed monthly that needs attention.
        Run("monthly", "LOGODB", JobStatus.Failed, 70, 0, Ui.Get("Sample_Failed"));
        // Two restore tests, the first with its log.
        Run("restore-test", "LOGODB", JobStatus.Success, 40, 0,
             RestoreText("LOGODB", "3.2 GB", "412", "6 min"), true, "RST-2010");
        // The second restore test has no log, so _restoreExecution keeps the LOGODB run.
        Run("restore-test", "BORDRO", JobStatus.Success, 39.8, 0,
             RestoreText("BORDRO", "310 MB", "96", "1 min"), code: "RST-2010");

        // Earlier days: a differential each night and a few log backups.
        for (var day = 2; day < 7; day++)
        {
            // Days 2 to 6 add one differential per database. BORDRO ends with a warning on day 4,
            // and that run has no log.
            Run("daily", "LOGODB", JobStatus.Success, day * 24 + 1, 170_000_000, Ui.Get("Sample_DiffOk"));
            Run("daily", "BORDRO", day == 4 ? JobStatus.Warning : JobStatus.Success, day * 24 + 0.9,
                19_000_000, Ui.Get("Sample_DiffOk"));
            // The day % 3 + 2 copies come to 4, 2, 3, 4 and 2 for days 2 to 6, placed 6, 7, 8 and
            // 9 hours past the day's start.
            for (var h = 0; h < day % 3 + 2; h++) // two to four log copies a day
                Run("hourly-log", "LOGODB", JobStatus.Success, day * 24 + 6 + h, 11_000_000, Ui.Get("Sample_LogOk"));
        }

    }

    /// <summary>
    /// One backup execution's log: the product's own step lines, one of them a
    /// warning (the upload retry) when the run ended with a warning. Codes,
    /// levels and arguments mirror what the backup engine writes.
    /// </summary>
    private static Guid SeedExecution(
        SqliteResultStore store, string job, string db, DateTimeOffset started, JobStatus status)
    {
        // The execution is begun before any line is written, and the lines use its id.
        var id = Guid.NewGuid();
        store.BeginExecutionAsync(new JobExecution(id, "backup", job, RunTrigger.Scheduled, null, started)).GetAwaiter().GetResult();
        var seq = 0;
        if (string.Equals(job, "restore-test", StringComparison.Ordinal))
        {
            // Restore tests get their own log lines through RestoreLines, which advances seq, and
            // always complete 7 minutes after the start.
            RestoreLines(store, id, db, started, ref seq);
            store.CompleteExecutionAsync(id, started.AddMinutes(7), status).GetAwaiter().GetResult();
            return id;
        }
        const RunLogLevel Info = RunLogLevel.Info;
        // Each line stores its code, its arguments and the text formatted in the UI culture, with
        // a sequence number that starts at 1.
        void Line(double seconds, RunLogLevel level, string code, params string[] args)
        {
            var text = Ui.Catalog.Format(new LocalizedMessage(code, args), Ui.Culture);
            store.AppendLogAsync(new RunLogLine(
                id, ++seq, started.AddSeconds(seconds), level, db, code, args, text, Ui.Culture.Name)).GetAwaiter().GetResult();
        }
        Line(0, Info, "BKP-5020", "FULL");
        Line(0, Info, "BKP-5021", "DIFF", "DIFF");
        Line(1, Info, "BKP-5030");
        Line(38, Info, "BKP-5031", "37 s", "1.9 GB");
        Line(39, Info, "BKP-5032");
        Line(52, Info, "BKP-5033", "13 s");
        Line(53, Info, "BKP-5034");
        Line(95, Info, "BKP-5035", "42 s", "1.6 GB");
        Line(96, Info, "BKP-5036", "2");
        Line(120, Info, "BKP-5037", "nas", "24 s", "1");
        // A warning run ends with the upload-retry line at 190 seconds and completes after 4
        // minutes; any other status ends with BKP-5039 at 121 seconds and completes after 2
        // minutes.
        if (status == JobStatus.Warning)
            Line(190, RunLogLevel.Warning, "BKP-5038", "s3", "3", "70 s");
        else
            Line(121, Info, "BKP-5039", "nas", "1");
        store.CompleteExecutionAsync(id, started.AddMinutes(status == JobStatus.Warning ? 4 : 2), status).GetAwaiter().GetResult();
        return id;
    }

    /// <summary>
    /// This builds the same name as the page loop, with "-variant" added before ".png". The item is
    /// matched by reference, and First throws if it is not one of main.Pages.
    /// </summary>
    private static string PageFile(MainViewModel main, object item, string variant)
    {
        var page = main.Pages.First(p => p == item);
        return $"main-{main.Pages.ToList().IndexOf(page) + 1}-{page.Page.GetType().Name.Replace("ViewModel", string.Empty, StringComparison.Ordinal).ToLowerInvariant()}-{variant}.png";
    }

    /// <summary>
    /// This walks the visual tree depth-first and adds each visible text to _texts under the given
    /// screen name. Duplicate texts are kept.
    /// </summary>
    private static void CollectTexts(DependencyObject node, string screen)
    {
        void Text(string value)
        {
            // Carriage returns and line feeds become spaces, so each text stays on a single line
            // of the tab-separated file; empty and whitespace-only values are dropped.
            if (!string.IsNullOrWhiteSpace(value))
                _texts.Add(screen + "\t" + value.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal).Trim());
        }

        // Returning here skips the element's whole subtree, not just its own text.
        if (node is UIElement e && !e.IsVisible)
            return; // not laid out on this page: stale text from an earlier one
        // HeaderedContentControl is checked before ContentControl, from which it derives, so a
        // group with a string header yields only the header. A group with a non-string header
        // falls through to its string content.
        if (node is System.Windows.Controls.TextBlock block)
            Text(block.Text);
        else if (node is System.Windows.Controls.TextBox box)
            Text(box.Text);
        else if (node is System.Windows.Controls.HeaderedContentControl group && group.Header is string header)
            Text(header);
        else if (node is System.Windows.Controls.ContentControl content && content.Content is string text)
            Text(text);
        // Tooltips are collected for any element, in addition to its own text, but only when the
        // tooltip is a plain string.
        if (node is FrameworkElement f && f.ToolTip is string tip)
            Text(tip);
        // Children are walked whether or not the node itself had text.
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
            CollectTexts(System.Windows.Media.VisualTreeHelper.GetChild(node, i), screen);
    }

    /// <summary>
    /// Every string shown on the screenshots, one line per text with its
    /// screen; written to the texts file when one is given.
    /// </summary>
    private static readonly List<string> _texts = [];

    /// <summary>The first grid on a page with the sort it has right after its own first sort pass — what the customer sees the first time they open it.</summary>
    private static void SortFirstGrid(Window window, int column, System.ComponentModel.ListSortDirection direction)
    {
        // The layout pass and the idle-priority invoke let everything already queued at higher
        // priority run first, including the grid's Loaded handling.
        window.UpdateLayout();
        // The grid's own first sort pass runs when it is loaded: only after
        // it do we add the sample sort.
        window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // When there is no grid, or the column index is past the last column, the method returns
        // and leaves the grid unsorted.
        if (Find<System.Windows.Controls.DataGrid>(window) is not { } grid || column >= grid.Columns.Count) return;
        var sortable = grid.Columns[column];
        // Clearing first leaves exactly one sort description. Setting SortDirection on the column
        // makes the header arrow match the sort.
        grid.Items.SortDescriptions.Clear();
        grid.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription(sortable.SortMemberPath, direction));
        sortable.SortDirection = direction;
    }

    private static void Save(Window window, string path)
    {
        // Off screen: a window must never be seen while it is being rendered.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // -20000 puts the window far outside any monitor while it is still shown and laid out.
        window.Left = -20000;
        window.Top = -20000;
        window.ShowInTaskbar = false;
        // Show is used rather than ShowDialog, so Save returns; a window that is already visible
        // from an earlier image is reused.
        if (!window.IsVisible) window.Show();
        // Each pass runs layout and then lets the dispatcher drain to idle; three passes give
        // content opened by earlier passes time to be laid out.
        for (var pass = 0; pass < 3; pass++) // later passes lay out opened expanders and group panels
        {
            window.UpdateLayout();
            window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        // The title and the texts are recorded under the PNG's file name before the bitmap is
        // drawn.
        var root = (FrameworkElement)window.Content;
        _texts.Add($"{Path.GetFileName(path)}\t{window.Title}");
        CollectTexts(root, Path.GetFileName(path));
        // The bitmap is sized in device pixels; for example, a root 1360 units wide at a DpiScaleX
        // of 1.5 gives a 2040-pixel-wide image.
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(window);
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)(root.ActualWidth * dpi.DpiScaleX), (int)(root.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);

        // The WindowBackground fill is drawn first, so areas the root leaves unpainted come out in
        // the window colour rather than transparent in the Pbgra32 bitmap. FindResource throws if
        // the key is missing.
        var visual = new System.Windows.Media.DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle((System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("WindowBackground"), null,
                new Rect(0, 0, root.ActualWidth, root.ActualHeight));
        }
        bitmap.Render(visual);
        bitmap.Render(root);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        // File.Create truncates any existing file of the same name.
        using var stream = WinFile.Create(path);
        encoder.Save(stream);
    }

    /// <summary>The log lines of one restore test: copy, restore, check and drop of the test database.</summary>
    private static void RestoreLines(SqliteResultStore store, Guid id, string db, DateTimeOffset started, ref int seq)
    {
        // A ref parameter cannot be used inside the local function, so the counter is copied into
        // number and written back to seq at the end.
        var number = seq;
        // The "executed" argument is the time one hour before the test started, formatted by
        // Formats.LocalTime.
        var executed = Formats.LocalTime(started.AddHours(-1));
        // The test copy's name is formatted with the invariant culture, so its timestamp digits do
        // not depend on the UI language.
        var copy = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"VelleTor_Test_{db}_{started:yyyyMMddHHmmss}");
        void Line(double seconds, string code, params string[] args)
        {
            var text = Ui.Catalog.Format(new LocalizedMessage(code, args), Ui.Culture);
            store.AppendLogAsync(new RunLogLine(
                id, ++number, started.AddSeconds(seconds), RunLogLevel.Info, db, code, args, text, Ui.Culture.Name)).GetAwaiter().GetResult();
        }

        // All restore lines are Info level; the copy name appears in RST-3013 and again in
        // RST-3060.
        Line(0, "RST-3001", "nas", "90");
        Line(2, "RST-3010", "1", "1", "2", executed);
        Line(3, "RST-3013", copy);
        Line(5, "RST-3032", "3.2 GB");
        Line(8, "RST-3030", "full", $"{db}_FULL.bak");
        Line(150, "RST-3031", "full", "142 s");
        Line(152, "RST-3040");
        Line(260, "RST-3041", "108 s");
        Line(262, "RST-3050", executed);
        Line(270, "RST-3051", "412", "0");
        Line(272, "RST-3060", copy);
        // seq is written back so that the caller sees the last sequence number used.
        seq = number;
    }
}
