using System.Reflection;
using VelleTor.Core.Licensing;
using VelleTor.Desktop.Services;

namespace VelleTor.Desktop.ViewModels;

/// <summary>An open-source library this suite builds on, with its license.</summary>
public sealed record OpenSourceComponent(string Name, string License);

/// <summary>
/// The Help view: suite version and third-party license credits.
/// </summary>
public sealed class HelpViewModel : PageViewModel
{
    private readonly AppState _state;

    public HelpViewModel(AppState state)
    {
        _state = state;
    }

    /// <summary>Open-source components this product builds on, and their licenses.</summary>
    public IReadOnlyList<OpenSourceComponent> Components { get; } =
    [
        new("Microsoft.Data.SqlClient", "MIT"),
        new("Microsoft.Data.Sqlite", "MIT"),
        new("Serilog", "Apache-2.0"),
        new("MailKit", "MIT"),
        new("ZstdSharp.Port", "MIT"),
        new("AWSSDK.S3", "Apache-2.0"),
        new("FluentFTP", "MIT"),
        new("SSH.NET", "MIT"),
        new("Polly", "BSD-3-Clause"),
        new("Cronos", "MIT"),
        new("CommunityToolkit.Mvvm", "MIT"),
        new("Spectre.Console", "MIT"),
        new("System.CommandLine", "MIT"),
        new(".NET", "MIT"),
    ];

    /// <summary>The suite version, from the executable's assembly metadata.</summary>
    public string Version =>
        ProductVersion(typeof(HelpViewModel).Assembly);

    /// <summary>Where config, history and logs live on this machine.</summary>
    public string DataFolder => _state.Paths.Root;

    /// <summary>Turn the owner licence on or off. Turning it on also enables cloud data sending.</summary>
    public void ToggleOwnerUnlock()
    {
        var root = _state.Paths.Root;
        // The on-disk licence state under the data root decides the direction, so repeated calls
        // alternate between disable and enable.
        if (OwnerUnlock.IsActive(root))
        {
            OwnerUnlock.Disable(root);
            // IsOwnerUnlocked reads the disk on every get, so bindings refresh only when this
            // event is raised.
            OnPropertyChanged(nameof(IsOwnerUnlocked));
            SetStatus(StatusKind.Success, Ui.Get("Help_OwnerUnlockOff"));
            return;
        }

        // When Enable reports failure nothing else changes, and the status names the root folder
        // so the user can check it.
        if (!OwnerUnlock.Enable(root))
        {
            SetStatus(StatusKind.Error, Ui.Format("Help_OwnerUnlockFailed", root));
            return;
        }

        // The licence is already on at this point. A failed config save is swallowed, so the
        // success status still shows while SendData may not be persisted.
        try
        {
            // Cloud may be null in a loaded config, so it is created before SendData is set.
            _state.Config.Cloud ??= new VelleTor.Core.Config.CloudOptions();
            _state.Config.Cloud.SendData = true;
            _state.Save();
        }
        catch
        {
        }

        OnPropertyChanged(nameof(IsOwnerUnlocked));
        SetStatus(StatusKind.Success, Ui.Format("Help_OwnerUnlockOn", "owner@mail.example"));
    }

    /// <summary>True when the owner licence is active on this machine.</summary>
    public bool IsOwnerUnlocked => OwnerUnlock.IsActive(_state.Paths.Root);

    /// <summary>
    /// The human-readable version for an assembly: its informational version with the
    /// source-link commit suffix dropped, falling back to the numeric version.
    /// </summary>
    public static string ProductVersion(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var info = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Without an informational version, only three parts are kept, as in "2.1.0", and "?" is
        // used when the assembly has no version at all.
        info ??= assembly.GetName().Version?.ToString(3) ?? "?";

        // The suffix after '+' is build metadata such as a commit hash, so "1.4.2+abc123" shows as
        // "1.4.2". A '+' at index 0 leaves the string whole, so the result is never empty.
        var plus = info.IndexOf('+', StringComparison.Ordinal);
        return plus > 0 ? info[..plus] : info;
    }
}
