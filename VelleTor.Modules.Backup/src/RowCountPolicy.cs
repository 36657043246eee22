using VelleTor.Backup.Sql;

namespace VelleTor.Modules.Backup;

/// <summary>
///  O que a comparação de registros do teste de restauração achou
/// </summary>
/// <remarks>
///  <para>
///   Tabela ausente pesa mais que contagem divergente, que pesa mais que contagens iguais.
///  </para>
/// </remarks>
/// <param name="Kind"> A conclusão </param>
/// <param name="Compared"> Quantas tabelas foram comparadas </param>
/// <param name="Differences"> As tabelas cuja contagem mudou </param>
/// <param name="Missing"> As tabelas que sumiram </param>
public sealed record RowCountVerdict(
    RowCountVerdictKind Kind,
    int Compared,
    IReadOnlyList<RowCountMismatch> Differences,
    IReadOnlyList<RowCountMismatch> Missing) {
    /// <summary>
    ///  Sem comparação
    /// </summary>
    public static RowCountVerdict Skipped(RowCountVerdictKind kind)
        => new(kind, 0, Array.Empty<RowCountMismatch>(), Array.Empty<RowCountMismatch>());
}

/// <summary>
///  Compara o que uma restauração contou com o que o backup de origem contou
/// </summary>
/// <remarks>
///  <para>
///   Sem contagem de referência, ou com alguma das contagens incompleta, não há comparação.
///  </para>
/// </remarks>
public static class RowCountPolicy {
    /// <summary>
    ///  O máximo de tabelas listadas, para a mensagem e o registro caberem em qualquer destinatário
    /// </summary>
    public const int MaxListed = 10;

    /// <summary>
    ///  O veredicto de uma restauração
    /// </summary>
    /// <param name="expected"> A contagem registrada no backup, nulo quando não houver </param>
    /// <param name="restored"> A contagem apurada depois de restaurar </param>
    public static RowCountVerdict Evaluate(
        RowCountSnapshot? expected,
        RowCountSnapshot restored) {
        ArgumentNullException.ThrowIfNull(restored);
        if (expected is null) {
            return RowCountVerdict.Skipped(RowCountVerdictKind.SnapshotMissing);
        }

        // Both snapshots must be complete. A partial count on either side would show tables as
        // missing or changed when they were only never counted.
        if (!expected.Complete || !restored.Complete) {
            return RowCountVerdict.Skipped(RowCountVerdictKind.NotComparable);
        }

        // Each mismatch carries the reference count in Expected and the restored count in Actual,
        // with null where a side has no such table.
        var mismatches = expected.CompareTo(restored);
        // Missing means the backup had the table and the restore has no count for it.
        var missing = mismatches.Where(m => m.Expected is not null && m.Actual is null).ToList();
        // Every other mismatch goes in this list, including tables present only after the restore.
        var different = mismatches.Where(m => m.Expected is null || m.Actual is not null).ToList();
        // MissingTable wins over Different, and Different wins over Equal. For example, one missing
        // table plus three changed counts gives MissingTable, with both lists filled.
        return new RowCountVerdict(
            missing.Count > 0
                ? RowCountVerdictKind.MissingTable
                : different.Count > 0
                    ? RowCountVerdictKind.Different
                    : RowCountVerdictKind.Equal,
            expected.Tables.Count,
            different,
            missing);
    }
}
