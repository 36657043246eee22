using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using VelleTor.Backup.Targets;
using VelleTor.Core.Security;
using VelleTor.Desktop.Services;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// A backup target being created or edited. The model behind
/// <c>TargetDialog.xaml</c>: one window whose fields change with the target
/// type, validated by the load-time rules so a dialog cannot save what the
/// config file would refuse.
///
/// <para>
/// Secrets never pass through <see cref="string" /> properties for display; a
/// password or key the dialog is given empty keeps whatever the vault holds
/// (<see cref="TypedSecrets" /> names no entry for it then). Nothing here
/// writes the config file or the vault -
/// <see cref="Result" /> and <see cref="TypedSecrets" /> are handed back to
/// the caller.
/// </para>
/// </summary>
public sealed partial class TargetDialogViewModel : ViewModelBase
{
    /// <summary>The application state: vault, secrets and target probes.</summary>
    private readonly AppState _state;

    /// <summary>Ids the save must not steal from the other targets.</summary>
    private readonly HashSet<string> _otherIds;

    /// <summary>Whether the window was opened on an existing target that names a password secret.</summary>
    private readonly bool _hadPassword;

    /// <summary>Whether it was opened on an existing target with a key passphrase.</summary>
    private readonly bool _hadPassphrase;

    /// <summary>
    /// Change handlers do nothing until the constructor has set every
    /// property.
    /// </summary>
    private readonly bool _initialized;

    /// <summary>The target being edited; for the Add dialog, the defaults it starts from.</summary>
    private readonly TargetOptions _original;

    /// <summary>The OAuth settings the sign-in flow uses.</summary>
    private readonly OAuthOptions _oauth;

    /// <summary>The refresh-token secret the opened target already names, if any.</summary>
    private readonly string _originalRefreshName;

    /// <summary>The combo items, built on first use.</summary>
    private IReadOnlyList<TargetTypeChoice>? _typeChoices;

    /// <summary>
    /// Creates the drive sign-in kit. A kit is created when sign-in starts
    /// and disposed when it ends. See <see cref="DriveSignInKit" />.
    /// </summary>
    public static Func<DriveSignInKit> SignInFactory { get; set; } = DriveSignInKit.CreateDefault;

    /// <summary>Password in clear text; empty keeps the stored password.</summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>S3 secret access key in clear text; empty keeps the stored one.</summary>
    public string SecretKey { get; set; } = string.Empty;

    /// <summary>SFTP private-key passphrase; empty keeps the stored one.</summary>
    public string KeyPassphrase { get; set; } = string.Empty;

    /// <summary>
    /// The refresh token the sign-in produced. It stays in memory and reaches
    /// the vault only through <see cref="TypedSecrets" /> - the save is what
    /// makes a sign-in take effect.
    /// </summary>
    private string? _refreshToken;

    /// <summary>The running sign-in, so Cancel can reach it.</summary>
    private CancellationTokenSource? _signInCts;

    /// <summary>
    /// Creates a dialog for a new target, or for <paramref name="options" />
    /// when editing (<paramref name="isNew" /> is <see langword="false" />).
    /// </summary>
    /// <param name="state">The application state used for probing.</param>
    /// <param name="options">The target to edit; for a new one, targeting defaults.</param>
    /// <param name="isNew">Add versus Edit - decides the window title.</param>
    /// <param name="otherIds">Ids of the other targets on the page.</param>
    /// <param name="oauth">The OAuth settings to sign in with; defaults to the application's.</param>
    public TargetDialogViewModel(AppState state, TargetOptions options, bool isNew,
        IEnumerable<string> otherIds, OAuthOptions? oauth = null)
    {
        _state = state;
        _original = options;
        _oauth = oauth ?? state.Backup.OAuth;
        // A blank or whitespace secret name counts as none, so Build falls back to the
        // backup.target.<id>.refreshToken name instead of saving a blank one.
        _originalRefreshName = string.IsNullOrWhiteSpace(options.RefreshTokenSecretName)
            ? null
            : options.RefreshTokenSecretName.Trim();
        // Reads the trimmed name, so a padded name in the config still finds its vault entry.
        HasStoredRefreshToken = state.HasSecret(_originalRefreshName);
        FullDriveAccess = options.FullDriveAccess;
        _otherIds = new HashSet<string>(otherIds, StringComparer.OrdinalIgnoreCase);
        IsNew = isNew;
        Id = options.Id;
        Type = options.Type;
        Enabled = options.Enabled;
        Path = options.Path ?? string.Empty;
        UserName = options.UserName ?? string.Empty;
        Endpoint = options.Endpoint ?? string.Empty;
        Region = options.Region ?? string.Empty;
        Bucket = options.Bucket ?? string.Empty;
        Prefix = options.Prefix ?? string.Empty;
        AccessKeyId = options.AccessKeyId ?? string.Empty;
        ForcePathStyle = options.ForcePathStyle;
        Host = options.Host ?? string.Empty;
        Port = options.Port?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        // Anything that is not Explicit, including a missing mode, shows as Implicit, so the combo
        // always has one of its two items selected.
        TlsMode = options.TlsMode == FtpTlsMode.Explicit ? FtpTlsMode.Explicit : FtpTlsMode.Implicit;
        PassiveMode = options.PassiveMode;
        CertThumbprint = options.TlsCertificateThumbprint ?? string.Empty;
        HostKeyFingerprint = options.HostKeyFingerprint ?? string.Empty;
        // _hadPassword and _hadPassphrase below look only at whether a secret is named, not
        // whether the vault holds it, so Build keeps naming the entry on edit and saving does not
        // orphan it.
        PrivateKeyPath = options.PrivateKeyPath ?? string.Empty;
        HasStoredPassword = state.HasSecret(options.PasswordSecretName);
        HasStoredSecretKey = state.HasSecret(options.SecretKeySecretName);
        HasStoredPassphrase = state.HasSecret(options.PrivateKeyPassphraseSecretName);
        _hadPassword = !string.IsNullOrWhiteSpace(options.PasswordSecretName);
        _hadPassphrase = !string.IsNullOrWhiteSpace(options.PrivateKeyPassphraseSecretName);
        // Set last: every assignment above raises a change handler, and OnHostChanged,
        // OnPortChanged and OnTypeChanged would otherwise clear the loaded fingerprint, path or
        // sign-in while the dialog is still being filled.
        _initialized = true;
    }

    /// <summary>Every selectable target type, in the editor's combo order.</summary>
    public static IReadOnlyList<TargetType> Types { get; } = Enum.GetValues<TargetType>();

    /// <summary>
    /// The <see cref="Types" /> as combo items, each saying whether the
    /// machine is configured for it. Google Drive and OneDrive are
    /// configured by the machine, not by the sign-in, so picking an
    /// unconfigured one would only earn "sign in again" at setup - the Add
    /// dialog names what is missing instead.
    /// </summary>
    public IReadOnlyList<TargetTypeChoice> TypeChoices
        => _typeChoices ??= Types.Select(MakeChoice).ToList();

    /// <summary>Builds the combo item one type gets; only drives can be unconfigured.</summary>
    private TargetTypeChoice MakeChoice(TargetType type)
    {
        // The resource key is built from the enum name, so every TargetType member needs a
        // matching Enum_TargetType_ entry.
        var name = Ui.Get("Enum_TargetType_" + type);
        // Non-drive types are always selectable; only a drive type can come back disabled, with
        // the reason as its hint.
        return !BackupTargets.IsDrive(type) || IsDriveConfigured(type)
            ? new TargetTypeChoice(type, name, true, string.Empty)
            : new TargetTypeChoice(type,
                Ui.Format("TargetDialog_TypeNotConfigured", name),
                false, NotConfiguredText(type));
    }

    /// <summary>Whether the machine can sign in to the given drive type, with the client ID the opened target brings.</summary>
    private bool IsDriveConfigured(TargetType type)
        => DriveTargetSettings.IsConfigured(
            new TargetOptions
            {
                Id = Id,
                Type = type,
                ClientId = _original.Type == type ? _original.ClientId : null,
            },
            BackupTargets.DriveSettings(_oauth, static (_, _) => { }));

    /// <summary>Names the missing configuration, quoting the target id - the text of save error TGT-2030.</summary>
    private string NotConfiguredText(TargetType type)
        => Ui.Message(new VelleTor.Core.Localization.LocalizedMessage(
            "TGT-2030", Id.Trim(), Ui.Get("Enum_TargetType_" + type)));

    /// <summary>FTPS security modes the combo offers.</summary>
    public static IReadOnlyList<FtpTlsMode> TlsModes { get; } =
        [FtpTlsMode.Implicit, FtpTlsMode.Explicit];

    /// <summary>Whether this drives the Add target dialog (<c>true</c>) or editing an existing target.</summary>
    public bool IsNew { get; }

    /// <summary>Window title: Add or edit target.</summary>
    public string Title => Ui.Get(IsNew ? "TargetDialog_TitleNew" : "TargetDialog_TitleEdit");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WarningText), nameof(HasWarning))]
    public partial string Id { get; set; }

    /// <summary>Target type; changing it re-targets the path defaults and the form.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsFolder), nameof(IsUnc), nameof(IsS3), nameof(IsRemote),
        nameof(IsFtpFamily), nameof(IsFtps), nameof(IsSftp), nameof(IsDrive),
        nameof(IsGoogleDrive), nameof(IsOneDrive), nameof(SignInButtonText),
        nameof(NotConfiguredHint), nameof(HasNotConfiguredHint),
        nameof(WarningText), nameof(HasWarning))]
    public partial TargetType Type { get; set; }

    /// <summary>Drive targets (Google Drive, OneDrive) sign in with OAuth and upload into one folder.</summary>
    public bool IsDrive => BackupTargets.IsDrive(Type);

    /// <summary>The Google Drive member of the cloud-storage pair handled through provider OAuth.</summary>
    public bool IsGoogleDrive => Type == TargetType.GoogleDrive;

    /// <summary>The OneDrive member of the cloud-storage pair handled through provider OAuth.</summary>
    public bool IsOneDrive => Type == TargetType.OneDrive;

    /// <summary>
    /// Whether a OneDrive sign-in asks for full drive access. It is ignored
    /// for every other target type.
    /// </summary>
    [ObservableProperty]
    public partial bool FullDriveAccess { get; set; }

    partial void OnFullDriveAccessChanged(bool value)
    {
        // Only an existing sign-in is dropped; toggling before any sign-in, or on a type other
        // than OneDrive, changes nothing.
        if (_initialized && IsOneDrive && SignedIn)
        {
            // A token obtained with the other access level would not match the new setting, so
            // both the stored and the pending token are forgotten and the user is asked to sign in
            // again.
            ForgetSignIn();
            SetStatus(StatusKind.Warning, Ui.Get("TargetDialog_SignInAgain"));
        }
    }

    /// <summary>
    /// Whether the vault holds the refresh token the opened target names.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SignedIn), nameof(SignInText))]
    public partial bool HasStoredRefreshToken { get; set; }

    /// <summary>A successful sign-in awaiting the save that gives it a place in the vault.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SignedIn), nameof(SignInText))]
    public partial bool HasNewRefreshToken { get; set; }

    /// <summary>Either the stored or the just-acquired token.</summary>
    public bool SignedIn => HasStoredRefreshToken || HasNewRefreshToken;

    /// <summary>End-user sign-in status for the selected drive.</summary>
    public string SignInText => SignedIn ? Ui.Get("TargetDialog_SignedIn") : Ui.Get("TargetDialog_NotSignedIn");

    /// <summary>Provider-correct sign-in action label.</summary>
    public string SignInButtonText
        => IsOneDrive ? Ui.Get("TargetDialog_SignInMicrosoft") : Ui.Get("TargetDialog_SignInGoogle");

    /// <summary>What is missing, while the selected drive type is not configured; empty when it is.</summary>
    public string NotConfiguredHint
        => IsDrive && !IsDriveConfigured(Type) ? NotConfiguredText(Type) : string.Empty;

    /// <summary>Whether <see cref="NotConfiguredHint" /> has something to say.</summary>
    public bool HasNotConfiguredHint => NotConfiguredHint.Length > 0;

    /// <summary>
    /// Forgets the sign-in - the token not yet saved and the stored one -
    /// when the drive type or its access changes.
    /// </summary>
    private void ForgetSignIn()
    {
        _refreshToken = null;
        HasNewRefreshToken = false;
        // Clearing this only hides the stored token from SignedIn; the vault entry stays, and the
        // next save decides whether the target still names it.
        HasStoredRefreshToken = false;
    }

    /// <summary>Whether the path is a local or UNC folder.</summary>
    public bool IsFolder => Type is TargetType.Local or TargetType.Unc;

    /// <summary>Whether the path is a UNC folder.</summary>
    public bool IsUnc => Type == TargetType.Unc;

    /// <summary>Whether the target is an S3-compatible bucket.</summary>
    public bool IsS3 => Type == TargetType.S3;

    /// <summary>Whether this is an FTP-family or SFTP target (remote).</summary>
    public bool IsRemote => Type is TargetType.Ftps or TargetType.Sftp or TargetType.Ftp;

    /// <summary>Whether this is an FTP-family target with the passive-mode control.</summary>
    public bool IsFtpFamily => Type is TargetType.Ftps or TargetType.Ftp;

    /// <summary>Whether the target is FTPS.</summary>
    public bool IsFtps => Type == TargetType.Ftps;

    /// <summary>Whether the target is SFTP.</summary>
    public bool IsSftp => Type == TargetType.Sftp;

    /// <summary>The first warning for what is currently typed; empty when there is none.</summary>
    public string WarningText =>
        TargetOptionsValidator.Warnings(Build()).Select(Ui.Message).FirstOrDefault() ?? string.Empty;

    /// <summary>Whether <see cref="WarningText" /> has something to show.</summary>
    public bool HasWarning => WarningText.Length > 0;

    [ObservableProperty]
    public partial bool Enabled { get; set; }

    [ObservableProperty]
    public partial string Path { get; set; }

    [ObservableProperty]
    public partial string UserName { get; set; }

    /// <summary>Whether a password is already stored, so an empty box means "keep it".</summary>
    [ObservableProperty]
    public partial bool HasStoredPassword { get; set; }

    [ObservableProperty]
    public partial string Endpoint { get; set; }

    [ObservableProperty]
    public partial string Region { get; set; }

    [ObservableProperty]
    public partial string Bucket { get; set; }

    [ObservableProperty]
    public partial string Prefix { get; set; }

    [ObservableProperty]
    public partial string AccessKeyId { get; set; }

    /// <summary>Whether a secret key is already stored (empty box keeps it).</summary>
    [ObservableProperty]
    public partial bool HasStoredSecretKey { get; set; }

    [ObservableProperty]
    public partial bool ForcePathStyle { get; set; }

    [ObservableProperty]
    public partial string Host { get; set; }

    [ObservableProperty]
    public partial string Port { get; set; }

    [ObservableProperty]
    public partial FtpTlsMode TlsMode { get; set; }

    [ObservableProperty]
    public partial bool PassiveMode { get; set; }

    [ObservableProperty]
    public partial string CertThumbprint { get; set; }

    [ObservableProperty]
    public partial string HostKeyFingerprint { get; set; }

    [ObservableProperty]
    public partial string PrivateKeyPath { get; set; }

    /// <summary>Whether a key passphrase is already stored (empty box keeps it).</summary>
    [ObservableProperty]
    public partial bool HasStoredPassphrase { get; set; }

    /// <summary>
    /// Changing the host forgets a fingerprint discovery may have offered for
    /// the previous one.
    /// </summary>
    partial void OnHostChanged(string value) => ForgetHostKey();

    /// <summary>
    /// Changing the port forgets a fingerprint discovery may have offered for
    /// the previous one.
    /// </summary>
    partial void OnPortChanged(string value) => ForgetHostKey();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingHostKey))]
    public partial string PendingHostKeyText { get; set; } = string.Empty;

    /// <summary>True while a discovered key is waiting for the user's confirmation.</summary>
    public bool HasPendingHostKey => PendingFingerprint is not null;

    /// <summary>
    /// The key Test discovered that is waiting to be trusted.
    /// </summary>
    private string? PendingFingerprint { get; set; }

    /// <summary>
    /// Forgets the host key - the discovered one not yet confirmed and the
    /// trusted one - because the host or port it described is gone. Does not
    /// save; the user's next save is what writes the change down.
    /// </summary>
    private void ForgetHostKey()
    {
        // The constructor assigns Host and Port, which would otherwise wipe the fingerprint loaded
        // from the target.
        if (!_initialized)
        {
            return;
        }

        HostKeyFingerprint = string.Empty;
        PendingFingerprint = null;
        PendingHostKeyText = string.Empty;
        // PendingFingerprint is a plain property, so HasPendingHostKey has to be raised by hand.
        OnPropertyChanged(nameof(HasPendingHostKey));
    }

    /// <summary>
    /// The options the dialog produced (only set after <see cref="TrySave" />
    /// succeeds). They carry no secret value - see
    /// <see cref="TypedSecrets" />.
    /// </summary>
    public TargetOptions? Result { get; private set; }

    /// <summary>
    /// Builds options from the current fields: empty fields drop the
    /// optional keys, and the secret names the dialog creates follow the
    /// <c>backup.target.&lt;id&gt;.&lt;key&gt;</c> convention (edits must
    /// end in those names or the vault is left with stale entries).
    /// </summary>
    public TargetOptions Build()
    {
        var id = Id.Trim();
        var user = UserName.Trim();
        // A key path counts only for SFTP; its presence also decides below whether a passphrase
        // secret is named.
        var keyPath = IsSftp && !string.IsNullOrWhiteSpace(PrivateKeyPath) ? PrivateKeyPath.Trim() : null;
        return new TargetOptions
        {
            Id = id,
            Type = Type,
            Enabled = Enabled,
            Path = IsFolder || ((IsRemote || IsDrive) && !string.IsNullOrWhiteSpace(Path)) ? Path.Trim() : null,
            UserName = (IsUnc || IsRemote) && user.Length > 0 ? user : null,
            PasswordSecretName = UsesPasswordSecret(user) ? "backup.target." + id + ".password" : null,
            Endpoint = IsS3 && !string.IsNullOrWhiteSpace(Endpoint) ? Endpoint.Trim() : null,
            Region = IsS3 && !string.IsNullOrWhiteSpace(Region) ? Region.Trim() : null,
            Bucket = IsS3 ? Bucket.Trim() : null,
            Prefix = IsS3 && !string.IsNullOrWhiteSpace(Prefix) ? Prefix.Trim() : null,
            AccessKeyId = IsS3 ? AccessKeyId.Trim() : null,
            SecretKeySecretName = IsS3 ? "backup.target." + id + ".secretKey" : null,
            ForcePathStyle = IsS3 && ForcePathStyle,
            Host = IsRemote ? Host.Trim() : null,
            Port = IsRemote ? ParsePort() : null,
            TlsMode = IsFtps ? TlsMode : null,
            PassiveMode = !IsFtpFamily || PassiveMode,
            TlsCertificateThumbprint = IsFtps && !string.IsNullOrWhiteSpace(CertThumbprint)
                ? CertThumbprint.Trim() : null,
            HostKeyFingerprint = IsSftp && !string.IsNullOrWhiteSpace(HostKeyFingerprint)
                ? HostKeyFingerprint.Trim() : null,
            PrivateKeyPath = keyPath,
            // The OAuth configuration of a drive target survives editing; a
            // provider switch drops it.
            ClientId = IsDrive && _original.Type == Type ? _original.ClientId : null,
            ClientSecretSecretName = IsGoogleDrive && _original.Type == Type
                ? _original.ClientSecretSecretName : null,
            RefreshTokenSecretName = IsDrive && SignedIn
                ? _originalRefreshName ?? "backup.target." + id + ".refreshToken"
                : null,
            FolderId = IsDrive && _original.Type == Type
                && string.Equals(_original.Path?.Trim() ?? string.Empty, Path.Trim(), StringComparison.Ordinal)
                    ? _original.FolderId
                    : null,
            FullDriveAccess = IsOneDrive && FullDriveAccess,
            PrivateKeyPassphraseSecretName = keyPath is not null && (!string.IsNullOrEmpty(KeyPassphrase) || _hadPassphrase)
                ? "backup.target." + id + ".keyPassphrase"
                : null,
        };
    }

    /// <summary>Whether the typed user (or host fields) mean there is a password to store.</summary>
    private bool UsesPasswordSecret(string user) => Type switch
    {
        TargetType.Unc => user.Length > 0,
        TargetType.Ftps or TargetType.Ftp => true,
        // an edited SFTP target with a stored password (no private key)
        // keeps naming it, so saving does not orphan the vault entry
        TargetType.Sftp => !string.IsNullOrEmpty(Password) || _hadPassword,
        _ => false,
    };

    /// <summary>The port box value: empty means the type's default (null), anything that does not parse becomes 0.</summary>
    private int? ParsePort()
    {
        // Leading or trailing spaces are allowed; NumberStyles.None below refuses signs,
        // separators and inner spaces.
        var port = Port.Trim();
        if (port.Length == 0)
        {
            return null;
        }

        // An unparsable or overflowing value becomes 0 rather than null, so validation reports a
        // bad port instead of quietly using the default; for example "21a" or "99999999999" gives
        // 0.
        return int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : 0;
    }

    /// <summary>
    /// The typed password/secret-key/passphrase by owned vault name - what the
    /// caller should put in the vault on save. Empty means nothing to store:
    /// either the user left the box empty or no vault entry is named.
    /// </summary>
    public IReadOnlyDictionary<string, string> TypedSecrets()
    {
        var options = Build();
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // An empty box adds nothing, which is how "keep the stored value" reaches the caller: the
        // vault entry is left untouched.
        if (options.PasswordSecretName is { } password && !string.IsNullOrEmpty(Password))
        {
            map[password] = Password;
        }

        if (options.SecretKeySecretName is { } key && !string.IsNullOrEmpty(SecretKey))
        {
            map[key] = SecretKey;
        }

        if (options.PrivateKeyPassphraseSecretName is { } pass && !string.IsNullOrEmpty(KeyPassphrase))
        {
            map[pass] = KeyPassphrase;
        }

        // Only a token from this dialog's sign-in or a rotation during Test is in memory; a stored
        // token already in the vault is never copied here.
        if (options.RefreshTokenSecretName is { } token && !string.IsNullOrEmpty(_refreshToken))
        {
            map[token] = _refreshToken;
        }

        return map;
    }

    /// <summary>
    /// Checks the typed target the way the save would — the config file's
    /// rules and the ids other targets hold — and produces
    /// <see cref="Result" /> when it would save.
    /// </summary>
    public bool TrySave()
    {
        var built = Build();
        var errors = TargetOptionsValidator.Validate(built).ToList();
        // Ids are compared ignoring case, so "Nas" clashes with "nas"; the clash goes first so it
        // is the error shown.
        if (_otherIds.Contains(built.Id))
        {
            errors.Insert(0, new VelleTor.Core.Localization.LocalizedMessage(
                "TGT-1002", built.Id));
        }

        if (errors.Count > 0)
        {
            SetStatus(StatusKind.Error, Ui.Message(errors[0]));
            return false;
        }

        // Result is set only on success; a failed save leaves the previous Result as it was.
        Result = built;
        return true;
    }

    /// <summary>
    /// Checks the typed target for real with the target probes; drive
    /// targets are tested with their OAuth settings.
    /// <para>
    /// An SFTP target whose host key is not set connects once instead: the
    /// fingerprint it reads back is offered to be trusted with
    /// <c>TrustHostKey</c>, not judged - judging a key the user has not yet
    /// accepted would only reject the very one a moment later.
    /// </para>
    /// </summary>
    [RelayCommand]
    private Task TestAsync() => RunAsync(async () =>
    {
        var built = Build();
        // Checks the built value, which is trimmed, so a fingerprint of only spaces still counts
        // as unset and leads to discovery.
        if (IsSftp && string.IsNullOrWhiteSpace(built.HostKeyFingerprint))
        {
            // Clears an earlier offer first, so a failed discovery cannot leave a stale key
            // waiting to be trusted.
            PendingFingerprint = null;
            PendingHostKeyText = string.Empty;
            OnPropertyChanged(nameof(HasPendingHostKey));

            var discovery = await TargetTools.DiscoverHostKeyAsync(built, CancellationToken.None);
            if (discovery.Key is { } key)
            {
                OfferHostKey(key);
            }
            else
            {
                SetStatus(StatusKind.Error, Ui.Message(discovery.Error));
            }

            return;
        }

        if (IsDrive)
        {
            // Typed secrets overlay the vault through the resolver, so Test uses what is in the
            // boxes before anything is saved.
            var health = await BackupTargets.TestAsync(built, _oauth, _state.Resolver(TypedSecrets()),
                RememberRotatedToken, CancellationToken.None);
            SetStatus(health.Healthy ? StatusKind.Success : StatusKind.Error, Ui.Message(health.Message));
            return;
        }

        var result = await TargetTools.TestAsync(built, _state.Resolver(TypedSecrets()), CancellationToken.None);
        SetStatus(result.Healthy ? StatusKind.Success : StatusKind.Error,
            Ui.Message(result.Message));
    }, IsSftp && string.IsNullOrWhiteSpace(HostKeyFingerprint) ? Ui.Get("TargetDialog_ReadingHostKey") : Ui.Get("TargetDialog_Testing"));

    /// <summary>
    /// Keeps a refresh token the drive rotated during a test, so the save
    /// stores the new one.
    /// </summary>
    private void RememberRotatedToken(string name, Secret value)
    {
        // Only a rotation of the token this dialog would save is kept; a callback for any other
        // secret name leaves the pending token alone.
        if (!string.Equals(name, Build().RefreshTokenSecretName, StringComparison.Ordinal))
        {
            return;
        }

        _refreshToken = value.Reveal();
        HasNewRefreshToken = true;
    }

    /// <summary>
    /// Runs provider-specific browser OAuth without storing a refresh token automatically.
    /// The returned credential remains in memory until the dialog is saved.
    /// </summary>
    [RelayCommand]
    private async Task SignInAsync()
    {
        if (!IsDrive)
        {
            return;
        }

        // Options are built once before the flow, so edits made while the browser is open do not
        // change the provider, client or target id used.
        var options = Build();
        var provider = DriveTargetSettings.ProviderFor(options);
        using var cts = new CancellationTokenSource();
        // Kept in a field so CancelSignIn can reach it; the finally below clears it before the
        // using disposes the source.
        _signInCts = cts;
        try
        {
            await RunAsync(async () =>
            {
                var clientId = DriveTargetSettings.EffectiveClientId(
                    options, BackupTargets.DriveSettings(_oauth, static (_, _) => { }));
                // No client ID from the target or the machine settings means the machine is not
                // set up for this drive; the same text the combo shows is reported.
                if (clientId is null)
                {
                    SetStatus(StatusKind.Error, NotConfiguredText(Type));
                    return;
                }

                // Google desktop sign-in requires the OAuth client secret in addition to the client ID.
                var clientSecretName = !string.IsNullOrWhiteSpace(options.ClientSecretSecretName)
                    ? options.ClientSecretSecretName
                    : IsGoogleDrive && string.IsNullOrWhiteSpace(options.ClientId)
                        ? _oauth.Google.ClientSecretSecretName
                        : null;
                var clientSecret = string.IsNullOrWhiteSpace(clientSecretName)
                    ? null
                    : _state.Vault.Get(clientSecretName.Trim());

                try
                {
                    // The kit lives only for this one sign-in and is disposed when it ends,
                    // whether it succeeds, fails or is cancelled.
                    using var kit = SignInFactory();
                    var tokens = await kit.Flow.SignInAsync(new OAuthClient(provider, clientId, clientSecret),
                        options.Id, cts.Token);
                    _refreshToken = tokens.RefreshToken.Reveal();
                }
                catch (OperationCanceledException)
                {
                    // Cancellation leaves HasNewRefreshToken and the previous state as they were;
                    // any other failure passes on to RunAsync.
                    SetStatus(StatusKind.Warning, Ui.Get("TargetDialog_SignInCancelled"));
                    return;
                }

                // Set only after the token is held, so SignedIn never claims a sign-in whose token
                // is missing.
                HasNewRefreshToken = true;
                SetStatus(StatusKind.Success, Ui.Get("TargetDialog_SignedIn"));
            }, Ui.Format("TargetDialog_SignInWaiting", provider.Name));
        }
        finally
        {
            _signInCts = null;
        }
    }

    /// <summary>Cancels a running sign-in; no effect while one is not running.</summary>
    [RelayCommand]
    public void CancelSignIn() => _signInCts?.Cancel();

    /// <summary>
    /// Shows a discovered key and waits for trust. Discovery never saves the
    /// target: the key is accepted only by <c>TrustHostKey</c>.
    /// </summary>
    internal void OfferHostKey(HostKeyInfo key)
    {
        PendingFingerprint = key.FingerprintSha256;
        // Shows the SHA-256 fingerprint that will be trusted, so what the user confirms is exactly
        // what is written to HostKeyFingerprint.
        PendingHostKeyText = Ui.Format("TargetDialog_HostKeyFound", key.Algorithm, key.FingerprintSha256);
        OnPropertyChanged(nameof(HasPendingHostKey));
        SetStatus(StatusKind.Warning, PendingHostKeyText);
    }

    /// <summary>Accepts the key Test discovered, so the next test can judge the host.</summary>
    [RelayCommand]
    private void TrustHostKey()
    {
        // Nothing to accept unless a Test discovery is waiting.
        if (PendingFingerprint is null)
        {
            return;
        }

        // Only fills the field; the save writes it to the config, and a later host or port change
        // clears it again.
        HostKeyFingerprint = PendingFingerprint;
        PendingFingerprint = null;
        PendingHostKeyText = string.Empty;
        OnPropertyChanged(nameof(HasPendingHostKey));
        SetStatus(StatusKind.Success, Ui.Get("TargetDialog_HostKeyTrusted"));
    }

    /// <summary>The common folder chooser for the path box.</summary>
    [RelayCommand]
    private void Browse()
    {
        var dialog = new OpenFolderDialog { Title = Ui.Get("TargetDialog_BrowseTitle") };
        if (dialog.ShowDialog() == true)
        {
            Path = dialog.FolderName;
        }
    }

    /// <summary>Chooses a private key file for SFTP key-based connection.</summary>
    [RelayCommand]
    private void BrowseKey()
    {
        var dialog = new OpenFileDialog { Title = Ui.Get("TargetDialog_BrowseKeyTitle"), CheckFileExists = true };
        if (dialog.ShowDialog() == true)
        {
            PrivateKeyPath = dialog.FileName;
        }
    }

    /// <summary>The folder a drive target is proposed when the type becomes a drive.</summary>
    private const string DriveDefaultFolder = "VelleTor";

    /// <summary>
    /// Re-aims the path at the new kind of target: arriving at a drive type
    /// proposes a folder, and leaving a drive type for the rest clears that
    /// path again.
    /// </summary>
    partial void OnTypeChanged(TargetType oldValue, TargetType newValue)
    {
        // The constructor's Type assignment must not overwrite the loaded path or forget the
        // loaded sign-in.
        if (!_initialized)
        {
            return;
        }

        // Only a move into or out of the drive family touches the path; a switch between drives
        // keeps the folder the user typed.
        if (IsDrive && !BackupTargets.IsDrive(oldValue))
        {
            Path = DriveDefaultFolder;
        }
        else if (BackupTargets.IsDrive(oldValue) && !IsDrive)
        {
            Path = string.Empty;
        }

        // Leaving a drive type, directly or through another type, would otherwise
        // save the first one's token under the second type: Build keeps the name the
        // opened target named and decides by "IsDrive && SignedIn" alone.
        if (BackupTargets.IsDrive(oldValue) && oldValue != newValue)
        {
            ForgetSignIn();
        }
    }
}
