/*
 * Checks the error codes that ConfigStore and SecretVault raise and that vault entries persist
 * encrypted on disk. Also checks how MessageCatalog renders a code that has no text. Each test
 * works in its own CoreTestFolder, so files never carry over between tests.
 */
using System.Security.Cryptography;
using VelleTor.Core;
using VelleTor.Core.Config;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;

namespace VelleTor.Tests.Core;

public sealed class ConfigAndVaultTests
{
    /// <summary>
    /// Null content means no file is written, so CORE-1001 is the missing-file case; the truncated
    /// JSON gives CORE-1002, and schemaVersion 99 gives CORE-1003.
    /// </summary>
    [Theory]
    [InlineData(null, "CORE-1001")]
    [InlineData("{ \"language\": ", "CORE-1002")]
    [InlineData("{ \"schemaVersion\": 99 }", "CORE-1003")]
    public void ConfigStore_Load_RefusesMissingBrokenAndNewerFiles(string? content, string code)
    {
        using var folder = new CoreTestFolder();
        var path = folder.File("config.json");
        if (content is not null)
            File.WriteAllText(path, content);

        var error = Assert.Throws<SdlException>(() => new ConfigStore(path).Load());

        Assert.Equal(code, error.UserMessage.Code);
    }

    [Fact]
    public void SecretVault_KeepsSecretsEncryptedAcrossInstances()
    {
        using var folder = new CoreTestFolder();
        var path = folder.File("secrets.dat");
        new SecretVault(path, DataProtectionScope.LocalMachine).Set("smtp.password", "pa55-w0rd!");

        // A second instance over the same file shows the secret is read back from disk, not from
        // the first instance's memory.
        var vault = new SecretVault(path, DataProtectionScope.LocalMachine);

        Assert.Equal("pa55-w0rd!", vault.Get("smtp.password").Reveal());
        Assert.Equal(["smtp.password"], vault.Names);
        // Decoding the raw file as UTF-8 and finding no plain password shows the value is not
        // stored as readable text.
        Assert.DoesNotContain("pa55-w0rd!", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        Assert.True(vault.Remove("smtp.password"));
        Assert.Equal("CORE-1005", Assert.Throws<SdlException>(() => vault.Get("smtp.password")).UserMessage.Code);
    }

    [Fact]
    public void SecretVault_UnreadableFile_IsCore1004()
    {
        using var folder = new CoreTestFolder();
        var path = folder.File("secrets.dat");
        // 64 random bytes are not data the vault wrote, so reading Names must fail with CORE-1004
        // rather than return an empty list.
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(64));

        var error = Assert.Throws<SdlException>(() => new SecretVault(path, DataProtectionScope.LocalMachine).Names);

        Assert.Equal("CORE-1004", error.UserMessage.Code);
    }

    [Fact]
    public void MessageCatalog_CodeWithoutText_ShowsCodeAndArgs()
    {
        var message = new LocalizedMessage("CORE-1001", "C:\\config.json");

        var text = new MessageCatalog().Format(message, MessageCatalog.DefaultCulture);

        Assert.Equal(message.ToString(), text);
        Assert.Contains("CORE-1001", text);
        Assert.Contains("C:\\config.json", text);
    }
}
