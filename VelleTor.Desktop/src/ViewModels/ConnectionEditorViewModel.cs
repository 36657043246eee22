using VelleTor.Backup.Sql;
using VelleTor.Core;
using VelleTor.Core.Security;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// The SQL Server connection: the instance, and Windows or SQL authentication. The same editor in
/// the wizard and on the Settings page; nothing is saved until <see cref="Apply"/>.
/// </summary>
public sealed partial class ConnectionEditorViewModel : EditorViewModel
{
    private readonly AppState _state;
    private readonly SqlSetupService _sql;

    /// <summary>What the loaded connection carries beyond the fields shown (encryption, timeout).</summary>
    private SqlConnectionOptions _loaded = new();

    public ConnectionEditorViewModel(AppState state, SqlSetupService sql)
    {
        _state = state;
        _sql = sql;
    }

    /// <summary>The instance, e.g. <c>SERVER\SQLEXPRESS</c>.</summary>
    [ObservableProperty]
    public partial string Server { get; set; } = string.Empty;

    /// <summary>The line that describes the server once it answered; empty before.</summary>
    [ObservableProperty]
    public partial string ServerSummary { get; set; } = string.Empty;

    /// <summary>SQL authentication instead of the agent service's Windows account.</summary>
    [ObservableProperty]
    public partial bool UseSqlLogin { get; set; }

    [ObservableProperty]
    public partial string UserName { get; set; } = string.Empty;

    /// <summary>Stored in the vault as <see cref="BackupOptions.SqlPasswordSecretName"/>; empty keeps the stored one.</summary>
    public string Password { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool HasStoredPassword { get; set; }

    /// <summary>The instances installed on this machine, to pick from.</summary>
    public IReadOnlyList<string> Instances { get; private set; } = [];

    /// <summary>Fills the fields from <paramref name="options"/>.</summary>
    public void Load(BackupOptions options)
    {
        _loaded = options.Connection;
        Server = options.Connection.Server;
        UseSqlLogin = options.Connection.Authentication == SqlAuthMode.Sql;
        UserName = options.Connection.UserName ?? string.Empty;
        HasStoredPassword = _state.HasSecret(BackupOptions.SqlPasswordSecretName);
    }

    /// <summary>The connection the fields describe.</summary>
    public SqlConnectionOptions CurrentOptions() => new()
    {
        Server = Server.Trim(),
        Authentication = UseSqlLogin ? SqlAuthMode.Sql : SqlAuthMode.Windows,
        UserName = UseSqlLogin ? UserName.Trim() : null,
        PasswordSecretName = UseSqlLogin ? BackupOptions.SqlPasswordSecretName : null,
        Encrypt = _loaded.Encrypt,
        TrustServerCertificate = _loaded.TrustServerCertificate,
        ConnectTimeoutSeconds = _loaded.ConnectTimeoutSeconds,
    };

    /// <summary>The secrets, the typed password before the stored one.</summary>
    public Func<string, Secret> Secrets() => _state.Resolver(new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [BackupOptions.SqlPasswordSecretName] = Password,
    });

    /// <summary>Writes the connection into <paramref name="options"/> and a typed password into the vault.</summary>
    public void Apply(BackupOptions options)
    {
        options.Connection = CurrentOptions();
        if (UseSqlLogin)
            _state.SetSecretIfGiven(BackupOptions.SqlPasswordSecretName, Password);
    }

    /// <inheritdoc />
    public override Task ActivateAsync()
    {
        Instances = [.. LocalInstanceDiscovery.ListLocalInstances().Select(i => i.Server)];
        OnPropertyChanged(nameof(Instances));
        return Task.CompletedTask;
    }

    /// <summary>The server must answer and be one the backup supports.</summary>
    public override async Task<bool> ValidateAsync()
    {
        await TestAsync();
        return Status == StatusKind.Success;
    }

    /// <summary>Connects, and describes the server in <see cref="ServerSummary"/>.</summary>
    [RelayCommand]
    private Task TestAsync() => RunAsync(async () =>
    {
        if (string.IsNullOrWhiteSpace(Server) || (UseSqlLogin && string.IsNullOrWhiteSpace(UserName)))
        {
            SetStatus(StatusKind.Error, Ui.Get("Connection_Missing"));
            return;
        }

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var server = await _sql.ProbeAsync(CurrentOptions(), Secrets(), timeout.Token);
        server.EnsureSupported();
        ServerSummary = Ui.Format("Connection_ServerSummary", server.ServerName, server.Edition, server.ProductVersion,
            server.IsExpress ? Ui.Get("Connection_ExpressNote") : string.Empty);
        SetStatus(StatusKind.Success, Ui.Get("Connection_Ok"));
    }, Ui.Get("Connection_Testing"));

    /// <summary>What the shared staging check found, in the user's words.</summary>
    public static string StagingCheckText(StagingCheck check, string path)
    {
        ArgumentNullException.ThrowIfNull(check);
        return Ui.Format($"Staging_{check.Status}", path, check.EngineAccount ?? Formats.None);
    }
}
