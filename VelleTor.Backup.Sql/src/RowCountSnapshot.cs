namespace VelleTor.Backup.Sql;

/// <summary>
/// Per-table user row counts ("golden metrics") produced by <see cref="RowCountReader"/>.
/// A snapshot taken before a backup and one taken after a restore compare equal table-by-table when the restore
/// reproduced the source data. Rows are approximate per <c>sys.partitions</c>.
/// </summary>
/// <param name="Tables">Per-table row counts in a stable <c>(schema, table)</c> order.</param>
/// <param name="Complete">
/// <see langword="true"/> when the source database granted <c>VIEW DEFINITION</c> to the reading login;
/// <see langword="false"/> when it did not, so the counts may not cover every table.
/// </param>
public sealed record RowCountSnapshot(IReadOnlyList<TableRowCount> Tables, bool Complete)
{
    /// <summary>Total rows across every table — a quick scalar for the size readout and the verify step.</summary>
    public long TotalRows => Tables.Sum(static t => t.Rows);

    /// <summary>The differences between this (source) snapshot and a restored database's snapshot.</summary>
    /// <param name="restored">The counts from the restored database.</param>
    /// <returns>Every table whose row count differs, or that is missing one of the two sides; empty when equal.</returns>
    public IReadOnlyList<RowCountMismatch> CompareTo(RowCountSnapshot restored)
    {
        ArgumentNullException.ThrowIfNull(restored);

        // ToDictionary throws on a duplicate (schema, table) key, so the restored snapshot must
        // list each table once; the reader's GROUP BY guarantees that.
        var target = restored.Tables.ToDictionary(static t => (t.Schema, t.Table), static t => t.Rows);
        var seen = new HashSet<(string, string)>();
        var mismatches = new List<RowCountMismatch>();

        foreach (var table in Tables)
        {
            // Recording every source key here is what lets the second loop find tables that exist
            // only in the restore.
            seen.Add((table.Schema, table.Table));
            if (!target.TryGetValue((table.Schema, table.Table), out var restoredRows))
            {
                // A null restored count marks a table missing from the restore, distinct from a
                // table restored with zero rows.
                mismatches.Add(new RowCountMismatch(table.Schema, table.Table, table.Rows, null));
            }
            else if (restoredRows != table.Rows)
            {
                mismatches.Add(new RowCountMismatch(table.Schema, table.Table, table.Rows, restoredRows));
            }
        }

        // Tables added by the restore (e.g. a newer database version), reported so the difference is visible.
        foreach (var extra in restored.Tables.Where(t => !seen.Contains((t.Schema, t.Table))))
        {
            // A null source count marks a table present only after the restore; these follow all
            // source-side mismatches in the result.
            mismatches.Add(new RowCountMismatch(extra.Schema, extra.Table, null, extra.Rows));
        }

        // Empty only when both sides list the same tables with equal counts; Complete is not
        // compared.
        return mismatches;
    }
}
