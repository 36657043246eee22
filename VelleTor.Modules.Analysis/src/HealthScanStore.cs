using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using VelleTor.Core;
using VelleTor.Core.Config;

namespace VelleTor.Modules.Analysis;

/// <summary>
/// The scan history: one <c>scan_&lt;id&gt;.json</c> file per scan in one folder, the id being the scan's
/// UTC time to the second, so the names sort in scan order.
/// </summary>
public sealed class HealthScanStore(string folder)
{
    private const string Prefix = "scan_";
    private const string Extension = ".json";
    private const string IdFormat = "yyyyMMdd'T'HHmmss'Z'";

    /// <summary>The folder that holds the scan files.</summary>
    public string Folder { get; } = folder;

    /// <summary>Writes the scan as JSON and returns the file's name, length and SHA-256.</summary>
    public SavedScan Save(HealthScan scan)
    {
        ArgumentNullException.ThrowIfNull(scan);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(scan, JsonDefaults.Options);
        var fileName = Prefix + scan.ScannedUtc.UtcDateTime.ToString(IdFormat, CultureInfo.InvariantCulture) + Extension;
        AtomicFile.WriteAllBytes(Path.Combine(Folder, fileName), bytes);
        return new SavedScan(fileName, bytes.LongLength, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
    }

    /// <summary>
    /// The scans whose time, to the second, is after <paramref name="afterUtc"/>, oldest first: at most
    /// <paramref name="limit"/> of those that <paramref name="filter"/> accepts. A missing folder is an empty history.
    /// </summary>
    public IReadOnlyList<HealthScan> ListAfter(DateTimeOffset afterUtc, int limit, Func<HealthScan, bool> filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        List<HealthScan> result = [];
        if (!Directory.Exists(Folder)) return result;
        // The id in the name is the scan time, so files at or before the cursor are never opened.
        var files = Directory.GetFiles(Folder, Prefix + "*" + Extension)
            .Select(path => (Path: path, Id: Path.GetFileNameWithoutExtension(path)[Prefix.Length..]))
            .Where(f => DateTimeOffset.TryParseExact(f.Id, IdFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var time) && time > afterUtc)
            .OrderBy(f => f.Id, StringComparer.Ordinal);
        foreach (var file in files)
        {
            if (result.Count >= limit) break;
            var scan = JsonSerializer.Deserialize<HealthScan>(File.ReadAllBytes(file.Path), JsonDefaults.Options);
            if (scan is not null && filter(scan)) result.Add(scan);
        }
        return result;
    }
}
