namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// The Settings page: the SQL Server connection, the permission check of its login, and the cloud
/// connection. Saving the connection restarts a running service so it reads the new settings.
/// </summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    private readonly AppState _state;
    private readonly AgentServiceControl _service;

    public SettingsViewModel(AppState state, SqlSetupService sql, ILicenseAccess license, ICloudAccess cloud,
        AgentServiceControl service)
    {
        ArgumentNullException.ThrowIfNull(license);
        _state = state;
        _service = service;
        Connection = new ConnectionEditorViewModel(state, sql);
        Connection.Load(state.CopyBackup());
        // The check reads the fields as they are when it runs, saved or not.
        Permissions = new PermissionsPanelViewModel(state, sql, () => (Connection.CurrentOptions(), Connection.Secrets()));
        Cloud = new CloudPanelViewModel(cloud);
    }

    public ConnectionEditorViewModel Connection { get; }

    public PermissionsPanelViewModel Permissions { get; }

    public CloudPanelViewModel Cloud { get; }

    public override Task OnShownAsync()
    {
        Cloud.Refresh();
        // The SQL instance list, as the wizard's connection step fills it.
        return Connection.ActivateAsync();
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        if (!await Connection.ValidateAsync())
        {
            SetStatus(StatusKind.Error, Connection.StatusText);
            return;
        }

        var options = _state.CopyBackup();
        Connection.Apply(options);
        _state.SaveBackup(options);
        if (_service.GetState() == AgentServiceState.Running)
            await _service.RestartAsync();
        SetStatus(StatusKind.Success, Ui.Get("Common_Saved"));
    });
}
