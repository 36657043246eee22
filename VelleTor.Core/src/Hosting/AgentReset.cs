using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using VelleTor.Core.Config;

namespace VelleTor.Core.Hosting;

/// <summary>Plans and carries out a reset of the agent's local state: configuration, cloud
/// connection, license and secrets, and on request the results and the logs.</summary>
public static partial class AgentReset
{
    /// <summary>Builds the plan: which existing files a reset deletes, and which it keeps.
    /// Pure — no file is touched here.</summary>
    /// <param name="all">Also delete the results and the logs (the "clear everything" option).</param>
    /// <param name="includeEncryptionKey">Also delete the backup encryption key. Otherwise it is
    /// reported as kept, because removing the key makes existing backups unreadable.</param>
    /// <param name="encryptionKeySecret">The vault name of the backup encryption key.</param>
    public static ResetPlan Plan(AgentPaths paths, bool all, bool includeEncryptionKey, string encryptionKeySecret)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentException.ThrowIfNullOrWhiteSpace(encryptionKeySecret);

        var delete = new List<ResetEntry>();
        var keep = new List<ResetEntry>();

        // Entries are added in this order and Execute walks them in the same order, so the vault
        // step always runs after the configuration, cloud and license files are gone.
        AddIfExists(delete, ResetItem.Configuration, paths.ConfigFile);
        AddIfExists(delete, ResetItem.CloudConnection, paths.CloudStateFile);
        AddIfExists(delete, ResetItem.CloudQueue, paths.CloudDatabase);
        AddIfExists(delete, ResetItem.License, Path.Combine(paths.Root, "license.json"));

        if (File.Exists(paths.SecretsFile))
        {
            // Logins and passwords are always removed. The backup encryption key only on request.
            delete.Add(new ResetEntry(ResetItem.Secrets, paths.SecretsFile));
            // The EncryptionKey entry points at the vault file too. It is a marker for the report:
            // the vault itself is handled through the Secrets entry.
            if (HasSecret(paths, encryptionKeySecret))
            {
                (includeEncryptionKey ? delete : keep).Add(new ResetEntry(ResetItem.EncryptionKey, paths.SecretsFile));
            }
        }

        // Results and logs go to whichever list "all" picks, so they are always reported, either
        // as deleted or as kept.
        var optional = all ? delete : keep;
        AddIfExists(optional, ResetItem.Results, paths.ResultsDatabase);
        if (Directory.Exists(paths.LogDirectory))
        {
            optional.Add(new ResetEntry(ResetItem.Logs, paths.LogDirectory));
        }

        // Always reported as kept, never deleted: the rest of the folder and the staged backups.
        keep.Add(new ResetEntry(ResetItem.OtherFiles, paths.Root));
        // This entry has no path. It sits only in the kept list, so Execute never sees it.
        keep.Add(new ResetEntry(ResetItem.Backups, Path: null));

        return new ResetPlan(delete, keep, encryptionKeySecret);
    }

    /// <summary>Removes what the plan says to remove, logging each item as it goes. Log files
    /// that are in use are skipped; any other removal that fails ends the reset.</summary>
    public static ResetPlan Execute(ResetPlan plan, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(logger);

        // The result equals the plan unless the vault cannot be read. Then the Secrets entry moves
        // to the kept list and SecretsUnreadable is set.
        var result = plan;
        foreach (var entry in plan.Delete)
        {
            switch (entry.Item)
            {
                case ResetItem.Secrets:
                    if (ResetVault(entry.Path, plan, logger))
                    {
                        break;
                    }
                    // The vault could not be read, so it stays as it was.
                    result = result with
                    {
                        Delete = [.. result.Delete.Where(e => e.Item != ResetItem.Secrets)],
                        Keep = [entry, .. result.Keep],
                        SecretsUnreadable = true,
                    };
                    break;
                case ResetItem.Logs:
                    DeleteLogs(entry.Path, logger);
                    break;
                // Nothing to do here: ResetVault checks plan.Deletes(EncryptionKey) and deletes
                // the whole vault when the key is also to go.
                case ResetItem.EncryptionKey:
                    break;
                default:
                    // A failure in File.Delete is not caught, so it ends the reset with the
                    // remaining entries untouched.
                    DeleteFile(entry.Path);
                    if (entry.Item is ResetItem.CloudQueue or ResetItem.Results)
                    {
                        // WAL mode keeps the live data in "-wal" until the next checkpoint;
                        // removing only the main file would leave data behind.
                        DeleteFile(entry.Path + "-wal");
                        // Missing side files are skipped by DeleteFile, so a database that is not
                        // in WAL mode still works.
                        DeleteFile(entry.Path + "-shm");
                    }
                    // Logged only after the main file and any side files are gone.
                    LogDeleted(logger, entry.Item, entry.Path);
                    break;
            }
        }

        return result;
    }

    /// <summary>Deletes the vault, or removes every secret from it except the backup encryption
    /// key, leaving the vault itself in place. Returns false only when the vault could not be
    /// opened at all, in which case nothing was changed.</summary>
    private static bool ResetVault(string path, ResetPlan plan, ILogger logger)
    {
        // The key is going anyway, so the whole file is removed without opening it.
        if (plan.Deletes(ResetItem.EncryptionKey))
        {
            DeleteFile(path);
            LogVaultDeleted(logger, path);
            return true;
        }

        // Opening with LocalMachine scope matches HasSecret, so both read the vault the same way.
        var vault = new Security.SecretVault(path, DataProtectionScope.LocalMachine);
        IReadOnlyCollection<string> names;
        try
        {
            names = vault.Names;
        }
        catch (SdlException)
        {
            LogVaultUnreadable(logger, path);
            return false;
        }

        // If the key is not in the vault, nothing needs keeping and the file is deleted instead of
        // emptied.
        if (!names.Contains(plan.EncryptionKeySecret, StringComparer.Ordinal))
        {
            DeleteFile(path);
            LogVaultDeleted(logger, path);
            return true;
        }

        var removed = 0;
        // Names are matched ordinally, the same comparison HasSecret uses. Only a Remove that
        // returns true is counted.
        foreach (var name in names.Where(n => !string.Equals(n, plan.EncryptionKeySecret, StringComparison.Ordinal)))
        {
            if (vault.Remove(name))
            {
                removed++;
            }
        }
        LogVaultCleared(logger, removed);
        return true;
    }

    private static void DeleteLogs(string directory, ILogger logger)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        var skipped = 0;
        // Only top-level files are enumerated; subdirectories and their contents are left as they
        // are.
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            try
            {
                File.Delete(file);
            }
            catch (IOException)
            {
                // The current day's segment is held open by the logger itself.
                skipped++;
            }
        }
        LogLogsDeleted(logger, directory, skipped);
    }

    /// <summary>
    /// Opens the vault only to list its names; nothing is changed.
    /// </summary>
    private static bool HasSecret(AgentPaths paths, string name)
    {
        try
        {
            return new Security.SecretVault(paths.SecretsFile, DataProtectionScope.LocalMachine).Names.Contains(name, StringComparer.Ordinal);
        }
        catch (SdlException)
        {
            // Unreadable means the key cannot be ruled out, so offer it rather than miss it.
            return true;
        }
    }

    /// <summary>
    /// A missing file gives no entry, so the plan lists only what exists when it is built.
    /// </summary>
    private static void AddIfExists(List<ResetEntry> list, ResetItem item, string path)
    {
        if (File.Exists(path))
        {
            list.Add(new ResetEntry(item, path));
        }
    }

    /// <summary>
    /// The File.Exists check makes a file that is already gone a no-op; other delete failures still
    /// throw.
    /// </summary>
    private static void DeleteFile(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Reset: deleted {Item} ({Path})")]
    private static partial void LogDeleted(ILogger logger, ResetItem item, string path);

    [LoggerMessage(Level = LogLevel.Information, Message = "Reset: deleted the secret vault {Path}")]
    private static partial void LogVaultDeleted(ILogger logger, string path);

    [LoggerMessage(Level = LogLevel.Information, Message = "Reset: removed {Count} secret(s) from the vault; the backup encryption key was kept")]
    private static partial void LogVaultCleared(ILogger logger, int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Reset: the secret vault {Path} could not be read and was kept unchanged")]
    private static partial void LogVaultUnreadable(ILogger logger, string path);

    [LoggerMessage(Level = LogLevel.Information, Message = "Reset: deleted the log files in {Path} ({Skipped} file(s) in use were skipped)")]
    private static partial void LogLogsDeleted(ILogger logger, string path, int skipped);
}
