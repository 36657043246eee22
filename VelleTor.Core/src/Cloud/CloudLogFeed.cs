namespace VelleTor.Core.Cloud;

/// <summary>Ein Log-Hinweis (Warnung/Fehler)</summary>
public sealed record CloudLogEntry(DateTimeOffset Timestamp, string Level, string Message, string Source);

/// <summary>
/// Der Log-Hinweis-Puffer fuer die Cloud: das RingBufferSink-Muster der Engine
/// — hoechstens 1000 Eintraege (FIFO), Warnungen/Fehler, kein Zwang zur Vollstaendigkeit.
/// Geteilt: der Serilog-Anschluss schreibt hinein, der heartbeat entnimmt.
/// </summary>
public sealed class CloudLogFeed
{
    /// <summary>
    /// Oldest entries are dropped once the count passes this, so memory stays bounded and
    /// completeness is never promised.
    /// </summary>
    public const int Capacity = 1000;
    public const int MaxMessage = 2000;

    private readonly object _gate = new();
    private readonly List<CloudLogEntry> _entries = new();
    /// <summary>
    /// Volatile so Add and Emit see a disable without taking the lock on every log event.
    /// </summary>
    private volatile bool _enabled;

    public bool Enabled => _enabled;

    public void SetEnabled(bool enabled)
    {
        // Disabling clears the buffer, so entries gathered earlier are not sent after a later
        // re-enable.
        _enabled = enabled;
        if (!enabled)
        {
            lock (_gate)
            {
                _entries.Clear();
            }
        }
    }

    public void Add(CloudLogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!_enabled)
        {
            return;
        }

        lock (_gate)
        {
            _entries.Add(entry);
            if (_entries.Count > Capacity)
            {
                // Trims from the front; with 1001 entries, index 0 (the oldest) goes.
                _entries.RemoveRange(0, _entries.Count - Capacity); // aelteste weg
            }
        }
    }

    /// <summary>Anzahl der Puffereintraege.</summary>
    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _entries.Count;
            }
        }
    }

    /// <summary>Entnimmt bis zu max; bleibt der Versand aus, sichert PutBack sie.</summary>
    public IReadOnlyList<CloudLogEntry> Take(int max)
    {
        lock (_gate)
        {
            // Asking for more than is buffered returns what exists; an empty buffer yields an
            // empty list.
            int n = Math.Min(max, _entries.Count);
            var taken = _entries.GetRange(0, n);
            _entries.RemoveRange(0, n);
            return taken;
        }
    }

    /// <summary>
    /// Taken entries that were not sent go back here; if the feed was disabled meanwhile they are
    /// discarded.
    /// </summary>
    public void PutBack(IReadOnlyList<CloudLogEntry> entries)
    {
        if (!_enabled || entries.Count == 0)
        {
            return;
        }

        lock (_gate)
        {
            // Returned entries are older than anything added since Take, so they go in front to
            // keep time order.
            _entries.InsertRange(0, entries); // nach dem Zurueckkommen vor den neueren
            if (_entries.Count > Capacity)
            {
                // If new entries filled the buffer meanwhile, the returned entries are the first
                // to be dropped.
                _entries.RemoveRange(0, _entries.Count - Capacity);
            }
        }
    }
}
