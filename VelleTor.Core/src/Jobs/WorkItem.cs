namespace VelleTor.Core.Jobs;

/// <summary>One unit of work inside a run: its run id, and the temporary files it leaves behind
/// until the run ends (journaled first, so a crash does not leave them forever).</summary>
public sealed class WorkItem
{
    private readonly JobRuntime _runtime;
    private readonly List<string> _tempFiles = [];
    private readonly Lock _gate = new();

    internal WorkItem(JobRuntime runtime, Guid runId)
    {
        _runtime = runtime;
        RunId = runId;
    }

    public Guid RunId { get; }

    internal IReadOnlyList<string> TempFiles
    {
        get
        {
            lock (_gate)
            {
                return _tempFiles.ToArray();
            }
        }
    }

    /// <summary>Records a temporary file; it is deleted when the work ends, or by the recovery
    /// after a crash.</summary>
    public async Task RegisterTempFileAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        await _runtime.Store.AddTempPathAsync(RunId, path, cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            _tempFiles.Add(path);
        }
    }
}
