using System.Collections.ObjectModel;

namespace VelleTor.Desktop.ViewModels;

/// <summary>Step 7 of the wizard: what it will do, before you apply.</summary>
public sealed partial class FinishEditorViewModel : EditorViewModel
{
    private readonly Services.AppState _state;

    /// <summary>
    /// Ticked by default, so a Windows-authenticated setup grants the service account its rights
    /// unless the user opts out.
    /// </summary>
    [ObservableProperty]
    private bool grantPermissions = true;

    [ObservableProperty]
    private bool startService = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGrantControlServer))]
    private bool grantSysadmin;

    /// <summary>
    /// Read by the apply only when sysadmin is off; with sysadmin it changes nothing.
    /// </summary>
    [ObservableProperty]
    private bool grantControlServer;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowControlServer))]
    private bool restoreTestChosen;

    /// <summary>Only with a job that runs the test restore is CONTROL SERVER meaningful.</summary>
    public bool ShowControlServer => UsesWindowsAuth && RestoreTestChosen;

    /// <summary>CONTROL SERVER is already implied by sysadmin, so the checkbox would lie.</summary>
    public bool CanGrantControlServer => !GrantSysadmin;

    public FinishEditorViewModel(Services.AppState state)
    {
        _state = state;
        Summary = [];
        Progress = [];
    }

    public ObservableCollection<string> Summary { get; }
    public ObservableCollection<FinishLine> Progress { get; }

    /// <summary>
    /// Starts true so the permission choices show before the connection page has decided otherwise.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowControlServer))]
    private bool usesWindowsAuth = true;

    /// <summary>Fills the summary and what the permission choices depend on.</summary>
    public void Show(IEnumerable<string> lines, bool windowsAuth, bool restoreTest = false)
    {
        // Cleared first because every visit to the finish step calls this again; without it the
        // lines would pile up.
        Summary.Clear();
        foreach (var line in lines)
        {
            Summary.Add(line);
        }

        UsesWindowsAuth = windowsAuth;
        RestoreTestChosen = restoreTest;
    }

    /// <summary>
    /// Appends in call order, so the list reads as the sequence of steps that ran.
    /// </summary>
    public void Report(bool ok, string text) => Progress.Add(new FinishLine(ok, text));
}

/// <summary>One ticked or failed line of the finish, written in the user's language.</summary>
public sealed record FinishLine(bool Ok, string Text);
