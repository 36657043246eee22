using System;
using System.Linq;
using System.Text.Json.Nodes;
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Core.Config;

namespace VelleTor.Modules.Backup;

/// <summary>
/// Přestavba detail bloků výsledku zálohy do tvaru čekatelnové zprávy.
///
/// Proč je <c>backup</c> z <c>details</c> vyjmut, nikoli předán: worker vrací výsledek
/// zapouzdřený do <c>details.backup</c>, zatímco cloudová zpráva ho čeká ve vlastním
/// klíči kořene. Workeru se nemění jediný bajt kontraktu ani testů — vrací, co vrací
/// vždy.
/// </summary>
internal static class BackupCloudDetails
{
    /// <summary>Klíč bloku zálohy v <c>details</c> workeru a v cloudové zprávě.</summary>
    public const string BackupKey = "backup";

    /// <summary>Klíč bloku ověřovací obnovy v obou tvarech detailu.</summary>
    public const string RestoreTestKey = "restore_test";

    /// <summary>
    /// Blok poslané zálohy, z výsledku uploadu na jednotlivé cíle
    /// (<see cref="DispatchResult"/>).
    ///
    /// Odchylka jména kindu:
    /// backup job vrací „log“, monitor a kontrakt „transaction_log“. Mapovač ho dál
    /// nepřekládá — jediným místem překladu je tabulka sink kódů zhasínatele, do níž
    /// kindy nepatří.
    /// </summary>
    public static JsonObject Backup(
        BackupKind kind, ManifestEntry entry, long bakSizeBytes, DispatchResult dispatch)
    {
        // One entry per upload target in dispatch order; any status other than Success or Warning
        // is reported as "error".
        JsonArray targets = new JsonArray();
        foreach (TargetUploadResult upload in dispatch.Targets)
        {
            targets.Add(new JsonObject
            {
                ["target_id"] = upload.TargetId,
                ["result"] = upload.Status switch
                {
                    TargetStatus.Succeeded => "success",
                    TargetStatus.SucceededWithWarning => "warning",
                    _ => "error",
                },
                ["message_code"] = upload.Message.Code,
            });
        }

        // Every kind other than Full and Differential, including transaction log, is sent as
        // "log"; the name is not translated to any other form here.
        JsonObject backup = new()
        {
            ["kind"] = kind switch
            {
                BackupKind.Full => "full",
                BackupKind.Differential => "diff",
                _ => "log",
            },
            ["first_lsn"] = DigitsOrNull(entry.FirstLsn),
            ["last_lsn"] = DigitsOrNull(entry.LastLsn),
            ["size_bytes"] = bakSizeBytes,
            ["package_bytes"] = entry.SizeBytes,
            ["sha256"] = entry.Sha256,
            ["file_name"] = entry.FileName,
            ["verified"] = true,
            ["target_results"] = targets,
        };
        // The block is wrapped under the "backup" key so the mapper can find it in details and
        // lift it to the message root.
        return new JsonObject { [BackupKey] = backup };
    }

    /// <summary>
    /// Blok ověřovací obnovy z jejího výsledku a <c>summary</c> se souhrnem
    /// porovnání počtů řádků (nejvýše deset rozdílných tabulek v detailu).
    /// </summary>
    public static JsonObject RestoreTest(
        int checkDbErrors, TimeSpan duration, RowCountVerdict? verdict, int chainFiles)
    {
        // Stays an empty array, not null, when there is no verdict, so the message always carries
        // the key.
        JsonArray checks = new JsonArray();
        if (verdict is not null)
        {
            // Missing tables come before differing ones, and at most ten entries are listed; with
            // 4 missing and 8 different, all 4 missing and the first 6 different are sent.
            foreach (RowCountMismatch mismatch in verdict.Missing.Concat(verdict.Differences).Take(RowCountPolicy.MaxListed))
            {
                checks.Add(new JsonObject
                {
                    ["table"] = $"{mismatch.Schema}.{mismatch.Table}",
                    ["live"] = mismatch.Expected,
                    ["restored"] = mismatch.Actual,
                });
            }
        }

        // Seconds are rounded to the nearest whole number; a 12.5 s restore gives 13 under the
        // default midpoint rounding.
        JsonObject restoreTest = new()
        {
            ["checkdb_errors"] = checkDbErrors,
            ["restore_seconds"] = (long)System.Math.Round(duration.TotalSeconds),
            ["row_count_checks"] = checks,
        };
        // The totals here are not capped at ten, so tables_different can exceed the
        // row_count_checks entries.
        JsonObject summary = new()
        {
            ["chain_files"] = chainFiles,
            ["row_count_verdict"] = verdict is null ? "none" : VerdictName(verdict.Kind),
            ["tables_compared"] = verdict?.Compared ?? 0,
            ["tables_different"] = verdict is null ? 0 : verdict.Differences.Count + verdict.Missing.Count,
        };
        return new JsonObject { [RestoreTestKey] = restoreTest, ["summary"] = summary };
    }

    /// <summary>
    /// Any kind not listed, including values added to the enum later, maps to "not_comparable".
    /// </summary>
    private static string VerdictName(RowCountVerdictKind kind) => kind switch
    {
        RowCountVerdictKind.Equal => "equal",
        RowCountVerdictKind.Different => "different",
        RowCountVerdictKind.MissingTable => "missing_table",
        RowCountVerdictKind.SnapshotMissing => "snapshot_missing",
        _ => "not_comparable",
    };

    /// <summary>
    /// LSN se posílá jen jako řetězec samých číslic; prázdný nebo jiný text dává null.
    /// </summary>
    private static JsonValue? DigitsOrNull(string text)
    {
        // Only ASCII digits pass; a value with spaces, signs or non-ASCII digits is sent as null
        // rather than as text.
        return string.IsNullOrEmpty(text) || !text.All(char.IsAsciiDigit)
            ? null
            : JsonValue.Create(text);
    }
}
