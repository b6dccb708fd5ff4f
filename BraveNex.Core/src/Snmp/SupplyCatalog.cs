/*
 * Holds the fixed SNMP object identifiers and code tables used to read printer supplies and device
 * details, plus the status strings the classifier emits and their severities. SupplyColumns names
 * columns of the supplies table by number. SupplyTypes and SupplyUnits turn the integer codes a
 * supply row reports into labels. SeverityOf ranks a status so the most urgent can be picked out.
 */
using System.Collections.Generic;

namespace BraveNex.Core.Snmp;

/// <summary>
/// Static OID tables and enum lookups for printer supply parsing.
/// </summary>
public static class SupplyCatalog
{
    /// <summary>
    /// Base OID of the Printer-MIB marker supplies table, whose column numbers SupplyColumns names.
    /// </summary>
    public const string SuppliesTable = "1.3.6.1.2.1.43.11.1.1";
    public const string ColorantValue = "1.3.6.1.2.1.43.12.1.1.4";
    /// <summary>
    /// The trailing dot makes this a prefix; the km_ entries in InfoOids fall under it.
    /// </summary>
    public const string KmEnterprisePrefix = "1.3.6.1.4.1.18334.";

    /// <summary>
    /// These are the status strings SupplyClassifier produces and SeverityOf ranks.
    /// </summary>
    public const string Ok = "OK";
    public const string Low = "LOW";
    public const string Empty = "EMPTY";
    public const string NearlyFull = "NEARLY FULL";
    public const string Full = "FULL";
    public const string Unknown = "UNKNOWN";

    /// <summary>
    /// Only columns 3 to 9 are named; other column numbers have no entry.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> SupplyColumns = new Dictionary<int, string>
    {
        [3] = "colorant_index",
        [4] = "class",
        [5] = "type",
        [6] = "description",
        [7] = "unit",
        [8] = "max",
        [9] = "level",
    };

    /// <summary>
    /// Keys are snake_case field names; scalar OIDs end in .0, while table cells such as serial and
    /// page_count end in explicit row indexes.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> InfoOids = new Dictionary<string, string>
    {
        ["sys_descr"]         = "1.3.6.1.2.1.1.1.0",
        ["sys_object_id"]     = "1.3.6.1.2.1.1.2.0",
        ["sys_name"]          = "1.3.6.1.2.1.1.5.0",
        ["sys_location"]      = "1.3.6.1.2.1.1.6.0",
        ["hr_device_descr"]   = "1.3.6.1.2.1.25.3.2.1.3.1",
        ["serial"]            = "1.3.6.1.2.1.43.5.1.1.17.1",
        ["page_count"]        = "1.3.6.1.2.1.43.10.2.1.4.1.1",
        ["km_model"]          = "1.3.6.1.4.1.18334.1.1.1.1.6.2.1.0",
        ["km_firmware"]       = "1.3.6.1.4.1.18334.1.1.1.1.6.1.0",
    };

    public static readonly IReadOnlyDictionary<int, string> SupplyTypes = new Dictionary<int, string>
    {
        [1]  = "other",
        [2]  = "unknown",
        [3]  = "toner",
        [4]  = "waste toner",
        [5]  = "ink",
        [6]  = "ink cartridge",
        [7]  = "ink ribbon",
        [8]  = "waste ink",
        [9]  = "drum (OPC)",
        [10] = "developer",
        [11] = "fuser oil",
        [12] = "solid wax",
        [13] = "ribbon wax",
        [14] = "waste wax",
        [15] = "fuser",
        [16] = "corona wire",
        [17] = "fuser oil wick",
        [18] = "cleaner unit",
        [19] = "fuser cleaning pad",
        [20] = "transfer unit",
        [21] = "toner cartridge",
        [22] = "fuser oiler",
        [23] = "water",
        [24] = "waste water",
        [25] = "glue water additive",
        [26] = "waste paper",
        [27] = "binding supply",
        [28] = "banding supply",
        [29] = "stitching wire",
        [30] = "shrink wrap",
        [31] = "paper wrap",
        [32] = "staples",
        [33] = "inserts",
        [34] = "covers",
    };

    /// <summary>
    /// Codes 5, 6, 9 and 10 have no label, and SupplyClassifier falls back to an empty string or
    /// "units" for unlisted codes; code 19, percent, changes how it computes levels.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> SupplyUnits = new Dictionary<int, string>
    {
        [1]  = "other",
        [2]  = "unknown",
        [3]  = "1/10000 in",
        [4]  = "micrometers",
        [7]  = "impressions",
        [8]  = "sheets",
        [11] = "hours",
        [12] = "1/1000 oz",
        [13] = "1/10 g",
        [14] = "1/100 fl oz",
        [15] = "1/10 ml",
        [16] = "feet",
        [17] = "meters",
        [18] = "items",
        [19] = "percent",
    };

    /// <summary>
    /// Protocol names for SNMPv3 authentication in the first array and privacy in the second.
    /// </summary>
    public static readonly string[] AuthProtocols = { "MD5", "SHA", "SHA224", "SHA256", "SHA384", "SHA512" };
    public static readonly string[] PrivProtocols = { "DES", "AES", "AES128", "AES192", "AES256" };

    /// <summary>
    /// EMPTY and FULL rank 2, LOW and NEARLY FULL rank 1, and OK, UNKNOWN and any other text rank
    /// 0.
    /// </summary>
    public static int SeverityOf(string status) => status switch
    {
        Ok => 0,
        Empty or Full => 2,
        Low or NearlyFull => 1,
        _ => 0,
    };
}
