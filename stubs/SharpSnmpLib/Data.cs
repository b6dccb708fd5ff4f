// Stand-in for Lextm.SharpSnmpLib (not served by the package registry here): the SNMP data types
// the project uses, with their BER encoding. Written from the project's callers and RFC 2578/3416.
using System.Globalization;
using System.Text;

namespace Lextm.SharpSnmpLib;

/// <summary>BER tag of every SNMP value and PDU.</summary>
public enum SnmpType
{
    Integer32 = 0x02,
    OctetString = 0x04,
    Null = 0x05,
    ObjectIdentifier = 0x06,
    Sequence = 0x30,
    IPAddress = 0x40,
    Counter32 = 0x41,
    Gauge32 = 0x42,
    TimeTicks = 0x43,
    Opaque = 0x44,
    Counter64 = 0x46,
    NoSuchObject = 0x80,
    NoSuchInstance = 0x81,
    EndOfMibView = 0x82,
    GetRequestPdu = 0xA0,
    GetNextRequestPdu = 0xA1,
    ResponsePdu = 0xA2,
    SetRequestPdu = 0xA3,
    TrapV1Pdu = 0xA4,
    GetBulkRequestPdu = 0xA5,
    InformRequestPdu = 0xA6,
    TrapV2Pdu = 0xA7,
    ReportPdu = 0xA8,
}

public enum VersionCode
{
    V1 = 0,
    V2 = 1,
    V3 = 3,
}

/// <summary>SNMP error-status values (RFC 3416).</summary>
public enum ErrorCode
{
    NoError = 0,
    TooBig = 1,
    NoSuchName = 2,
    BadValue = 3,
    ReadOnly = 4,
    GenError = 5,
    NoAccess = 6,
    WrongType = 7,
    WrongLength = 8,
    WrongEncoding = 9,
    WrongValue = 10,
    NoCreation = 11,
    InconsistentValue = 12,
    ResourceUnavailable = 13,
    CommitFailed = 14,
    UndoFailed = 15,
    AuthorizationError = 16,
    NotWritable = 17,
    InconsistentName = 18,
}

public interface ISnmpData
{
    SnmpType TypeCode { get; }
    byte[] ToBytes();
}

public sealed class Integer32 : ISnmpData
{
    private readonly int _value;
    public Integer32(int value) => _value = value;
    public SnmpType TypeCode => SnmpType.Integer32;
    public int ToInt32() => _value;
    public byte[] ToBytes() => Ber.Tlv(0x02, Ber.SignedContent(_value));
    public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
}

public sealed class OctetString : ISnmpData
{
    private readonly byte[] _raw;
    public OctetString(string text) => _raw = Encoding.UTF8.GetBytes(text ?? "");
    public OctetString(byte[] raw) => _raw = raw;
    public SnmpType TypeCode => SnmpType.OctetString;
    public byte[] GetRaw() => _raw;
    public byte[] ToBytes() => Ber.Tlv(0x04, _raw);

    /// <summary>Text when the bytes are printable, otherwise hex.</summary>
    public override string ToString()
    {
        // This stub decodes the bytes as UTF-8. It switches to space-separated hex when the
        // decoded text holds U+FFFD or a control character other than CR, LF, tab or NUL. The
        // library's OctetString.ToString returns the decoded text as it is and offers hex through
        // ToHexString.
        var text = Encoding.UTF8.GetString(_raw);
        return text.Any(c => c == '\uFFFD' || (char.IsControl(c) && c is not ('\r' or '\n' or '\t' or '\0')))
            ? BitConverter.ToString(_raw).Replace('-', ' ')
            : text;
    }
}

public sealed class Null : ISnmpData
{
    public SnmpType TypeCode => SnmpType.Null;
    public byte[] ToBytes() => Ber.Tlv(0x05, Array.Empty<byte>());
    public override string ToString() => "Null";
}

public sealed class ObjectIdentifier : ISnmpData, IComparable<ObjectIdentifier>
{
    private readonly uint[] _ids;

    public ObjectIdentifier(string dotted)
    {
        _ids = dotted.Trim().TrimStart('.').Split('.')
            .Select(p => uint.Parse(p, NumberStyles.None, CultureInfo.InvariantCulture)).ToArray();
        if (_ids.Length < 2) throw new ArgumentException($"'{dotted}' is not an object identifier");
    }

    public ObjectIdentifier(uint[] ids) => _ids = ids;

    public SnmpType TypeCode => SnmpType.ObjectIdentifier;
    public uint[] ToNumerical() => (uint[])_ids.Clone();

    public byte[] ToBytes()
    {
        var body = new List<byte>();
        Ber.AppendBase128(body, _ids[0] * 40 + _ids[1]);
        for (var i = 2; i < _ids.Length; i++) Ber.AppendBase128(body, _ids[i]);
        return Ber.Tlv(0x06, body.ToArray());
    }

    public override string ToString() => string.Join(".", _ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));

    public int CompareTo(ObjectIdentifier? other)
    {
        if (other is null) return 1;
        for (var i = 0; i < Math.Min(_ids.Length, other._ids.Length); i++)
            if (_ids[i] != other._ids[i]) return _ids[i].CompareTo(other._ids[i]);
        return _ids.Length.CompareTo(other._ids.Length);
    }

    public override bool Equals(object? obj) => obj is ObjectIdentifier o && CompareTo(o) == 0;
    public override int GetHashCode() => ToString().GetHashCode();
    public static bool operator ==(ObjectIdentifier? a, ObjectIdentifier? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ObjectIdentifier? a, ObjectIdentifier? b) => !(a == b);
    public static bool operator <(ObjectIdentifier a, ObjectIdentifier b) => a.CompareTo(b) < 0;
    public static bool operator >(ObjectIdentifier a, ObjectIdentifier b) => a.CompareTo(b) > 0;
    public static bool operator <=(ObjectIdentifier a, ObjectIdentifier b) => a.CompareTo(b) <= 0;
    public static bool operator >=(ObjectIdentifier a, ObjectIdentifier b) => a.CompareTo(b) >= 0;
}

public sealed class IP : ISnmpData
{
    private readonly byte[] _raw;
    public IP(byte[] raw) => _raw = raw;
    public SnmpType TypeCode => SnmpType.IPAddress;
    public byte[] ToBytes() => Ber.Tlv(0x40, _raw);
    public override string ToString() => string.Join(".", _raw.Select(b => b.ToString(CultureInfo.InvariantCulture)));
}

/// <summary>Counter32, Gauge32 and TimeTicks: unsigned 32-bit values under different tags.</summary>
public abstract class Unsigned32 : ISnmpData
{
    private readonly uint _value;
    protected Unsigned32(uint value) => _value = value;
    public abstract SnmpType TypeCode { get; }
    public uint ToUInt32() => _value;
    public byte[] ToBytes() => Ber.Tlv((byte)TypeCode, Ber.UnsignedContent(_value));
    public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
}

public sealed class Counter32 : Unsigned32
{
    public Counter32(uint value) : base(value) { }
    public override SnmpType TypeCode => SnmpType.Counter32;
}

public sealed class Gauge32 : Unsigned32
{
    public Gauge32(uint value) : base(value) { }
    public override SnmpType TypeCode => SnmpType.Gauge32;
}

public sealed class TimeTicks : Unsigned32
{
    public TimeTicks(uint value) : base(value) { }
    public override SnmpType TypeCode => SnmpType.TimeTicks;
}

public sealed class Counter64 : ISnmpData
{
    private readonly ulong _value;
    public Counter64(ulong value) => _value = value;
    public SnmpType TypeCode => SnmpType.Counter64;
    public ulong ToUInt64() => _value;
    public byte[] ToBytes() => Ber.Tlv(0x46, Ber.UnsignedContent(_value));
    public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
}

public sealed class Opaque : ISnmpData
{
    private readonly byte[] _raw;
    public Opaque(byte[] raw) => _raw = raw;
    public SnmpType TypeCode => SnmpType.Opaque;
    public byte[] ToBytes() => Ber.Tlv(0x44, _raw);
    public override string ToString() => BitConverter.ToString(_raw).Replace('-', ' ');
}

public sealed class NoSuchObject : ISnmpData
{
    public SnmpType TypeCode => SnmpType.NoSuchObject;
    public byte[] ToBytes() => Ber.Tlv(0x80, Array.Empty<byte>());
    public override string ToString() => "noSuchObject";
}

public sealed class NoSuchInstance : ISnmpData
{
    public SnmpType TypeCode => SnmpType.NoSuchInstance;
    public byte[] ToBytes() => Ber.Tlv(0x81, Array.Empty<byte>());
    public override string ToString() => "noSuchInstance";
}

public sealed class EndOfMibView : ISnmpData
{
    public SnmpType TypeCode => SnmpType.EndOfMibView;
    public byte[] ToBytes() => Ber.Tlv(0x82, Array.Empty<byte>());
    public override string ToString() => "endOfMibView";
}

/// <summary>One variable binding: an OID and its value (Null in requests).</summary>
public sealed class Variable
{
    public Variable(ObjectIdentifier id, ISnmpData? data = null)
    {
        Id = id;
        Data = data ?? new Null();
    }

    public ObjectIdentifier Id { get; }
    public ISnmpData Data { get; }
    public override string ToString() => $"{Id} = {Data}";
}
