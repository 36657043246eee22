/*
 * Checks backup target configurations and collects the problems as localized messages rather than
 * throwing. ValidateAll walks a list, reporting missing ids, case-insensitively duplicate ids and
 * the case where no target is enabled, and hands each target that has an id to Validate. Validate
 * checks the id format, then dispatches on Type to one per-backend checker that appends to the
 * shared error list. Warnings is kept separate, so a target that draws a warning still passes
 * Validate.
 */
using System.Buffers;
using System.Globalization;
using System.Text.RegularExpressions;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Targets;

/// <summary>Strict validation and warnings for one or multiple target configs.</summary>
public static partial class TargetOptionsValidator
{
    public static IReadOnlyList<LocalizedMessage> ValidateAll(IReadOnlyList<TargetOptions> targets)
    {
        ArgumentNullException.ThrowIfNull(targets);

        List<LocalizedMessage> errors = [];
        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < targets.Count; i++)
        {
            // A null entry is reported by its 1-based position (index 2 gives "3") and is skipped
            // entirely.
            TargetOptions? target = targets[i];
            if (target is null)
            {
                errors.Add(new(TargetsMessages.IdMissing, (i + 1).ToString(CultureInfo.InvariantCulture)));
                continue;
            }

            if (string.IsNullOrWhiteSpace(target.Id))
            {
                errors.Add(new(TargetsMessages.IdMissing, (i + 1).ToString(CultureInfo.InvariantCulture)));
            }
            else if (!ids.Add(target.Id))
            {
                errors.Add(new(TargetsMessages.IdDuplicate, target.Id));
            }

            // Targets without an id skip Validate, which would otherwise add a second IdMissing
            // with the fixed position "1".
            if (!string.IsNullOrWhiteSpace(target.Id))
            {
                errors.AddRange(Validate(target));
            }
        }

        // This also fires for an empty list. An enabled target counts even when its id is missing
        // or it failed validation.
        if (!targets.Any(target => target is not null && target.Enabled))
        {
            errors.Add(new(TargetsMessages.NoTargetEnabled));
        }

        return errors;
    }

    /// <summary>Returns validation failures; warnings are deliberately omitted.</summary>
    public static IReadOnlyList<LocalizedMessage> Validate(TargetOptions target)
    {
        ArgumentNullException.ThrowIfNull(target);

        List<LocalizedMessage> errors = [];
        string id = target.Id ?? string.Empty;
        // The "?" placeholder stands in for a blank id in every message the backend checks add.
        if (string.IsNullOrWhiteSpace(id)) { errors.Add(new(TargetsMessages.IdMissing, "1")); id = "?"; }
        else if (!IdPattern().IsMatch(id)) { errors.Add(new(TargetsMessages.IdInvalid, id)); }

        switch (target.Type)
        {
            case TargetType.Local:
                ValidateLocal(target, id, errors);
                break;
            case TargetType.Unc:
                ValidateUnc(target, id, errors);
                break;
            case TargetType.S3:
                ValidateS3(target, id, errors);
                break;
            case TargetType.Ftp or TargetType.Ftps:
                ValidateFtp(target, id, errors);
                break;
            case TargetType.Sftp:
                ValidateSftp(target, id, errors);
                break;
            case TargetType.GoogleDrive or TargetType.OneDrive:
                ValidateDrive(target, id, errors);
                break;
            default:
                // Reached for enum values outside the listed cases, which are reported by their
                // ToString name.
                errors.Add(new(TargetsMessages.TypeUnsupported, id, target.Type.ToString()));
                break;
        }

        return errors;
    }

    /// <summary>Returns normative warnings that do not invalidate an otherwise valid target.</summary>
    public static IReadOnlyList<LocalizedMessage> Warnings(TargetOptions target)
    {
        ArgumentNullException.ThrowIfNull(target);

        List<LocalizedMessage> warnings = [];
        // Only plain FTP draws a warning. The warning is never part of Validate, so callers must
        // ask for it separately.
        if (target.Type == TargetType.Ftp)
        {
            warnings.Add(new(
                TargetsMessages.PlainFtpWarning,
                string.IsNullOrWhiteSpace(target.Id) ? "?" : target.Id));
        }

        return warnings;
    }

    private static void ValidateRemoteCommon(
        TargetOptions target,
        string id,
        List<LocalizedMessage> errors)
    {
        // Shared by the FTP, FTPS and SFTP checks. A null Port is accepted because EffectivePort
        // then supplies the protocol default.
        if (!RemoteSupport.IsValidHost(target.Host))
            errors.Add(new(TargetsMessages.HostInvalid, id, target.Host ?? string.Empty));
        if (target.Port is { } port && port is < 1 or > 65535)
            errors.Add(new(TargetsMessages.PortInvalid, id, port.ToString(
                CultureInfo.InvariantCulture)));
        if (!RemoteFolderTarget.IsValidFolder(target.Path))
            errors.Add(new(TargetsMessages.RemoteFolderInvalid, id, target.Path ?? string.Empty));
    }

    private static void ValidateFtp(TargetOptions target, string id, List<LocalizedMessage> errors)
    {
        ValidateRemoteCommon(target, id, errors);
        if (string.IsNullOrWhiteSpace(target.UserName) ||
            string.IsNullOrWhiteSpace(target.PasswordSecretName))
            errors.Add(new(TargetsMessages.RemoteCredentialsMissing, id));

        FtpTlsMode? tlsMode = target.TlsMode;
        // FTP allows only an unset or None mode; FTPS allows unset, Explicit or Implicit. tlsMode
        // is non-null whenever this error fires, so the message carries its name.
        if (target.Type == TargetType.Ftp
            ? tlsMode is not (null or FtpTlsMode.None)
            : tlsMode is not (null or FtpTlsMode.Explicit or FtpTlsMode.Implicit))
            errors.Add(new(TargetsMessages.TlsModeInvalid, id, tlsMode.ToString() ?? string.Empty));

        // A thumbprint is an error on any non-FTPS target, and on FTPS when it does not normalize.
        if (!string.IsNullOrWhiteSpace(target.TlsCertificateThumbprint) &&
            (target.Type != TargetType.Ftps ||
             RemoteSupport.NormalizeThumbprint(target.TlsCertificateThumbprint) is null))
            errors.Add(new(TargetsMessages.ThumbprintInvalid, id));
    }

    private static void ValidateDrive(TargetOptions target, string id, List<LocalizedMessage> errors)
    {
        if (!DriveFolder.IsValid(target.Path))
            errors.Add(new(TargetsMessages.DriveFolderInvalid, id, target.Path ?? string.Empty));
        // A drive target needs a stored refresh token; the message names the provider to sign in
        // with.
        if (string.IsNullOrWhiteSpace(target.RefreshTokenSecretName))
            errors.Add(new(TargetsMessages.DriveSignInMissing, id,
                target.Type == TargetType.GoogleDrive ? OAuthProvider.Google.Name
                : OAuthProvider.Microsoft(false).Name));
    }

    private static void ValidateSftp(TargetOptions target, string id, List<LocalizedMessage> errors)
    {
        ValidateRemoteCommon(target, id, errors);
        bool hasPassword = !string.IsNullOrWhiteSpace(target.PasswordSecretName);
        bool hasKey = !string.IsNullOrWhiteSpace(target.PrivateKeyPath);
        // A user name is required, plus at least one of a password or a private key; both may be
        // set.
        if (string.IsNullOrWhiteSpace(target.UserName) || (!hasPassword && !hasKey))
            errors.Add(new(TargetsMessages.RemoteCredentialsMissing, id));
        // The key path must be absolute after trimming and free of the chars < > " | ? *.
        if (hasKey &&
            (!Path.IsPathFullyQualified(target.PrivateKeyPath!.Trim()) ||
             target.PrivateKeyPath!.AsSpan().IndexOfAny(InvalidPathChars) >= 0))
            errors.Add(new(TargetsMessages.PrivateKeyPathInvalid, id, target.PrivateKeyPath));

        // A host key fingerprint is required, and it must also normalize.
        if (string.IsNullOrWhiteSpace(target.HostKeyFingerprint))
            errors.Add(new(TargetsMessages.HostKeyMissing, id));
        else if (RemoteSupport.NormalizeFingerprint(target.HostKeyFingerprint) is null)
            errors.Add(new(TargetsMessages.HostKeyInvalid, id));
    }

    private static void ValidateLocal(
        TargetOptions target,
        string id,
        List<LocalizedMessage> errors)
    {
        if (string.IsNullOrWhiteSpace(target.Path))
        {
            errors.Add(new(TargetsMessages.PathMissing, id));
            return;
        }

        string path = target.Path.Trim();
        // Rejects UNC-like paths that start with two slashes of either kind, relative paths,
        // invalid chars, and any colon at index 2 or later, so only a drive-letter colon survives.
        // "C:\Backups" passes; "C:\Backups:x" fails on its colon at index 10.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) ||
            path.StartsWith("//", StringComparison.Ordinal) ||
            !Path.IsPathFullyQualified(path) ||
            path.AsSpan().IndexOfAny(InvalidPathChars) >= 0 ||
            path.IndexOf(':', 2) >= 0)
        {
            errors.Add(new(TargetsMessages.LocalPathInvalid, id, target.Path));
        }
    }

    private static void ValidateUnc(
        TargetOptions target,
        string id,
        List<LocalizedMessage> errors)
    {
        // The path and the credentials are checked independently, so both errors can appear.
        if (string.IsNullOrWhiteSpace(target.Path))
            errors.Add(new(TargetsMessages.PathMissing, id));
        else if (!UncPattern().IsMatch(target.Path.Trim()))
            errors.Add(new(TargetsMessages.UncPathInvalid, id, target.Path));

        // User name and password secret go together: both set or both blank. Either one alone is
        // incomplete.
        if (string.IsNullOrWhiteSpace(target.UserName) !=
            string.IsNullOrWhiteSpace(target.PasswordSecretName))
            errors.Add(new(TargetsMessages.UncCredentialsIncomplete, id));
    }

    private static void ValidateS3(
        TargetOptions target,
        string id,
        List<LocalizedMessage> errors)
    {
        // BucketPattern allows 2 to 255 chars, starting with a letter or digit.
        if (string.IsNullOrWhiteSpace(target.Bucket) || !BucketPattern().IsMatch(target.Bucket))
            errors.Add(new(TargetsMessages.BucketInvalid, id, target.Bucket ?? string.Empty));

        if (!string.IsNullOrWhiteSpace(target.Endpoint))
        {
            // The endpoint must be an absolute http or https URI with no user info, query or
            // fragment; a path is allowed.
            if (!Uri.TryCreate(target.Endpoint.Trim(), UriKind.Absolute, out Uri? endpoint) ||
                (endpoint.Scheme != Uri.UriSchemeHttps && endpoint.Scheme != Uri.UriSchemeHttp) ||
                !string.IsNullOrEmpty(endpoint.UserInfo) ||
                !string.IsNullOrEmpty(endpoint.Query) ||
                !string.IsNullOrEmpty(endpoint.Fragment))
            {
                // User info may hold credentials, so the message shows "***" in place of the
                // endpoint whenever user info was parsed.
                string reported = endpoint is not null && !string.IsNullOrEmpty(endpoint.UserInfo)
                    ? "***" : target.Endpoint;
                errors.Add(new(TargetsMessages.EndpointInvalid, id, reported));
            }
        }
        else if (string.IsNullOrWhiteSpace(target.Region))
        {
            // Region is required only when there is no custom endpoint; with one, any region value
            // is accepted.
            errors.Add(new(TargetsMessages.RegionMissing, id));
        }

        if (string.IsNullOrWhiteSpace(target.AccessKeyId) ||
            string.IsNullOrWhiteSpace(target.SecretKeySecretName))
        {
            errors.Add(new(TargetsMessages.S3KeysMissing, id));
        }

        // The bounds are inclusive: 5 and 5120 pass, 4 and 5121 fail.
        if (target.PartSizeMiB is < TargetOptions.MinPartSizeMiB or > TargetOptions.MaxPartSizeMiB)
        {
            errors.Add(new(
                TargetsMessages.PartSizeInvalid,
                id,
                TargetOptions.MinPartSizeMiB.ToString(CultureInfo.InvariantCulture),
                TargetOptions.MaxPartSizeMiB.ToString(CultureInfo.InvariantCulture)));
        }

        if (!string.IsNullOrEmpty(target.Prefix))
        {
            // Leading and trailing slashes are ignored, so "/a/b/" is fine and "/" alone passes.
            // Inner empty segments such as "a//b", and "." or ".." segments, fail.
            string[] segments = target.Prefix.Trim('/').Split('/');
            if (target.Prefix.Length > 512 ||
                target.Prefix.Contains('\\', StringComparison.Ordinal) ||
                target.Prefix.Any(char.IsControl) ||
                (target.Prefix.Trim('/').Length > 0 &&
                    segments.Any(s => s.Length == 0 || s is "." or "..")))
            {
                errors.Add(new(TargetsMessages.PrefixInvalid, id, target.Prefix));
            }
        }
    }

    [GeneratedRegex("^[A-Za-z0-9._-]{1,64}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();

    /// <summary>
    /// Matches \\server\share with optional deeper segments and one optional trailing backslash.
    /// The server name may not start with a dot, so "\\nas\backups\daily" passes and "\\.\pipe"
    /// fails.
    /// </summary>
    [GeneratedRegex(@"^\\\\[^\\/:*?""<>|.][^\\/:*?""<>|]*\\[^\\/:*?""<>|]+(\\[^\\/:*?""<>|]+)*\\?$", RegexOptions.CultureInvariant)]
    private static partial Regex UncPattern();

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{1,254}$", RegexOptions.CultureInvariant)]
    private static partial Regex BucketPattern();

    /// <summary>
    /// Shared by the local path check and the SFTP private key path check.
    /// </summary>
    private static readonly SearchValues<char> InvalidPathChars = SearchValues.Create("<>\"|?*");
}
