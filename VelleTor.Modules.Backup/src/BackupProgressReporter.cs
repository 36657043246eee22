using VelleTor.Core.Results;

namespace VelleTor.Modules.Backup;

/// <summary>
/// Mirrors a running job into its progress file (<see cref="BackupProgressFiles"/>) for the admin
/// UI's play-bar: the database in hand and its place in the run, the step, a percentage where the
/// step reports one, and the tail of the run log.
/// </summary>
internal sealed class BackupProgressReporter
{
    private readonly BackupProgressFiles _files;
    private readonly BackupJobOptions _job;
    private readonly Func<DateTimeOffset> _now;
    private readonly Lock _gate = new();
    private readonly List<BackupProgressLine> _lines = [];
    private readonly DateTimeOffset _started;

    private string? _database;
    private int _index;
    private int _count;
    private BackupStep _step = BackupStep.Starting;
    private int? _percent;

    public BackupProgressReporter(BackupProgressFiles files, BackupJobOptions job, Func<DateTimeOffset> now)
    {
        _files = files;
        _job = job;
        _now = now;
        _started = now();
    }

    /// <summary>Takes one run log line into the tail; the oldest lines drop out beyond <see cref="BackupProgress.MaxLines"/>.</summary>
    public void AddLine(RunLogLine line)
    {
        lock (_gate)
        {
            _lines.Add(new BackupProgressLine(line.TimestampUtc, line.Level, line.Text));
            if (_lines.Count > BackupProgress.MaxLines)
                _lines.RemoveRange(0, _lines.Count - BackupProgress.MaxLines);
            Write();
        }
    }

    /// <summary>The run moves on to database <paramref name="index"/> of <paramref name="count"/> (1-based).</summary>
    public void Database(string name, int index, int count)
    {
        lock (_gate)
        {
            _database = name;
            _index = index;
            _count = count;
            _step = BackupStep.Starting;
            _percent = null;
            Write();
        }
    }

    /// <summary>A new step starts; it has no percentage until it reports one.</summary>
    public void Step(BackupStep step)
    {
        lock (_gate)
        {
            _step = step;
            _percent = null;
            Write();
        }
    }

    /// <summary>The current step's percentage, 0–100; the file is rewritten only when the value changes.</summary>
    public void Percent(int percent)
    {
        lock (_gate)
        {
            int clamped = Math.Clamp(percent, 0, 100);
            if (_percent == clamped)
                return;
            _percent = clamped;
            Write();
        }
    }

    /// <summary>The percentage SQL Server reports through <c>STATS</c>.</summary>
    public IProgress<int> SqlPercent() => new SyncProgress<int>(Percent);

    /// <summary>A byte count of <paramref name="total"/> bytes, turned into the step's percentage.</summary>
    public IProgress<long> Bytes(long total) =>
        new SyncProgress<long>(bytes => Percent(total <= 0 ? 100 : (int)(Math.Min(bytes, total) * 100 / total)));

    /// <summary>Removes the job's progress file; the run is over.</summary>
    public void Clear() => _files.Clear(_job.Id);

    private void Write() => _files.Write(new BackupProgress
    {
        JobId = _job.Id,
        JobName = string.IsNullOrWhiteSpace(_job.Name) ? _job.Id : _job.Name.Trim(),
        Kind = _job.Kind,
        Database = _database,
        Index = _index,
        Count = _count,
        Step = _step,
        Percent = _percent,
        StartedUtc = _started,
        UpdatedUtc = _now(),
        Lines = [.. _lines],
    });

    /// <summary>Reports synchronously on the caller's thread, unlike <see cref="Progress{T}"/>.</summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
