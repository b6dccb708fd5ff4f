using BraveNex.Core.Snmp;

namespace BraveNex.Core.Scan;

/// <summary>
/// Deciding what an address is: whether a host that answered SNMP is a printer, and which name and
/// model to show for it.
/// </summary>
public static class PrinterIdentity
{
    // The MIB-II and Printer-MIB columns the discovery probe reads.
    public const string SysDescrOid = "1.3.6.1.2.1.1.1.0";
    public const string SysNameOid = "1.3.6.1.2.1.1.5.0";
    public const string PrtGeneralPrinterNameOid = "1.3.6.1.2.1.43.5.1.1.16.1";
    public const string PrtGeneralSerialOid = "1.3.6.1.2.1.43.5.1.1.17.1";
    public const string HrDeviceDescrOid = "1.3.6.1.2.1.25.3.2.1.3.1";
    public const string HrDeviceTypeOid = "1.3.6.1.2.1.25.3.2.1.2.1";
    /// <summary>
    /// Level of the first supply on the first printer device.
    /// </summary>
    public const string PrtMarkerSuppliesLevelOid = "1.3.6.1.2.1.43.11.1.1.9.1.1";

    public const string HrDevicePrinter = "1.3.6.1.2.1.25.3.1.5";

    /// <summary>Printer when the Printer-MIB says so, else when the generic device type does.</summary>
    public static bool IsPrinter(ProbeValues values)
    {
        // A host that gave no SNMP answer is never a printer, whatever its TCP ports show.
        if (!values.AnsweredSnmp) return false;
        if (HasPrinterMib(values)) return true;
        return IsHrPrinter(values.DeviceType);
    }

    /// <summary>Printer-MIB object: name, serial or a supply level.</summary>
    public static bool HasPrinterMib(ProbeValues values)
    {
        return IsPresent(values.PrinterName) || IsPresent(values.Serial) || values.Supply != null;
    }

    public static bool IsHrPrinter(string deviceType)
    {
        if (string.IsNullOrWhiteSpace(deviceType)) return false;
        var t = deviceType.Trim();
        if (t.StartsWith('.')) t = t[1..];
        // The "." guard keeps a type such as 1.3.6.1.2.1.25.3.1.50 from matching, while
        // 1.3.6.1.2.1.25.3.1.5.1 still matches.
        return t.Equals(HrDevicePrinter, StringComparison.Ordinal)
            || t.StartsWith(HrDevicePrinter + ".", StringComparison.Ordinal);
    }

    /// <summary>Best short device name for the grid's IP/Name column.</summary>
    public static string DisplayName(ProbeValues values)
    {
        // Ordered by preference. The host address is the last resort, so the name is never blank
        // while Host is set.
        string[] candidates =
        {
            values.PrinterName,
            values.SysName,
            values.DeviceDescr,
            FirstLine(values.SysDescr),
        };

        foreach (var c in candidates)
        {
            if (IsPresent(c)) return c.Trim();
        }

        return values.Host;
    }

    /// <summary>Model / device description, avoiding a duplicate of the display name.</summary>
    public static string DisplayModel(ProbeValues values)
    {
        var name = DisplayName(values);

        string[] candidates = { values.DeviceDescr, FirstLine(values.SysDescr) };
        foreach (var c in candidates)
        {
            if (!IsPresent(c)) continue;
            var trimmed = c.Trim();
            // Case-insensitive, so a device description "HP LaserJet" is skipped when the name is
            // "hp laserjet".
            if (!string.Equals(trimmed, name, StringComparison.OrdinalIgnoreCase)) return trimmed;
        }

        // Every candidate either matched the name or was blank. The description is shown anyway
        // rather than leaving the model empty.
        return IsPresent(values.DeviceDescr) ? values.DeviceDescr.Trim() : null;
    }

    public static ScanHit ToHit(ProbeValues values, ScanOptions options)
    {
        return new ScanHit
        {
            Host = values.Host,
            Name = DisplayName(values),
            Model = DisplayModel(values),
            Serial = IsPresent(values.Serial) ? values.Serial!.Trim() : null,
            SysDescr = values.SysDescr,
            TcpHint = values.TcpHint,
            HttpOpen = values.HttpOpen,
            HttpsOpen = values.HttpsOpen,
            WebUrl = PrinterWeb.Url(values.Host, values.HttpOpen, values.HttpsOpen),
            Community = options.Community,
            Version = options.Version,
            Port = options.Port,
        };
    }

    private static bool IsPresent(string s) => !string.IsNullOrWhiteSpace(s);

    private static string FirstLine(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Split into at most two parts at the first CR or LF. For "A\r\nB" the first line is "A".
        var lines = s!.Split(new[] { '\r', '\n' }, 2);
        var first = lines[0].Trim();
        return first.Length == 0 ? null : first;
    }

    /// <summary>OIDs requested per host by <see cref="SnmpHostProber"/>.</summary>
    public static readonly string[] ScanOids =
    {
        SysDescrOid,
        SysNameOid,
        PrtGeneralPrinterNameOid,
        HrDeviceDescrOid,
        HrDeviceTypeOid,
        PrtGeneralSerialOid,
        PrtMarkerSuppliesLevelOid,
    };
}
