/*
 * Migrates a JSON backup configuration section forward one schema version per step, and ToCurrent
 * chains the steps. Step 1→2 removes the flat schedule and databases nodes and merges per-target
 * retention into one object. When the section has no jobs array, that step builds full,
 * differential and log jobs with cron strings. Step 2→3 appends a disabled restoreTest job unless
 * a job of that kind already exists. Each step deep-clones its input and stamps its schemaVersion
 * on the clone; job names come from resource lookups, falling back to the job id.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace VelleTor.Modules.Backup;

/// <summary>Upgrades backup configuration sections by one schema version at a time.</summary>
public static class BackupConfigMigration
{
    private const int DefaultDiffHours = 6;
    private const int DefaultLogMinutes = 15;

    /// <summary>Stable identity assigned to the default automated restoreTest job created by migration 2→3.</summary>
    public const string RestoreTestJobId = "restore-test";

    /// <summary>Converts a schema-1 configuration section to schema 2, preserving SQL credentials and target secrets.</summary>
    public static JsonObject FromVersion1(JsonObject section, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(culture);

        // The clone keeps the caller's object intact, which matters because ExtractRetention
        // removes properties from the targets in place.
        var next = (JsonObject)section.DeepClone();
        var legacyJobs = next["jobs"] as JsonArray;
        var schedule = next["schedule"] as JsonObject;
        var databases = next["databases"];

        // Both nodes were read above before removal. Retention is extracted even when a jobs array
        // already exists, so targets lose their retention in every case.
        next.Remove("schedule");
        next.Remove("databases");
        var retention = ExtractRetention(next);

        // An existing jobs array is kept as is. Each flag defaults to true, so a section with no
        // schedule gets all three jobs.
        if (legacyJobs == null)
        {
            legacyJobs = [];
            if (Flag(schedule, "fullEnabled", true))
            {
                legacyJobs.Add(Job("full", "BKP-4001", "full", FullCron(schedule), databases, retention, culture));
            }
            if (Flag(schedule, "diffEnabled", true))
            {
                legacyJobs.Add(Job("diff", "BKP-4002", "differential", DiffCron(schedule), databases, retention, culture));
            }
            if (Flag(schedule, "logEnabled", true))
            {
                legacyJobs.Add(Job("log", "BKP-4003", "log", LogCron(schedule), databases, retention, culture));
            }
            next["jobs"] = legacyJobs;
        }

        next["schemaVersion"] = 2;

        return next;
    }

    /// <summary>Converts a schema-2 section to schema 3 by appending the default automated restoreTest job.</summary>
    public static JsonObject FromVersion2(JsonObject section, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(culture);

        var next = (JsonObject)section.DeepClone();
        var jobs = next["jobs"] as JsonArray;
        if (jobs == null)
        {
            jobs = [];
            next["jobs"] = jobs;
        }

        // The kind match ignores case, and entries that are not objects or have no string kind are
        // skipped. When a match exists, this step only bumps the version.
        var hasRestoreTest = jobs.OfType<JsonObject>().Any(
            j => j["kind"] is JsonValue kind && kind.TryGetValue<string>(out var value)
                && string.Equals(value, "restoreTest", StringComparison.OrdinalIgnoreCase));
        if (!hasRestoreTest)
        {
            // Ids already used by existing jobs are passed along so the new job gets an unused one.
            var usedIds = jobs.OfType<JsonObject>()
                .Select(j => j["id"] as JsonValue)
                .Select(id => id?.ToString())
                .Where(id => id != null)
                .Select(id => id!);
            jobs.Add(new JsonObject
            {
                ["id"] = BackupJobRules.NewJobId(RestoreTestJobId, usedIds),
                ["name"] = RestoreTestMessages.Resources.GetString("RST-1010", culture) ?? RestoreTestJobId,
                // Always starts disabled: the migration never runs a prod backup/restore
                // on a schedule the user did not explicitly opt into.
                ["enabled"] = false,
                ["kind"] = "restoreTest",
                ["databases"] = new JsonObject { ["allUserDatabases"] = true },
                ["schedule"] = "0 4 * * 0",
                ["maxDurationMinutes"] = BackupJobOptions.DefaultMaxDurationMinutes
            });
        }

        next["schemaVersion"] = 3;
        return next;
    }

    /// <summary>Upgrades a section to the current schema without losing absent legacy properties.</summary>
    public static JsonObject ToCurrent(JsonObject section, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(section);
        // A missing schemaVersion, one not readable as an int, or one below 1 counts as 1, so
        // "schemaVersion": 0 runs both steps.
        var version = section["schemaVersion"] is JsonValue value && value.TryGetValue<int>(out var number) && number >= 1
            ? number
            : 1;
        // Steps run in order, so a version-2 section skips FromVersion1. At version 3 or higher
        // the same instance comes back, not a copy.
        var current = section;
        if (version < 2)
        {
            current = FromVersion1(current, culture);
        }
        if (version < 3)
        {
            current = FromVersion2(current, culture);
        }
        return current;
    }

    /// <summary>
    /// Databases and retention are deep-cloned for each job because a JsonNode can have only one
    /// parent. Without the clone, adding the shared node to a second job would fail.
    /// </summary>
    private static JsonObject Job(string id, string nameCode, string kind, string cron, JsonNode? databases, JsonObject retention, CultureInfo culture)
        => new()
        {
            ["id"] = id,
            ["name"] = BackupMessages.Resources.GetString(nameCode, culture) ?? id,
            ["enabled"] = true,
            ["kind"] = kind,
            ["databases"] = databases?.DeepClone() ?? new JsonObject { ["allUserDatabases"] = true },
            ["schedule"] = cron,
            ["targetIds"] = new JsonArray(),
            ["retention"] = retention.DeepClone()
        };

    /// <summary>
    /// Only enabled targets contribute, and each field takes the maximum across them, with a
    /// missing field counting as 7, 4 or 6. For example, daily values of 3 and 10 give 10. The -1
    /// start value marks "no enabled target", which yields the defaults.
    /// </summary>
    private static JsonObject ExtractRetention(JsonObject section)
    {
        var daily = -1;
        var weekly = -1;
        var monthly = -1;
        if (section["targets"] is JsonArray targets)
        {
            foreach (var target in targets.OfType<JsonObject>())
            {
                var retention = target["retention"] as JsonObject;
                // Retention is removed before the enabled check, so disabled targets lose it too.
                target.Remove("retention");
                if (!Flag(target, "enabled", true))
                {
                    continue;
                }

                daily = Math.Max(daily, Number(retention, "daily", 7));
                weekly = Math.Max(weekly, Number(retention, "weekly", 4));
                monthly = Math.Max(monthly, Number(retention, "monthly", 6));
            }
        }

        return new JsonObject
        {
            ["daily"] = daily < 0 ? 7 : daily,
            ["weekly"] = weekly < 0 ? 4 : weekly,
            ["monthly"] = monthly < 0 ? 6 : monthly
        };
    }

    private static string FullCron(JsonObject? schedule)
    {
        // fullTime must be exact 24-hour HH:mm after trimming; anything else falls back to 02:00.
        var time = TimeOnly.TryParseExact(
            (schedule?["fullTime"] as JsonValue)?.ToString().Trim(), "HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed : new TimeOnly(2, 0);

        // The sorted set drops duplicates and orders the days. For example, ["Monday", 3,
        // "monday"] at 23:30 gives "30 23 * * 1,3". No valid days, or all seven, gives "*".
        var days = new SortedSet<int>();
        if (schedule?["fullDays"] is JsonArray configured)
        {
            foreach (var item in configured)
            {
                if (item is JsonValue value && TryDay(value, out var day))
                {
                    days.Add(day);
                }
            }
        }

        var dayPart = days.Count == 0 || days.Count == 7
            ? "*"
            : string.Join(',', days.Select(d => d.ToString(CultureInfo.InvariantCulture)));
        return string.Create(CultureInfo.InvariantCulture, $"{time.Minute} {time.Hour} * * {dayPart}");
    }

    private static string DiffCron(JsonObject? schedule)
    {
        var hours = Number(schedule, "diffEveryHours", DefaultDiffHours);
        if (hours < 1)
        {
            hours = DefaultDiffHours;
        }
        return string.Create(CultureInfo.InvariantCulture, $"0 */{hours} * * *");
    }

    private static string LogCron(JsonObject? schedule)
    {
        var minutes = Number(schedule, "logEveryMinutes", DefaultLogMinutes);
        if (minutes < 1)
        {
            minutes = DefaultLogMinutes;
        }

        return minutes < 60 ? string.Create(CultureInfo.InvariantCulture, $"*/{minutes} * * * *") : "30 * * * *";
    }

    private static bool TryDay(JsonValue value, out int day)
    {
        day = 0;
        // Strings are parsed as DayOfWeek names without regard to case, with Sunday as 0. Integers
        // are accepted only in the range 0 to 6.
        if (value.TryGetValue<string>(out var name))
        {
            if (!Enum.TryParse<DayOfWeek>(name, true, out var parsed))
            {
                return false;
            }
            day = (int)parsed;
            return true;
        }

        if (value.TryGetValue<int>(out var number) && number >= 0 && number <= 6)
        {
            day = number;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A null node, a missing property or a value of the wrong JSON type all return the fallback.
    /// </summary>
    private static bool Flag(JsonObject? node, string name, bool fallback)
        => node?[name] is JsonValue value && value.TryGetValue<bool>(out var flag) ? flag : fallback;

    /// <summary>
    /// A non-integral number such as 1.5 cannot be read as an int, so it also returns the fallback.
    /// </summary>
    private static int Number(JsonObject? node, string name, int fallback)
        => node?[name] is JsonValue value && value.TryGetValue<int>(out var number) ? number : fallback;
}
