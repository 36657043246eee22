using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelleTor.Core.Localization;

namespace VelleTor.Core.Security;

/// <summary>
/// Named secrets in one file (<c>secrets.dat</c>): a JSON object of name → value, protected as a
/// whole with <see cref="ProtectedData"/> in the scope the caller chose. The file is read on every
/// call, so a change made by another process is seen at once; nothing is cached.
/// </summary>
public sealed class SecretVault
{
    private static readonly byte[] Entropy = "VelleTor.SecretVault"u8.ToArray();

    private readonly string _path;
    private readonly DataProtectionScope _scope;
    private readonly Lock _gate = new();

    public SecretVault(string path, DataProtectionScope scope)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
        _scope = scope;
    }

    /// <summary>The names of all stored secrets.</summary>
    /// <exception cref="SdlException">CORE-1004: the file cannot be read or decrypted.</exception>
    public IReadOnlyCollection<string> Names
    {
        get
        {
            lock (_gate)
            {
                return Read().Keys.ToList();
            }
        }
    }

    /// <summary>The secret stored under <paramref name="name"/>.</summary>
    /// <exception cref="SdlException">CORE-1005: no such secret; CORE-1004: the file is unreadable.</exception>
    public Secret Get(string name)
    {
        return TryGet(name, out var secret)
            ? secret
            : throw new SdlException(new LocalizedMessage(CoreCodes.SecretMissing, name),
                $"Secret '{name}' is not in {_path}.");
    }

    /// <summary>The secret stored under <paramref name="name"/>, if any.</summary>
    /// <exception cref="SdlException">CORE-1004: the file is unreadable.</exception>
    public bool TryGet(string name, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Secret? secret)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        lock (_gate)
        {
            secret = Read().TryGetValue(name, out var value) ? new Secret(value) : null;
        }
        return secret is not null;
    }

    /// <summary>Stores or replaces a secret.</summary>
    public void Set(string name, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(value);
        lock (_gate)
        {
            var secrets = Read();
            secrets[name] = value;
            Write(secrets);
        }
        SecretRedactor.Register(value);
    }

    /// <summary>Removes a secret; false when there was none of that name.</summary>
    public bool Remove(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        lock (_gate)
        {
            var secrets = Read();
            if (!secrets.Remove(name))
                return false;
            Write(secrets);
            return true;
        }
    }

    private Dictionary<string, string> Read()
    {
        // A vault that was never written holds nothing.
        if (!File.Exists(_path))
            return new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, _scope);
            var secrets = JsonSerializer.Deserialize<Dictionary<string, string>>(plain)
                          ?? throw new JsonException("The secret store holds no object.");
            return new Dictionary<string, string>(secrets, StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException
                                       or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            throw new SdlException(new LocalizedMessage(CoreCodes.SecretStoreUnreadable, _path),
                $"The secret store {_path} cannot be read: {ex.GetType().Name}: {SecretRedactor.Redact(ex.Message)}", ex);
        }
    }

    private void Write(Dictionary<string, string> secrets)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(secrets);
        AtomicFile.WriteAllBytes(_path, ProtectedData.Protect(plain, Entropy, _scope));
    }
}
