using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using VelleTor.Modules.Analysis;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// The decisions the health view makes, kept as static functions so
/// they are unit-testable without a UI: ordering, wording selection and trend
/// bars. No classification logic here — AnalysisMessages owns the wording.
/// </summary>
public static class HealthDisplay
{
    public const double MaxBarHeight = 100.0;

    public const int TrendScans = 8;

    /// <summary>20 / 10 % disk-free boundaries.</summary>
    public const decimal DiskAmberPercent = 20m;

    public const decimal DiskRedPercent = 10m;

    public static StatusKind KindOf(HealthLevel level) => level switch
    {
        HealthLevel.Yellow => StatusKind.Warning,
        HealthLevel.Red => StatusKind.Error,
        _ => StatusKind.Success,
    };

    public static string LevelText(HealthLevel level) => level switch
    {
        HealthLevel.Yellow => Ui.Get("Health_LevelYellow"),
        HealthLevel.Red => Ui.Get("Health_LevelRed"),
        _ => Ui.Get("Health_LevelGreen"),
    };

    /// <summary>
    /// Urgent first, then report category order, then category code,
    /// then database name, then code — deterministic, so a stable list does not
    /// reshuffle between two scans of the same data.
    /// </summary>
    public static IReadOnlyList<Finding> Order(IEnumerable<Finding> findings)
    {
        ArgumentNullException.ThrowIfNull(findings);
        var categories = AnalysisMessages.CategoryCodes.Select(
            (code, index) => (code, index)).ToDictionary(c => c.code, c => c.index, StringComparer.Ordinal);
        // Category codes not in AnalysisMessages.CategoryCodes rank last, and the ordinal ThenBy
        // on Category keeps those unknown codes in a fixed order among themselves.
        int CategoryRank(string code) => categories.TryGetValue(code, out int rank) ? rank : int.MaxValue;
        // A finding with a null database sorts as an empty name, so server-level findings come
        // before named databases within the same category.
        var list = findings
            .OrderBy(f => (int)f.Priority)
            .ThenBy(f => CategoryRank(f.Category))
            .ThenBy(f => f.Category, StringComparer.Ordinal)
            .ThenBy(f => f.Database ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.Code, StringComparer.Ordinal)
            .ToList();
        // The result is wrapped as read-only so callers cannot reorder the sorted list.
        return new ReadOnlyCollection<Finding>(list);
    }

    /// <summary>
    /// One finding without a literal: the API code is the source of truth, wording
    /// comes from the localization layer.
    /// </summary>
    public static FindingRow Row(Finding finding)
    {
        ArgumentNullException.ThrowIfNull(finding);
        return new FindingRow(
            finding.Code,
            finding.Priority,
            PriorityText(finding.Priority),
            finding.Priority == FindingPriority.Red ? StatusKind.Error
                : finding.Priority == FindingPriority.Yellow ? StatusKind.Warning
                : StatusKind.None,
            Ui.Message(AnalysisMessages.Category(finding)),
            finding.Database ?? Ui.Get("Health_ServerLevel"),
            Ui.Message(AnalysisMessages.Text(finding)),
            Ui.Message(AnalysisMessages.Advice(finding)));
    }

    public static string PriorityText(FindingPriority priority) => priority switch
    {
        FindingPriority.Red => Ui.Get("Health_Urgent"),
        FindingPriority.Yellow => Ui.Get("Health_ThisMonth"),
        _ => Ui.Get("Health_NotChecked"),
    };

    /// <summary>Last scans reversed to chronological, heights proportional to the score.</summary>
    public static IReadOnlyList<TrendBar> Trend(IReadOnlyList<HealthScan> newestFirst)
    {
        ArgumentNullException.ThrowIfNull(newestFirst);
        var bars = new List<TrendBar>();
        bars.AddRange(newestFirst.Take(TrendScans).Reverse().Select(
            s => new TrendBar(s.ScannedUtc, s.Score, KindOf(s.Level), Math.Max(2.0, s.Score * MaxBarHeight / 100.0))));
        return new ReadOnlyCollection<TrendBar>(bars);
    }

    public static HealthDatabaseRow Row(ScanDatabase db)
    {
        ArgumentNullException.ThrowIfNull(db);
        return new HealthDatabaseRow(
            db.Name,
            db.State,
            db.Recovery,
            db.DataMb.HasValue ? Formats.Size(db.DataMb.Value * 1024L * 1024L) : "–",
            Formats.LocalTime(db.LastFullBackup),
            Formats.LocalTime(db.LastIntegrityCheck));
    }

    public static HealthDiskRow Row(ScanDisk disk)
    {
        ArgumentNullException.ThrowIfNull(disk);
        // The bounds are strict, so exactly 10 % free is amber and exactly 20 % free is green. Red
        // is checked first because every value under 10 is also under 20.
        StatusKind kind = disk.FreePercent < DiskRedPercent ? StatusKind.Error
            : disk.FreePercent < DiskAmberPercent ? StatusKind.Warning
            : StatusKind.Success;
        return new HealthDiskRow(
            disk.Mount,
            string.Format(Ui.Culture, "{0:0.#} GB", disk.TotalGb),
            string.Format(Ui.Culture, "{0:0.#} GB", disk.FreeGb),
            string.Format(Ui.Culture, "{0:0.#} %", disk.FreePercent),
            kind);
    }

    /// <summary>Health settings — one database name per line (or comma separated), deduplicated case-insensitively.</summary>
    public static List<string> ParseNames(string? text) => (text ?? string.Empty)
        .Split(['\r', '\n', ';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();
}
