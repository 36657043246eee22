using System.Net.Http;
using System.Text.Json;
using VelleTor.Backup.Targets;
using VelleTor.Core;
using VelleTor.Core.Config;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;

namespace VelleTor.Modules.Backup;

/// <summary>The seam the backup module's CLI verbs (<c>--test-target</c> and the
/// <c>target add</c> interactive test step) use to reach target infrastructure — the
/// cli-validation boundary-rule exception, mirroring <c>AlertTargets</c> /
/// <c>TeamsAlertSender</c>. File targets need no infrastructure; Drive targets get their
/// OAuth client IDs and secret sink here, in exactly one place.</summary>
public static class BackupTargets
{
    /// <summary>The <see cref="DriveTargetSettings"/> for the Host from one global OAuth
    /// section: both providers' client IDs (consent for either provider per target) and the
    /// Credential Manager secret sink.</summary>
    public static DriveTargetSettings DriveSettings(OAuthOptions? oauth, Action<string, Secret> storeSecret)
        => DriveSettings(oauth, storeSecret, hooks: null);

    /// <summary>
    /// A null oauth leaves both client IDs null, so Drive targets are then built without a client
    /// ID.
    /// </summary>
    internal static DriveTargetSettings DriveSettings(
        OAuthOptions? oauth,
        Action<string, Secret> storeSecret,
        DriveTestHooks? hooks) => new()
    {
        GoogleClientId = oauth?.Google.ClientId,
        MicrosoftClientId = oauth?.Microsoft.ClientId,
        StoreSecret = storeSecret,
        CreateHandler = hooks?.CreateHandler,
        Delay = hooks?.Delay,
        ChunkSizeBytes = hooks?.ChunkSizeBytes,
    };

    /// <summary>Constructs the target per its configured type, resolving and validating secrets
    /// through the Host's singleton store. Throws <c>SdlException</c> on invalid configuration.</summary>
    public static IBackupTarget Create(TargetOptions options, OAuthOptions? oauth,
        Func<string, Secret> resolveSecret, Action<string, Secret> storeSecret, TimeProvider? time = null)
        => Create(options, oauth, resolveSecret, storeSecret, time, hooks: null);

    internal static IBackupTarget Create(
        TargetOptions options,
        OAuthOptions? oauth,
        Func<string, Secret> resolveSecret,
        Action<string, Secret> storeSecret,
        TimeProvider? time,
        DriveTestHooks? hooks)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(resolveSecret);
        return TargetFactory.Create(
            WithGlobalClientSecret(options, oauth), resolveSecret, time,
            DriveSettings(oauth, storeSecret, hooks));
    }

    /// <summary>health on demand for the CLI surfaces (<c>--test-target</c>,
    /// the wizard test step): validates configuration, constructs, then runs the target's own
    /// read-only test. Construct-time errors (e.g. a missing secret) become an unhealthy result.</summary>
    public static async Task<TargetHealth> TestAsync(
        TargetOptions options, OAuthOptions? oauth,
        Func<string, Secret> resolveSecret, Action<string, Secret> storeSecret,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The "?" placeholder keeps the health result labelled when the id is blank, so validation
        // errors can still be reported against something.
        var id = string.IsNullOrWhiteSpace(options.Id) ? "?" : options.Id;
        var errors = TargetOptionsValidator.Validate(options);
        // The first error becomes the short message and all errors, joined with "; ", become the
        // detail.
        if (errors.Count > 0)
            return new TargetHealth(id, false, errors[0], string.Join("; ", errors));

        IBackupTarget target;
        try
        {
            target = Create(options, oauth, resolveSecret, storeSecret);
        }
        catch (SdlException ex)
        {
            // The exception message may carry secret material, so it is redacted before it is
            // shown; UserMessage is passed through as is.
            return new TargetHealth(id, false, ex.UserMessage, SecretRedactor.Redact(ex.Message));
        }

        // The target is disposed after the test, including when the test throws.
        await using (target.ConfigureAwait(false))
            return await target.TestAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>True when the target type uses the Drive module targets (OAuth consent UI).</summary>
    public static bool IsDrive(TargetType type) => type is TargetType.GoogleDrive or TargetType.OneDrive;

    /// <summary>Fills an empty Google client-secret reference from the one global OAuth secret name.
    /// The returned options are a transient copy; persisted JSON remains unchanged.</summary>
    private static TargetOptions WithGlobalClientSecret(TargetOptions options, OAuthOptions? oauth)
    {
        var global = oauth?.Google.ClientSecretSecretName;
        // The global secret name is applied only to a Google Drive target that has neither its own
        // client ID nor its own secret name; in every other case the original instance is returned
        // unchanged.
        if (options.Type != TargetType.GoogleDrive || string.IsNullOrWhiteSpace(global) ||
            !string.IsNullOrWhiteSpace(options.ClientId) ||
            !string.IsNullOrWhiteSpace(options.ClientSecretSecretName)) return options;

        // A JSON round trip gives a deep copy, so setting the secret name cannot change the
        // caller's instance, which may later be persisted.
        var copy = JsonSerializer.Deserialize<TargetOptions>(
            JsonSerializer.Serialize(options, JsonDefaults.Options), JsonDefaults.Options)!;
        copy.ClientSecretSecretName = global.Trim();
        return copy;
    }
}

/// <summary>Test-only Drive injection:
/// feeds the handler, delay and chunk size through the Host's normal construction path.</summary>
internal sealed record DriveTestHooks(
    Func<HttpMessageHandler>? CreateHandler = null,
    Func<TimeSpan, CancellationToken, Task>? Delay = null,
    int? ChunkSizeBytes = null);
