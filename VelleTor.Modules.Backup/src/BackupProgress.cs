using System.Text.Json;
using VelleTor.Core;
using VelleTor.Core.Config;
using VelleTor.Core.Results;

namespace VelleTor.Modules.Backup;

/// <summary>
/// Строка журнала хода копии задачи.
/// </summary>
public sealed record BackupProgressLine(DateTimeOffset Ts, RunLogLevel Level, string Text);

public sealed record BackupProgress
{
    /// <summary>Наибольшее число строк журнала хода.</summary>
    public const int MaxLines = 100;

    /// <summary>Стабильный Id джоба резервных копий; не изменяется, даже если отображаемое имя переименовали.</summary>
    public required string JobId { get; init; }

    /// <summary>Отображаемое имя задачи, которое увидит администратор.</summary>
    public required string JobName { get; init; }

    /// <summary>Вид задачи.</summary>
    public JobKind Kind { get; init; }

    /// <summary>Имя текущей базы, если ход относится к одной.</summary>
    public string? Database { get; init; }

    /// <summary>
    /// Index and Count give the position of the current database within the job's run.
    /// </summary>
    public int Index { get; init; }

    public int Count { get; init; }

    public BackupStep Step { get; init; }

    /// <summary>0–100 только когда шаг долгий и прогресс доступен; иначе шкала словесная по <see cref="Step"/>.</summary>
    public int? Percent { get; init; }

    public DateTimeOffset StartedUtc { get; init; }

    public DateTimeOffset UpdatedUtc { get; init; }

    /// <summary>Накопленные строки журнала хода, от ранних к поздним.</summary>
    public IReadOnlyList<BackupProgressLine> Lines { get; init; } = [];
}

/// <summary>
/// Файлы состояния хода задач резервного копирования, по одному на задачу. Чтение переживает
/// отсутствие файлов и порчу любого из них.
/// </summary>
public sealed class BackupProgressFiles(string directory)
{
    public string Directory { get; } = directory;

    /// <summary>
    /// Serializes to bytes first and writes atomically, so a reader never sees a half-written file;
    /// IO and access errors are swallowed.
    /// </summary>
    public void Write(BackupProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            AtomicFile.WriteAllBytes(PathFor(progress.JobId),
                JsonSerializer.SerializeToUtf8Bytes(progress, JsonDefaults.Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Запись хода не должна мешать основной копии данных.
        }
    }

    /// <summary>
    /// Deleting a file that does not exist is not an error.
    /// </summary>
    public void Clear(string jobId)
    {
        try { File.Delete(PathFor(jobId)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Удаление хода не должно мешать основной копии данных.
        }
    }

    public IReadOnlyList<BackupProgress> ReadAll()
    {
        var list = new List<BackupProgress>();
        try
        {
            // A missing directory gives an empty list rather than an exception.
            if (!System.IO.Directory.Exists(Directory))
                return list;
            foreach (var file in System.IO.Directory.EnumerateFiles(Directory, "*.json"))
            {
                try
                {
                    // Each file is read on its own, so one damaged or locked file is skipped and
                    // the rest are still returned.
                    var p = JsonSerializer.Deserialize<BackupProgress>(File.ReadAllBytes(file), JsonDefaults.Options);
                    if (p is not null)
                        list.Add(p);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                    // Порченый файл хода не искажает карточки прочих джоб.
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Чтение состояния не должно повлиять на основную копию данных.
        }

        // Ordered by start time, oldest first, since file enumeration order is not defined.
        var sorted = new List<BackupProgress>();
        sorted.AddRange(list.OrderBy(p => p.StartedUtc));
        return sorted.AsReadOnly();
    }

    /// <summary>
    /// Characters invalid in file names become '_', so two ids differing only in such characters
    /// would share a file; valid job ids never contain them.
    /// </summary>
    private string PathFor(string jobId)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var file = string.Concat(jobId.Select(c => invalid.Contains(c) ? '_' : c));

        return Path.Combine(Directory, file + ".json");
    }
}
