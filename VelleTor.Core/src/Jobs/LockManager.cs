namespace VelleTor.Core.Jobs;

/// <summary>
/// The locks jobs share in one process: one slot for heavy jobs at a time, and one lock per
/// subject (e.g. a database) so two runs never work on the same subject together.
/// </summary>
public sealed class LockManager : IDisposable
{
    private readonly SemaphoreSlim _heavy = new(1, 1);
    private readonly Dictionary<string, SemaphoreSlim> _subjects = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _gate = new();

    /// <summary>Waits for the heavy slot; disposing the result frees it.</summary>
    public Task<IDisposable> AcquireHeavySlotAsync(CancellationToken cancellationToken) =>
        AcquireAsync(_heavy, cancellationToken);

    /// <summary>Waits for the lock of one subject; disposing the result frees it.</summary>
    public Task<IDisposable> AcquireSubjectAsync(string subject, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(subject);
        SemaphoreSlim semaphore;
        lock (_gate)
        {
            if (!_subjects.TryGetValue(subject, out semaphore!))
                _subjects[subject] = semaphore = new SemaphoreSlim(1, 1);
        }
        return AcquireAsync(semaphore, cancellationToken);
    }

    private static async Task<IDisposable> AcquireAsync(SemaphoreSlim semaphore, CancellationToken cancellationToken)
    {
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser(semaphore);
    }

    public void Dispose()
    {
        _heavy.Dispose();
        lock (_gate)
        {
            foreach (var semaphore in _subjects.Values)
                semaphore.Dispose();
            _subjects.Clear();
        }
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0)
                return;
            try { semaphore.Release(); }
            catch (ObjectDisposedException) { /* the manager went first, at shutdown */ }
        }
    }
}
