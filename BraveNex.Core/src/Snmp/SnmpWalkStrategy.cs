/*
 * Names SNMP walk strategies as string labels; the two bulk labels append repetition counts taken
 * from SnmpWalkPolicy, formatted with invariant culture.
 */
using System.Globalization;

namespace BraveNex.Core.Snmp;

/// <summary>
/// Strategy labels for SNMP walking.
/// </summary>
public static class SnmpWalkStrategy
{
    public const string GetNext = "getnext";
    public const string GetNextV1 = "getnext-v1";
    /// <summary>
    /// These are static readonly, not const, because the label is built at run time.
    /// </summary>
    public static readonly string GetBulkDefault = "getbulk-" + SnmpWalkPolicy.DefaultMaxRepetitions.ToString(CultureInfo.InvariantCulture);
    public static readonly string GetBulkFallback = "getbulk-" + SnmpWalkPolicy.FallbackMaxRepetitions.ToString(CultureInfo.InvariantCulture);
}
