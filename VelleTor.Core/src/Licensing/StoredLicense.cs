using System.Text.Json;

namespace VelleTor.Core.Licensing;

/// <summary>The un-sealed inside of a licensing file; nobody outside the assembly
/// holds one.</summary>
internal sealed class StoredLicense
{
    public LicenseSource Source { get; set; }

    public string? Key { get; set; }

    public string? Plan { get; set; }

    /// <summary>
    /// Defaults to an empty list, so a file without the field reads as no modules rather than null.
    /// </summary>
    public List<string> Modules { get; set; } = new();

    public DateTimeOffset? ExpiresAt { get; set; }

    public DateTimeOffset? LastVerifiedAt { get; set; }
}
