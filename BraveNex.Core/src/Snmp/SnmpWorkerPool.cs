using System.Collections.Concurrent;
using System.Threading;

namespace BraveNex.Core.Snmp;

/// <summary>
/// Fixed pool of named background threads (at most 32) that run queued SNMP work items.
/// </summary>
public sealed class SnmpWorkerPool : IDisposable
{
    public int Workers { get; }
    private readonly Thread[] _threads;
    private readonly BlockingCollection<Action> _queue = new();
    private volatile bool _disposed;

    public SnmpWorkerPool(int workers)
    {
        // The count is clamped to 1..32, so a zero or negative request still gets one worker.
        Workers = Math.Clamp(workers, 1, 32);
        _threads = new Thread[Workers];
        for (int i = 0; i < Workers; i++)
        {
            var t = new Thread(Consume) { IsBackground = true, Name = "ipsfm-snmp-" + i };
            t.Start();
            _threads[i] = t;
        }
    }

    private void Consume()
    {
        try
        {
            foreach (var work in _queue.GetConsumingEnumerable())
            {
                // Exceptions are swallowed so one failing item cannot end a worker thread and
                // shrink the pool.
                try { work(); } catch { /* workers must never die */ }
            }
        }
        catch (ObjectDisposedException) { /* pool disposed while draining; just exit */ }
    }

    /// <summary>Run the batch across the pool and block until every item has completed.</summary>
    public void RunAll(IReadOnlyList<Action> work)
    {
        if (work.Count == 0) return;
        int remaining = work.Count;
        using var done = new ManualResetEventSlim(false);
        Exception? first = null;
        foreach (var w in work)
        {
            // Each wrapper keeps only the first exception and decrements in finally, so done is
            // set even when items throw.
            _queue.Add(() =>
            {
                try { w(); }
                catch (Exception ex) { Interlocked.CompareExchange(ref first, ex, null); }
                finally { if (Interlocked.Decrement(ref remaining) == 0) done.Set(); }
            });
        }
        // Blocks the caller. Calling this from a pool worker ties up that worker, and with one
        // worker it never returns.
        done.Wait();
        if (first is not null) throw first;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // CompleteAdding lets workers drain queued items and then leave their loop. Each join
        // waits up to 8 seconds.
        _queue.CompleteAdding();
        foreach (var t in _threads) t.Join(TimeSpan.FromSeconds(8));
        _queue.Dispose();
    }
}
