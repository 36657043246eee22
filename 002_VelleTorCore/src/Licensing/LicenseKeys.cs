namespace VelleTor.Core.Licensing;

/// <summary>
/// The public keys a long licence key must be signed with. This code base holds no built-in key,
/// so <see cref="BuiltIn"/> is empty.
/// </summary>
public static class LicenseKeys
{
    /// <summary>The built-in keys (base64 SubjectPublicKeyInfo, ECDSA P-256): none.</summary>
    private static readonly string[] BuiltIn = [];

    /// <summary>Whether this is a debug build; only then are configured development keys honoured.</summary>
    public static bool IsDebugBuild =>
#if DEBUG
        true;
#else
        false;
#endif

    /// <summary>The built-in keys, plus <paramref name="devKeys"/> in a debug build.</summary>
    public static IReadOnlyList<string> Trusted(List<string>? devKeys)
    {
        if (!IsDebugBuild || devKeys is null)
            return BuiltIn;
        return [.. BuiltIn, .. devKeys.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim())];
    }
}
