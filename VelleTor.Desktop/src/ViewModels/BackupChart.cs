using System.Globalization;
using VelleTor.Core.Results;

namespace VelleTor.Desktop.ViewModels;

/// <summary>Nadcházející úloha – jméno, druh a čas dalšího spuštění jako text.</summary>
public sealed record UpcomingJob(string Name, string KindText, string NextText);

/// <summary>Jeden sloupec grafu na dashboardu – jeden den historie záloh.</summary>
public sealed record DayBar(
    DateOnly Day,
    int Success,
    int Warning,
    int Failed,
    double SuccessHeight,
    double WarningHeight,
    double FailedHeight)
{
    public int Total => Success + Warning + Failed;

    /// <summary>
    /// An empty day shows no number above its bar rather than "0".
    /// </summary>
    public string TotalText => Total == 0 ? string.Empty : Total.ToString(Ui.Culture);

    /// <summary>Den v týdnu – „st“, „čt“ atd.</summary>
    public string DayName => Day.ToString("ddd", Ui.Culture);

    /// <summary>Den a měsíc – „27.05“</summary>
    public string DateText => Day.ToString("dd.MM", CultureInfo.InvariantCulture);

    public string ToolTip => Ui.Format("Dashboard_ChartTip", Day.ToString("d", Ui.Culture), Success, Warning, Failed);
}

/// <summary>
/// Data pro sloupcový graf „Zálohy v posledních dnech“ na dashboardu – čistá metoda bez UI,
/// takže jde snadno testovat.
/// </summary>
public static class BackupChart
{
    /// <summary>Maximální výška sloupce v pixelech.</summary>
    public const double MaxBarHeight = 120;

    /// <summary>
    /// Spočítá posledních <paramref name="days"/> dnů zpětně od <paramref name="nowUtc"/>
    /// (včetně dneška), odsud odděleně úspěchy, selhané a varování. Výška sloupce je relativní
    /// k nejvyššímu dni, takže graf je vždycky vyvážený.
    /// </summary>
    public static IReadOnlyList<DayBar> LastDays(IEnumerable<JobResult> results, DateTimeOffset nowUtc, TimeZoneInfo zone, int days = 7)
    {
        // results and zone must be non-null; an empty results sequence still yields days bars, all
        // zero.
        ArgumentNullException.ThrowIfNull(results);
        ArgumentNullException.ThrowIfNull(zone);

        // Today is taken in the given zone, so days roll over at local midnight, not UTC midnight.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(nowUtc, zone).DateTime);
        // With days = 7 and today = 27.05, first is 21.05, so the window covers 21.05 through
        // 27.05 inclusive.
        var first = today.AddDays(1 - days);
        var buckets = new (int Success, int Warning, int Failed)[days];
        foreach (var r in results)
        {
            var localDay = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(r.FinishedUtc, zone).DateTime);
            // Index into buckets: 0 is the oldest day and days - 1 is today; results outside the
            // window are skipped.
            var offset = localDay.DayNumber - first.DayNumber;
            if (offset < 0 || offset >= days) continue;
            switch (r.Status)
            {
                case JobStatus.Success: buckets[offset].Success++; break;
                case JobStatus.Warning: buckets[offset].Warning++; break;
                // FailedRecovered se na grafu počítá jako selhání, ne jako úspěch.
                case JobStatus.Failed:
                case JobStatus.Interrupted: buckets[offset].Failed++; break;
            }
        }

        // Max(1, …) keeps the divisor non-zero when every day is empty, so all heights come out 0.
        int max = Math.Max(1, buckets.Max(c => c.Success + c.Warning + c.Failed));
        // Example: max = 10, count = 4 gives 4 * 120 / 10 = 48 pixels; the busiest day reaches
        // MaxBarHeight.
        double Height(int count) => count * MaxBarHeight / max;

        var list = new List<DayBar>(days);
        list.AddRange(buckets.Select((c, i) => new DayBar(first.AddDays(i), c.Success, c.Warning, c.Failed,
            Height(c.Success), Height(c.Warning), Height(c.Failed))));
        return list.AsReadOnly();
    }
}
