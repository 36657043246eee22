namespace VelleTor.Core.Licensing;

/// <summary>
/// The public keys a long licence key must be signed with. This code base holds no built-in key,
/// so <see cref="BuiltIn"/> is empty, and no build trusts a key that the configuration lists.
/// </summary>
public static class LicenseKeys
{
    /// <summary>The built-in keys (base64 SubjectPublicKeyInfo, ECDSA P-256): none.</summary>
    private static readonly string[] BuiltIn = [];

    /// <summary>Whether this is a debug build.</summary>
    public static bool IsDebugBuild =>
#if DEBUG
        true;
#else
        false;
#endif

    /// <summary>The built-in keys in every build: <paramref name="devKeys"/> adds none.</summary>
    public static IReadOnlyList<string> Trusted(List<string>? devKeys) => BuiltIn;
}
