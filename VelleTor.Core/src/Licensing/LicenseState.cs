/*
 * Describes a license's plan, enabled modules, expiry and verification details, with defaults that
 * describe a free license, and answers per-module access checks.
 */
namespace VelleTor.Core.Licensing;

public sealed record LicenseState
{
    public static LicenseState Free { get; } = new();

    public PlanType Plan { get; init; } = PlanType.Free;
    public IReadOnlyList<string> Modules { get; init; } = Array.Empty<string>();
    public DateTimeOffset? ExpiresAt { get; init; }
    public LicenseSource Source { get; init; } = LicenseSource.None;
    public DateTimeOffset? LastVerifiedAt { get; init; }
    public LicenseStatus Status { get; init; } = LicenseStatus.Free;
    public DateTimeOffset? GraceEndsAt { get; init; }
    public string? LicenseId { get; init; }

    /// <summary>
    /// A module counts only on a non-free plan, so a Free plan ignores any listed modules; matching
    /// ignores case, so "Export" matches "export".
    /// </summary>
    public bool HasModule(string moduleId)
        => Plan != PlanType.Free && Modules.Any(m => string.Equals(m, moduleId, StringComparison.OrdinalIgnoreCase));

    public bool FreeLimitsApply(string moduleId) => !HasModule(moduleId);
}
