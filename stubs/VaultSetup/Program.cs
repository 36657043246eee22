// STAND-IN for the desktop's setup (006), which keeps the SQL password, the master key and the
// target passwords in the data root's secrets.dat: the WPF desktop cannot run here. It writes those
// secrets through Core's SecretVault, as the desktop does.
// Usage: VaultSetup ROOT NAME VALUE [NAME VALUE ...]
using System.Security.Cryptography;
using VelleTor.Core.Config;
using VelleTor.Core.Security;

if (args.Length < 3 || args.Length % 2 == 0)
{
    Console.Error.WriteLine("usage: VaultSetup ROOT NAME VALUE [NAME VALUE ...]");
    return 2;
}

var vault = new SecretVault(new AgentPaths(Path.GetFullPath(args[0])).SecretsFile, DataProtectionScope.LocalMachine);
for (var i = 1; i < args.Length; i += 2)
    vault.Set(args[i], args[i + 1]);
Console.WriteLine(string.Join(", ", vault.Names));
return 0;
