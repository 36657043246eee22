namespace VelleTor.Core.Results;

/// <summary>
/// Transakční úložiště výsledků spuštění a živého stavu. Zápis výsledku a aktualizace stavu
/// probíhají v jedné transakci, takže úložiště je zdrojem pravdy o stavu úloh i pro zotavení po pádu.
/// </summary>
public interface IResultStore
{
    // --- rozpracované běhy ---

    /// <summary>Zapíše příznak připravovaného běhu <b>dřív</b>, než z něj cokoli vznikne.</summary>
    Task BeginRunAsync(JournalEntry entry, CancellationToken cancellationToken = default);

    /// <summary>Zaznamená dočasnou cestu přidanou k běhu po jeho zahájení.</summary>
    Task AddTempPathAsync(Guid runId, string path, CancellationToken cancellationToken = default);

    /// <summary>Zapíše výsledek a smaže příznak téhož běhu v jedné transakci.</summary>
    Task<JobResult> CompleteRunAsync(JobResult result, CancellationToken cancellationToken = default);

    /// <summary>Rozpracované běhy — příznak bez odpovídajícího výsledku.</summary>
    Task<IReadOnlyList<JournalEntry>> GetUnfinishedRunsAsync(CancellationToken cancellationToken = default);

    // --- výsledky ---

    Task<IReadOnlyList<JobResult>> GetRecentResultsAsync(int limit, string? module = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the results recorded at or after the given UTC instant.
    /// </summary>
    Task<IReadOnlyList<JobResult>> GetResultsSinceAsync(DateTimeOffset sinceUtc, CancellationToken cancellationToken = default);

    /// <summary>
    /// Poslední výsledek úlohy pro daný subjekt. Je-li zadán <paramref name="status"/>, bere se jen
    /// výsledek s tímto stavem. Bez takového výsledku ↦ <c>null</c>.
    /// </summary>
    Task<JobResult?> GetLastResultAsync(string module, string job, string subject,
        JobStatus? status = null, CancellationToken cancellationToken = default);

    // --- hranice plánování ---

    /// <summary>Čas posledního zahájeného plánovaného běhu úlohy.</summary>
    Task<DateTimeOffset?> GetLastScheduledRunAsync(string jobKey, CancellationToken cancellationToken = default);

    /// <summary>Uloží čas posledního plánovaného běhu úlohy.</summary>
    Task SetLastScheduledRunAsync(string jobKey, DateTimeOffset runUtc, CancellationToken cancellationToken = default);

    // --- provádění běhu ---

    /// <summary>Zapíše začátek činnosti (<see cref="JobExecution.FinishedUtc"/> nevyplněné).</summary>
    Task BeginExecutionAsync(JobExecution execution, CancellationToken cancellationToken = default);

    /// <summary>Smaže nedokončenou činnost s daným <see cref="JobExecution.Id"/>.</summary>
    Task DiscardExecutionAsync(Guid executionId, CancellationToken cancellationToken = default);

    /// <summary>Dokončí řádek činnosti: čas konce a výsledný stav.</summary>
    Task CompleteExecutionAsync(Guid executionId, DateTimeOffset finishedUtc, JobStatus status,
        CancellationToken cancellationToken = default);

    /// <summary>Zapíše jeden řádek protokolu průběhu.</summary>
    Task AppendLogAsync(RunLogLine line, CancellationToken cancellationToken = default);

    /// <summary>Celý protokol jedné činnosti ve vzestupném pořadí.</summary>
    Task<IReadOnlyList<RunLogLine>> GetLogLinesAsync(Guid executionId, CancellationToken cancellationToken = default);

    /// <summary>Činnosti v zadaném časovém intervalu, včetně nedokončených.</summary>
    Task<IReadOnlyList<JobExecution>> GetExecutionsAsync(DateTimeOffset fromUtc, DateTimeOffset toUtc,
        CancellationToken cancellationToken = default);

    /// <summary>Rozpracované (nedokončené) činnosti.</summary>
    Task<IReadOnlyList<JobExecution>> GetUnfinishedExecutionsAsync(CancellationToken cancellationToken = default);

    /// <summary>Smaže řádky protokolu průběhu starší než zadaný práh a činnosti, které tím zůstaly
    /// bez protokolu. Vrátí počet smazaných činností.</summary>
    Task<int> PruneRunLogAsync(DateTimeOffset olderThanUtc, CancellationToken cancellationToken = default);

    /// <summary>Výsledky s číslem zápisu větším než <paramref name="afterId"/>, nejvýše
    /// <paramref name="limit"/> záznamů. Výchozí implementace vrací prázdný seznam.</summary>
    Task<IReadOnlyList<JobResult>> GetResultsAfterIdAsync(long afterId, int limit,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<JobResult>>(Array.Empty<JobResult>());

    /// <summary>Nejvyšší uložené číslo zápisu výsledku. Výchozí implementace vrací 0.</summary>
    Task<long> GetLastResultIdAsync(CancellationToken cancellationToken = default) => Task.FromResult(0L);

    /// <summary>Výsledky s číslem zápisu menším než <paramref name="beforeId"/> od <paramref name="sinceUtc"/>,
    /// nejvýše <paramref name="limit"/> záznamů. Výchozí implementace vrací prázdný seznam.</summary>
    Task<IReadOnlyList<JobResult>> GetResultsBeforeIdAsync(long beforeId, DateTimeOffset sinceUtc, int limit,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<JobResult>>(Array.Empty<JobResult>());

    /// <summary>Počet výsledků s číslem zápisu nejvýše <paramref name="upToId"/> od <paramref name="sinceUtc"/>.
    /// Výchozí implementace vrací 0.</summary>
    Task<int> CountResultsAsync(long upToId, DateTimeOffset sinceUtc,
        CancellationToken cancellationToken = default) => Task.FromResult(0);
}
