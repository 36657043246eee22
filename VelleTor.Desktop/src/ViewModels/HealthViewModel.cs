using System.Collections.ObjectModel;
using System.Text.Json;
using VelleTor.Backup.Sql;
using VelleTor.Core.Config;
using VelleTor.Core.Scheduling;
using VelleTor.Modules.Analysis;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// The Health page: the newest health scan of the server (score, findings, databases, disks), the
/// trend of the last scans, a scan on demand, and the scan's settings. The scans are the analysis
/// module's files under the data root; the agent writes them. Without the analysis licence the page
/// stays blocked.
/// </summary>
public sealed partial class HealthViewModel : PageViewModel
{
    private readonly AppState _state;
    private readonly ILicenseAccess _license;
    private readonly Func<AgentServiceState> _serviceState;
    private readonly SqlSetupService _sql;

    public HealthViewModel(AppState state, ILicenseAccess license, Func<AgentServiceState> serviceState, SqlSetupService sql)
    {
        _state = state;
        _license = license;
        _serviceState = serviceState;
        _sql = sql;
    }

    /// <summary>Whether the licence covers the analysis module; the page shows nothing else otherwise.</summary>
    [ObservableProperty]
    public partial bool IsLicensed { get; set; }

    /// <summary>Whether there is a scan to show.</summary>
    [ObservableProperty]
    public partial bool HasScan { get; set; }

    [ObservableProperty]
    public partial int Score { get; set; }

    [ObservableProperty]
    public partial string LevelText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial StatusKind LevelKind { get; set; }

    /// <summary>When the shown scan ran, and on which server.</summary>
    [ObservableProperty]
    public partial string ScanText { get; set; } = string.Empty;

    public ObservableCollection<FindingRow> Findings { get; } = [];

    public ObservableCollection<HealthDatabaseRow> Databases { get; } = [];

    public ObservableCollection<HealthDiskRow> Disks { get; } = [];

    public ObservableCollection<TrendBar> Trend { get; } = [];

    /// <summary>Whether the agent scans on its schedule.</summary>
    [ObservableProperty]
    public partial bool ScanEnabled { get; set; }

    [ObservableProperty]
    public partial bool FragmentationCheck { get; set; }

    /// <summary>Databases the scan leaves out, one per line.</summary>
    [ObservableProperty]
    public partial string ExcludeText { get; set; } = string.Empty;

    public override Task OnShownAsync()
    {
        IsLicensed = _license.Current.HasModule(AnalysisModule.ModuleId);
        Findings.Clear();
        Databases.Clear();
        Disks.Clear();
        Trend.Clear();
        HasScan = false;
        if (!IsLicensed)
        {
            SetStatus(StatusKind.Warning, Ui.Get("Health_NoLicense"));
            return Task.CompletedTask;
        }

        ClearStatus();
        var options = Options();
        ScanEnabled = options.Enabled;
        FragmentationCheck = options.FragmentationCheck;
        ExcludeText = string.Join(Environment.NewLine, options.ExcludeDatabases);

        // Oldest first from the store; the page wants the newest first.
        var scans = new HealthScanStore(AnalysisServices.DirectoryOf(_state.Paths))
            .ListAfter(DateTimeOffset.MinValue, int.MaxValue, _ => true)
            .Reverse().ToList();
        if (scans.Count == 0)
            return Task.CompletedTask;

        var newest = scans[0];
        HasScan = true;
        Score = newest.Score;
        LevelText = HealthDisplay.LevelText(newest.Level);
        LevelKind = HealthDisplay.KindOf(newest.Level);
        ScanText = Ui.Format("Health_ScannedAt", Formats.LocalTime(newest.ScannedUtc), newest.Server.ServerName);
        foreach (var finding in HealthDisplay.Order(newest.Findings))
            Findings.Add(HealthDisplay.Row(finding));
        foreach (var database in newest.Databases)
            Databases.Add(HealthDisplay.Row(database));
        foreach (var disk in newest.Disks)
            Disks.Add(HealthDisplay.Row(disk));
        foreach (var bar in HealthDisplay.Trend(scans))
            Trend.Add(bar);
        return Task.CompletedTask;
    }

    /// <summary>Asks the agent for a scan now; it runs in the service, so the service must run.</summary>
    [RelayCommand]
    private void ScanNow()
    {
        if (_serviceState() != AgentServiceState.Running)
        {
            SetStatus(StatusKind.Error, Ui.Get("Dashboard_ServiceNotRunning"));
            return;
        }

        new TriggerInbox(_state.Paths.TriggerDirectory).Enqueue(
            AnalysisModule.ModuleId, AnalysisModule.ScanJob,
            new Dictionary<string, string>(StringComparer.Ordinal), DateTimeOffset.UtcNow, TriggerInbox.CurrentUser());
        SetStatus(StatusKind.Success, Ui.Get("Health_ScanQueued"));
    }

    [RelayCommand]
    private Task RefreshAsync() => OnShownAsync();

    /// <summary>
    /// Saves the scan's settings into the analysis section. The scan reaches the same server, with
    /// the same login, as the backup; switching it on first checks the server answers.
    /// </summary>
    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        var backup = _state.Backup.Connection;
        if (ScanEnabled)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await _sql.ProbeAsync(backup, _state.Resolver(), timeout.Token);
        }

        var options = Options();
        options.Enabled = ScanEnabled;
        options.FragmentationCheck = FragmentationCheck;
        options.ExcludeDatabases = HealthDisplay.ParseNames(ExcludeText);
        options.Connection = new AnalysisConnectionOptions
        {
            Server = backup.Server,
            Authentication = backup.Authentication == SqlAuthMode.Sql ? AnalysisAuthMode.Sql : AnalysisAuthMode.Integrated,
            UserName = backup.UserName,
            PasswordSecretName = backup.PasswordSecretName,
            Encrypt = (AnalysisEncryptMode)backup.Encrypt,
            TrustServerCertificate = backup.TrustServerCertificate,
            ConnectTimeoutSeconds = backup.ConnectTimeoutSeconds,
        };
        _state.Config.Modules[AnalysisModule.ModuleId] =
            (System.Text.Json.Nodes.JsonObject)JsonSerializer.SerializeToNode(options, JsonDefaults.Options)!;
        _state.Save();
        SetStatus(StatusKind.Success, Ui.Get("Common_Saved"));
    });

    /// <summary>The saved analysis section, or the module's default one.</summary>
    private AnalysisOptions Options()
    {
        var module = new AnalysisModule();
        var section = _state.Config.Modules.TryGetValue(AnalysisModule.ModuleId, out var saved)
            ? module.MigrateConfig(saved)
            : module.CreateDefaultConfig();
        return section.Deserialize<AnalysisOptions>(JsonDefaults.Options) ?? new AnalysisOptions();
    }
}
