/*
 * Tracks one scan's shared state and turns it into status snapshots. Scan threads call AddFound,
 * which appends under a lock, and IncrementScanned, which uses Interlocked. Snapshot copies the
 * hits under that same lock and passes them through ScanDeduper.Dedup together with the existing
 * printer configs and serials. It reads running, done and error state from the Task assigned after
 * construction. Cancel and DisposeCts swallow any exception they raise.
 */
namespace BraveNex.Core.Scan;

/// <summary>
/// Status payload for an in-flight or finished scan.
/// </summary>
public sealed class ScanProgress
{
    public bool Running { get; set; }
    public bool Cancelled { get; set; }
    public bool Done { get; set; }
    public int Total { get; set; }
    public int Scanned { get; set; }
    public List<ScanHit> Found { get; set; } = new();
    public string? Error { get; set; }
    public string? Warning { get; set; }
    public string? Range { get; set; }
}

/// <summary>One scan's mutable state. Threads append results under a lock; snapshots copy.</summary>
public sealed class ScanJob
{
    private readonly object _lock = new();
    private readonly List<ScanHit> _found = new();
    private int _scanned;
    private readonly CancellationTokenSource _cts = new();

    public ScanJob(ParsedRange range, ScanOptions options, string display)
    {
        Range = display; Options = options; Parsed = range; Warning = range.Warning;
        // Total is ParsedRange.Count, so a too-large range reports its estimate.
        Total = range.Count;
    }

    public ParsedRange Parsed { get; }
    public ScanOptions Options { get; }
    public string Range { get; }
    public string? Warning { get; }
    public int Total { get; }
    public CancellationToken Token => _cts.Token;
    public Task? Task { get; set; }

    public void Cancel() { try { _cts.Cancel(); } catch { } }

    public void AddFound(ScanHit hit) { lock (_lock) _found.Add(hit); }

    public void IncrementScanned() { Interlocked.Increment(ref _scanned); }

    public ScanProgress Snapshot(IEnumerable<BraveNex.Core.Snmp.PrinterConfig> existing, IEnumerable<string> existingSerials)
    {
        List<ScanHit> found;
        lock (_lock) found = _found.ToList();
        var deduped = ScanDeduper.Dedup(found, existing, existingSerials);
        bool cancelled = _cts.IsCancellationRequested;
        var task = Task;
        // Until Task is assigned, the snapshot reports neither running nor done.
        bool running = task is not null && !task.IsCompleted;
        // For a faulted task, the message of its innermost exception becomes Error.
        string? error = task is not null && task.IsFaulted ? task.Exception?.GetBaseException().Message : null;
        // Scanned is capped at Total, so extra increments never show more than the total.
        return new ScanProgress
        {
            Running = running,
            Cancelled = cancelled,
            Done = task is not null && task.IsCompleted,
            Total = Total,
            Scanned = Math.Min(Total, Volatile.Read(ref _scanned)),
            Error = error,
            Warning = Warning,
            Range = Range,
            Found = deduped,
        };
    }

    public void DisposeCts() { try { _cts.Dispose(); } catch { } }
}
