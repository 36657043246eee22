using System.Text.Json;
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Core;
using VelleTor.Core.Config;

namespace VelleTor.Modules.Backup;

/// <summary>
///  O que o banco tinha, tabela por tabela, na hora de um backup
/// </summary>
/// <remarks>
///  <para>
///   Guardado ao lado do <c> .sdlb </c>.
///  </para>
/// </remarks>
/// <param name="TakenUtc"> O momento da cópia </param>
/// <param name="Snapshot"> A contagem daquele momento </param>
public sealed record RowCountRecord(DateTimeOffset TakenUtc, RowCountSnapshot Snapshot);

/// <summary>
///  Guarda, por backup, a contagem de registros daquele momento
/// </summary>
/// <param name="directory"> A pasta dos arquivos do backup </param>
/// <param name="time"> Injetado para os testes </param>
/// <remarks>
///  <para>
///   Um arquivo ao lado de cada <c> .sdlb </c>, gravado de forma atômica.
///  </para>
/// </remarks>
public sealed class RowCountStore(string directory, TimeProvider? time = null) : IRowCountStore {
    /// <summary>
    ///  Quantos acompanhantes mais novos a poda sempre guarda por banco
    /// </summary>
    public const int KeepPerDatabase = 20;

    /// <summary>
    ///  E só se já passou deste prazo, as duas regras juntas
    /// </summary>
    public const int KeepDays = 60;

    /// <summary>
    ///  O acompanhante de cada backup
    /// </summary>
    public const string FileSuffix = ".json";

    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <summary>
    ///  A pasta dos acompanhantes, a mesma do backup
    /// </summary>
    public string Folder => directory;

    /// <summary>
    ///  O acompanhante de um arquivo do backup, nulo quando não houver
    /// </summary>
    public async Task<RowCountRecord?> ReadAsync(string sdlbFileName, CancellationToken cancellationToken = default) {
        // The name is checked through SdlFileName first, so a name it cannot parse gives no file
        // path.
        _ = SdlFileName.Parse(sdlbFileName);
        var path = FilePath(sdlbFileName);
        if (!File.Exists(path)) {
            return null;
        }

        try {
            var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            // A file holding only JSON null deserializes to null and reads as no companion.
            var stored = JsonSerializer.Deserialize<StoredRowCounts>(bytes, JsonDefaults.Options);
            return stored is null
                ? null
                : new RowCountRecord(
                    stored.TakenUtc,
                    new RowCountSnapshot(stored.Tables ?? [], stored.Complete));
        } catch (Exception ex) when (ex is IOException
                                         or UnauthorizedAccessException
                                         or JsonException) {
            //  Um acompanhante ilegível vale o mesmo que nenhum
            return null;
        }
    }

    /// <summary>
    ///  Guarda o acompanhante de um arquivo do backup
    /// </summary>
    public Task WriteAsync(
        string sdlbFileName,
        RowCountSnapshot snapshot,
        DateTimeOffset takenUtc,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Parsing comes before any write, and its Database is what Prune needs.
        var info = SdlFileName.Parse(sdlbFileName); // Nome inválido não deixa acompanhante
        cancellationToken.ThrowIfCancellationRequested();
        var stored = new StoredRowCounts {
            TakenUtc = takenUtc,
            Complete = snapshot.Complete,
            Tables = [.. snapshot.Tables],
        };
        // The companion is written before pruning so the new file is among the candidates and
        // counts toward the kept newest.
        AtomicFile.WriteAllBytes(FilePath(sdlbFileName), JsonSerializer.SerializeToUtf8Bytes(stored, JsonDefaults.Options));
        Prune(info.Database);
        return Task.CompletedTask;
    }

    /// <summary>
    ///  Tira os acompanhantes de um banco mais velhos que a regra, sem tocar os arquivos do backup
    /// </summary>
    /// <remarks>
    ///  <para>
    ///   Pelo <c> CreatedUtc </c> do nome, e não pela data do arquivo.
    ///  </para>
    /// </remarks>
    internal int Prune(string database) {
        int removed = 0;
        try {
            if (!Directory.Exists(directory)) {
                return 0;
            }

            // For example, with now at 2 March, the cutoff falls 60 days earlier. Companions
            // created after it are always kept.
            var cutoff = _time.GetUtcNow().AddDays(-KeepDays);
            var candidates = new List<(string Path, DateTimeOffset CreatedUtc)>();
            foreach (var path in Directory.EnumerateFiles(directory, "*" + FileSuffix)) {
                var fileName = Path.GetFileName(path);
                // The suffix is cut off to get back the backup name. Files whose names do not
                // parse, or that belong to another database, are never touched.
                if (SdlFileName.TryParse(fileName[..^FileSuffix.Length], out var info)
                    && string.Equals(info.Database, database, StringComparison.Ordinal)) {
                    candidates.Add((path, info.CreatedUtc));
                }
            }

            var kept = 0;
            // Newest first, by the date in the name, so the first KeepPerDatabase entries are the
            // newest.
            foreach (var (path, created) in candidates.OrderByDescending(f => f.CreatedUtc)) {
                //  Os `KeepPerDatabase` mais novos nunca saem, mesmo se mais velhos que o prazo:
                //  um backup de mês passado que faltou não esvazia o acompanhante
                if (++kept <= KeepPerDatabase || created > cutoff) {
                    continue;
                }

                try {
                    File.Delete(path);
                    removed++;
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                    //  Um acompanhante que não saiu sai na próxima faxina
                }
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            //  Uma faxina que falha não derruba o backup
        }

        // Counts only the files actually deleted. Failed deletes and an absent folder count zero.
        return removed;
    }

    private string FilePath(string sdlbFileName) => Path.Combine(directory, sdlbFileName + FileSuffix);

    private sealed class StoredRowCounts {
        public DateTimeOffset TakenUtc { get; set; }

        public bool Complete { get; set; }

        public List<TableRowCount>? Tables { get; set; }
    }
}
