/*
 * Holds SNMP walk max-repetitions values: a default of 5 and a fallback of 2.
 */
namespace BraveNex.Core.Snmp;

public static class SnmpWalkPolicy
{
    public const int DefaultMaxRepetitions = 5;
    public const int FallbackMaxRepetitions = 2;
}
