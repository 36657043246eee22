using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelleTor.Core;
using VelleTor.Core.Licensing;
using VelleTor.Core.Scheduling;
using VelleTor.Desktop.Services;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

/// <summary>Shell view model integrating every page, the status ribbon, the service board and the periodic refresher.</summary>
/// <remarks>
/// Implements the shell view model responsible for page selection, periodic refresh and background job tracking.
/// </remarks>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly DesktopLicensing _license;

    /// <summary>Whether the periodic refresh reads the service and progress state.</summary>
    public bool LiveUpdates { get; set; } = true;

    /// <summary>Initialises the shell view model with its services, pages and background job tracking.</summary>
    public MainViewModel(
        AppState state,
        SqlSetupService sql,
        AgentServiceControl service,
        DesktopLicensing? licensing = null,
        ILicenseAccess? healthLicense = null)
    {
        State = state;
        // The licence must be assigned before the free-plan advisor and licence page are built,
        // since both read it.
        _license = licensing ?? new DesktopLicensing(state);
        // The free-plan advisor reads the licence through a callback, so a licence change later is
        // seen without rebuilding the advisor; it is only created when the state has none yet.
        state.FreePlan ??= FreePlanAdvisor.ForPaths(state.Paths, () => _license.Current);
        License = new LicenseViewModel(state, _license);
        RefreshLicense();
        Progress = new ProgressMonitor(new BackupProgressFiles(state.Paths.ProgressDirectory),
                                       new TriggerInbox(state.Paths.TriggerDirectory));
        // A run ends outside the UI: reload the current page so it shows the finished run.
        Progress.JobEnded += (_, _) => (Selected?.Page as PageViewModel)?.OnShownAsync();
        // A cancel outlives its confirm dialog (the running job finishes asynchronously), so it
        // cannot tell its result inline. Land the outcome as a status banner on whichever page is
        // current when the monitor observes the job wind down.
        Progress.CancelFinished += (_, outcome) =>
            Selected?.Page?.ShowStatus(
                outcome.Done ? StatusKind.Success : StatusKind.Warning, outcome.Text);

        // The dashboard and the Backups page share one progress monitor, so both see the same
        // running job.
        Dashboard = new DashboardViewModel(state, service, Progress);
        var backups = new BackupsViewModel(state, sql, service, Progress);
        Pages = new[]
        {
            new NavItem(Ui.Get("Nav_Dashboard"), "\uE80F", Dashboard),
            new NavItem(Ui.Get("Nav_Health"), "\uEB51", new HealthViewModel(state, healthLicense ?? _license, service.GetState, sql)),
            new NavItem(Ui.Get("Nav_Backups"), "\uE74E", backups),
            new NavItem(Ui.Get("Nav_Targets"), "\uE8B7", new TargetsPageViewModel(state)),
            new NavItem(Ui.Get("Nav_History"), "\uE81C", new HistoryViewModel(state)),
            new NavItem(Ui.Get("Nav_Restore"), "\uE777", new RestoreViewModel(state)),
            new NavItem(Ui.Get("Nav_Notifications"), "\uE715", new NotificationsPageViewModel(state)),
            new NavItem(Ui.Get("Nav_Settings"), "\uE713", new SettingsViewModel(state, sql, _license, _license, service)),
            new NavItem(Ui.Get("Nav_License"), "\uE72E", License),
            new NavItem(Ui.Get("Nav_Help"), "\uE897", new HelpViewModel(state)),
        };
        // Selecting the first page raises the change hook, so the dashboard loads once on start.
        Selected = Pages[0];
        // Arming Test must both show its own page and leave that page able to finish its job.
        Dashboard.EnableRestoreTestRequested += async (_, _) =>
        {
            // The shell selects the Backups page before enabling the restore test, so that page is
            // the one shown while the job is armed and can then complete it.
            Selected = Pages.First(p => ReferenceEquals(p.Page, backups));
            await backups.EnableRestoreTestAsync();
        };
    }

    public AppState State { get; }

    /// <summary>Standalone change-licence page.</summary>
    public LicenseViewModel License { get; }

    /// <summary>The window title.</summary>
    [ObservableProperty] public partial string WindowTitle { get; set; } = string.Empty;

    /// <summary>Free preview shows an inconspicuous "Try Pro" action.</summary>
    [ObservableProperty] public partial bool ShowTryPro { get; set; }

    /// <summary>The interface refresh re-reads the licence so upgrades appear without restarting.</summary>
    public void RefreshLicense()
    {
        // Any plan other than Free hides the upgrade action, and the title is rebuilt from the
        // current catalogue and culture on every call.
        ShowTryPro = _license.Current.Plan == PlanType.Free;
        WindowTitle = ProductInfo.WindowTitle(Ui.Catalog, Ui.Culture);
    }

    [RelayCommand]
    private void TryPro()
        => ExternalLinks.Open(State.OrderUrl);

    /// <summary>Dashboard page state.</summary>
    public DashboardViewModel Dashboard { get; }

    /// <summary>Live reader for the progress files and the agent's answers.</summary>
    public ProgressMonitor Progress { get; }

    /// <summary>One refresh tick: pull the service state, then let the monitor re-read.</summary>
    public void Tick()
    {
        // With live updates off, neither the service nor the progress files are read and the
        // licence is not rechecked.
        if (!LiveUpdates) return; // Monitoring paused.
        Dashboard.RefreshService();
        // The service state is refreshed first so the monitor receives the current running flag
        // for this tick.
        Progress.Refresh(Dashboard.IsRunning, DateTimeOffset.UtcNow);
        RefreshLicense(); // A licence change applies live, no restart.
    }

    /// <summary>Navigation pages.</summary>
    public IReadOnlyList<NavItem> Pages { get; }

    /// <summary>Active navigation item.</summary>
    [ObservableProperty] public partial NavItem? Selected { get; set; }

    /// <summary>Name of the monitored server.</summary>
    public string ServerName => State.Backup.Connection.Server;

    /// <summary>
    /// Pages that do not derive from PageViewModel are shown as they are, without a reload.
    /// </summary>
    partial void OnSelectedChanged(NavItem? value)
    {
        // Reloads each time, so changes are reflected when coming back.
        if (value?.Page is PageViewModel page)
        {
            // The reload is started without awaiting, so selecting a page never blocks the UI
            // thread; a failure in it is not observed here.
            _ = page.OnShownAsync();
        }
    }
}

/// <summary>Shared base for pages that get woken up when chosen on the left list.</summary>
/// <remarks>
/// Adds a <see cref="OnShownAsync"/> hook used by MainViewModel when a page becomes active.
/// </remarks>
public abstract class PageViewModel : ViewModelBase
{
    /// <summary>Called by MainViewModel when the page takes focus.</summary>
    public virtual Task OnShownAsync() => Task.CompletedTask;
}
