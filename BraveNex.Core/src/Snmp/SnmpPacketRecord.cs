/*
 * Holds one entry of an SNMP packet trace. Init-only properties fix each entry once it is built.
 * Timestamp takes the local time at construction unless the creator sets it.
 */
namespace BraveNex.Core.Snmp;

/// <summary>One SNMP packet sent or received (or the absence of one), as SnmpPacketLog records it.</summary>
public sealed class SnmpPacketRecord
{
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;
    public string Direction { get; init; } = "";
    public string PduType { get; init; } = "";
    public int RequestId { get; init; }
    public int? MaxRepetitions { get; init; }
    public int? ErrorStatus { get; init; }
    public string? ErrorName { get; init; }
    public int ElapsedMs { get; init; }
    public int? ByteLength { get; init; }
    public byte[]? Bytes { get; init; }
    public string Outcome { get; init; } = "";
    public string? Note { get; init; }
    public List<string> Oids { get; init; } = new();
    public List<string> Varbinds { get; init; } = new();
}
