using System.Buffers.Text;
using System.Text;
using VelleTor.Core;
using VelleTor.Core.Licensing;

namespace VelleTor.Tests.Core;

public sealed class LicenseKeyTests
{
    private static readonly string WellFormed = "SDL1."
        + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(
            "{\"license_id\":\"L1\",\"plan\":\"bundle\",\"expires_at\":\"2099-01-01T00:00:00Z\"}"))
        + "." + Base64Url.EncodeToString(new byte[64]);

    [Theory]
    [InlineData("XYZ1.e30.AAAA", LicenseKeyFailure.Format)]
    [InlineData("SDL1.@@@.AAAA", LicenseKeyFailure.Base64)]
    public void Verify_RefusesMalformedKeys(string key, LicenseKeyFailure failure)
    {
        var result = new LicenseKeyVerifier(LicenseKeys.Trusted(null)).Verify(key);

        Assert.Null(result.Payload);
        Assert.Equal(failure, result.Failure);
    }

    [Fact]
    public void Activate_UnsignedKey_IsRefusedAndNothingIsSaved()
    {
        using var folder = new CoreTestFolder();
        var service = new LicenseService(folder.File("license.json"), new LicenseKeyVerifier(LicenseKeys.Trusted(null)));

        Assert.Equal(LicenseKeyFailure.Signature, new LicenseKeyVerifier(LicenseKeys.Trusted(null)).Verify(WellFormed).Failure);
        var error = Assert.Throws<SdlException>(() => service.Activate(WellFormed));

        Assert.Equal("LIC-1001", error.UserMessage.Code);
        Assert.False(File.Exists(service.FilePath));
        Assert.Equal(PlanType.Free, service.Current.Plan);
    }
}
