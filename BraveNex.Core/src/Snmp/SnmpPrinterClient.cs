/*
 * Queries one or many network printers over SNMP v1, v2c or v3 and turns the Printer-MIB supplies
 * table into a `PrinterReport` with per-supply levels, percentages and an overall status. `Query`
 * drives the work for one printer. It opens a session, reads the system and info values, walks the
 * supplies and colorant tables, classifies each supply and sets a worst-case severity. A web-port
 * probe of the same host runs in parallel. `QueryMany` fans `Query` out over a shared worker pool
 * that is rebuilt only when the requested concurrency changes. Two per-host caches persist across
 * refreshes: the walk strategy that last succeeded and the recent web-port hints. The static
 * helpers resolve addresses, build v3 security, retry timeouts, map library errors to readable
 * messages and convert SNMP values to .NET types.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Security.Cryptography;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using BraveNex.Core.Scan;

namespace BraveNex.Core.Snmp;

/// <summary>Queries a Konica Minolta printer (or any Printer-MIB device) over SNMP.</summary>
public sealed class SnmpPrinterClient : IPrinterQuery
{
    // Wire diagnostics: when enabled, a raw SNMP packet log is written per queried host.
    public SnmpDiagnosticOptions Diagnostics { get; set; } = new();

    // Sticky-strategy cache: once a host's walk succeeds via a strategy (getbulk-5/getbulk-2/getnext),
    // pin to that strategy on the next refresh instead of re-stepping down the ladder.
    private readonly ConcurrentDictionary<string, string> _walkProfiles = new(StringComparer.OrdinalIgnoreCase);

    // Web hints per host with the UTC ticks of the probe that produced them.
    private readonly ConcurrentDictionary<string, (PrinterWeb.Hints hints, long probedTicks)> _webHints =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Web hints younger than this are reused instead of re-probing. A hint probed 29 minutes ago
    /// is reused; one probed 30 minutes ago is probed again.
    /// </summary>
    public static readonly TimeSpan WebHintTtl = TimeSpan.FromMinutes(30);

    /// <summary>Disable the perf optimizations (sticky walk profile + single supplies-table walk) for
    /// A/B comparison. Default false (optimizations on).</summary>
    public bool DisableRefreshOptimizations { get; set; }

    /// <summary>
    /// Cache key for the sticky walk strategy. For v3 it uses the user name, otherwise the
    /// community. For example, host " printer1 ", port 161, version "3" and user "ops" give
    /// "printer1|161|3|ops", so a change of port, version or credentials starts with no pinned
    /// strategy.
    /// </summary>
    internal static string ProfileKey(PrinterConfig pc) =>
        $"{pc.Host.Trim()}|{pc.Port}|{pc.Version}|{(pc.Version == "3" ? pc.User : pc.Community)}";

    /// <summary>For the UI/diagnostics: the strategy in use for this host, if any.</summary>
    public string? CachedStrategyFor(PrinterConfig pc) =>
        _walkProfiles.TryGetValue(ProfileKey(pc), out var s) ? s : null;

    /// <summary>
    /// Never lets an expected failure escape: every error ends up in `result.Error`, with `Ok`
    /// false and `Status` "ERROR". The report starts pessimistic (severity 3) and is only upgraded
    /// once the whole read succeeds. Order matters: a single Get proves SNMP reachability, then the
    /// info batch, the supplies walk and the colorant walk run, each step throwing a stage-specific
    /// message on failure. The diagnostic log is attached in a finally, and web hints are applied
    /// last so that both success and error reports get them.
    /// </summary>
    public PrinterReport Query(PrinterConfig pc, Thresholds? thresholds = null)
    {
        // A null `thresholds` falls back to a default instance, so the classifier always receives
        // one.
        var th = thresholds ?? new Thresholds();
        var result = new PrinterReport
        {
            Host = pc.Host, Name = string.IsNullOrEmpty(pc.Name) ? pc.Host : pc.Name,
            Port = pc.Port, Version = pc.Version, Ok = false, Error = null, Status = "ERROR", Severity = 3,
        };

        // Probe the printer's own HTTP/HTTPS port in PARALLEL with the SNMP walk instead of
        // serially after it. The web hints feed the WebUrl / HttpOpen / HttpsOpen fields. Within the
        // cache window ApplyWebHints reuses the cached hints instead of spawning a task.
        Task<PrinterWeb.Hints>? webTask = null;
        // The trimmed host is the key for both the web-hint cache and the probe, matching the
        // trimming used by `ProfileKey` and `Resolve`.
        var hostKey = pc.Host.Trim();
        var haveFreshWeb = TryGetFreshWebHints(hostKey, out var cachedHints);
        try
        {
            // The probe starts before `Validate`, so it runs even when the config later turns out
            // to be invalid; `ApplyWebHints` awaits it either way.
            if (!haveFreshWeb)
                webTask = PrinterWeb.ProbeAsync(hostKey, 200);
            pc.Validate();
            var endpoint = Resolve(pc);
            // `Timeout` is in seconds. For example, 2.5 gives 2500 ms. Anything that rounds to
            // below 1 ms, including 0 or a negative value, is raised to 1 ms.
            var timeoutMs = Math.Max(1, (int)(pc.Timeout * 1000));
            // Total tries per request: `Retries` 2 gives 3 attempts, and a negative `Retries`
            // still gives 1.
            var attempts = Math.Max(1, pc.Retries + 1);

            IPrivacyProvider? privacy = null;
            ISnmpMessage? engine = null;
            var community = new OctetString(pc.Community ?? "");
            // Any version string other than "1" or "3" is treated as v2c.
            VersionCode version = pc.Version switch { "1" => VersionCode.V1, "3" => VersionCode.V3, _ => VersionCode.V2 };
            if (pc.Version == "3")
            {
                privacy = BuildPrivacy(pc);
                // v3 first needs an engine-discovery round trip; its report message is passed into
                // the session so later requests carry the printer's engine data.
                engine = Discover(endpoint, timeoutMs, attempts);
            }
            // The packet log exists only while diagnostics are on. Every later use accepts null.
            var diagnosticLog = Diagnostics.Enabled ? new SnmpPacketLog() : null;

            try
            {
            // The session is disposed when this inner try exits, before the finally that writes
            // the log and before web hints are awaited.
            using var session = new SnmpSession(pc, endpoint, version, community, privacy, engine, timeoutMs, attempts, diagnosticLog);
            if (DisableRefreshOptimizations)
                session.ReusePreferredStrategy = false;
            else
            {
                // Pinning a strategy that worked last time skips stepping down the bulk/getnext
                // ladder on each refresh.
                var cachedStrategy = CachedStrategyFor(pc);
                if (!string.IsNullOrEmpty(cachedStrategy))
                    session.PreferredStrategy = cachedStrategy; // pin to the walk that worked last time
            }
            object? raw;
            try
            {
                // This first single-OID Get doubles as the reachability test. Only its timeout is
                // turned into an "offline vs SNMP disabled" diagnosis.
                raw = session.Get(SupplyCatalog.InfoOids["sys_descr"]);
            }
            catch (SnmpQueryException ex) when (ex.Message == "timeout")
            {
                // A TCP answer on port 80 or 443 means the host is up, so the silence is blamed on
                // SNMP settings rather than on the network.
                if (TcpAlive(pc.Host.Trim()))
                    throw new SnmpQueryException(
                        $"Printer is on the network but did not answer SNMP on UDP {pc.Port}. " +
                        $"Check that SNMP is enabled on the printer, the {(pc.Version != "3" ? "community name" : "SNMPv3 user/passwords/protocols")} " +
                        $"and SNMP version (using v{pc.Version}), and any firewall.");
                throw new SnmpQueryException("No response: printer is offline/unreachable or the IP is wrong (no answer to SNMP or to web ports 80/443).");
            }

            var info = new Dictionary<string, object?> { ["sys_descr"] = raw };
            // `sys_descr` was already read, so it is excluded from the batch.
            var otherInfo = SupplyCatalog.InfoOids.Where(kv => kv.Key != "sys_descr").ToList();
            try
            {
                // All remaining info OIDs go in one batched request. Values that are null or empty
                // strings are dropped, so those keys are simply absent from `info`.
                var batch = session.GetMany(otherInfo.Select(kv => kv.Value).ToList());
                foreach (var kv in otherInfo)
                    if (batch.TryGetValue(kv.Value, out var v) && v != null && v as string != "")
                        info[kv.Key] = v;
            }
            catch (SnmpQueryException ex) when (ex.Message == "timeout")
            {
                throw new SnmpQueryException("Printer stopped responding during the query.");
            }

            // Missing or non-string values become "", so the vendor test below cannot hit a null.
            var sysDescr = info.GetValueOrDefault("sys_descr") as string ?? "";
            var sysObjectId = info.TryGetValue("sys_object_id", out var so) ? so as string ?? "" : "";
            // Vendor detection accepts either the name in `sysDescr` (case-insensitive) or a
            // `sysObjectID` under the vendor's enterprise prefix.
            var isKm = sysDescr.Contains("KONICA MINOLTA", StringComparison.OrdinalIgnoreCase) ||
                       sysObjectId.StartsWith(SupplyCatalog.KmEnterprisePrefix, StringComparison.Ordinal);
            info["is_konica_minolta"] = isKm;
            // Model fallback order: the vendor-specific model value, then the host-resources
            // device description, then `sysDescr` (possibly "").
            info["model"] = info.GetValueOrDefault("km_model") as string
                         ?? info.GetValueOrDefault("hr_device_descr") as string ?? sysDescr;
            result.Info = info;

            // Walk the whole Printer-MIB supplies table in one pass; with the optimizations disabled,
            // walk each supplies column separately.
            var suppliesRows = new Dictionary<(int dev, int ent), Dictionary<string, object?>>();
            // Only timeout, tooBig and malformed failures are reworded with a stage message. Any
            // other `SnmpQueryException` keeps its own text and reaches the outer catch unchanged.
            try
            {
                if (DisableRefreshOptimizations)
                {
                    // In per-column mode each walked key holds only device and entity indexes, so
                    // the column name is supplied by the caller.
                    foreach (var (code, col) in SupplyCatalog.SupplyColumns)
                    {
                        var baseOid = $"{SupplyCatalog.SuppliesTable}.{code}";
                        MergeSupplyWalk(suppliesRows, session.Walk(baseOid), col);
                    }
                }
                else
                {
                    // A single walk of the whole table yields keys whose first component is the
                    // column code. `MergeSupplyWalk` decodes it when `columnName` is null.
                    MergeSupplyWalk(suppliesRows, session.Walk(SupplyCatalog.SuppliesTable), null);
                }
            }
            catch (SnmpQueryException ex)
                when (ex.Message is "timeout" or "tooBig" || ex.Message.StartsWith("malformed", StringComparison.Ordinal))
            {
                // Prefers the exact failing request recorded in the packet log; without a log it
                // names the walked OID and the failure code.
                var detail = DescribeWalkFailure(diagnosticLog, SupplyCatalog.SuppliesTable, ex.Message);
                throw new SnmpQueryException("Printer stopped responding while reading supplies." + detail);
            }

            Dictionary<string, object?> colRows;
            try
            {
                // Colorant names live in a separate table, walked after the supplies so they can
                // be joined by device and colorant index.
                colRows = session.Walk(SupplyCatalog.ColorantValue);
            }
            catch (SnmpQueryException ex)
                when (ex.Message is "timeout" or "tooBig" || ex.Message.StartsWith("malformed", StringComparison.Ordinal))
            {
                var detail = DescribeWalkFailure(diagnosticLog, SupplyCatalog.ColorantValue, ex.Message);
                throw new SnmpQueryException("Printer stopped responding while reading supplies." + detail);
            }
            var colorants = new Dictionary<(int dev, int ent), string>();
            foreach (var kv in colRows)
            {
                // The last two key components are the device and colorant indexes. For example,
                // key "1.3" with value "cyan" gives `colorants[(1,3)] = "cyan"`. Shorter keys and
                // non-string values are skipped.
                var parts = kv.Key.Split('.');
                if (parts.Length >= 2 && int.TryParse(parts[^2], out var dev) && int.TryParse(parts[^1], out var ent) && kv.Value is string s)
                    colorants[(dev, ent)] = s;
            }

            var supplies = new List<SupplyReading>();
            // Sorting by device, then entity, keeps the supply order stable between refreshes
            // regardless of walk order.
            foreach (var key in suppliesRows.Keys.OrderBy(k => k.dev).ThenBy(k => k.ent))
            {
                var d = suppliesRows[key];
                string? colorant = null;
                // The supply's colorant index is looked up on the same device. For example, supply
                // (1,2) with `colorant_index` 3 reads `colorants[(1,3)]`. An index of 0, a missing
                // index or a non-integer value leaves the colorant null.
                if (d.GetValueOrDefault("colorant_index") is long ci && ci > 0)
                    colorants.TryGetValue((key.dev, (int)ci), out colorant);

                // `AsLong` yields null for missing or non-integer values, so the classifier sees
                // null rather than 0 when a column is absent.
                var row = new SupplyRow { Level = AsLong(d.GetValueOrDefault("level")), Max = AsLong(d.GetValueOrDefault("max")) };
                var unitCode = AsLong(d.GetValueOrDefault("unit")); row.Unit = unitCode is { } uc ? (int?)uc : null;
                var classCode = AsLong(d.GetValueOrDefault("class")); row.Class = classCode is { } cc ? (int?)cc : null;
                var typeCode = AsLong(d.GetValueOrDefault("type")); row.Type = typeCode is { } tc ? (int?)tc : null;
                // `SupplyClassifier` derives percent, status, severity and receptacle handling
                // from the raw row and the thresholds.
                var cls = SupplyClassifier.Classify(row, th);

                // Type and unit become catalog labels when the code is known and stay raw integers
                // otherwise. The description falls back to "supply N" when it is empty or missing.
                supplies.Add(new SupplyReading
                {
                    DeviceIndex = key.dev,
                    Index = key.ent,
                    Description = d.GetValueOrDefault("description") as string is { Length: > 0 } hs ? hs : $"supply {key.ent}",
                    Type = row.Type != null && SupplyCatalog.SupplyTypes.TryGetValue(row.Type.Value, out var tls) ? tls : (object?)row.Type,
                    SupplyClass = row.Class switch { 3 => "consumed", 4 => "receptacle", { } c => (object)c, null => null },
                    Unit = row.Unit != null && SupplyCatalog.SupplyUnits.TryGetValue(row.Unit.Value, out var us) ? us : (object?)row.Unit,
                    Colorant = colorant,
                    Level = row.Level, Max = row.Max,
                    Percent = cls.Percent, PercentMeaning = cls.PercentMeaning,
                    IsReceptacle = cls.IsReceptacle,
                    Status = cls.Status, Severity = cls.Severity, Note = cls.Note,
                });
            }

            result.Supplies = supplies;
            // The report counts as Ok even with zero supplies. Only the status and severity differ
            // below.
            result.Ok = true;
            // Remember which walk strategy worked (sticky across refreshes).
            if (!DisableRefreshOptimizations && !string.IsNullOrEmpty(session.LastStrategy))
                _walkProfiles[ProfileKey(pc)] = session.LastStrategy;
            // An empty table is reported as UNKNOWN with severity 0, and `Error` carries the
            // explanation.
            if (supplies.Count == 0)
            {
                result.Error = "Printer answered SNMP but reported no supplies (Printer-MIB supplies table empty or not supported).";
                result.Status = "UNKNOWN"; result.Severity = 0;
            }
            else
            {
                // The worst supply decides the printer status. For example, severities 0, 1 and 2
                // give 2, which is "EMPTY"; any value above 1 also maps to "EMPTY".
                var sev = supplies.Max(s => s.Severity);
                result.Severity = sev;
                result.Status = sev switch { 0 => "OK", 1 => "LOW", _ => "EMPTY" };
            }
            }
            finally
            {
                // Runs on success and failure alike, so a trace of a failed query is still
                // written.
                AttachDiagnosticLog(result, pc, diagnosticLog);
            }
        }
        catch (SnmpQueryException ex) { result.Error = ex.Message; }
        catch (ArgumentException ex) { result.Error = $"Configuration error: {ex.Message}"; }
        catch (Exception ex) { result.Error = $"Unexpected error: {ex.GetType().Name}: {ex.Message}"; }

        // On a thrown error the finally above runs before the outer catch fills `Error`, so the
        // log path is appended here. The `IndexOf` check stops it being added twice when
        // `AttachDiagnosticLog` already appended it.
        if (!string.IsNullOrEmpty(result.DiagnosticLog)
            && !string.IsNullOrEmpty(result.Error)
            && result.Error.IndexOf(result.DiagnosticLog, StringComparison.Ordinal) < 0)
            result.Error = result.Error.TrimEnd() + " Raw SNMP log: " + result.DiagnosticLog;

        // Web hints were probed in parallel above (or taken from the cache); apply to BOTH the
        // success and error reports.
        ApplyWebHints(result, hostKey, haveFreshWeb, cachedHints, webTask);
        return result;
    }

    /// <summary>Cache hit inside the web-hint window (skip re-probing the host).</summary>
    private bool TryGetFreshWebHints(string host, out PrinterWeb.Hints hints)
    {
        // Fresh means the stored probe ticks are less than `WebHintTtl` old. Otherwise `hints`
        // stays default and the caller probes again.
        hints = default;
        if (_webHints.TryGetValue(host, out var cached)
            && DateTime.UtcNow.Ticks - cached.probedTicks < WebHintTtl.Ticks)
        {
            hints = cached.hints;
            return true;
        }
        return false;
    }

    /// <summary>Await the (already in-flight) parallel web probe, bounded; reuse cache when fresh.</summary>
    private void ApplyWebHints(PrinterReport result, string hostKey, bool haveFreshWeb, PrinterWeb.Hints cachedHints, Task<PrinterWeb.Hints>? webTask)
    {
        // Failed reports always re-probe; successful ones reuse fresh cached hints.
        var needFreshWeb = !result.Ok;
        // Null means no usable probe result, which lets a fresh cached value still fill the fields
        // below.
        PrinterWeb.Hints? hints = null;
        if (haveFreshWeb && !needFreshWeb)
            hints = cachedHints;
        else
        {
            try
            {
                // With a fresh cache no probe was started in `Query`, so a failed report starts
                // one here.
                webTask ??= PrinterWeb.ProbeAsync(hostKey, 200);
                // The wait is capped at 400 ms. A probe that is still running, faulted or
                // cancelled leaves `hints` null instead of blocking the report.
                if (webTask.Wait(TimeSpan.FromMilliseconds(400)) && webTask.Status == TaskStatus.RanToCompletion)
                    hints = webTask.Result;
            }
            catch { /* web hints are a bonus, not a dependency */ }
        }

        // A successful probe overwrites the cache with the current time as its probe time.
        if (hints is { } h)
        {
            result.HttpOpen = h.Http;
            result.HttpsOpen = h.Https;
            // Only probed hints are stamped; reused cached hints keep their probe time, so they
            // expire WebHintTtl after that probe.
            if (webTask is not null) _webHints[hostKey] = (h, DateTime.UtcNow.Ticks);
        }
        else if (haveFreshWeb)
        {
            // The probe gave nothing, but cached hints are still fresh, so they fill the fields.
            result.HttpOpen = cachedHints.Http;
            result.HttpsOpen = cachedHints.Https;
        }
        // The URL is always rebuilt from the final HTTP/HTTPS flags, even when both are unset.
        result.WebUrl = PrinterWeb.Url(result.Host, result.HttpOpen, result.HttpsOpen);
    }

    /// <summary>
    /// Each action writes its report into the slot for its input index, so the returned list keeps
    /// the input order whatever order the printers finish in. `Query` catches its own errors, so
    /// every slot is filled. Concurrency is clamped to 1..32.
    /// </summary>
    public List<PrinterReport> QueryMany(IReadOnlyList<PrinterConfig> printers, Thresholds? thresholds = null,
        int concurrency = 24, Action<int, PrinterReport>? onProgress = null)
    {
        concurrency = Math.Clamp(concurrency, 1, 32);
        var results = new PrinterReport[printers.Count];
        // An empty input returns an empty list without touching, or building, the pool.
        if (printers.Count == 0) return new List<PrinterReport>();
        var actions = new Action[printers.Count];
        for (var i = 0; i < printers.Count; i++)
        {
            // Copies of the loop index and the printer are captured so each closure keeps its own
            // values.
            int index = i;
            var printer = printers[i];
            actions[i] = () =>
            {
                var one = Query(printer, thresholds);
                results[index] = one;
                // The callback receives the input index so callers can place the report.
                onProgress?.Invoke(index, one);
            };
        }
        // Borrow the shared worker pool (created once and reused across refreshes) instead of
        // spinning up a fresh pool every call.
        Pool(concurrency).RunAll(actions);
        return results.ToList();
    }

    // ---- shared worker pool (lazily built on first use, reused across refreshes) ---------------
    private readonly object _poolLock = new();
    /// <summary>
    /// Lazily built pool, guarded by `_poolLock`, together with the concurrency it was built for.
    /// </summary>
    private SnmpWorkerPool? _pool;
    private int _poolSize;

    /// <summary>
    /// Returns the existing pool when the size matches. Otherwise it disposes the old pool and
    /// builds a new one of the requested size, so calls that alternate between sizes rebuild it
    /// each time.
    /// </summary>
    private SnmpWorkerPool Pool(int concurrency)
    {
        lock (_poolLock)
        {
            if (_pool != null && _poolSize == concurrency) return _pool;
            _pool?.Dispose();
            _pool = new SnmpWorkerPool(concurrency);
            _poolSize = concurrency;
            return _pool;
        }
    }

    // ---- helpers ---------------------------------------------------------------

    private static void MergeSupplyWalk(Dictionary<(int dev, int ent), Dictionary<string, object?>> rows,
        Dictionary<string, object?> walked, string? columnName)
    {
        // Keys are parsed from the end, so the last two components are always the device and
        // entity indexes. A later value for the same row and column overwrites an earlier one.
        foreach (var (fullOid, val) in walked)
        {
            var parts = fullOid.Split('.');
            string col;
            int dev, ent;
            if (columnName != null)
            {
                // Per-column mode needs at least two numeric components. Keys that fail to parse
                // are silently skipped.
                if (parts.Length < 2 || !int.TryParse(parts[^2], out dev) || !int.TryParse(parts[^1], out ent)) continue;
                col = columnName;
            }
            else
            {
                // Whole-table mode also needs the first component to be a column code known to
                // `SupplyColumns`. Columns outside the catalog are dropped.
                if (parts.Length < 3 || !int.TryParse(parts[0], out var colCode)
                    || !SupplyCatalog.SupplyColumns.TryGetValue(colCode, out var colName)
                    || !int.TryParse(parts[^2], out dev) || !int.TryParse(parts[^1], out ent)) continue;
                col = colName;
            }
            // Rows are created on first sight, so a supply missing some columns still gets a row
            // holding whatever was seen.
            if (!rows.TryGetValue((dev, ent), out var row)) { row = new Dictionary<string, object?>(); rows[(dev, ent)] = row; }
            row[col] = val;
        }
    }

    private static string DescribeWalkFailure(SnmpPacketLog? log, string oid, string code)
    {
        var failed = log?.FailedRequest;
        if (failed is { Length: > 0 })
            return $" Last request: {failed}{(string.IsNullOrEmpty(log!.FailureReason) ? "" : " (" + log.FailureReason + ").")}";
        return $" The supplies walk of {oid} failed ({code}).";
    }

    private void AttachDiagnosticLog(PrinterReport result, PrinterConfig pc, SnmpPacketLog? log)
    {
        if (log is null || !Diagnostics.Enabled)
            return;
        // An empty or whitespace directory setting falls back to a `snmp-logs` folder under the
        // application base directory.
        var dir = string.IsNullOrWhiteSpace(Diagnostics.Directory)
            ? Path.Combine(AppContext.BaseDirectory, "snmp-logs")
            : Diagnostics.Directory;
        try
        {
            var path = SnmpPacketLog.Write(dir, pc.Host, log, "snmp-trace");
            result.DiagnosticLog = path;
            // When an error already exists at this point, the path is added to it right away;
            // `Query` performs the same append for errors set later.
            if (!string.IsNullOrEmpty(result.Error) && result.Error!.IndexOf(path, StringComparison.Ordinal) < 0)
                result.Error = result.Error.TrimEnd() + " Raw SNMP log: " + path;
        }
        catch { /* failing to write a debug log must never break the scan */ }
    }

    /// <summary>Build an SNMP session for a printer config.</summary>
    internal static SnmpSession OpenSession(PrinterConfig pc, SnmpPacketLog? log = null)
    {
        // Same setup steps as in `Query`: validate, resolve, derive the timeout and attempts, then
        // run v3 discovery. The caller owns the returned session and must dispose it.
        pc.Validate();
        var endpoint = Resolve(pc);
        var timeoutMs = Math.Max(1, (int)(pc.Timeout * 1000));
        var attempts = Math.Max(1, pc.Retries + 1);

        IPrivacyProvider? privacy = null;
        ISnmpMessage? engine = null;
        if (pc.Version == "3")
        {
            privacy = BuildPrivacy(pc);
            engine = Discover(endpoint, timeoutMs, attempts);
        }

        var community = new OctetString(pc.Community ?? "");
        var version = pc.Version switch { "1" => VersionCode.V1, "3" => VersionCode.V3, _ => VersionCode.V2 };
        return new SnmpSession(pc, endpoint, version, community, privacy, engine, timeoutMs, attempts, log);
    }

    private static IPEndPoint Resolve(PrinterConfig pc)
    {
        try
        {
            // Literal IPv4/IPv6 first — never round-trip the DNS resolver for a known address
            // (saves one synchronous lookup per scanned printer).
            if (IPAddress.TryParse(pc.Host.Trim(), out var literal))
                return new IPEndPoint(literal, pc.Port);
            var addrs = Dns.GetHostAddresses(pc.Host.Trim());
            // IPv4 is preferred among the DNS results; otherwise the first address is used. An
            // empty result becomes a "no addresses" error.
            var ip = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addrs.FirstOrDefault()
                     ?? throw new SnmpQueryException($"Cannot resolve or use address '{pc.Host}': no addresses");
            return new IPEndPoint(ip, pc.Port);
        }
        catch (SnmpQueryException) { throw; }
        catch (Exception e) { throw new SnmpQueryException($"Cannot resolve or use address '{pc.Host}': {e.Message}"); }
    }

    private static IPrivacyProvider BuildPrivacy(PrinterConfig pc)
    {
        // An empty auth key means no authentication whatever `AuthProto` says. An unrecognised
        // protocol name throws `ArgumentException`, which `Query` reports as a configuration
        // error.
        IAuthenticationProvider auth = pc.AuthKey.Length == 0 ? DefaultAuthenticationProvider.Instance
            : pc.AuthProto switch
            {
                "MD5" => new MD5AuthenticationProvider(new OctetString(pc.AuthKey)),
                "SHA" => new SHA1AuthenticationProvider(new OctetString(pc.AuthKey)),
                "SHA224" => new Sha224AuthenticationProvider(new OctetString(pc.AuthKey)),
                "SHA256" => new SHA256AuthenticationProvider(new OctetString(pc.AuthKey)),
                "SHA384" => new SHA384AuthenticationProvider(new OctetString(pc.AuthKey)),
                "SHA512" => new SHA512AuthenticationProvider(new OctetString(pc.AuthKey)),
                _ => throw new ArgumentException("unknown auth protocol " + pc.AuthProto),
            };
        // An empty privacy key means authentication only, with no encryption. "AES" and "AES128"
        // map to the same provider.
        if (pc.PrivKey.Length == 0) return new DefaultPrivacyProvider(auth);
        return pc.PrivProto switch
        {
            "DES" => new DESPrivacyProvider(new OctetString(pc.PrivKey), auth),
            "AES" => new AESPrivacyProvider(new OctetString(pc.PrivKey), auth),
            "AES128" => new AESPrivacyProvider(new OctetString(pc.PrivKey), auth),
            "AES192" => new AES192PrivacyProvider(new OctetString(pc.PrivKey), auth),
            "AES256" => new AES256PrivacyProvider(new OctetString(pc.PrivKey), auth),
            _ => throw new ArgumentException("unknown privacy protocol " + pc.PrivProto),
        };
    }

    private static ReportMessage Discover(IPEndPoint endpoint, int timeoutMs, int attempts)
    {
        // Only timeouts are retried. Any other exception escapes at once, and running out of
        // attempts throws the "timeout" message that callers match on.
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try { return Messenger.GetNextDiscovery(SnmpType.GetRequestPdu).GetResponse(timeoutMs, endpoint); }
            catch (Exception e) when (IsTimeout(e)) { continue; }
        }
        throw new SnmpQueryException("timeout");
    }

    /// <summary>
    /// One GET with retries. `report` is passed by ref so a v3 report received here updates the
    /// engine data used by later requests.
    /// </summary>
    private static object? Get(VersionCode version, IPEndPoint endpoint, OctetString community, PrinterConfig pc,
        IPrivacyProvider? privacy, ref ISnmpMessage? report, string oid, int timeoutMs, int attempts)
    {
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                var request = version == VersionCode.V3
                    ? (ISnmpMessage)new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
                        new OctetString(pc.User), new OctetString(pc.Context ?? ""),
                        new List<Variable> { new(new ObjectIdentifier(oid)) }, privacy, Messenger.MaxMessageSize, report)
                    : new GetRequestMessage(Messenger.NextRequestId, version, community, new List<Variable> { new(new ObjectIdentifier(oid)) });
                var response = request.GetResponse(timeoutMs, endpoint);
                if (version == VersionCode.V3 && response is ReportMessage rep) { report = rep;
                    // A not-in-time-window report is retried with the refreshed engine data while
                    // attempts remain. On the last attempt it falls through to `ExplainIfReport`.
                    if (rep.Pdu().Variables.Any(v => v.Id.ToString() == Messenger.NotInTimeWindow.ToString()) && attempt + 1 < attempts) continue; }
                // Throws for any report PDU and returns only for normal responses.
                ExplainIfReport(response, pc);
                var pdu = response.Pdu();
                // A non-zero error status or an empty variable list is read as "no value" (null)
                // rather than as a failure.
                if (pdu.ErrorStatus.ToInt32() != 0) return null;
                if (pdu.Variables.Count == 0) return null;
                return ToValue(pdu.Variables[0].Data);
            }
            catch (SnmpQueryException) { throw; }
            catch (Exception e) when (IsTimeout(e)) { continue; }
            catch (DecryptionException)
            {
                throw new SnmpQueryException("SNMPv3 decryption failed: wrong privacy password or privacy protocol (DES/AES).");
            }
            catch (Exception e) when (e is not SnmpQueryException)
            {
                // A null mapping means the exception is not recognised, so the original is
                // rethrown unchanged.
                var mapped = MapException(e, pc);
                if (mapped != null) throw new SnmpQueryException(mapped);
                throw;
            }
        }
        throw new SnmpQueryException("timeout");
    }

    /// <summary>
    /// Each retry restarts the walk from the base with an empty list, so partial results from a
    /// timed-out attempt are discarded.
    /// </summary>
    private static Dictionary<string, object?> Walk(VersionCode version, IPEndPoint endpoint, OctetString community,
        PrinterConfig pc, IPrivacyProvider? privacy, ref ISnmpMessage? report, string baseOid, int timeoutMs, int attempts)
    {
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                var variables = new List<Variable>();
                var baseId = new ObjectIdentifier(baseOid);
                // v1 has no GETBULK, so it uses a next-by-next walk. v2c and v3 use bulk walks of
                // 25 repetitions; v2c sends the community in the user slot with an empty context.
                if (version == VersionCode.V1)
                    Messenger.Walk(version, endpoint, community, baseId, variables, timeoutMs, WalkMode.WithinSubtree);
                else
                {
                    var walkUser = version == VersionCode.V3 ? new OctetString(pc.User) : community;
                    var walkContext = new OctetString(version == VersionCode.V3 ? (pc.Context ?? "") : "");
                    Messenger.BulkWalk(version, endpoint, walkUser, walkContext, baseId, variables, timeoutMs,
                        25, WalkMode.WithinSubtree, privacy, report);
                }
                // Walks return absolute OIDs; key the result by the part after the walked base.
                var prefix = baseOid + ".";
                var result = new Dictionary<string, object?>(StringComparer.Ordinal);
                foreach (var v in variables)
                {
                    var full = v.Id.ToString();
                    if (!full.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    var key = full[prefix.Length..];
                    result[key] = ToValue(v.Data);
                }
                return result;
            }
            catch (Exception e) when (IsTimeout(e)) { continue; }
            catch (DecryptionException)
            {
                throw new SnmpQueryException("SNMPv3 decryption failed: wrong privacy password or privacy protocol (DES/AES).");
            }
            catch (Exception e) when (e is not SnmpQueryException)
            {
                var mapped = MapException(e, pc);
                if (mapped != null) throw new SnmpQueryException(mapped);
                throw;
            }
        }
        throw new SnmpQueryException("timeout");
    }

    internal static void ExplainIfReport(ISnmpMessage response, PrinterConfig pc)
    {
        // Non-report responses pass through untouched. Known v3 report OIDs are matched either
        // against the library's constants or by substring, and each gets its own message.
        if (response.Pdu().TypeCode != SnmpType.ReportPdu) return;
        foreach (var v in response.Pdu().Variables)
        {
            var oid = v.Id.ToString();
            if (oid == Messenger.UnknownSecurityName.ToString() || oid.Contains("1.3.6.1.6.3.15.1.1.3", StringComparison.Ordinal))
                throw new SnmpQueryException($"SNMPv3 user '{pc.User}' is not known to the printer (check the v3 user name).");
            if (oid == Messenger.AuthenticationFailure.ToString() || oid.Contains("1.3.6.1.6.3.15.1.1.5", StringComparison.Ordinal))
                throw new SnmpQueryException("SNMPv3 authentication failed: wrong auth password or auth protocol (MD5/SHA).");
            if (oid == Messenger.DecryptionError.ToString() || oid.Contains("1.3.6.1.6.3.15.1.1.6", StringComparison.Ordinal))
                throw new SnmpQueryException("SNMPv3 decryption failed: wrong privacy password or privacy protocol (DES/AES).");
            if (oid == Messenger.UnsupportedSecurityLevel.ToString() || oid.Contains("1.3.6.1.6.3.15.1.1.1", StringComparison.Ordinal))
                throw new SnmpQueryException("SNMPv3 security level mismatch: printer expects a different auth/privacy setting.");
        }
        // A report PDU with no recognised variable still fails, with a generic message.
        throw new SnmpQueryException("SNMP error: report PDU");
    }

    internal static string? MapException(Exception e, PrinterConfig pc)
    {
        // Classification is heuristic on exception type name and message text. The checks run in
        // order, so a message that mentions both decryption and authentication is reported as a
        // decryption failure.
        var name = e.GetType().Name;
        var msg = e.Message ?? "";
        if (name.Contains("Decryption", StringComparison.OrdinalIgnoreCase) || msg.Contains("decrypt", StringComparison.OrdinalIgnoreCase))
            return "SNMPv3 decryption failed: wrong privacy password or privacy protocol (DES/AES).";
        if (msg.Contains("authentication", StringComparison.OrdinalIgnoreCase) || msg.Contains("WrongDigest", StringComparison.OrdinalIgnoreCase))
            return "SNMPv3 authentication failed: wrong auth password or auth protocol (MD5/SHA).";
        if (msg.Contains("UnknownUser", StringComparison.OrdinalIgnoreCase) || msg.Contains("unknown security", StringComparison.OrdinalIgnoreCase))
            return $"SNMPv3 user '{pc.User}' is not known to the printer (check the v3 user name).";
        if (msg.Contains("UnsupportedSecurity", StringComparison.OrdinalIgnoreCase))
            return "SNMPv3 security level mismatch: printer expects a different auth/privacy setting.";
        // Protocol error responses are checked last, for a no-access or authorization error caused
        // by a rejected community.
        if (name == "ErrorException")
        {
            if (msg.Contains("NoSuchName", StringComparison.OrdinalIgnoreCase) || msg.Contains("noSuchName", StringComparison.Ordinal))
                return null; // single-OID Get: a legit "no value"
            if (msg.Contains("authorization", StringComparison.OrdinalIgnoreCase) || msg.Contains("noAccess", StringComparison.OrdinalIgnoreCase))
                return $"Access denied: community '{pc.Community}' not accepted / no read access.";
        }
        return null;
    }

    internal static bool IsTimeout(Exception e)
    {
        // Besides real timeouts, unreachable, refused and would-block socket errors also count as
        // retryable. An `AggregateException` counts when any inner exception does.
        if (e is TimeoutException) return true;
        if (e.GetType().Name.Contains("Timeout", StringComparison.Ordinal)) return true;
        if (e is SocketException se && se.SocketErrorCode is SocketError.WouldBlock or SocketError.NetworkUnreachable or SocketError.TimedOut or SocketError.ConnectionRefused or SocketError.HostUnreachable or SocketError.TryAgain)
            return true;
        if (e is AggregateException ae) return ae.InnerExceptions.Any(IsTimeout);
        return false;
    }

    /// <summary>Convert an SNMP value to its native .NET equivalent.</summary>
    internal static object? ToValue(ISnmpData val)
    {
        var n = val.GetType().Name;
        // SNMP exception values and null are matched by type name and all become null, so callers
        // treat them as missing.
        if (n is "NoSuchObject" or "NoSuchInstance" or "EndOfMibView" or "Null") return null;
        if (val is OctetString os)
        {
            var raw = os.GetRaw();
            string s;
            try { s = System.Text.Encoding.UTF8.GetString(raw); }
            catch { s = System.Text.Encoding.Latin1.GetString(raw); }
            // If invalid UTF-8 bytes produced U+FFFD, re-decode as Latin-1 so such descriptions survive.
            if (s.Contains('�')) s = System.Text.Encoding.Latin1.GetString(raw);
            // Embedded NUL characters are removed and the text is trimmed, since fixed-width
            // device strings often carry padding.
            return s.Replace("\0", "").Trim();
        }
        if (val is ObjectIdentifier oi) return oi.ToString();
        // All integer SNMP types are widened to `long`, which is why `AsLong` only needs to check
        // `long`.
        if (val is Integer32 i32) return (long)i32.ToInt32();
        if (val is Counter32 c32) return (long)c32.ToUInt32();
        if (val is Gauge32 g32) return (long)g32.ToUInt32();
        if (val is TimeTicks tt) return (long)tt.ToUInt32();
        if (val is Counter64 c64) return (long)c64.ToUInt64();
        // Any other SNMP type falls back to its string form.
        return val.ToString();
    }

    /// <summary>
    /// Only integer values convert. Strings and other types give null instead of being parsed.
    /// </summary>
    private static long? AsLong(object? value) => value switch { long l => l, int i => i, _ => null };

    private static bool TcpAlive(string host, int timeoutMs = 200)
    {
        // Port 80 + 443 probes run as parallel tasks instead of serial TcpClients.
        var probes = new[] { 80, 443 }.Select(port => ProbeAsync(host, port, timeoutMs)).ToArray();
        // Waits at most 200 ms beyond the per-probe timeout, for example 400 ms in total by
        // default. Probes that have not finished by then count as not alive.
        try { Task.WaitAll(probes, timeoutMs + 200); } catch { /* partial results are fine */ }
        // One successful port is enough to call the host alive.
        return probes.Any(t => t.Status == TaskStatus.RanToCompletion && t.Result);
    }

    private static async Task<bool> ProbeAsync(string host, int port, int timeoutMs)
    {
        try
        {
            using var client = new TcpClient();
            // The token cancels the connect after `timeoutMs`, and the cancellation is reported as
            // false.
            using var cts = new CancellationTokenSource(Math.Max(1, timeoutMs));
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
        {
            // A refused connection still means the host answered on the network, so it counts as
            // alive.
            return true;
        }
        catch (Exception ex) when (ex is SocketException or HttpRequestException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }
}
