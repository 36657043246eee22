/*
 * Turns a cloud command into a plan for one configured job. It migrates and deserializes the
 * module section, maps the command to a job kind, and picks the first enabled job of that kind. A
 * non-empty db parameter is added as the database value, and any failure returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelleTor.Core.Cloud;
using VelleTor.Core.Config;

namespace VelleTor.Modules.Backup;

/// <summary>
/// Model cloudových příkazů v modulu zálohy.
/// </summary>
internal sealed class BackupCloudCommands(
    Func<JsonObject, JsonObject> migrate) : ICloudCommandResolver
{
    /// <inheritdoc/>
    public CloudCommandPlan? Resolve(
        string command, JsonObject? commandParameters, JsonObject moduleSection)
    {
        BackupOptions? options;
        try
        {
            // A JsonException returns null rather than propagating.
            options = migrate(moduleSection).Deserialize<BackupOptions>(JsonDefaults.Options);
        }
        catch (JsonException)
        {
            return null;
        }
        if (options is null)
        {
            return null;
        }

        // Example: backup_now with kind "Diff " gives Differential, no kind gives Full, kind
        // "weekly" gives null.
        JobKind? kind = command switch
        {
            "backup_now" => KindOf(Text(commandParameters, "kind")),
            "restore_test_now" => JobKind.RestoreTest,
            _ => null,
        };
        if (kind is not JobKind resolvedKind)
        {
            return null;
        }

        // Null entries and disabled jobs are skipped, and only the first match is used.
        BackupJobOptions? job = options.Jobs
            .FirstOrDefault(j => j is not null && j.Enabled && j.Kind == resolvedKind);
        if (job is null)
        {
            return null;
        }

        Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Text already trims, so a whitespace-only db is empty and left out.
        string? database = Text(commandParameters, "db");
        if (database is { Length: > 0 })
        {
            values["database"] = database;
        }

        return new CloudCommandPlan(job.Id, values);
    }

    /// <summary>Kind zadaný v příkazu; bez hodnoty je to záloha plná.</summary>
    private static JobKind? KindOf(string? text)
    {
        return text?.Trim().ToLowerInvariant() switch
        {
            null or "" or "full" => JobKind.Full,
            "diff" or "differential" => JobKind.Differential,
            "log" => JobKind.Log,
            _ => null,
        };
    }

    private static string? Text(JsonObject? obj, string name)
    {
        // A number or object value gives null, the same as a missing key.
        return obj?[name] is JsonValue value
            && value.TryGetValue(out string raw)
                ? raw.Trim()
                : null;
    }
}
