/*
 * Turns a local job result into the JSON object for a remote run row. A mapper supplies the
 * payload; a null payload means nothing is sent. Every string that ends up in the row's nested
 * objects is passed through the secret redactor, has user-profile path segments masked, and is cut
 * to a maximum length. Keys whose names look sensitive are dropped, and nesting that is too deep
 * becomes null. A message code is copied only when it matches a fixed pattern.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using VelleTor.Core.Results;
using VelleTor.Core.Security;

namespace VelleTor.Core.Cloud;

/// <summary>Trusted local envelope copied into the Cloud Run row.</summary>
public sealed class CloudRunPayload
{
    /// <summary>Stable local job type; Cloud validates it strictly.</summary>
    public required string JobType { get; init; }

    /// <summary>Stable key/value parameters already sanitised locally.</summary>
    public JsonObject? MessageParams { get; init; }

    /// <summary>Bounded technical counters for the selected JobType.</summary>
    public JsonObject? Details { get; init; }

    /// <summary>Backup-only duration/size/file metadata.</summary>
    public JsonObject? Backup { get; init; }

    /// <summary>Restore-test-only duration/size/file metadata.</summary>
    public JsonObject? RestoreTest { get; init; }
}

/// <summary>
/// Builds the v1 remote run contract from a local result and SQL mapping.
/// The builder is deterministic, redacts every string, and never creates
/// message_code from free text.
/// </summary>
public static partial class CloudRunBuilder
{
    private const int MaxString = 500;
    /// <summary>
    /// Root is depth 0, so any array or object at depth 4 or more is replaced by null instead of
    /// being walked.
    /// </summary>
    private const int MaxDepth = 4;

    public static JsonObject? Build(JobResult result, ICloudRunMapper mapper)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(mapper);
        // When the mapper returns null, no row is built and Build returns null.
        CloudRunPayload? payload = mapper.Map(result);
        if (payload is null) return null;

        var outcome = new JsonObject
        {
            ["agent_run_id"] = result.RunId.ToString("D"),
            ["module"] = Limit(result.Module, 32),
            ["job_type"] = JobType(payload.JobType),
            ["started_at"] = Iso(result.StartedUtc),
            ["finished_at"] = Iso(result.FinishedUtc),
            ["result"] = ResultName(result.Status),
        };
        if (!string.IsNullOrWhiteSpace(result.Subject))
            outcome["database_name"] = Limit(Clean(result.Subject!), 128);
        // The pattern needs an uppercase letter, one to five uppercase letters or digits, a
        // hyphen, then four digits, e.g. "BK1-0042"; anything else leaves message_code out.
        if (MessageCode().IsMatch(result.MessageCode))
            outcome["message_code"] = result.MessageCode;
        outcome["message_params"] = CleanObject(payload.MessageParams) ?? [];
        outcome["details"] = CleanObject(payload.Details) ?? [];
        // A block is added only when exactly one of Backup or RestoreTest is set; if both or
        // neither are set, neither block is written.
        if (payload.Backup is not null && payload.RestoreTest is null)
            outcome["backup"] = Block(payload.Backup, result);
        else if (payload.RestoreTest is not null && payload.Backup is null)
            outcome["restore_test"] = Block(payload.RestoreTest, result);
        return outcome;
    }

    /// <summary>
    /// Cancelled is spelled "canceled", and every status not listed maps to "error".
    /// </summary>
    public static string ResultName(JobStatus status) => status switch
    {
        JobStatus.Success => "success",
        JobStatus.Warning => "warning",
        JobStatus.Cancelled => "canceled",
        _ => "error",
    };

    public static JsonNode? CleanNode(JsonNode? node, int depth = 0)
    {
        switch (node)
        {
            case null:
                return null;
            case JsonValue value:
                // Only string values are redacted and cut; other values are deep-cloned, because a
                // JsonNode that already has a parent cannot be added to the new tree.
                return value.TryGetValue(out string? text)
                    ? JsonValue.Create(Limit(Clean(text), MaxString))
                    : value.DeepClone();
            case JsonArray array when depth < MaxDepth:
                var output = new JsonArray();
                foreach (JsonNode? child in array)
                    output.Add(CleanNode(child, depth + 1));
                return output;
            case JsonObject obj when depth < MaxDepth:
                var cleaned = new JsonObject();
                // Keys matching a sensitive part are removed entirely, not blanked.
                foreach ((string name, JsonNode? child) in obj)
                    if (!IsSensitiveKey(name))
                        cleaned[name] = CleanNode(child, depth + 1);
                return cleaned;
            default:
                return null;
        }
    }

    /// <summary>
    /// This is a case-insensitive substring test, so "ConnectionString" and "apiKey" are dropped,
    /// and so is any name that merely contains "key", such as "keyboard".
    /// </summary>
    public static bool IsSensitiveKey(string name) => SensitiveKeyParts.Any(
        part => name.Contains(part, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Redaction runs first, then the path rule turns "C:\Users\someone\log" into
    /// "C:\Users\&lt;user&gt;\log".
    /// </summary>
    public static string Clean(string text) => UserPath().Replace(
        SecretRedactor.Redact(text), "${prefix}<user>");

    /// <summary>
    /// Converts to UTC with whole seconds; any fractional seconds are dropped.
    /// </summary>
    internal static string Iso(DateTimeOffset value) => value
        .ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
            CultureInfo.InvariantCulture);

    private static JsonObject? CleanObject(JsonObject? obj) =>
        CleanNode(obj) as JsonObject;

    private static JsonObject Block(JsonObject source, JobResult result)
    {
        JsonObject block = CleanObject(source) ?? [];
        // ??= fills database_name and finished_at only when the mapper left them absent or null.
        block["database_name"] ??= result.Subject is null
            ? null : Limit(Clean(result.Subject), 128);
        block["finished_at"] ??= Iso(result.FinishedUtc);
        // Only the last path segment is kept, splitting on both slash kinds: "D:\bak\db.bak"
        // becomes "db.bak".
        if (block["file_name"] is JsonValue file
            && file.TryGetValue(out string? fileName))
            block["file_name"] = fileName.Split('\\', '/')[^1];
        return block;
    }

    private static readonly string[] SensitiveKeyParts =
    [
        "password", "passwd", "pwd", "secret", "token", "key", "credential",
        "connection", "private",
    ];

    private static string JobType(string text)
    {
        // Each character outside letters, digits, underscore, dot and hyphen becomes "_", so "full
        // backup" gives "full_backup"; empty input yields "job".
        string cleaned = JobTypeChars().Replace(text, "_");
        return cleaned.Length == 0 ? "job" : Limit(cleaned, 32);
    }

    /// <summary>
    /// Cuts by UTF-16 char count, not by bytes.
    /// </summary>
    private static string Limit(string text, int max) =>
        text.Length > max ? text[..max] : text;

    [GeneratedRegex("^[A-Z][A-Z0-9]{1,5}-[0-9]{4}$", RegexOptions.CultureInvariant)]
    private static partial Regex MessageCode();

    [GeneratedRegex("[^A-Za-z0-9_.-]", RegexOptions.CultureInvariant)]
    private static partial Regex JobTypeChars();

    [GeneratedRegex(@"(?<prefix>(?:[A-Za-z]:)?[\\/]+Users[\\/]+)[^\\/\s""',;:*?<>|]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UserPath();
}
