/*
 * Checks that LicenseKeyVerifier rejects keys with a wrong prefix or bad Base64. Also checks that
 * LicenseService refuses a key signed by a key listed under devPublicKeys in config, writing no
 * licence file and keeping the Free plan.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using VelleTor.Core;
using VelleTor.Core.Config;
using VelleTor.Core.Licensing;

namespace VelleTor.Tests.Core;

public sealed class LicenseKeyTests
{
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
    public void Activate_KeySignedByAConfiguredDevKey_IsRefusedAndThePlanStaysFree()
    {
        using var folder = new CoreTestFolder();
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        File.WriteAllText(folder.File("config.json"),
            "{\"license\":{\"devPublicKeys\":[\"" + Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()) + "\"]}}");
        var payload = Encoding.UTF8.GetBytes(
            "{\"license_id\":\"L1\",\"plan\":\"bundle\",\"modules\":[\"backup\",\"analysis\"],\"expires_at\":\"2099-01-01T00:00:00Z\"}");
        // The key is SDL1, the Base64Url payload and the Base64Url ECDSA P-256/SHA-256 signature
        // over that payload, joined by dots.
        var key = "SDL1." + Base64Url.EncodeToString(payload) + "."
            + Base64Url.EncodeToString(ecdsa.SignData(payload, HashAlgorithmName.SHA256));
        var service = LicenseService.Create(new AgentPaths(folder.Root));

        var error = Assert.Throws<SdlException>(() => service.Activate(key));

        // LIC-1001 with no licence file on disk shows the key is refused before anything is
        // stored.
        Assert.Equal("LIC-1001", error.UserMessage.Code);
        Assert.False(File.Exists(service.FilePath));
        Assert.Equal(PlanType.Free, service.Current.Plan);
    }
}
