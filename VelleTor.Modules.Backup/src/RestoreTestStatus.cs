using VelleTor.Core.Results;

namespace VelleTor.Modules.Backup;

/// <summary>
///  A prova mais recente de um backup que restaurou certo.
/// </summary>
/// <param name="Database"> O banco testado </param>
/// <param name="Result"> O que a prova registrou sobre ele </param>
public sealed record RestoreTestSuccess(string Database, JobResult Result);

/// <summary>
///  Onde os testes de restauração deste monitor estão.
/// </summary>
public sealed class RestoreTestStatus {
    /// <summary>
    ///  O sucesso mais recente entre todos os bancos
    /// </summary>
    public RestoreTestSuccess? LastSuccess { get; init; }

    /// <summary>
    ///  Lê, por banco, o sucesso mais recente dos testes de restauração
    /// </summary>
    public static async Task<RestoreTestStatus> ReadAsync(
        IResultStore store,
        IEnumerable<string> restoreJobIds,
        IEnumerable<string> databases,
        CancellationToken cancellationToken = default) {
        // Only a success whose code is Passed counts. The store query already filters on Success,
        // but other success codes such as leftovers removed are not a restore proof.
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(restoreJobIds);
        ArgumentNullException.ThrowIfNull(databases);
        // Duplicate job ids are dropped so the same store lookup does not run twice per database.
        var jobs = restoreJobIds.Distinct(StringComparer.Ordinal).ToList();
        var perDatabase = new Dictionary<string, RestoreTestSuccess>(StringComparer.Ordinal);
        // Each database is looked up once. Names are compared ordinally, so names that differ only
        // in case count as separate databases.
        foreach (var database in databases.Distinct(StringComparer.Ordinal)) {
            JobResult? best = null;
            foreach (var job in jobs) {
                var last = await store.GetLastResultAsync(
                    module: "backup",
                    job: job,
                    subject: database,
                    status: JobStatus.Success,
                    cancellationToken).ConfigureAwait(false);
                if (last is null
                    || !string.Equals(last.MessageCode, RestoreTestMessages.Passed, StringComparison.Ordinal)) {
                    continue;
                }

                // Across jobs, the latest FinishedUtc wins. On a tie, the job listed first keeps
                // it.
                if (best is null || last.FinishedUtc > best.FinishedUtc) {
                    best = last;
                }
            }

            // A database with no passing test gets no entry rather than a null value.
            if (best is not null) {
                perDatabase[database] = new RestoreTestSuccess(database, best);
            }
        }

        // With no database entries, LastSuccess stays null.
        var lastSuccess = perDatabase.Values.OrderByDescending(s => s.Result.FinishedUtc).FirstOrDefault();
        return new RestoreTestStatus { PerDatabase = perDatabase, LastSuccess = lastSuccess, };
    }

    /// <summary>
    ///  Os jobs de teste declarados na configuração.
    /// </summary>
    public static IReadOnlyList<string> JobIds(BackupOptions options) {
        ArgumentNullException.ThrowIfNull(options);
        var ids = new List<string>();
        // Only RestoreTest jobs, in configuration order. Other kinds never write Passed results.
        ids.AddRange(options.Jobs.Where(j => j.Kind == JobKind.RestoreTest).Select(j => j.Id));
        return ids.AsReadOnly();
    }

    /// <summary>
    ///  O resultado mais recente de cada banco
    /// </summary>
    public IReadOnlyDictionary<string, RestoreTestSuccess> PerDatabase { get; init; }
        = new Dictionary<string, RestoreTestSuccess>(StringComparer.Ordinal);
}
