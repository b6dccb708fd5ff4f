using System.Net;

namespace BraveNex.Core.Scan;

/// <summary>
/// Holds at most one current job: Start cancels any earlier job before replacing it, and Cancel and
/// Status act only on the current one.
/// </summary>
public sealed class NetworkScanner
{
    /// <summary>Concurrent SNMP+TCP probes while scanning.</summary>
    public int MaxConcurrency { get; set; } = DefaultMaxConcurrency;

    public const int DefaultMaxConcurrency = 64;
    /// <summary>
    /// Used when the caller passes a timeout of zero or less.
    /// </summary>
    public const int DefaultTimeoutMs = 1500;

    private readonly IHostProber _prober;
    private readonly object _lock = new();
    private ScanJob _current;

    public NetworkScanner(IHostProber prober = null)
    {
        // Passing null gets the real SNMP prober.
        _prober = prober ?? new SnmpHostProber();
    }

    /// <summary>The currently active or most recently started job, or null.</summary>
    public ScanJob Current
    {
        get { lock (_lock) return _current; }
    }

    /// <summary>Parse a range and begin probing every IPv4 host. Throws for bad or too-large ranges.</summary>
    public ScanJob Start(string rangeText, ScanOptions options)
    {
        var parsed = NetworkRange.Parse(rangeText);
        // The size check runs before the empty check, so an oversized range reports its own
        // warning.
        if (parsed.TooLarge) throw new ArgumentException(parsed.Warning ?? "That range is too large.");
        if (parsed.Hosts.Count == 0) throw new ArgumentException("That range does not contain any IPv4 addresses to scan.");

        // Normalised once here so every probe and every hit shares the same settings. Blank
        // community becomes "public", any version other than "1" or "2c" becomes "2c", a port
        // outside 1..65535 becomes 161, and a non-positive timeout becomes 1500. TcpTimeoutMs
        // passes through unchanged, and zero or less turns the TCP hints off.
        options = new ScanOptions
        {
            Community = string.IsNullOrWhiteSpace(options.Community) ? "public" : options.Community.Trim(),
            Version = options.Version is "1" or "2c" ? options.Version : "2c",
            Port = options.Port is > 0 and <= 65535 ? options.Port : 161,
            TimeoutMs = options.TimeoutMs > 0 ? options.TimeoutMs : DefaultTimeoutMs,
            TcpTimeoutMs = options.TcpTimeoutMs,
        };

        var job = new ScanJob(parsed, options, parsed.Display);
        // The swap and the cancel of the old job happen under one lock, so two Starts cannot both
        // stay current. The old job only stops once its probes see the token.
        lock (_lock)
        {
            _current?.Cancel();
            _current = job;
        }

        // The job is published before Task is set, so Current can briefly return a job whose Task
        // is still null.
        job.Task = Task.Run(() => Run(job));
        return job;
    }

    public void Cancel()
    {
        lock (_lock)
        {
            _current?.Cancel();
        }
    }

    /// <summary>
    /// Build a progress snapshot, deduping hits against the caller's already-added printers (by host and,
    /// when provided, by normalized serial number).
    /// </summary>
    public ScanProgress Status(IEnumerable<Snmp.PrinterConfig> existing, IEnumerable<string> existingSerials = null)
    {
        lock (_lock)
        {
            // Before any scan has started, this reports finished with an empty list rather than
            // null.
            if (_current == null) return new ScanProgress { Running = false, Done = true, Found = new List<ScanHit>() };
            return _current.Snapshot(existing, existingSerials);
        }
    }

    private async Task Run(ScanJob job)
    {
        // MaxConcurrency is read once, so changing it mid-scan does not affect a running job.
        var gate = new SemaphoreSlim(MaxConcurrency);
        var hosts = job.Parsed.Hosts;
        var tasks = new List<Task>(hosts.Count);
        try
        {
            foreach (var host in hosts)
            {
                job.Token.ThrowIfCancellationRequested();
                // Each slot taken here is given back in ProbeOne's finally, so at most
                // MaxConcurrency probes are in flight.
                await gate.WaitAsync(job.Token).ConfigureAwait(false);
                tasks.Add(ProbeOne(job, host, gate));
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelled mid-scan; in-flight probes will wind down.
            try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
        }
        finally
        {
            // Disposed only after every launched probe has finished, because each one still
            // releases the gate on exit.
            gate.Dispose();
        }
    }

    private async Task ProbeOne(ScanJob job, IPAddress host, SemaphoreSlim gate)
    {
        try
        {
            job.Token.ThrowIfCancellationRequested();
            ProbeValues values = null;
            try
            {
                values = await _prober.ProbeAsync(host, job.Options, job.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation goes to the outer handler. Any other failure counts the same as
                // "not a printer".
                throw;
            }
            catch
            {
                values = null;
            }

            if (values != null)
            {
                job.AddFound(PrinterIdentity.ToHit(values, job.Options));
            }
        }
        catch (OperationCanceledException)
        {
            // Ignore; scan is winding down.
        }
        finally
        {
            // Counts every launched host, whether it succeeded, failed or was cancelled. Hosts
            // never launched after a cancel are not counted.
            job.IncrementScanned();
            try { gate.Release(); } catch { /* gate disposed on cancel */ }
        }
    }
}

/// <summary>The SNMP answers for one host, un-interpreted. Interpretation (printer or not) is <see cref="PrinterIdentity"/>'s job.</summary>
public sealed class ProbeValues
{
    public string Host { get; init; } = "";
    public string SysDescr { get; init; }
    public string SysName { get; init; }
    public string PrinterName { get; init; }
    public string DeviceDescr { get; init; }
    public string DeviceType { get; init; }
    public string Serial { get; init; }
    /// <summary>
    /// Any non-null value, whatever the level, counts as Printer-MIB evidence.
    /// </summary>
    public string Supply { get; init; }

    /// <summary>JetDirect (9100) or IPP (631) answered TCP. Only a hint, never a definition.</summary>
    public bool TcpHint { get; init; }
    public bool HttpOpen { get; init; }
    public bool HttpsOpen { get; init; }

    /// <summary>The host answered SNMP at all, even with nothing recognisable.</summary>
    public bool AnsweredSnmp { get; init; }
}

/// <summary>One printer found on a scan row. All interpretation already applied; render as-is.</summary>
public sealed class ScanHit
{
    public string Host { get; set; } = "";
    public string Name { get; set; } = "";
    public string Model { get; set; }
    public string Serial { get; set; }
    public string SysDescr { get; set; }

    /// <summary>True when this printer is already on the landscape and would be a duplicate row.</summary>
    public bool AlreadyAdded { get; set; }

    /// <summary>"ip" when the host already exists, "serial" when the serial matches an existing printer.</summary>
    public string AlreadyAddedBy { get; set; }

    /// <summary>JetDirect or IPP answered TCP, further evidence this really is a printer.</summary>
    public bool TcpHint { get; set; }

    /// <summary>Port 80 answered.</summary>
    public bool HttpOpen { get; set; }

    /// <summary>Port 443 answered.</summary>
    public bool HttpsOpen { get; set; }

    /// <summary>Scheme picked for this printer's web page: https when HTTPS is up and HTTP isn't; otherwise http.</summary>
    public string WebUrl { get; set; } = "";
    /// <summary>
    /// ToHit overwrites these with the scan's normalised settings.
    /// </summary>
    public string Community { get; set; } = "public";
    public string Version { get; set; } = "2c";
    public int Port { get; set; } = 161;
}
