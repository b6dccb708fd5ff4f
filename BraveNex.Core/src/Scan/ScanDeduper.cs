using System.Collections.Generic;
using System.Linq;

namespace BraveNex.Core.Scan;

/// <summary>
/// Compares a scan list against the printers already on the landscape.
/// </summary>
public static class ScanDeduper
{
    /// <summary>
    /// Marks hits already on the landscape by IP and, when a serial is available, by normalized serial.
    /// Those hits are kept but flagged; a serial repeated within the scan keeps only its first row.
    /// </summary>
    public static List<ScanHit> Dedup(
        IEnumerable<ScanHit> found,
        IEnumerable<Snmp.PrinterConfig> existing,
        IEnumerable<string> existingSerials = null)
    {
        var seenIps = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in existing)
        {
            // Existing hosts are normalised the same way as hits so equal addresses compare equal.
            // Empty results are skipped.
            var ip = NetworkRange.NormalizeIPv4(p.Host);
            if (ip.Length > 0) seenIps.Add(ip);
        }

        // Serials compare case-insensitively, both against the landscape and within the scan.
        var seenSerials = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (existingSerials is not null)
        {
            foreach (var s in existingSerials)
            {
                var key = NormalizeSerial(s);
                if (key is not null) seenSerials.Add(key);
            }
        }

        var result = new List<ScanHit>();
        var addedResultIps = new HashSet<string>(StringComparer.Ordinal);
        var addedResultSerials = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var h in found)
        {
            // Never mutate the caller's hits: they may still be pending in a live job.
            var hit = Clone(h);
            hit.Host = NetworkRange.NormalizeIPv4(hit.Host);
            // Hits whose host normalises to empty are dropped. A repeated host keeps only its
            // first row.
            if (hit.Host.Length == 0 || !addedResultIps.Add(hit.Host)) continue;

            var serial = NormalizeSerial(hit.Serial);
            hit.Serial = serial;

            // An IP match takes precedence over a serial match. Flagged hits are still returned.
            if (seenIps.Contains(hit.Host))
            {
                hit.AlreadyAdded = true;
                hit.AlreadyAddedBy = "ip";
            }
            else if (serial is not null && seenSerials.Contains(serial))
            {
                // A serial repeated within the scan keeps only its first row.
                if (addedResultSerials.Contains(serial)) continue;
                hit.AlreadyAdded = true;
                hit.AlreadyAddedBy = "serial";
            }
            else if (serial is not null && !addedResultSerials.Add(serial))
            {
                // Same printer (serial) on this scan under a second address: keep one row.
                continue;
            }

            // Flagged hits also record their serial, so a later unflagged hit with that serial is
            // dropped.
            if (serial is not null) addedResultSerials.Add(serial);

            result.Add(hit);
        }

        return result;
    }

    /// <summary>Trimmed serials compare stable; blank/missing serials are ignored (not keys).</summary>
    public static string NormalizeSerial(string serial)
    {
        if (string.IsNullOrWhiteSpace(serial)) return null;
        // Only trimmed. Letter case is kept as is, and the comparers ignore it.
        var trimmed = serial!.Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    private static ScanHit Clone(ScanHit h) => new()
    {
        Host = h.Host,
        Name = h.Name,
        Model = h.Model,
        Serial = h.Serial,
        SysDescr = h.SysDescr,
        AlreadyAdded = h.AlreadyAdded,
        AlreadyAddedBy = h.AlreadyAddedBy,
        TcpHint = h.TcpHint,
        HttpOpen = h.HttpOpen,
        HttpsOpen = h.HttpsOpen,
        WebUrl = h.WebUrl,
        Community = h.Community,
        Version = h.Version,
        Port = h.Port,
    };
}
