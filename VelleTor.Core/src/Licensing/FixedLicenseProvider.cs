/*
 * Holds one license state, given at construction and replaceable later through the settable
 * Current property.
 */
namespace VelleTor.Core.Licensing;

public sealed class FixedLicenseProvider : ILicenseProvider
{
    public FixedLicenseProvider(LicenseState state) => Current = state;
    public LicenseState Current { get; set; }
}
