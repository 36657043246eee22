using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelleTor.Core.Licensing;

/// <summary>
/// Checks a long licence key, <c>SDL1.&lt;payload&gt;.&lt;signature&gt;</c> (both parts base64url):
/// the shape, the encoding, an ECDSA P-256 / SHA-256 signature over the payload bytes by one of
/// the trusted keys, and the payload (JSON: <c>license_id</c>, <c>server_ids</c>, <c>plan</c>,
/// <c>modules</c>, <c>expires_at</c>). With no trusted key, no key passes.
/// </summary>
public sealed class LicenseKeyVerifier
{
    public const string Prefix = "SDL1";

    private readonly IReadOnlyList<string> _trusted;

    /// <param name="trustedKeys">Base64 SubjectPublicKeyInfo of each accepted signing key.</param>
    public LicenseKeyVerifier(IEnumerable<string> trustedKeys)
    {
        ArgumentNullException.ThrowIfNull(trustedKeys);
        _trusted = trustedKeys.ToList();
    }

    /// <summary>The first characters of a key, safe to log and show.</summary>
    public static string Preview(string? key)
    {
        var trimmed = key?.Trim() ?? string.Empty;
        return trimmed.Length <= 8 ? trimmed : trimmed[..8];
    }

    public LicenseKeyResult Verify(string? key)
    {
        var parts = key?.Trim().Split('.') ?? [];
        if (parts.Length != 3 || parts[0] != Prefix || parts[1].Length == 0 || parts[2].Length == 0)
            return LicenseKeyResult.Refused(LicenseKeyFailure.Format);

        byte[] payload, signature;
        try
        {
            payload = Base64Url.DecodeFromChars(parts[1]);
            signature = Base64Url.DecodeFromChars(parts[2]);
        }
        catch (FormatException)
        {
            return LicenseKeyResult.Refused(LicenseKeyFailure.Base64);
        }

        if (!_trusted.Any(k => SignedBy(k, payload, signature)))
            return LicenseKeyResult.Refused(LicenseKeyFailure.Signature);

        return ReadPayload(payload) is { } read
            ? LicenseKeyResult.Valid(read)
            : LicenseKeyResult.Refused(LicenseKeyFailure.Payload);
    }

    private static bool SignedBy(string publicKey, byte[] payload, byte[] signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // A trusted entry that is no usable key verifies nothing.
            return false;
        }
    }

    private static LicenseKeyPayload? ReadPayload(byte[] bytes)
    {
        try
        {
            if (JsonNode.Parse(bytes) is not JsonObject json)
                return null;
            var licenseId = Text(json["license_id"]);
            var expires = Text(json["expires_at"]);
            if (string.IsNullOrWhiteSpace(licenseId)
                || !PlanCodes.TryParse(Text(json["plan"]), out var plan)
                || !DateTimeOffset.TryParse(expires, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var expiresAt))
                return null;
            return new LicenseKeyPayload(licenseId, List(json["server_ids"]), plan, List(json["modules"]), expiresAt);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    private static IReadOnlyList<string> List(JsonNode? node) =>
        node is JsonArray array ? array.Select(Text).OfType<string>().ToList() : [];
}
