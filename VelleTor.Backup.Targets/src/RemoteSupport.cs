using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Targets;

/// <summary>
/// Support shared by the remote targets: host validation, identity-pin handling and the mapping
/// from a library-specific failure to the stable <see cref="TargetException"/>.
/// </summary>
internal static class RemoteSupport
{
    /// <summary>
    /// Accepts a host as a bare DNS host name or an IP literal (v4 or v6). Rejects scheme prefixes,
    /// paths, user-info and query strings — a host carrying any of those is almost certainly a
    /// mis-typed URL, and accepting it would let the remainder through to the connection unchecked.
    /// </summary>
    public static bool IsValidHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        // Surrounding whitespace is forgiven, but the length and character checks run on the
        // trimmed text.
        var trimmed = host.Trim();
        // 253 characters is the longest DNS name allowed, so anything longer is refused before any
        // parsing.
        return trimmed.Length <= 253
            && trimmed.All(c => !char.IsWhiteSpace(c) && !char.IsControl(c))
            && trimmed.IndexOfAny(['/', '\\', '@', '?', '#']) < 0
            && Uri.CheckHostName(trimmed)
                is UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6;
    }

    private const string Sha256Prefix = "SHA256:";

    /// <summary>
    /// Normalises a pinned SFTP host-key fingerprint in the form <c>SHA256:&lt;base64&gt;</c>,
    /// accepted with or without the prefix and with or without the base64 padding. Returns
    /// <see langword="null"/> when the text is not a fingerprint.
    /// </summary>
    public static string? NormalizeFingerprint(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var body = text.Trim();
        if (body.StartsWith(Sha256Prefix, StringComparison.OrdinalIgnoreCase))
        {
            // The prefix is matched case-insensitively but always re-emitted as upper-case
            // "SHA256:", so "sha256:abc..." and "SHA256:abc..." normalise alike.
            body = body[Sha256Prefix.Length..];
        }

        // Stripping padding makes padded and unpadded forms compare equal: 32 bytes in base64 is
        // 44 characters with one '=', 43 without.
        body = body.TrimEnd('=');
        // The body must be exactly 43 standard-alphabet characters. URL-safe base64 ('-' and '_')
        // is not accepted.
        return body.Length == 43 && body.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '/')
            ? Sha256Prefix + body
            : null;
    }

    /// <summary>
    /// Whether a presented fingerprint is the pinned one. An unrecognisable fingerprint on either
    /// side is a mismatch rather than falling back to anything, so an empty or mangled value can
    /// never open a connection.
    /// </summary>
    public static bool FingerprintMatches(string? expected, string? presented)
    {
        var expectedNormal = NormalizeFingerprint(expected);
        var presentedNormal = NormalizeFingerprint(presented);
        return expectedNormal is not null
            && presentedNormal is not null
            && string.Equals(expectedNormal, presentedNormal, StringComparison.Ordinal);
    }

    /// <summary>
    /// Normalises a pinned thumbprint: hex, any case, separators stripped, and only the two
    /// digests a certificate actually carries. Returns <see langword="null"/> when the text is
    /// not a thumbprint, so a pin that fails to parse rejects rather than degrading to no pin.
    /// </summary>
    public static string? NormalizeThumbprint(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Spaces, hyphens and colons are dropped, so "AB:CD:..." and "ab cd ..." both reduce to
        // "ABCD...". Any other separator leaves a non-hex character and the pin is refused.
        var hex = new string(text
            .Where(c => c is not (' ' or '-' or ':'))
            .ToArray())
            .ToUpperInvariant();

        // 20 bytes is SHA-1, 32 bytes is SHA-256. Anything else is not a thumbprint.
        return hex.Length is 40 or 64 && hex.All(char.IsAsciiHexDigit) ? hex : null;
    }

    /// <summary>
    /// The certificate's SHA-256 thumbprint as upper-case hex, the form operators read off a
    /// certificate viewer.
    /// </summary>
    public static string Sha256Thumbprint(X509Certificate certificate) =>
        Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));

    /// <summary>
    /// The certificate's SHA-1 thumbprint as upper-case hex, for pins given as 40 hex digits.
    /// </summary>
    public static string Sha1Thumbprint(X509Certificate certificate) =>
        Convert.ToHexString(SHA1.HashData(certificate.GetRawCertData()));

    /// <summary>
    /// Whether the presented leaf certificate is the pinned one, compared by thumbprint alone.
    /// A pin that does not parse is a mismatch: an empty or mangled pin must never be read as
    /// "no pin, so falling back to the trust store".
    /// </summary>
    public static bool ThumbprintMatches(string? pinned, X509Certificate certificate)
    {
        var expected = NormalizeThumbprint(pinned);
        if (expected is null)
        {
            return false;
        }

        // The pin's length picks the digest: 40 hex digits compare against SHA-1, 64 against
        // SHA-256. A pin is never checked against the other algorithm.
        var actual = expected.Length == 40
            ? Sha1Thumbprint(certificate)
            : Sha256Thumbprint(certificate);
        // Ordinal is enough because both sides are upper-case hex: the pin after ToUpperInvariant,
        // the actual value from Convert.ToHexString.
        return string.Equals(expected, actual, StringComparison.Ordinal);
    }

    /// <summary>
    /// The errors every target can raise regardless of its backend: a file that has gone away, or
    /// no network at all. Returns <see langword="null"/> for anything else so the caller's own
    /// mapping decides what a backend-specific failure is.
    /// </summary>
    public static TargetException? MapCommon(Exception exception, string targetId, string location,
        string detail) => exception switch
    {
        FileNotFoundException or DirectoryNotFoundException => new TargetException(
            new LocalizedMessage("TGT-2001", [targetId, location]), detail, false),

        // A timeout, a cancelled connection attempt and every socket-level refusal are the same
        // operator problem — the destination could not be reached — and are worth retrying.
        TimeoutException or OperationCanceledException or System.Net.Sockets.SocketException
            => new TargetException(
                new LocalizedMessage("TGT-2022", [targetId, location]),
                detail, true),

        _ => null,
    };

    /// <summary>
    /// The catch-all for a library failure no target expects. Everything still becomes the one
    /// stable exception type, so callers handle a single contract; the raw failure is
    /// what travels in the detail.
    /// </summary>
    public static TargetException Unexpected(Exception exception, string targetId, string detail) =>
        new(new LocalizedMessage("TGT-2017",
                [targetId, exception.GetType().Name]),
            detail, false);

    /// <summary>
    /// Where a remote file's parent directory is, given its POSIX path.
    /// </summary>
    public static string ParentOf(string path)
    {
        // Only '/' counts as a separator, since the path is POSIX. "a/b" gives "a", "/a" gives
        // "/", and "a" gives ".".
        var cut = path.LastIndexOf('/');
        return cut switch
        {
            < 0 => ".",
            0 => "/",
            _ => path[..cut],
        };
    }
}
