using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace BraveNex.Core.Snmp;

/// <summary>Single SNMP exchange over one UDP socket, with per-packet recording and tolerant retries.</summary>
public sealed class SnmpSession : IDisposable
{
    private readonly IPEndPoint _endpoint;
    private readonly PrinterConfig _pc;
    private readonly OctetString _community;
    private readonly IPrivacyProvider? _privacy;
    private ISnmpMessage? _report;            // current SNMPv3 discovery report
    private readonly int _timeoutMs;          // per-datagram timeout for single-query operations (GET)
    private readonly int _walkTimeoutMs;      // per-datagram timeout for walk operations
    private readonly int _attempts;           // attempts per strategy for walk operations
    private readonly SnmpPacketLog? _log;     // captures every exchange attempt with timing and outcome
    private readonly UdpClient? _udp;         // raw UDP channel for v1/v2c; null for v3 (Sharp library manages its own)
    private readonly UserRegistry _registry = new();

    public VersionCode Version { get; private set; }
    public SnmpPacketLog Log => _log!;

    /// <summary>
    /// Set only when a walk succeeds.
    /// </summary>
    public string LastStrategy { get; private set; } = "";

    public bool ReusePreferredStrategy { get; set; } = true;

    public SnmpSession(PrinterConfig pc, IPEndPoint endpoint, VersionCode version, OctetString community,
        IPrivacyProvider? privacy, ISnmpMessage? report, int timeoutMs, int attempts, SnmpPacketLog log)
    {
        _pc = pc;
        _endpoint = endpoint;
        Version = version;
        _community = community;
        _privacy = privacy;
        _report = report;
        _timeoutMs = Math.Max(1, timeoutMs);
        // Twice the GET timeout, e.g. 1500 → 3000 ms. If doubling overflows to a negative number,
        // Max keeps _timeoutMs.
        _walkTimeoutMs = Math.Max(_timeoutMs * 2, _timeoutMs); // generous initial walk timeout
        _attempts = Math.Max(1, attempts);
        _log = log;

        // For v1/v2c open one UDP channel and reuse it to avoid ephemeral port / late-response races.
        if (version != VersionCode.V3)
        {
            _udp = new UdpClient();
            // Give the OS a longer receive window so large walk responses don't blow the per-query timeout.
            _udp.Client.ReceiveTimeout = _walkTimeoutMs;
            _udp.Client.SendTimeout = _walkTimeoutMs;
            // A connected UDP socket receives only datagrams from this endpoint.
            _udp.Connect(_endpoint);
        }
    }

    /// <summary>
    /// v3 sessions open no socket here, so there is nothing to release.
    /// </summary>
    public void Dispose() => _udp?.Dispose();

    /// <summary>GET one OID. Returns a primitive, or <c>null</c> for a "no such" exception value.</summary>
    public object? Get(string oid) => Get(oid, _timeoutMs, _attempts);

    public object? Get(string oid, int timeoutMs, int attempts)
    {
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                ISnmpMessage request;
                if (Version == VersionCode.V3)
                {
                    request = new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
                        new OctetString(_pc.User), new OctetString(_pc.Context ?? ""),
                        new List<Variable> { new(new ObjectIdentifier(oid)) }, _privacy!, Messenger.MaxMessageSize, _report);
                }
                else
                {
                    request = new GetRequestMessage(Messenger.NextRequestId, Version, _community,
                        new List<Variable> { new(new ObjectIdentifier(oid)) });
                }

                var response = Exchange(request, timeoutMs, $"GET {oid}");

                if (Version == VersionCode.V3 && response is ReportMessage rep)
                {
                    _report = rep; // refresh report state; retry on Not-in-TimeWindow
                    // Retry only while another attempt remains. On the last attempt the report
                    // falls through to ExplainIfReport.
                    if (rep.Variables().Any(v => v.Id.ToString() == Messenger.NotInTimeWindow.ToString()) && attempt + 1 < attempts)
                        continue;
                }
                SnmpPrinterClient.ExplainIfReport(response, _pc);

                var pdu = response.Pdu();
                // Any error status yields null, the same as a no-such value.
                if (pdu.ErrorStatus.ToInt32() != 0) return null;
                if (pdu.Variables.Count == 0) return null;
                return SnmpPrinterClient.ToValue(pdu.Variables[0].Data);
            }
            catch (SnmpQueryException) { throw; }
            catch (Exception ex)
            {
                // A timeout moves on to the next attempt; every other failure ends the loop at
                // once.
                if (SnmpPrinterClient.IsTimeout(ex)) continue;
                // Decryption failures are not retried; another attempt with the same keys would
                // fail the same way.
                if (ex is DecryptionException) throw new SnmpQueryException("SNMPv3 decryption failed: wrong privacy password or privacy protocol (DES/AES).");
                var mapped = SnmpPrinterClient.MapException(ex, _pc);
                if (mapped is not null) throw new SnmpQueryException(mapped);
                throw;
            }
        }
        // Callers match this exact message text ("timeout") to decide between re-throwing and
        // falling back, so keep it unchanged.
        throw new SnmpQueryException("timeout");
    }

    /// <summary>
    /// GetMany with error-isolation: a SINGLE request carrying every OID. On a genuine timeout it is re-thrown
    /// unchanged (so the probe layer can fight it with its per-OID survey); only NON-timeout problems fall back
    /// to per-OID Get polling. Never goes per-OID on a timeout — that would just time out N more times.
    /// </summary>
    public Dictionary<string, object?> GetMany(IReadOnlyList<string> oids)
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (oids.Count == 0) return result;
        // A single OID goes straight to Get, which avoids the per-OID fallback repeating the same
        // request.
        if (oids.Count == 1) { result[oids[0]] = Get(oids[0]); return result; }
        try
        {
            var response = ExchangeWithRetries(() => BuildGet(oids), _timeoutMs, _attempts, $"GET {oids.Count} oids");
            if (Version == VersionCode.V3 && response is ReportMessage rep) _report = rep;
            SnmpPrinterClient.ExplainIfReport(response, _pc);
            var pdu = response.Pdu();
            var es = pdu.ErrorStatus.ToInt32();
            if (es != (int)ErrorCode.NoError)
            {
                // Access errors fail the whole set instead of being isolated per OID.
                bool access = es is (int)ErrorCode.NoAccess or (int)ErrorCode.AuthorizationError;
                if (access) throw new SnmpQueryException($"Access denied: community '{_pc.Community}' not accepted / no read access.");
                // Some agents reject the whole multi-OID request over one bad OID. Isolate the failure by
                // polling each OID individually — but NEVER on a timeout (that would just time out N more times).
                foreach (var oid in oids)
                {
                    // Get returns null on any error status, so only its exceptions need handling
                    // here.
                    try { result[oid] = Get(oid); }
                    catch (SnmpQueryException e) when (e.Message == "timeout") { throw; }   // real timeout: let the probe layer handle it
                    catch (SnmpQueryException) { result[oid] = null; }                       // non-timeout failure (NoSuchName etc.)
                }
                return result;
            }
            // Keys are the OIDs as the agent returned them, in dotted form.
            foreach (var v in pdu.Variables) result[v.Id.ToString()] = SnmpPrinterClient.ToValue(v.Data);
            // OIDs the agent left out of the response are reported as null.
            foreach (var oid in oids) result.TryAdd(oid, null);
            return result;
        }
        catch (SnmpQueryException e) when (e.Message == "timeout") { throw; }               // genuine timeout: re-throw unchanged
    }

    private ISnmpMessage BuildGet(IReadOnlyList<string> oids)
    {
        var vars = oids.Select(o => new Variable(new ObjectIdentifier(o))).ToList();
        if (Version == VersionCode.V3)
            return new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
                new OctetString(_pc.User), new OctetString(_pc.Context ?? ""), vars, _privacy!, Messenger.MaxMessageSize, _report);
        return new GetRequestMessage(Messenger.NextRequestId, Version, _community, vars);
    }

    // Strategy 1 (v2c/v3): GETBULK with max-repetitions=5
    // Strategy 2 (retry):  GETBULK with max-repetitions=2
    // Strategy 3 (last):   GETNEXT
    // On timeout for a strategy: proceed to the next. tooBig: try next strategy.
    // ErrorStatus != noError but not tooBig/noSuchName: stop (no more data).
    public Dictionary<string, object?> Walk(string baseOid) => Walk(baseOid, allowFallback: true);

    public Dictionary<string, object?> Walk(string baseOid, bool allowFallback)
    {
        if (Version == VersionCode.V1)
        {
            LastStrategy = SnmpWalkStrategy.GetNextV1;
            // v1 has no GETBULK, so GETNEXT is the only strategy and always the preferred one.
            PreferredStrategy = LastStrategy;
            return WalkGetNext(baseOid, Version, _walkTimeoutMs, _attempts);
        }

        if (!allowFallback)
        {
            LastStrategy = SnmpWalkStrategy.GetNext;
            return WalkGetNext(baseOid, Version, _walkTimeoutMs, _attempts);
        }

        SnmpQueryException? lastError = null;
        // Snapshot the order first: StrategyOrder filters lazily on PreferredStrategy, and
        // clearing it below mid-loop would otherwise change the remaining sequence and could
        // repeat the preferred strategy.
        foreach (var strategy in StrategyOrder().ToList())
        {
            // Computed even when ReusePreferredStrategy is false, so a set PreferredStrategy still
            // gets the longer timeout.
            bool isPreferred = string.Equals(strategy, PreferredStrategy, StringComparison.Ordinal);
            // Only the preferred strategy gets the long walk timeout and full attempts; the others
            // get one try at the GET timeout. With timeoutMs 1000 and attempts 3, each preferred
            // request may wait 3 × 2000 ms, while the others wait 1000 ms once.
            int strategyTimeoutMs = isPreferred ? _walkTimeoutMs : _timeoutMs;
            int strategyAttempts = isPreferred ? _attempts : 1;

            try
            {
                var results = ExecuteStrategy(strategy, baseOid, strategyTimeoutMs, strategyAttempts);
                LastStrategy = strategy;
                if (ReusePreferredStrategy) PreferredStrategy = strategy;
                return results;
            }
            catch (SnmpQueryException ex) when (ex.Message is "timeout" or "tooBig")
            {
                lastError = ex;
                var strategyName = strategy.StartsWith("getbulk-", StringComparison.Ordinal)
                    ? $"GETBULK walk {baseOid} max-repetitions={strategy.Substring("getbulk-".Length)}"
                    : strategy == SnmpWalkStrategy.GetNextV1 ? $"GETNEXT walk {baseOid} (v1)" : $"GETNEXT walk {baseOid}";
                _log?.MarkFailure(strategyName, ex.Message == "tooBig" ? "agent reported tooBig" : "timeout (no response or truncated datagram)");
                // Forget a failed preference so the next Walk starts from the default order.
                if (isPreferred)
                    PreferredStrategy = null;
                // fall through to the next strategy
            }
        }

        throw lastError ?? new SnmpQueryException("timeout");
    }

    public string? PreferredStrategy { get; set; }

    private IEnumerable<string> StrategyOrder()
    {
        // With a community-based session (v2c), GETNEXT sent as v1 is kept as a last resort. v3
        // has no such entry.
        var fullOrder = Version == VersionCode.V2
            ? new[] { SnmpWalkStrategy.GetBulkDefault, SnmpWalkStrategy.GetBulkFallback, SnmpWalkStrategy.GetNext, SnmpWalkStrategy.GetNextV1 }
            : new[] { SnmpWalkStrategy.GetBulkDefault, SnmpWalkStrategy.GetBulkFallback, SnmpWalkStrategy.GetNext };

        // A remembered strategy is moved to the front only if it belongs to this version's order;
        // any other value set from outside is ignored.
        if (ReusePreferredStrategy && !string.IsNullOrEmpty(PreferredStrategy) && Array.IndexOf(fullOrder, PreferredStrategy) >= 0)
            return new[] { PreferredStrategy! }.Concat(fullOrder.Where(s => s != PreferredStrategy));

        return fullOrder;
    }

    private Dictionary<string, object?> ExecuteStrategy(string strategy, string baseOid, int timeoutMs, int attempts)
    {
        if (strategy == SnmpWalkStrategy.GetBulkDefault) return WalkBulk(baseOid, SnmpWalkPolicy.DefaultMaxRepetitions, timeoutMs, attempts);
        if (strategy == SnmpWalkStrategy.GetBulkFallback) return WalkBulk(baseOid, SnmpWalkPolicy.FallbackMaxRepetitions, timeoutMs, attempts);
        if (strategy == SnmpWalkStrategy.GetNextV1) return WalkGetNext(baseOid, VersionCode.V1, timeoutMs, attempts);
        // Any strategy name not matched above, including "getnext", walks with the session's
        // version.
        return WalkGetNext(baseOid, Version, timeoutMs, attempts);
    }

    /// <summary>Raw GETBULK strategy (v2c/v3 only) with explicit max-repetitions and no parser fallback.</summary>
    public Dictionary<string, object?> WalkBulkOnly(string baseOid, int maxRepetitions)
    {
        var result = WalkBulk(baseOid, maxRepetitions, _walkTimeoutMs, _attempts);
        // Set only after the walk succeeds; a failed walk leaves the previous value.
        LastStrategy = $"getbulk-{maxRepetitions}";
        return result;
    }

    /// <summary>Raw GETNEXT strategy with the session's version and no parser fallback.</summary>
    public Dictionary<string, object?> WalkGetNextOnly(string baseOid)
    {
        var result = WalkGetNext(baseOid, Version, _walkTimeoutMs, _attempts);
        LastStrategy = Version == VersionCode.V1 ? SnmpWalkStrategy.GetNextV1 : SnmpWalkStrategy.GetNext;
        return result;
    }

    /// <summary>GETBULK walk. Stops at end of subtree. Incomplete tail rows are tolerated (rows without
    /// all columns return what's available). On timeout/tooBig, the caller is responsible for fallback.</summary>
    private Dictionary<string, object?> WalkBulk(string baseOid, int maxRepetitions, int timeoutMs, int attempts)
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        var prefix = baseOid + ".";
        var cursor = new ObjectIdentifier(baseOid);
        // At most 256 requests, i.e. up to 1280 varbinds at max-repetitions 5. Past that, the
        // partial result is returned without an error.
        for (int iter = 0; iter < 256; iter++)
        {
            var response = ExchangeWithRetries(
                () => BuildBulk(cursor, maxRepetitions), timeoutMs, attempts,
                $"GETBULK {cursor} max-repetitions={maxRepetitions}");

            var pdu = response.Pdu();
            int es = pdu.ErrorStatus.ToInt32();
            if (es == (int)ErrorCode.TooBig) throw new SnmpQueryException("tooBig");
            // Treated as the end of the walk, not as an error.
            if (es == (int)ErrorCode.NoSuchName) break; // end of walk reported as noSuchName
            if (es != (int)ErrorCode.NoError)
            { if (es is (int)ErrorCode.NoAccess or (int)ErrorCode.AuthorizationError) throw new SnmpQueryException($"Access denied: community '{_pc.Community}' not accepted / no read access."); break; }

            if (pdu.Variables.Count == 0) break;
            bool advanced = false;
            foreach (var v in pdu.Variables)
            {
                // An end-of-view or no-such value ends the whole walk, and any later varbinds in
                // this response are dropped.
                if (v.Data is EndOfMibView or NoSuchObject or NoSuchInstance) return result;
                var o = v.Id.ToString();
                // Match on base + "." so that base 1.3.6.1.2.1.1 does not take in 1.3.6.1.2.1.10.
                if (!o.StartsWith(prefix, StringComparison.Ordinal) && o != baseOid) return result;
                // Keys are the suffix after the base, e.g. base ...43.11.1.1.6 and row
                // ...43.11.1.1.6.1.1 give "1.1". The base OID itself yields an empty key: it is
                // not stored, but the cursor still moves past it.
                var key = o.StartsWith(prefix, StringComparison.Ordinal) ? o.Substring(prefix.Length) : "";
                if (key.Length > 0) result[key] = SnmpPrinterClient.ToValue(v.Data);
                cursor = v.Id;
                advanced = true;
            }
            if (!advanced) break;
        }
        return result;
    }

    /// <summary>GETNEXT walk with per-query retries and timeout. All versions supported.
    /// Stops on noSuchName, outside subtree, or non-advancing cursor.</summary>
    private Dictionary<string, object?> WalkGetNext(string baseOid, VersionCode version, int timeoutMs, int attempts)
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        var prefix = baseOid + ".";
        var cursor = new ObjectIdentifier(baseOid);
        // At most 1024 requests, so at most 1024 entries. A longer subtree is returned truncated
        // without an error.
        for (int iter = 0; iter < 1024; iter++)
        {
            var response = ExchangeWithRetries(() => BuildGetNext(cursor, version), timeoutMs, attempts, $"GETNEXT {cursor}");

            var pdu = response.Pdu();
            int es = pdu.ErrorStatus.ToInt32();
            if (es == (int)ErrorCode.NoSuchName) break;
            if (es == (int)ErrorCode.TooBig) throw new SnmpQueryException("tooBig");
            if (es != (int)ErrorCode.NoError)
            { if (es is (int)ErrorCode.NoAccess or (int)ErrorCode.AuthorizationError) throw new SnmpQueryException($"Access denied: community '{_pc.Community}' not accepted / no read access."); break; }
            if (pdu.Variables.Count == 0) break;
            var v = pdu.Variables[0];
            if (v.Data is EndOfMibView or NoSuchObject or NoSuchInstance) break;
            var o = v.Id.ToString();
            if (!o.StartsWith(prefix, StringComparison.Ordinal) && o != baseOid) break;
            var key = o.StartsWith(prefix, StringComparison.Ordinal) ? o.Substring(prefix.Length) : "";
            if (key.Length > 0) result[key] = SnmpPrinterClient.ToValue(v.Data);
            // Stop when the agent returns the same or a lower OID, so a looping agent cannot
            // repeat forever. That entry has already been stored above.
            if (v.Id <= cursor) break; // non-increasing cursor
            cursor = v.Id;
        }
        return result;
    }

    private ISnmpMessage BuildBulk(ObjectIdentifier cursor, int maxRepetitions)
    {
        // Non-repeaters is 0: the single varbind is repeated max-repetitions times.
        var vars = new List<Variable> { new(cursor) };
        if (Version == VersionCode.V3)
            return new GetBulkRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
                new OctetString(_pc.User), new OctetString(_pc.Context ?? ""), 0, maxRepetitions,
                vars, _privacy!, Messenger.MaxMessageSize, _report);
        // Community-based GETBULK is always sent as v2c.
        return new GetBulkRequestMessage(Messenger.NextRequestId, VersionCode.V2, _community, 0, maxRepetitions, vars);
    }

    private ISnmpMessage BuildGetNext(ObjectIdentifier cursor, VersionCode version)
    {
        var vars = new List<Variable> { new(cursor) };
        if (version == VersionCode.V3)
            return new GetNextRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
                new OctetString(_pc.User), new OctetString(_pc.Context ?? ""), vars, _privacy!, Messenger.MaxMessageSize, _report);
        return new GetNextRequestMessage(Messenger.NextRequestId, version, _community, vars);
    }

    private ISnmpMessage ExchangeWithRetries(Func<ISnmpMessage> build, int timeoutMs, int attempts, string purpose)
    {
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                // Rebuilt on every attempt, so each retry gets a new request ID and carries the
                // _report refreshed below.
                var request = build();
                var response = Exchange(request, timeoutMs, purpose);
                // SNMPv3: refresh the discovery report. If Not-in-TimeWindow → retry with the new state.
                if (Version == VersionCode.V3 && response is ReportMessage rep)
                {
                    _report = rep;
                    if (rep.Variables().Any(v => v.Id.ToString() == Messenger.NotInTimeWindow.ToString()) && attempt + 1 < attempts)
                        continue;
                }
                SnmpPrinterClient.ExplainIfReport(response, _pc);
                return response;
            }
            catch (SnmpQueryException) { throw; }
            catch (Exception ex)
            {
                if (SnmpPrinterClient.IsTimeout(ex)) continue;
                if (ex is DecryptionException) throw new SnmpQueryException("SNMPv3 decryption failed: wrong privacy password or privacy protocol (DES/AES).");
                var mapped = SnmpPrinterClient.MapException(ex, _pc);
                if (mapped is not null) throw new SnmpQueryException(mapped);
                throw;
            }
        }
        // Recorded only after every attempt timed out, e.g. 3 attempts of 2000 ms each.
        _log?.MarkFailure(purpose, $"timeout after {attempts} attempt(s), {timeoutMs} ms each");
        throw new SnmpQueryException("timeout");
    }

    /// <summary>Send one request on the session's socket and return the response message.
    /// v1/v2c use the persistent UDP channel directly (single exchange, no thread-pool state).
    /// v3 falls back to the Sharp library for auth/privacy handling.</summary>
    private ISnmpMessage Exchange(ISnmpMessage request, int timeoutMs, string purpose)
    {
        // _udp is null only for v3, per the constructor.
        if (Version == VersionCode.V3 || _udp is null) return ExchangeSharp(request, timeoutMs, purpose);
        return ExchangeUdp(request, timeoutMs, purpose);
    }

    /// <summary>SNMPv3 path: use the SharpSnmpLib security layer (VACM/USM auth, DES/AES privacy).</summary>
    private ISnmpMessage ExchangeSharp(ISnmpMessage request, int timeoutMs, string purpose)
    {
        var sendBytes = request.ToBytes();
        _log?.Add(SnmpPacketLog.FromMessage("send", request, sendBytes, 0, "ok", purpose));
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var response = request.GetResponse(timeoutMs, _endpoint);
            sw.Stop();
            _log?.Add(SnmpPacketLog.FromMessage("recv", response, response.ToBytes(), (int)sw.ElapsedMilliseconds, "ok", null));
            return response;
        }
        catch (Exception ex) when (SnmpPrinterClient.IsTimeout(ex))
        {
            sw.Stop();
            _log?.Add(new SnmpPacketRecord { Direction = "recv", RequestId = request.Pdu().RequestId.ToInt32(), PduType = "(none)", ElapsedMs = (int)sw.ElapsedMilliseconds, Outcome = "timeout", Note = $"{purpose}: no response" });
            throw new TimeoutException($"SNMP timeout on {purpose}");
        }
    }

    /// <summary>v1/v2c path: persistent UDP client; a receive timeout is recorded as a timeout observation.
    /// Leftover datagrams are drained before each send, and replies to another request ID are skipped.</summary>
    private ISnmpMessage ExchangeUdp(ISnmpMessage request, int timeoutMs, string purpose)
    {
        var sendBytes = request.ToBytes();
        var requestId = request.Pdu().RequestId.ToInt32();
        _log?.Add(SnmpPacketLog.FromMessage("send", request, sendBytes, 0, "ok", purpose));
        // Set on every exchange, because GET and walk calls share this socket with different
        // timeouts.
        _udp!.Client.ReceiveTimeout = Math.Max(1, timeoutMs);

        // Clear replies that arrived late for an earlier, timed-out request, so they are not read
        // as the answer to this one. This runs before the stopwatch starts, so it is not counted
        // in the elapsed time.
        Drain();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            _udp.Send(sendBytes, sendBytes.Length);
        }
        catch (Exception ex)
        {
            sw.Stop();
            _log?.Add(new SnmpPacketRecord { Direction = "send", RequestId = requestId, PduType = SnmpPacketLog.PduName(request.Pdu().TypeCode), ElapsedMs = (int)sw.ElapsedMilliseconds, ByteLength = sendBytes.Length, Bytes = sendBytes, Outcome = "send-error", Note = ex.Message });
            throw;
        }

        byte[] datagram;
        IPEndPoint? remote = null;
        try
        {
            // A late reply to an earlier, timed-out request can still come in after the drain.
            do datagram = _udp.Receive(ref remote);
            while (AnswersAnotherRequest(datagram, requestId));
        }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.WouldBlock or SocketError.TimedOut)
        {
            // The receive timeout surfaces as WouldBlock or TimedOut depending on the platform.
            sw.Stop();
            _log?.Add(new SnmpPacketRecord { Direction = "recv", RequestId = requestId, PduType = "(none)", ElapsedMs = (int)sw.ElapsedMilliseconds, Outcome = "timeout", Note = $"{purpose}: no response" });
            throw new TimeoutException($"SNMP timeout on {purpose}");
        }
        catch (TimeoutException)
        {
            // Record as timeout and let it propagate.
            sw.Stop();
            _log?.Add(new SnmpPacketRecord { Direction = "recv", RequestId = requestId, PduType = "(none)", ElapsedMs = (int)sw.ElapsedMilliseconds, Outcome = "timeout", Note = $"{purpose}: no response" });
            throw;
        }
        sw.Stop();

        IList<ISnmpMessage> datagramMessages;
        try
        {
            datagramMessages = MessageFactory.ParseMessages(datagram, _registry);
        }
        catch (Exception ex)
        {
            _log?.Add(new SnmpPacketRecord { Direction = "recv", RequestId = requestId, PduType = "(malformed)", ElapsedMs = (int)sw.ElapsedMilliseconds, ByteLength = datagram.Length, Bytes = datagram, Outcome = "malformed", Note = ex.Message });
            _log?.MarkFailure(purpose, "malformed response: " + ex.Message);
            // Not a timeout message, so neither ExchangeWithRetries nor Walk retries or falls back
            // on a malformed reply; it propagates as is.
            throw new SnmpQueryException("malformed SNMP response: " + ex.Message);
        }

        if (datagramMessages.Count == 0)
        {
            _log?.Add(new SnmpPacketRecord { Direction = "recv", RequestId = requestId, PduType = "(malformed)", ElapsedMs = (int)sw.ElapsedMilliseconds, ByteLength = datagram.Length, Bytes = datagram, Outcome = "malformed", Note = "no SNMP message in datagram" });
            _log?.MarkFailure(purpose, "malformed response: empty datagram");
            throw new SnmpQueryException("malformed SNMP response: empty datagram");
        }

        // Only the first message in the datagram is used.
        var datagramMessage = datagramMessages[0];
        _log?.Add(SnmpPacketLog.FromMessage("recv", datagramMessage, datagram, (int)sw.ElapsedMilliseconds, "ok", null));
        return datagramMessage;
    }

    /// <summary>True when the datagram is a reply to another request; a malformed one is left to the caller.</summary>
    private bool AnswersAnotherRequest(byte[] datagram, int requestId)
    {
        try
        {
            var messages = MessageFactory.ParseMessages(datagram, _registry);
            return messages.Count > 0 && messages[0].Pdu().RequestId.ToInt32() != requestId;
        }
        catch { return false; }
    }

    /// <summary>Drain leftover datagrams from the channel: stale replies from a previous request.</summary>
    private void Drain()
    {
        if (_udp is null) return;
        try
        {
            while (_udp.Available > 0)
            {
                IPEndPoint? ep = null;
                _udp.Receive(ref ep);
            }
        }
        catch { /* non-critical */ }
    }
}
