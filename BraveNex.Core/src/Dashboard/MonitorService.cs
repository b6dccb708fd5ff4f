/*
 * Polls a fleet of printers in the background and holds the shared state that request threads
 * read. The constructor loads the config, checks the license and starts an online license check.
 * Run loops over PollOnce, which checks the license, skips printers in offline backoff, queries
 * the rest, stamps each report and turns rising severities into events. RefreshNow and WaitForPoll
 * let a caller force a poll and wait for it, using a request counter and Monitor signalling on
 * _lock. SaveConfig checks, stores and reloads the config, then wakes the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BraveNex.Core.Config;
using BraveNex.Core.Licensing;
using BraveNex.Core.Snmp;

namespace BraveNex.Core.Dashboard;

/// <summary>
/// Background printer poller + shared state.
/// Ownership: the poll thread WRITES its snapshot fields (Results/LastUpdated/...);
/// HTTP request threads READ via Snapshot(). All mutable state is under one lock.
/// </summary>
public sealed class MonitorService {
    /// <summary>
    /// Guards the snapshot state and is also the monitor object that WaitForPoll waits on and
    /// CompleteRefresh pulses.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Separate from _lock so a slow hardware fingerprint collection does not block readers of the
    /// poll state.
    /// </summary>
    private readonly object _rcLock = new();
    /// <summary>
    /// Set by RefreshNow to cut Run's sleep short, and reset by Run after each sleep.
    /// </summary>
    private readonly ManualResetEventSlim _wake = new(false);
    /// <summary>
    /// Severity per printer and per supply from the last Diff. A missing key counts as 0.
    /// </summary>
    private readonly Dictionary<string, int> _prev = new(StringComparer.Ordinal);
    private RequestCodeInfo? _rcInfo;
    /// <summary>
    /// Highest refresh request number whose poll has finished. It only grows.
    /// </summary>
    private int _completedEpoch;

    /// <summary>
    /// Run checks this only between polls, after its sleep ends.
    /// </summary>
    public CancellationTokenSource Stop { get; } = new();
    public string ConfigPath { get; }
    public string LicensePath { get; }
    public LicenseService Licenses { get; }
    public IPrinterQuery Queries { get; }
    public Action<string, string>? Notifier { get; set; }

    public FleetConfig Config { get; private set; }
    public List<PrinterReport> Results { get; private set; } = new();
    public double? LastUpdated { get; private set; }
    public double NextRefresh { get; private set; }
    public bool Polling { get; private set; }
    public List<FleetEvent> Events { get; } = new();
    public int LastRefreshRequest { get; private set; }
    public bool LoopRunning { get; private set; }
    public int EventSeq { get; private set; }
    public LicenseInfo? LicenseInfo { get; private set; }
    public string? LicenseError { get; private set; }

    public OfflineBackoff Backoff { get; } = new();

    /// <summary>
    /// The order matters: Config must load before RefreshLicense reads its printer count, and
    /// KickOnlineCheck needs the LicenseInfo that RefreshLicense sets.
    /// </summary>
    public MonitorService(string configPath, LicenseService licenses,
        IPrinterQuery? queries = null, string? licensePath = null) {
        ConfigPath = configPath;
        Licenses = licenses;
        Queries = queries ?? new SnmpPrinterClient();
        // With no explicit path, the license is looked up beside the config file.
        LicensePath = licensePath ?? licenses.DefaultLicensePath(
            Path.GetDirectoryName(Path.GetFullPath(configPath)));
        Config = FleetConfigStore.Load(configPath);
        // Starting at the current time makes the first refresh show as due at once.
        NextRefresh = UnixNow();
        RefreshLicense();
        KickOnlineCheck();
        ApplyDiagnostics();
    }

    /// <summary>
    /// Logs go in an snmp-logs folder beside the config file, or under "." when the config has no
    /// parent directory.
    /// </summary>
    public string SnmpLogDirectory =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(ConfigPath)) ?? ".", "snmp-logs");

    /// <summary>
    /// This only changes the built-in SNMP client; other IPrinterQuery implementations are left as
    /// they are. It runs again after each save and before each poll, so a LogRawSnmp change takes
    /// effect.
    /// </summary>
    public void ApplyDiagnostics() {
        if (Queries is SnmpPrinterClient snmp)
            snmp.Diagnostics = new SnmpDiagnosticOptions {
                Enabled = Config.LogRawSnmp,
                Directory = SnmpLogDirectory,
            };
    }

    /// <summary>
    /// Reads the printer count under the lock but calls Require outside it. On success it clears
    /// LicenseError. On a LicenseException it clears LicenseInfo, keeps the message and returns
    /// null. Other exceptions pass through.
    /// </summary>
    public LicenseInfo? RefreshLicense() {
        int knownPrinters = 0;
        lock (_lock) { knownPrinters = Config.Printers.Count; }
        try {
            var info = Licenses.Require(LicensePath, knownPrinters);
            lock (_lock) { LicenseInfo = info; LicenseError = null; }
            return info;
        } catch (LicenseException ex) {
            lock (_lock) { LicenseInfo = null; LicenseError = ex.Message; }
            return null;
        }
    }

    /// <summary>Fire-and-forget tiered online trial; streaming UI keeps polling.</summary>
    public void KickOnlineCheck(bool force = false) {
        LicenseInfo? info;
        lock (_lock) info = LicenseInfo;
        // Nothing is checked without a license id.
        if (info == null || string.IsNullOrWhiteSpace(info.LicenseId)) return;
        _ = Task.Run(async () => {
            try {
                var fp = Licenses.Fingerprints.Collect();
                await Licenses.Online.CheckAndStoreAsync(info, Licenses.DataDirectory(), fp, null, force)
                    .ConfigureAwait(false);
                // RefreshLicense may have swapped in a new LicenseInfo during the await. The tier
                // fields are copied from the captured object only while the license id still
                // matches.
                lock (_lock) {
                    if (LicenseInfo != null && LicenseInfo.LicenseId == info.LicenseId) {
                        LicenseInfo.OnlineTier = info.OnlineTier;
                        LicenseInfo.OnlineMessage = info.OnlineMessage;
                        LicenseInfo.Limited = info.Limited;
                    }
                }
            } catch (Exception ex) {
                // Failures are only logged and never reach the caller.
                Licenses.Log?.Invoke("[license] online check failed: " + ex.Message);
            }
        });
    }

    public bool RequestCodeCached { get { lock (_rcLock) return _rcInfo != null; } }

    /// <summary>Fingerprint this machine (cache after first success).</summary>
    public RequestCodeInfo RequestInfo() {
        // The lock is held during collection, so a prewarm and a UI call together collect only
        // once.
        lock (_rcLock) {
            // Returns a copy so callers cannot change the cached entry.
            if (_rcInfo != null) return Clone(_rcInfo);
            var fp = Licenses.Fingerprints.Collect();
            // Nothing is cached when this throws, so the next call tries again.
            if (fp.Components.Count == 0)
                throw new InvalidOperationException(
                    "Could not read any hardware IDs on this PC. Machine GUID, board UUID, disk serial, and network MAC all came back empty.");
            _rcInfo = new RequestCodeInfo {
                RequestCode = Licenses.BuildRequestCode(fp),
                Vm = fp.IsVm,
                VmReason = fp.VmReason,
                Components = fp.Components.Keys.ToList(),
            };
            return Clone(_rcInfo);
        }
    }

    /// <summary>
    /// Copies the Components list into a new list, not just the reference.
    /// </summary>
    private static RequestCodeInfo Clone(RequestCodeInfo i) => new() {
        RequestCode = i.RequestCode,
        Vm = i.Vm,
        VmReason = i.VmReason,
        Components = i.Components.ToList(),
    };

    /// <summary>Compute the request code in the background at launch so Activate is instant.</summary>
    public void PrewarmRequestCode() {
        _ = Task.Run(() => {
            // A failure leaves the cache empty, so a later RequestInfo retries.
            try { RequestInfo(); } catch (Exception ex) {
                Licenses.Log?.Invoke("request code generation failed: " + ex.Message);
            }
        });
    }

    public Dictionary<string, object?> LicensePublic() {
        Dictionary<string, object?> unlicensed;
        lock (_lock) {
            if (LicenseInfo != null) {
                var pub = LicenseInfo.AsPublicDict();
                pub["code"] = "ok";
                return pub;
            }
            var err = LicenseError;
            // An error whose text contains "no license file", in any case, gives "missing"; any
            // other error, or none, gives "invalid".
            var code = err != null && err.Contains("no license file", StringComparison.OrdinalIgnoreCase) ? "missing" : "invalid";
            unlicensed = new Dictionary<string, object?> {
                ["ok"] = false,
                ["code"] = code,
                ["error"] = err ?? "no license",
                ["path"] = LicensePath,
            };
        }
        // Called after _lock is released because fingerprinting can be slow and takes _rcLock. It
        // can throw if no hardware IDs are readable.
        unlicensed["request_code"] = RequestInfo().RequestCode;
        return unlicensed;
    }

    /// <summary>Config snapshot for the UI with station passwords masked.</summary>
    public FleetConfig PublicConfig() {
        // Printers are cloned before masking, and thresholds go through a dictionary round trip,
        // so the UI gets its own copies.
        lock (_lock) {
            return new FleetConfig {
                Printers = Config.Printers.Select(Mask).ToList(),
                Thresholds = Thresholds.FromDict(Config.Thresholds.ToDict()),
                RefreshMinutes = Config.RefreshMinutes,
                Notifications = Config.Notifications,
                LogRawSnmp = Config.LogRawSnmp,
            };
        }
    }

    private static PrinterConfig Mask(PrinterConfig p) {
        var copy = ClonePrinter(p);
        // Empty keys stay empty, so the UI can tell an unset secret from a set one.
        if (copy.AuthKey.Length > 0) copy.AuthKey = FleetConfigStore.SecretPlaceholder;
        if (copy.PrivKey.Length > 0) copy.PrivKey = FleetConfigStore.SecretPlaceholder;
        return copy;
    }

    /// <summary>Validate + persist config, restart-free: nudge the poll loop. Returns public config.</summary>
    public FleetConfig SaveConfig(JsonElement body) {
        // A missing property gives a default element. Anything other than an array is merged as an
        // empty list.
        JsonElement printers = body.TryGetProperty("printers", out var p) ? p : default;
        List<PrinterConfig> printerList;
        lock (_lock) printerList = FleetConfigStore.MergeSecrets(Config.Printers,
            printers.ValueKind == JsonValueKind.Array ? printers : JsonDocument.Parse("[]").RootElement);

        // License ceiling before we overwrite the config — reject over-cap saves outright.
        var lic = RefreshLicense();
        if (lic == null) throw new ArgumentException(LicenseError ?? "license required");
        try { LicenseService.EnforceMaxPrinters(lic, printerList.Count, Licenses.BypassProductCap); }
        catch (LicenseException ex) { throw new ArgumentException(ex.Message); }

        var thrIn = new Dictionary<string, double>();
        if (body.TryGetProperty("thresholds", out var th) && th.ValueKind == JsonValueKind.Object) {
            // Only these four keys are read, and only numeric values. Other keys and non-numbers
            // are ignored.
            foreach (var k in new[] { "low_pct", "empty_pct", "waste_warn_pct", "waste_full_pct" })
                if (th.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number)
                    thrIn[k] = v.GetDouble();
        }
        // If no usable threshold came in, for example {"thresholds":{"low_pct":"x"}}, the current
        // thresholds are kept and not validated again.
        Thresholds thr = Thresholds.FromDict(thrIn.Count == 0 ? null : thrIn);
        if (thrIn.Count > 0) FleetConfigStore.ValidateThresholds(thr);
        else thr = Config.Thresholds;

        int refresh = Config.RefreshMinutes;
        // refresh_minutes wins when both are sent. The legacy seconds value is rounded away from
        // zero first, so 89.5 becomes 90 before migration.
        if (body.TryGetProperty("refresh_minutes", out var rv)) {
            refresh = RefreshInterval.Parse(rv);
        } else if (body.TryGetProperty("refresh_seconds", out var rsv)
            && rsv.ValueKind == JsonValueKind.Number) {
            refresh = RefreshInterval.MigrateFromSeconds((int)Math.Round(rsv.GetDouble(), MidpointRounding.AwayFromZero));
        }
        bool notify = Config.Notifications;
        // When the key is present, only JSON true turns it on; false, null or the string "true"
        // all give false. When it is absent, the current value is kept.
        if (body.TryGetProperty("notifications", out var nv)) notify = nv.ValueKind == JsonValueKind.True;
        bool logRaw = Config.LogRawSnmp;
        if (body.TryGetProperty("log_raw_snmp", out var lv)) logRaw = lv.ValueKind == JsonValueKind.True;

        var cfg = new FleetConfig { Printers = printerList, Thresholds = thr,
            RefreshMinutes = refresh, Notifications = notify, LogRawSnmp = logRaw };
        // The config is read back from disk after saving, so memory holds exactly what Load
        // returns for the stored file.
        FleetConfigStore.Save(ConfigPath, cfg);
        lock (_lock) {
            Config = FleetConfigStore.Load(ConfigPath);
        }
        ApplyDiagnostics();
        // Wakes the loop so the new settings are polled at once and not after the old interval.
        RefreshNow();
        return PublicConfig();
    }

    // ── loop control ────────────────────────────────────────────────────────

    /// <summary>Cut the sleep short and run a poll now; returns the new refresh counter (the UI
    /// watches it to know when its own manual poll finished).</summary>
    public int RefreshNow() {
        int request;
        // For example, with the counter at 4 this returns 5, and WaitForPoll(5) then waits for a
        // poll that started with the counter at 5 or more.
        lock (_lock) LastRefreshRequest = request = LastRefreshRequest + 1;
        _wake.Set();
        return request;
    }

    /// <summary>Block until a poll for epoch has completed (coalesced or one already queued).
    /// epoch ≤ 0 means no-op. Returns false on timeout.</summary>
    public bool WaitForPoll(int epoch, TimeSpan timeout) {
        if (epoch <= 0) return true;
        var deadline = DateTime.UtcNow + timeout;
        lock (_lock) {
            // LoopRunning is checked once, on entry, before waiting begins.
            if (!LoopRunning) return true; // no loop, so don't block
            while (_completedEpoch < epoch) {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return false;
                // Releases the lock while waiting. Each pulse from CompleteRefresh or from Run's
                // exit wakes the loop to re-check the epoch and the time left.
                Monitor.Wait(_lock, left);
            }
        }
        return true;
    }

    /// <summary>Poll all printers now and store the results. Returns them.</summary>
    public List<PrinterReport> PollOnce() {
        var lic = RefreshLicense();
        // Without a license the results are cleared, but waiters are still released for the
        // current request.
        if (lic == null) {
            lock (_lock) {
                Polling = false;
                Results = new List<PrinterReport>();
                LastUpdated = UnixNow();
                CompleteRefresh(LastRefreshRequest);
            }
            return new List<PrinterReport>();
        }
        // A limited license keeps the last results, polls nothing and starts another online check.
        if (lic.Limited) {
            KickOnlineCheck();
            lock (_lock) {
                Polling = false;
                LastUpdated = UnixNow();
                CompleteRefresh(LastRefreshRequest);
            }
            return Results;
        }
        FleetConfig cfg;
        int pollStartRequest;
        // The request counter is read as the poll starts. A RefreshNow that arrives during this
        // poll is only marked done by the next poll, which Run starts at once because _wake is
        // set.
        lock (_lock) { cfg = Config; Polling = true; pollStartRequest = LastRefreshRequest; }
        ApplyDiagnostics();

        List<PrinterReport> results;
        try {
            results = PollPrinters(cfg);
        } finally {
            // Polling is cleared even if querying throws. The exception then reaches Run.
            lock (_lock) Polling = false;
        }

        var evts = Diff(results);
        lock (_lock) {
            Results = results;
            LastUpdated = UnixNow();
            Events.AddRange(evts);
            // Only the newest 200 events are kept.
            if (Events.Count > 200) Events.RemoveRange(0, Events.Count - 200);
            CompleteRefresh(pollStartRequest);
        }
        if (evts.Count > 0 && cfg.Notifications && Notifier != null) {
            int worst = evts.Max(e => e.Severity);
            // The title depends on the worst severity. For example, with 6 events the body lists
            // four messages plus " (+2 more)".
            string title = worst >= 2 ? "Printer supplies EMPTY / offline" : "Printer supplies LOW";
            string body = string.Join("; ", evts.Take(4).Select(e => e.Message));
            if (evts.Count > 4) body += $" (+{evts.Count - 4} more)";
            Notifier(title, body);
        }
        return results;
    }

    /// <summary>
    /// Fills one slot per configured printer, by index. Skipped printers get a synthetic report,
    /// and the rest are queried and stamped as each result arrives.
    /// </summary>
    private List<PrinterReport> PollPrinters(FleetConfig cfg) {
        int count = cfg.Printers.Count;
        if (count == 0) return new List<PrinterReport>();

        double now = Now();
        // The cooldown interval in seconds is at least 1.
        int interval = Math.Max(1, cfg.RefreshSeconds);
        List<PrinterReport> previous;
        PrinterReport[] slots;
        lock (_lock) {
            previous = Results;
            slots = new PrinterReport[count];
            // Previous reports are reused by position only when the printer count is unchanged;
            // otherwise every slot starts as WAITING.
            if (previous.Count == count) {
                for (int i = 0; i < count; i++) slots[i] = previous[i];
            } else {
                for (int i = 0; i < count; i++) slots[i] = WaitingReport(cfg.Printers[i]);
            }
            // Publishes a separate list at once, so Snapshot shows progress while OnResult updates
            // each entry.
            Results = SlotList(slots);
        }

        var pendingIdx = new List<int>(count);
        var pendingCfg = new List<PrinterConfig>(count);
        for (int i = 0; i < count; i++) {
            var p = cfg.Printers[i];
            string key = OfflineBackoff.Key(p.Host, p.Port);
            if (Backoff.ShouldSkip(key, now, interval)) {
                slots[i] = SkippedReport(FindPrevious(previous, p), p, now);
                continue;
            }
            pendingIdx.Add(i);
            pendingCfg.Add(p);
        }

        void OnResult(int batchIndex, PrinterReport report) {
            // batchIndex counts only queried printers, so pendingIdx maps it back to the printer's
            // position in the config.
            int printerIndex = pendingIdx[batchIndex];
            var printer = cfg.Printers[printerIndex];
            var prev = FindPrevious(previous, printer);
            var stamped = Stamp(report, prev, printer, now);
            slots[printerIndex] = stamped;
            lock (_lock) {
                // The published list is updated only when the index is in range.
                if (printerIndex >= 0 && printerIndex < Results.Count)
                    Results[printerIndex] = stamped;
            }
        }

        if (pendingCfg.Count > 0) {
            if (Queries is SnmpPrinterClient snmp) {
                // The SNMP client runs the whole batch and calls OnResult with each batch index.
                // Any other implementation is queried one printer at a time, in order.
                snmp.QueryMany(pendingCfg, cfg.Thresholds, 24, OnResult);
            } else {
                for (int n = 0; n < pendingCfg.Count; n++)
                    OnResult(n, Queries.Query(pendingCfg[n], cfg.Thresholds));
            }
        }

        // The returned list is built from the slots and is separate from the list published in
        // Results.
        return SlotList(slots);
    }

    /// <summary>
    /// Copies the array contents, so later writes to the slots do not change the returned list.
    /// </summary>
    private static List<PrinterReport> SlotList(PrinterReport[] slots) {
        var list = new List<PrinterReport>(slots.Length);
        list.AddRange(slots);
        return list;
    }

    private static PrinterReport WaitingReport(PrinterConfig p) => new() {
        Host = p.Host,
        Name = string.IsNullOrEmpty(p.Name) ? p.Host : p.Name,
        Port = p.Port,
        Version = p.Version,
        Status = "WAITING",
        Severity = 0,
    };

    /// <summary>
    /// Matches on port and on host ignoring case, returns the first hit, and returns null when
    /// there is none.
    /// </summary>
    private static PrinterReport? FindPrevious(List<PrinterReport> previous, PrinterConfig p) {
        foreach (var r in previous)
            if (r.Port == p.Port && string.Equals(r.Host, p.Host, StringComparison.OrdinalIgnoreCase))
                return r;
        return null;
    }

    /// <summary>
    /// Changes the given report and returns it. On success LastSeen becomes now and the failure
    /// count resets. On failure the previous LastSeen is kept, which is null if the printer was
    /// never seen, and the count comes from the backoff.
    /// </summary>
    private PrinterReport Stamp(PrinterReport report, PrinterReport? previous, PrinterConfig p, double now) {
        string key = OfflineBackoff.Key(p.Host, p.Port);
        report.Skipped = false;
        if (report.Ok) {
            report.LastSeen = now;
            report.ConsecutiveFailures = 0;
            Backoff.RecordSuccess(key);
        } else {
            report.LastSeen = previous?.LastSeen;
            report.ConsecutiveFailures = Backoff.RecordFailure(key, now);
        }
        return report;
    }

    /// <summary>
    /// Builds a report without querying the printer. It carries the previous data forward and uses
    /// Peek, so the skip does not add to the failure count.
    /// </summary>
    private PrinterReport SkippedReport(PrinterReport? previous, PrinterConfig p, double now) {
        string key = OfflineBackoff.Key(p.Host, p.Port);
        int failures = Backoff.Peek(key)?.Failures ?? 0;
        return new PrinterReport {
            Host = p.Host,
            Name = string.IsNullOrEmpty(p.Name) ? p.Host : p.Name,
            Port = p.Port,
            Version = p.Version,
            Ok = false,
            Status = "ERROR",
            Severity = 3,
            Skipped = true,
            Error = string.IsNullOrEmpty(previous?.Error)
                ? "No response: printer is offline/unreachable or the IP is wrong (no answer to SNMP or to web ports 80/443)."
                : previous!.Error,
            Info = previous?.Info ?? new Dictionary<string, object?>(),
            Supplies = previous?.Supplies ?? new List<SupplyReading>(),
            HttpOpen = previous?.HttpOpen ?? false,
            HttpsOpen = previous?.HttpsOpen ?? false,
            WebUrl = previous?.WebUrl ?? "",
            DiagnosticLog = previous?.DiagnosticLog,
            LastSeen = previous?.LastSeen,
            ConsecutiveFailures = failures,
        };
    }

    /// <summary>Emit events for supplies that just crossed INTO low/empty since the previous poll.</summary>
    private List<FleetEvent> Diff(List<PrinterReport> results) {
        var raise = new List<(int sev, string msg)>(); // events to raise this poll
        var current = new Dictionary<string, int>(StringComparer.Ordinal); // severity per printer/supply this poll
        foreach (var r in results) {
            // The \x1F unit separator keeps host, port and supply indexes from running together
            // into the same key.
            string unit = $"{r.Host}\x1F{r.Port}";
            string label = r.Name;
            if (!r.Ok) {
                // Skipped reports are not Ok either, so a printer that stays unreachable across
                // polls raises this only once.
                current[unit] = 3;
                // an unreachable printer is severity 3 — flag the step INTO that
                if (_prev.GetValueOrDefault(unit) < 3)
                    raise.Add((3, label + ": cannot be read (" + r.Error + ")"));
                continue;
            }
            // Resetting to 0 means the next time this printer fails, a new event is raised.
            current[unit] = 0; // a readable printer resets its own severity
            foreach (var s in r.Supplies) {
                string key = $"{unit}\x1F{s.DeviceIndex}\x1F{s.Index}";
                current[key] = s.Severity;
                if (s.Severity >= 1 && s.Severity > _prev.GetValueOrDefault(key)) {
                    // For example, 12.345 becomes " (12.3%)", and a receptacle at 87 becomes "
                    // (87% full)".
                    string pct = s.Percent is double d ? $" ({d.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}%{(s.IsReceptacle ? " full" : "")})" : "";
                    raise.Add((s.Severity, $"{label}: {s.Description} {s.Status}{pct}"));
                }
            }
        }
        // The whole map is replaced, so printers or supplies missing from this poll start again
        // from 0.
        _prev.Clear();
        foreach (var kv in current) _prev[kv.Key] = kv.Value;

        // Every event from one poll shares this timestamp and takes the next ids in order.
        double t = UnixNow();
        var list = new List<FleetEvent>();
        foreach (var (sev, msg) in raise) {
            EventSeq++;
            list.Add(new FleetEvent { Id = EventSeq, Time = t, Severity = sev, Message = msg });
        }
        return list;
    }

    /// <summary>Mark refresh completion for waiters (caller must hold _lock).</summary>
    private void CompleteRefresh(int startedEpoch) {
        // Taking the maximum keeps the epoch from moving backwards. PulseAll then wakes every
        // waiter to re-check.
        if (startedEpoch > _completedEpoch) _completedEpoch = startedEpoch;
        Monitor.PulseAll(_lock);
    }

    /// <summary>Background loop: poll, then sleep RefreshSeconds (interruptible).</summary>
    public void Run() {
        lock (_lock) LoopRunning = true;
        try {
            while (!Stop.IsCancellationRequested) {
                try {
                    PollOnce();
                    KickOnlineCheck();
                } catch (Exception ex) {
                    Licenses.Log?.Invoke("[monitor] poll failed: " + ex.Message);
                    // A failed poll still marks the current request as done, so waiters are not
                    // held until their timeout.
                    lock (_lock) { CompleteRefresh(LastRefreshRequest); }
                }
                int delay;
                lock (_lock) {
                    // The interval is read after each poll, so a saved change applies to the very
                    // next sleep.
                    delay = Config.RefreshSeconds;
                    NextRefresh = UnixNow() + delay;
                }
                // Returns early once RefreshNow sets the event. Resetting afterwards makes the
                // next sleep wait again.
                _wake.Wait(TimeSpan.FromSeconds(delay));  // interruptible sleep
                _wake.Reset();
            }
        } finally {
            // Pulsing here wakes any WaitForPoll waiters so they re-check.
            lock (_lock) { LoopRunning = false; Monitor.PulseAll(_lock); }
        }
    }

    // ── snapshot for the UI ─────────────────────────────────────────────────

    public Dictionary<string, object?> Snapshot() {
        List<PrinterReport> results;
        FleetConfig cfg;
        double? last;
        double next;
        bool polling;
        List<FleetEvent> events;
        Dictionary<string, object?> lic;
        lock (_lock) {
            results = Results.ToList();
            cfg = Config;
            last = LastUpdated;
            next = NextRefresh;
            polling = Polling;
            events = Events.TakeLast(50).ToList();
            lic = LicenseInfo != null
                ? new Dictionary<string, object?>(LicenseInfo.AsPublicDict()) { ["code"] = "ok" }
                : new Dictionary<string, object?> {
                    ["ok"] = false, ["error"] = LicenseError, ["path"] = LicensePath,
                };
        }
        // For example, with five printers (one offline, one at severity 2, one at 1 and two at 0),
        // the summary gives total 5, attention 3, empty 1, low 1 and offline 1.
        var attention = results.Where(r => !r.Ok || r.Severity >= 1).ToList();
        var summary = new Dictionary<string, int> {
            ["total"] = results.Count,
            ["attention"] = attention.Count,
            ["empty"] = results.Count(r => r.Ok && r.Severity >= 2),
            ["low"] = results.Count(r => r.Ok && r.Severity == 1),
            ["offline"] = results.Count(r => !r.Ok),
        };
        return new Dictionary<string, object?> {
            ["app"] = AppVersion.AppId,
            ["version"] = AppVersion.Current,
            ["printers"] = results,
            ["configured"] = cfg.Printers.Count,
            ["names"] = cfg.Printers.Select(p => string.IsNullOrEmpty(p.Name) ? p.Host : p.Name).ToList(),
            ["last_updated"] = last,
            ["next_refresh"] = next,
            ["now"] = UnixNow(),
            ["polling"] = polling,
            ["refresh_minutes"] = cfg.RefreshMinutes,
            ["refresh_seconds"] = cfg.RefreshSeconds,
            ["thresholds"] = cfg.Thresholds.ToDict(),
            ["events"] = events,
            ["config_path"] = ConfigPath,
            ["license"] = lic,
            ["summary"] = summary,
            ["device_cap"] = AppVersion.DeviceCap,
        };
    }

    /// <summary>
    /// Seconds with a fractional part; for example, 1500 ms becomes 1.5.
    /// </summary>
    public static double UnixNow() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>Clock used for offline cooldown (and printer last-seen). Tests can override.</summary>
    public Func<double>? NowOverride { get; set; }

    /// <summary>
    /// Only PollPrinters uses this clock. LastUpdated, NextRefresh and event times always use
    /// UnixNow.
    /// </summary>
    public double Now() => NowOverride?.Invoke() ?? UnixNow();

    /// <summary>Serial numbers reported by the printers in the latest results.</summary>
    public List<string> KnownSerials() {
        lock (_lock) {
            return Results
                .Select(r => r.Info.TryGetValue("serial", out var v) ? v as string : null)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Cast<string>()
                .ToList();
        }
    }

    /// <summary>
    /// A field-by-field copy, so Mask never changes the printers held in Config.
    /// </summary>
    private static PrinterConfig ClonePrinter(PrinterConfig p) => new() {
        Host = p.Host, Name = p.Name, Port = p.Port, Version = p.Version, Community = p.Community,
        User = p.User, AuthKey = p.AuthKey, PrivKey = p.PrivKey, AuthProto = p.AuthProto, PrivProto = p.PrivProto,
        Context = p.Context, Timeout = p.Timeout, Retries = p.Retries,
    };
}
