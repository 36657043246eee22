using System.IO;
using System.Security;
using Microsoft.Win32;

namespace VelleTor.Backup.Sql;

/// <summary>
/// One SQL Server instance discovered on the local machine (the desktop form lists local
/// instances so the operator does not type `.\SQLEXPRESS`). Immutable.
/// </summary>
/// <param name="InstanceName">Registry instance name: MSSQLSERVER for the default instance, the
/// instance name otherwise.</param>
/// <param name="Server">Server spec ready for <see cref="SqlTarget.Server"/>: `localhost` or
/// `localhost\NAME`.</param>
public sealed record LocalSqlInstance(string InstanceName, string Server)
{
    /// <summary>True for the default instance (MSSQLSERVER): it is just `localhost`.</summary>
    public bool IsDefaultInstance => string.Equals(InstanceName, LocalInstanceDiscovery.DefaultInstanceName, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Local SQL Server instance discovery: reads the well-known Instance Names registry subkey,
/// which carries every installed instance. Best-effort and fail-soft: a registry without SQL
/// Server, or access denial, yields an empty list — the form falls back to manual entry.
/// </summary>
public static class LocalInstanceDiscovery
{
    /// <summary>Name of the default instance (MSSQLSERVER).</summary>
    public const string DefaultInstanceName = "MSSQLSERVER";

    private const string InstanceNamesKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";

    /// <summary>
    /// Lists the local SQL Server instances, default instance first then alphabetical. Checks the
    /// 64-bit and 32-bit registry views because 32-bit instances live in the Wow6432Node subkey.
    /// </summary>
    public static IReadOnlyList<LocalSqlInstance> ListLocalInstances()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Both registry views are read into one case-insensitive set, so an instance listed in
        // both views appears once.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var instanceNames = baseKey.OpenSubKey(InstanceNamesKey);
                if (instanceNames is null)
                {
                    continue;
                }
                // Instance names are the value names of the key; the values themselves are not
                // read.
                foreach (var name in instanceNames.GetValueNames())
                {
                    // Blank value names, such as the key's default value, are skipped so no bare
                    // localhost\ entry is produced.
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        names.Add(name);
                    }
                }
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException or IOException)
            {
                // No access to this view: contribute nothing rather than fail the whole dialog.
            }
        }
        return ToInstances(names);
    }

    /// <summary>
    /// Maps registry value names to discovery rows and orders them for the dialog: the default
    /// instance (MSSQLSERVER) first, then instance names alphabetically. Exposed for tests; callers
    /// should prefer <see cref="ListLocalInstances"/>.
    /// </summary>
    internal static IReadOnlyList<LocalSqlInstance> ToInstances(IEnumerable<string> registryNames)
    {
        return registryNames
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => new LocalSqlInstance(
                InstanceName: name,
                Server: string.Equals(name, DefaultInstanceName, StringComparison.OrdinalIgnoreCase)
                    ? "localhost"
                    : $"localhost\\{name}"))
            .OrderBy(instance => instance.IsDefaultInstance ? 0 : 1)
            .ThenBy(instance => instance.InstanceName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
