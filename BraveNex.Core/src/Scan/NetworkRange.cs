/*
 * Turns typed scan targets into a deduplicated IPv4 host list, and suggests default targets from
 * this machine's adapters. Parse splits the text on commas and hands each item to ParsePart.
 * ParsePart recognises CIDR, start-end or single-address forms and returns the item's hosts, an
 * estimated count and a normalised display string. Parse sums those estimates and stops as soon as
 * they pass MaxHosts. DetectLocalSubnets walks the adapters that are up and not loopback or
 * tunnel, and uses SuggestCidr and ToCidr to build LocalSubnet entries. All address arithmetic
 * runs on addresses packed into big-endian uints by ToUint and unpacked by FromUint.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BraveNex.Core.Scan;

/// <summary>
/// Parses typed target text (CIDR / start-end / single IP) into a bounded, safe host list.
/// IPv4-only, capped at MaxHosts so a typo cannot spawn an out-of-memory sweep.
/// </summary>
public static class NetworkRange
{
    /// <summary>
    /// The limit is compared against the summed per-item estimates, not the deduplicated count: a
    /// /22 yields 1022 usable hosts and passes, while a /21 yields 2046 and is refused.
    /// </summary>
    public const int MaxHosts = 1024;   // a broadcast domain larger than a /22 is refused

    public static ParsedRange Parse(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            throw new ArgumentException("Enter a scan range such as 192.168.1.0/24 or 10.0.0.1-10.0.0.254.");

        // Accept one or more comma-separated targets; the union is scanned (each item bounded).
        var parts = input.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        // Input made only of commas and spaces leaves no parts and gets the same message as blank
        // input.
        if (parts.Length == 0) throw new ArgumentException("Enter a scan range such as 192.168.1.0/24 or 10.0.0.1-10.0.0.254.");

        // Hosts are kept in first-seen order, and seen, keyed by ToUint, drops repeats across
        // overlapping items.
        var set = new List<IPAddress>();
        var seen = new HashSet<uint>();
        // Each item's estimate is added in full before deduplication, so overlapping items count
        // twice toward MaxHosts.
        int estimated = 0;
        var disps = new List<string>();

        foreach (var part in parts)
        {
            var (list, est, disp) = ParsePart(part);
            estimated += est;
            disps.Add(disp);
            // The too-large result carries no hosts and a Display made only of the items read so
            // far; ParsedRange.Count then reports the estimate.
            if (estimated > MaxHosts)   // bail before enumerating a pathological range
                return new ParsedRange { Hosts = Array.Empty<IPAddress>(), Estimated = estimated,
                    TooLarge = true, Warning = $"That range is larger than a /22 ({MaxHosts} addresses). Narrow it and try again.",
                    Display = string.Join(", ", disps) };
            foreach (var ip in list)
            {
                uint key = ToUint(ip);
                if (seen.Add(key)) set.Add(ip);
            }
        }

        if (set.Count == 0) throw new ArgumentException("That range does not contain any IPv4 addresses to scan.");
        string? warn = set.Count > 512 ? $"This will probe {set.Count} addresses. A full /22 can take around 20 seconds." : null;
        return new ParsedRange { Hosts = set, Estimated = set.Count, TooLarge = false, Warning = warn, Display = string.Join(", ", disps) };
    }

    /// <summary>Default scan target for the machine running the dashboard: the covering range each
    /// network suggests (a /24 floor when larger than a /22, so the default sweep is already bounded).</summary>
    public static string SuggestCidr(IPAddress address, int prefixLength)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork) throw new ArgumentException("Only IPv4 addresses are supported.");
        if (prefixLength < 0 || prefixLength > 32) throw new ArgumentException($"Invalid prefix length /{prefixLength}.");
        int p = prefixLength < 22 ? 24 : prefixLength;
        return ToCidr(address, p);
    }

    public static string ToCidr(IPAddress address, int prefixLength)
    {
        var net = NetworkAddress(address, prefixLength);
        return $"{net}/{prefixLength}";
    }

    /// <summary>
    /// IPv4 addresses this machine is on, with the subnet the dashboard defaults to.
    /// Each unique host address gets its own subnet; overlapping interfaces (for example a VM switch or WAN link) are listed separately.
    /// </summary>
    public static IReadOnlyList<LocalSubnet> DetectLocalSubnets()
    {
        var byHostAddress = new List<LocalSubnet>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            UnicastIPAddressInformationCollection ipProps;
            // An adapter whose IP properties cannot be read is skipped instead of failing the
            // whole detection.
            try { ipProps = ni.GetIPProperties().UnicastAddresses; } catch { continue; }
            foreach (var ua in ipProps)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(ua.Address)) continue;
                var addr = ua.Address;
                if (IsLinkLocal(addr)) continue;   // 169.254/16 is not an actionable installer target
                int prefix = PrefixOf(ua);
                // SuggestCidr throws outside 0..32, so an address with such a prefix is skipped.
                if (prefix is < 0 or > 32) continue;
                var suggested = SuggestCidr(addr, prefix);
                string? note = null;
                // Note is set only when the suggestion narrowed the adapter's own network.
                if (prefix < 22) note = $"This adapter is {ToCidr(addr, prefix)}, which is larger than a /22. The scan defaults to {suggested}.";
                byHostAddress.Add(new LocalSubnet { InterfaceName = ni.Name, Address = addr.ToString(), PrefixLength = prefix,
                    Cidr = ToCidr(addr, prefix), Suggested = suggested, Note = note });
            }
        }
        // Addresses in 10/8 sort first, then 172.16/12, then 192.168/16, then all others; within a
        // rank, entries sort by interface name ignoring case.
        return byHostAddress
            .OrderBy(s => PrivacyRank(s.Address))   // prefer RFC1918 LAN space over VM/APIPA-style links
            .ThenBy(s => s.InterfaceName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static (List<IPAddress> hosts, int estimated, string display) ParsePart(string part)
    {
        // The slash test runs before the dash test, so text containing both is parsed as CIDR and
        // fails on its address part.
        if (part.Contains('/'))
        {
            var parts = part.Split('/', 2).Select(p => p.Trim()).ToArray();
            if (parts.Length != 2 || !TryParseIPv4(parts[0], out var baseIp) || !int.TryParse(parts[1], out int prefix) || prefix is < 0 or > 32)
                throw new ArgumentException($"'{part}' is not a valid IPv4 CIDR (example: 192.168.1.0/24).");
            int est = UsableCount(prefix);
            string disp = ToCidr(baseIp, prefix);
            // Returning an empty list with the real estimate lets Parse refuse the range without
            // allocating it.
            if (est > MaxHosts) return (new List<IPAddress>(), est, disp);   // caller reports without enumerating
            return (EnumerateCidr(baseIp, prefix), est, disp);
        }

        if (part.Contains('-'))
        {
            var parts = part.Split('-', 2).Select(p => p.Trim()).ToArray();
            if (parts.Length != 2 || !TryParseIPv4(parts[0], out var start) || !TryParseIPv4(parts[1], out var end))
                throw new ArgumentException($"'{part}' is not a valid IPv4 range (example: 10.0.0.1-10.0.0.254).");
            uint a = ToUint(start), b = ToUint(end);
            if (a > b) throw new ArgumentException($"Range start {start} is after end {end}.");
            int est = (int)Math.Min(int.MaxValue, (long)b - a + 1);
            string disp = $"{FromUint(a)}-{FromUint(b)}";
            if (est > MaxHosts) return (new List<IPAddress>(), est, disp);
            var hosts = new List<IPAddress>(est);
            for (long v = a; v <= b; v++) hosts.Add(FromUint((uint)v));
            return (hosts, est, disp);
        }

        if (!TryParseIPv4(part, out var single)) throw new ArgumentException($"'{part}' is not a valid IPv4 address, CIDR, or start-end range.");
        // A single address counts as one host and is displayed in canonical form.
        return (new List<IPAddress> { single }, 1, single.ToString());
    }

    /// <summary>Enumerate usable hosts of an IPv4 CIDR. /31 (both as hosts, RFC 3021) and /32 are special-cased.</summary>
    public static List<IPAddress> EnumerateCidr(IPAddress address, int prefixLength)
    {
        uint network = ToUint(NetworkAddress(address, prefixLength));
        uint first, last;
        // /31 yields both of its addresses and /32 yields its one address; no network or broadcast
        // address is removed.
        if (prefixLength >= 31) { first = network; last = prefixLength == 32 ? network : network + 1; }
        else
        {
            uint size = 1u << (32 - prefixLength);
            first = network + 1;
            last = network + size - 2;
        }
        var hosts = new List<IPAddress>((int)(last - first) + 1);
        for (long v = first; v <= last; v++) hosts.Add(FromUint((uint)v));
        return hosts;
    }

    public static IPAddress NetworkAddress(IPAddress address, int prefixLength)
    {
        // /0 is handled separately because C# masks a uint shift count to five bits, so shifting
        // by 32 would leave the mask at all ones.
        uint mask = prefixLength == 0 ? 0u : uint.MaxValue << (32 - prefixLength);
        return FromUint(ToUint(address) & mask);
    }

    public static int UsableCount(int prefixLength)
    {
        // The counts match EnumerateCidr: /31 gives 2, /32 gives 1 and /24 gives 256 - 2 = 254,
        // while negative prefixes give 0.
        if (prefixLength >= 31) return prefixLength == 32 ? 1 : 2;
        if (prefixLength < 0) return 0;
        // Block size is computed in long so that /0, which is 2^32 addresses, fits; the usable
        // count is clamped to int.MaxValue.
        long size = prefixLength == 0 ? 0x100000000L : 1L << (32 - prefixLength);
        return (int)Math.Min(int.MaxValue, size - 2);
    }

    public static bool TryParseIPv4(string text, out IPAddress address)
    {
        // On failure the out value is IPAddress.None, never null.
        address = IPAddress.None;
        // IPv6 text parses successfully but is rejected here.
        if (!IPAddress.TryParse(text.Trim(), out var ip) || ip.AddressFamily != AddressFamily.InterNetwork) return false;
        address = ip;
        return true;
    }

    /// <summary>
    /// Parsable IPv4 text comes back in canonical form; anything else, such as a hostname, is
    /// returned only trimmed.
    /// </summary>
    public static string NormalizeIPv4(string host)
        => TryParseIPv4(host, out var ip) ? ip.ToString() : host.Trim();

    public static uint ToUint(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        if (b.Length != 4) throw new ArgumentException("Not an IPv4 address.");
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    public static IPAddress FromUint(uint v) => new(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });

    private static int PrefixOf(UnicastIPAddressInformation ua)
    {
        // A reported prefix of 0, or a property that throws, falls through to the mask.
        try { if (ua.PrefixLength > 0 && ua.PrefixLength <= 32) return ua.PrefixLength; } catch { }
        try
        {
            var mask = ua.IPv4Mask;
            if (mask is not null && mask.AddressFamily == AddressFamily.InterNetwork)
            {
                uint m = ToUint(mask);
                int n = 0;
                for (int i = 31; i >= 0; i--) { if (((m >> i) & 1u) == 0) break; n++; }
                return n;
            }
        }
        catch { }
        // When neither source is usable, the adapter is treated as a /24.
        return 24;
    }

    private static bool IsLinkLocal(IPAddress ip) => (ToUint(ip) & 0xFFFF0000u) == 0xA9FE0000u;  // 169.254.0.0/16

    private static int PrivacyRank(string address)
    {
        // Text that does not parse ranks last, at 9.
        if (!TryParseIPv4(address, out var ip)) return 9;
        uint v = ToUint(ip);
        if ((v & 0xFF000000u) == 0x0A000000u) return 0;   // 10.0.0.0/8
        if ((v & 0xFFF00000u) == 0xAC100000u) return 1;   // 172.16.0.0/12
        if ((v & 0xFFFF0000u) == 0xC0A80000u) return 2;   // 192.168.0.0/16
        return 5;
    }
}
