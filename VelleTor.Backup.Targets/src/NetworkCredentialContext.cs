using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using VelleTor.Core.Security;

namespace VelleTor.Backup.Targets;

/// <summary>
/// File access with the credentials of a share's own account. The logon is a
/// <c>LOGON32_LOGON_NEW_CREDENTIALS</c> one: the process keeps its local identity and presents
/// the given user and password only to the network, so a wrong password shows on first access
/// (error 1326) rather than here.
/// </summary>
public sealed class NetworkCredentialContext : IFileAccessContext
{
    private const int Logon32LogonNewCredentials = 9;
    private const int Logon32ProviderWinnt50 = 3;

    private readonly SafeAccessTokenHandle _token;

    private NetworkCredentialContext(string accountName, SafeAccessTokenHandle token)
    {
        AccountName = accountName;
        _token = token;
    }

    /// <inheritdoc/>
    public string AccountName { get; }

    /// <summary>
    /// Logs on as <paramref name="userName"/> (<c>DOMAIN\user</c>, <c>user@domain</c> or a bare
    /// name) for the share at <paramref name="path"/>.
    /// </summary>
    public static IFileAccessContext LogOn(string userName, Secret password, string targetId, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userName);
        ArgumentNullException.ThrowIfNull(password);
        var account = userName.Trim();
        var cut = account.IndexOf('\\');
        string? domain = cut > 0 ? account[..cut] : null;
        var user = cut > 0 ? account[(cut + 1)..] : account;
        if (!LogonUser(user, domain, password.Reveal(), Logon32LogonNewCredentials, Logon32ProviderWinnt50, out var token))
        {
            var code = Marshal.GetLastPInvokeError();
            token.Dispose();
            throw FileSystemErrors.MapWin32(code, targetId, path, account,
                $"Target '{targetId}' ({path}): logon as '{account}' failed with Win32 error {code}.");
        }

        return new NetworkCredentialContext(account, token);
    }

    /// <inheritdoc/>
    public Task<T> RunAsync<T>(Func<Task<T>> action) =>
        OperatingSystem.IsWindows()
            ? WindowsIdentity.RunImpersonatedAsync(_token, action)
            : action();

    /// <inheritdoc/>
    public void Dispose() => _token.Dispose();

    [DllImport("advapi32.dll", EntryPoint = "LogonUserW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(string userName, string? domain, string password,
        int logonType, int logonProvider, out SafeAccessTokenHandle token);
}
