namespace BraveNex.Core.Snmp;

/// <summary>An SNMP query failed; the message is either a code ("timeout", "tooBig", "malformed…") or text for the user.</summary>
public sealed class SnmpQueryException : Exception
{
    public SnmpQueryException(string message) : base(message) { }
}
