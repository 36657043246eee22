namespace VelleTor.Core.Cloud;

using Serilog.Events;
using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// Reads entries back out of the technical log files.
/// </summary>
/// <remarks>
/// The write side is <see cref="CloudLogSink"/>.
/// </remarks>
public static partial class TechnicalLogReader
{
    /// <summary>
    /// The newest-entry cap when the caller does not pass one.
    /// </summary>
    public const int MaxEntries = 5000;

    /// <summary>
    /// Reads log entries from the files in a directory.
    /// </summary>
    /// <param name="logDirectory">The log directory.</param>
    /// <param name="filePrefix">
    /// The file prefix (for example <c>velletor-agent</c>).
    /// </param>
    /// <param name="fromUtc">
    /// Only entries at or after this instant; files last written before
    /// it are skipped without being opened.
    /// </param>
    /// <param name="toUtc">Only entries at or before this instant.</param>
    /// <param name="maxEntries">
    /// The newest entries are kept and the older ones dropped past this
    /// cap.
    /// </param>
    /// <param name="warningsOnly">
    /// Drop the informational entries and keep only warnings and errors.
    /// </param>
    /// <returns>
    /// The entries oldest first, empty when there is nothing to show.
    /// </returns>
    public static IReadOnlyList<CloudLogEntry> Read(
        string logDirectory,
        string filePrefix,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int maxEntries = MaxEntries,
        bool warningsOnly = false)
    {
        // A missing directory means nothing was logged yet, so the result is empty rather than an
        // error.
        if (!Directory.Exists(logDirectory))
        {
            return [];
        }

        List<CloudLogEntry> entries = [];
        // Only the last-write time is checked here; a file written after fromUtc can still hold
        // older entries, so Flush filters each entry again.
        foreach (FileInfo file in new DirectoryInfo(logDirectory)
            .GetFiles($"{filePrefix}-*.log")
            .Where(f => f.LastWriteTimeUtc >= fromUtc.UtcDateTime)
            .OrderBy(f => f.Name, StringComparer.Ordinal))
        {
            using FileStream stream = new(
                file.FullName,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using StreamReader reader = new(stream);
            // Each file starts with no open entry, so a continuation line at the top of a file is
            // dropped rather than glued onto the previous file's last entry.
            CloudLogEntry? current = null;
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // A line counts as a new entry only when the prefix matches and the timestamp
                // parses; anything else is a continuation line.
                Match match = Line().Match(line);
                if (match.Success &&
                    DateTimeOffset.TryParseExact(
                        match.Groups["ts"].Value,
                        "yyyy-MM-dd HH:mm:ss.fff zzz",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out DateTimeOffset timestamp))
                {
                    // The previous entry is complete only once the next header line appears, so it
                    // is flushed now.
                    Flush(entries, current, fromUtc, toUtc, warningsOnly);
                    current = new CloudLogEntry(
                        timestamp,
                        LevelName(match.Groups["lvl"].Value),
                        match.Groups["msg"].Value,
                        CloudLogSink.SourceName(match.Groups["src"].Value));
                }
                else if (current != null)
                {
                    // Stack traces and other multi-line messages are rejoined with "\n", whatever
                    // line ending the file used.
                    current = current with { Message = current.Message + "\n" + line };
                }
            }

            // The last entry of a file has no following header, so it is flushed at end of file.
            Flush(entries, current, fromUtc, toUtc, warningsOnly);
        }

        // Files are read in name order, which need not be time order, so the merged list is sorted
        // by timestamp.
        entries.Sort((a, b) => a.Timestamp.CompareTo(b.Timestamp));
        // The newest entries are kept: with 6000 entries and a cap of 5000, entries 1000 to 5999
        // are returned.
        return entries.Count > maxEntries
            ? entries.GetRange(entries.Count - maxEntries, maxEntries)
            : entries;
    }

    private static void Flush(
        List<CloudLogEntry> entries,
        CloudLogEntry? entry,
        DateTimeOffset from,
        DateTimeOffset to,
        bool warningsOnly)
    {
        // With warningsOnly, only "info" is dropped; "warning" and "error" pass.
        if (entry == null ||
            entry.Timestamp < from ||
            entry.Timestamp > to ||
            warningsOnly && string.Equals(entry.Level, "info", StringComparison.Ordinal))
        {
            return;
        }

        // The message is cleaned and cut only for kept entries, after the time and level filters.
        entries.Add(entry with { Message = CloudLogSink.Cut(CloudRunBuilder.Clean(entry.Message)) });
    }

    /// <summary>
    /// Unknown level codes, including "DBG" or "VRB", are reported as "info", so warningsOnly hides
    /// them.
    /// </summary>
    private static string LevelName(string code) => code switch
    {
        "WRN" => "warning",
        "ERR" or "FTL" => "error",
        _ => "info"
    };

    /// <summary>
    /// One log-file line: timestamp, level, source, message.
    /// </summary>
    [GeneratedRegex(
        @"^(?<ts>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} [+-]\d{2}:\d{2}) \[(?<lvl>[A-Z]{3})\] (?<src>[^:\r\n]*): (?<msg>.*)$",
        RegexOptions.CultureInvariant)]
    private static partial Regex Line();
}
