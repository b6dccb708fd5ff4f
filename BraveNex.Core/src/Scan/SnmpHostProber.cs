using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using BraveNex.Core.Snmp;

namespace BraveNex.Core.Scan;

/// <summary>
/// Probes one address for printer identity with a batched SNMP GET.
///
/// Any SNMP answer counts as alive and a printer column decides whether the host is a row. A host
/// that never answers SNMP is not a printer, so there is no fallback name.
/// </summary>
public sealed class SnmpHostProber : IHostProber
{
    public Task<ProbeValues> ProbeAsync(IPAddress host, ScanOptions options, CancellationToken cancellationToken)
    {
        // Probe blocks, so it runs on the thread pool. The token only stops it from starting;
        // after that, Probe checks it itself.
        return Task.Run(() => Probe(host, options, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// One SNMP GET settles liveness and identity; the TCP hints (web and print ports) run in parallel
    /// and only add detail to a host that is already a printer. Returns null for anything else.
    /// </summary>
    public ProbeValues Probe(IPAddress host, ScanOptions options, CancellationToken cancellationToken)
    {
        // The TCP hint task starts before the SNMP GET so the two overlap. A TcpTimeoutMs of zero
        // or less yields all-false hints.
        cancellationToken.ThrowIfCancellationRequested();

        // Fire the (cheap) TCP hints first so JetDirect/IPP and HTTP/HTTPS answer while the SNMP request runs.
        var tcpTask = options.TcpTimeoutMs > 0
            ? Task.Run(() => PrinterWeb.Probe(host.ToString(), options.TcpTimeoutMs), cancellationToken)
            : Task.FromResult(default(PrinterWeb.Hints));

        Dictionary<string, object> vars;
        try
        {
            vars = GetMany(new IPEndPoint(host, options.Port), options, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates. Timeouts and SNMP errors fall through to the "not a
            // printer" path.
            throw;
        }
        catch
        {
            // Never answered SNMP: alive at most, not a printer.
            SafeWait(tcpTask);
            // The TCP task is still waited for, so its sockets finish before the caller's
            // concurrency slot is released.
            return null;
        }

        var tcp = SafeWait(tcpTask);

        var values = new ProbeValues
        {
            Host = host.ToString(),
            SysDescr = AsString(vars, PrinterIdentity.SysDescrOid),
            SysName = AsString(vars, PrinterIdentity.SysNameOid),
            PrinterName = AsString(vars, PrinterIdentity.PrtGeneralPrinterNameOid),
            DeviceDescr = AsString(vars, PrinterIdentity.HrDeviceDescrOid),
            DeviceType = AsString(vars, PrinterIdentity.HrDeviceTypeOid),
            Serial = AsString(vars, PrinterIdentity.PrtGeneralSerialOid),
            Supply = vars.TryGetValue(PrinterIdentity.PrtMarkerSuppliesLevelOid, out var sup) && sup is not null ? sup.ToString() : null,

            TcpHint = tcp.JetDirectOrIpp,
            HttpOpen = tcp.Http,
            HttpsOpen = tcp.Https,
            AnsweredSnmp = true,
        };

        // SNMP answered, but without a printer column the host is dropped.
        return PrinterIdentity.IsPrinter(values) ? values : null;
    }

    /// <summary>Settle a TCP probe briefly; a timeout or failure just means no hint.</summary>
    private static PrinterWeb.Hints SafeWait(Task<PrinterWeb.Hints> task)
    {
        try
        {
            // The 800 ms cap is fixed. With TcpTimeoutMs 1000 the hint task may take up to 1200
            // ms, so slow but open ports are read as no hint.
            return task.Wait(800) && task.Status == TaskStatus.RanToCompletion ? task.Result : default;
        }
        catch
        {
            return default;
        }
    }

    private static string AsString(Dictionary<string, object> vars, string oid)
    {
        // An empty string is treated as missing, the same as an absent OID.
        if (!vars.TryGetValue(oid, out var o) || o is null || o is "") return null;
        return Convert.ToString(o)?.Trim();
    }

    private static Dictionary<string, object> GetMany(
        IPEndPoint endpoint,
        ScanOptions options,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Anything other than "1" is sent as v2c.
        var version = options.Version == "1" ? VersionCode.V1 : VersionCode.V2;
        // Repeats the blank-to-"public" rule for callers that invoke Probe directly.
        var community = new OctetString(string.IsNullOrWhiteSpace(options.Community) ? "public" : options.Community);

        var variables = PrinterIdentity.ScanOids.Select(o => new Variable(new ObjectIdentifier(o))).ToList();

        var request = new GetRequestMessage(Messenger.NextRequestId, version, community, variables);
        ISnmpMessage response;
        try
        {
            // Kept at least 1 ms so a zero or negative timeout still gives a valid wait.
            response = request.GetResponse(Math.Max(1, options.TimeoutMs), endpoint);
        }
        catch (Exception ex) when (ex is TimeoutException || ex.GetType().Name.Contains("Timeout", StringComparison.Ordinal))
        {
            // Library timeout types are matched by name as well as by TimeoutException. Other
            // exceptions propagate unchanged.
            throw new SnmpQueryException("timeout");
        }

        var pdu = response.Pdu();
        var map = new Dictionary<string, object>(PrinterIdentity.ScanOids.Length, StringComparer.Ordinal);
        // Every requested OID is pre-seeded with null, so an OID missing from the reply reads as
        // absent rather than as a missing key.
        foreach (var oid in PrinterIdentity.ScanOids) map[oid] = null;

        if (pdu.ErrorStatus.ToInt32() != 0 && version == VersionCode.V1)
        {
            // SNMPv1 fails the whole batch on one missing object; fall back to sysDescr alone.
            map[PrinterIdentity.SysDescrOid] = GetOne(endpoint, version, community, PrinterIdentity.SysDescrOid, options.TimeoutMs);
            return map;
        }

        // Keys are the reply's OID text, which must match the ScanOids strings for AsString to
        // find them.
        foreach (var v in pdu.Variables) map[v.Id.ToString()] = ToValue(v.Data);
        return map;
    }

    private static object GetOne(IPEndPoint endpoint, VersionCode version, OctetString community, string oid, int timeoutMs)
    {
        try
        {
            var request = new GetRequestMessage(
                Messenger.NextRequestId,
                version,
                community,
                new List<Variable> { new(new ObjectIdentifier(oid)) });
            var response = request.GetResponse(Math.Max(1, timeoutMs), endpoint);
            var pdu = response.Pdu();
            // Any error, empty reply or exception yields null, so the sysDescr fallback never
            // fails the host.
            if (pdu.ErrorStatus.ToInt32() != 0 || pdu.Variables.Count == 0) return null;
            return ToValue(pdu.Variables[0].Data);
        }
        catch
        {
            return null;
        }
    }

    private static object ToValue(ISnmpData val)
    {
        var cls = val.GetType().Name;
        // Matched by type name. These SNMP exception and null values mean "no value", not text.
        if (cls == "NoSuchObject" || cls == "NoSuchInstance" || cls == "EndOfMibView" || cls == "Null") return null;
        if (val is OctetString octets)
        {
            var raw = octets.GetRaw();
            string text;
            try
            {
                // Invalid UTF-8 does not throw by default. The bad bytes become U+FFFD, which the
                // next check catches.
                text = Encoding.UTF8.GetString(raw);
            }
            catch
            {
                text = Encoding.Latin1.GetString(raw);
            }

            // Falls back to Latin-1, which maps every byte. A lone 0xE9 gives "é" instead of
            // U+FFFD.
            if (text.Contains('\uFFFD')) text = Encoding.Latin1.GetString(raw);
            // Embedded NUL padding is removed before trimming.
            return text.Replace("\0", "").Trim();
        }
        if (val is ObjectIdentifier oid) return oid.ToString();
        // Widened to long so unsigned 32-bit values up to 4294967295 fit without wrapping.
        if (val is Integer32 i) return (long)i.ToInt32();
        if (val is Counter32 c) return (long)c.ToUInt32();
        if (val is Gauge32 g) return (long)g.ToUInt32();
        return val.ToString();
    }
}
