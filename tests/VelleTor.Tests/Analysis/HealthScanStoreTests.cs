/*
 * Saves four scans around a fixed time and checks ListAfter. It should return the scans after a
 * cutoff, oldest first, passed through a predicate and capped by a count. It also checks that a
 * cursor cut to the second does not list the scan at that time again.
 */
using VelleTor.Modules.Analysis;

namespace VelleTor.Tests.Analysis;

public class HealthScanStoreTests
{
    private static HealthScan Scan(DateTimeOffset at, Guid id) => new()
    {
        AgentScanId = id,
        ScannedUtc = at,
        Server = new ScanServer("S", "16.0", "2022", "Express", null, null, at, 0, 0m),
        Findings = [new Finding("ANL-2020", FindingPriority.Red, "ANL-4003", "db", [])],
    };

    [Fact]
    public void ListsTheSavedScansAfterADateOldestFirst()
    {
        var store = new HealthScanStore(Path.Combine(Path.GetTempPath(), "velletor-scans-" + Guid.NewGuid().ToString("N")));
        // The extra 700 ms give the scan time a fraction of a second, which the cursor below
        // leaves out.
        var t = new DateTimeOffset(2026, 1, 5, 12, 0, 5, TimeSpan.Zero).AddMilliseconds(700);
        var saved = store.Save(Scan(t, Guid.NewGuid()));
        store.Save(Scan(t.AddDays(-1), Guid.NewGuid()));
        // Guid.Empty marks the t+1 day scan so the filter below can drop it.
        store.Save(Scan(t.AddDays(1), Guid.Empty));
        store.Save(Scan(t.AddDays(2), Guid.NewGuid()));

        Assert.Equal(new FileInfo(Path.Combine(store.Folder, saved.FileName)).Length, saved.SizeBytes);
        // Of t−1d, t, t+1d and t+2d, the cutoff t−1h keeps three scans, and the filter removes
        // t+1d, leaving t and t+2d.
        var after = store.ListAfter(t.AddHours(-1), 10, s => s.AgentScanId != Guid.Empty);
        Assert.Equal([t, t.AddDays(2)], after.Select(s => s.ScannedUtc));
        Assert.Equal(FindingPriority.Red, after[0].Findings[0].Priority);
        // The cloud cursor is the scan time cut to the second: that scan is not listed again.
        Assert.Single(store.ListAfter(new DateTimeOffset(2026, 1, 5, 12, 0, 5, TimeSpan.Zero), 1, _ => true), s => s.ScannedUtc == t.AddDays(1));
    }
}
