using System.Net.Http;
using VelleTor.Core.Security;

namespace VelleTor.Backup.Targets;

/// <summary>DriveTargetSettings.cs | App-level OAuth parameters shared by all drive targets : the registered client identifiers and the connection factories. A target's own <see cref="TargetOptions.ClientId"/> takes precedence over the shared one.</summary>
public sealed class DriveTargetSettings
{
    /// <summary>Shared Google OAuth client identifier.</summary>
    public string? GoogleClientId { get; init; }

    /// <summary>Shared Microsoft OAuth (Entra) client identifier.</summary>
    public string? MicrosoftClientId { get; init; }

    /// <summary>Test seam : the OAuth/Graph connections go through the given HTTP stack instead of the real network.</summary>
    public Func<HttpMessageHandler>? CreateHandler { get; init; }

    /// <summary>Test seam : replaces the device-flow polling wait.</summary>
    public Func<TimeSpan, CancellationToken, Task>? Delay { get; init; }

    /// <summary>Test seam : lets a test observe where a refresh token is stored.</summary>
    public Action<string, Secret>? StoreSecret { get; init; }

    /// <summary>Upload chunk size — a test knob for exercising the upload.</summary>
    public int? ChunkSizeBytes { get; init; }

    /// <summary>The client identifier a target actually connects with, if any is configured.</summary>
    public static string? EffectiveClientId(TargetOptions options, DriveTargetSettings? settings)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (!string.IsNullOrWhiteSpace(options.ClientId))
            return options.ClientId.Trim();

        var shared = options.Type switch
        {
            TargetType.GoogleDrive => settings?.GoogleClientId,
            TargetType.OneDrive => settings?.MicrosoftClientId,
            _ => null,
        };
        return string.IsNullOrWhiteSpace(shared) ? null : shared.Trim();
    }

    /// <summary>True when this target has a client identifier to connect with.</summary>
    public static bool IsConfigured(TargetOptions options, DriveTargetSettings? settings) =>
        EffectiveClientId(options, settings) is not null;

    /// <summary>The OAuth provider a drive target requires.</summary>
    public static OAuthProvider ProviderFor(TargetOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        return options.Type switch
        {
            TargetType.GoogleDrive => OAuthProvider.Google,
            TargetType.OneDrive => OAuthProvider.Microsoft(options.FullDriveAccess),
            _ => throw new ArgumentException($"{options.Type} is not a drive target.", nameof(options)),
        };
    }
}
