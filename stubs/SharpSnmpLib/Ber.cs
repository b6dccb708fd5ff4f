// Stand-in for Lextm.SharpSnmpLib: BER (X.690) encoding and decoding of SNMP messages.
namespace Lextm.SharpSnmpLib;

/// <summary>One decoded TLV: its tag and where its content lies in the buffer.</summary>
internal readonly struct BerNode
{
    public BerNode(byte[] buffer, byte tag, int start, int length)
    {
        Buffer = buffer;
        Tag = tag;
        Start = start;
        Length = length;
    }

    public byte[] Buffer { get; }
    public byte Tag { get; }
    public int Start { get; }
    public int Length { get; }
    public int End => Start + Length;
    public byte[] Content => Buffer.Skip(Start).Take(Length).ToArray();

    /// <summary>The TLVs inside a constructed value, in order.</summary>
    public List<BerNode> Children()
    {
        var list = new List<BerNode>();
        var pos = Start;
        while (pos < End) list.Add(Ber.Read(Buffer, ref pos, End));
        return list;
    }

    public long ToInt64()
    {
        if (Length == 0 || Length > 9) throw new FormatException($"bad integer length {Length}");
        long v = (Buffer[Start] & 0x80) != 0 && Tag == 0x02 ? -1 : 0;
        for (var i = 0; i < Length; i++) v = (v << 8) | Buffer[Start + i];
        return v;
    }
}

internal static class Ber
{
    public static BerNode Read(byte[] buffer, ref int pos, int end)
    {
        if (pos + 2 > end) throw new FormatException("truncated BER value");
        var tag = buffer[pos++];
        int length = buffer[pos++];
        if ((length & 0x80) != 0)
        {
            var count = length & 0x7F;
            if (count == 0 || count > 4 || pos + count > end) throw new FormatException("bad BER length");
            length = 0;
            for (var i = 0; i < count; i++) length = (length << 8) | buffer[pos++];
        }
        if (length < 0 || pos + length > end) throw new FormatException("BER length runs past the datagram");
        var node = new BerNode(buffer, tag, pos, length);
        pos += length;
        return node;
    }

    public static byte[] Header(byte tag, int length)
    {
        if (length < 0x80) return new[] { tag, (byte)length };
        var bytes = new List<byte>();
        for (var l = length; l > 0; l >>= 8) bytes.Insert(0, (byte)l);
        bytes.Insert(0, (byte)(0x80 | bytes.Count));
        bytes.Insert(0, tag);
        return bytes.ToArray();
    }

    public static byte[] Tlv(byte tag, byte[] content) => Header(tag, content.Length).Concat(content).ToArray();

    public static byte[] Tlv(byte tag, params byte[][] parts) => Tlv(tag, parts.SelectMany(p => p).ToArray());

    public static byte[] SignedContent(long value)
    {
        var bytes = new List<byte>();
        do
        {
            bytes.Insert(0, (byte)value);
            value >>= 8;
        } while (!(value == 0 && (bytes[0] & 0x80) == 0) && !(value == -1 && (bytes[0] & 0x80) != 0));
        return bytes.ToArray();
    }

    public static byte[] UnsignedContent(ulong value)
    {
        var bytes = new List<byte>();
        do
        {
            bytes.Insert(0, (byte)value);
            value >>= 8;
        } while (value != 0);
        if ((bytes[0] & 0x80) != 0) bytes.Insert(0, 0);
        return bytes.ToArray();
    }

    public static byte[] Integer(long value) => Tlv(0x02, SignedContent(value));

    public static void AppendBase128(List<byte> body, uint value)
    {
        var start = body.Count;
        body.Add((byte)(value & 0x7F));
        for (value >>= 7; value > 0; value >>= 7) body.Insert(start, (byte)(0x80 | (value & 0x7F)));
    }

    /// <summary>Decodes one SNMP value.</summary>
    public static ISnmpData Decode(BerNode n)
    {
        switch (n.Tag)
        {
            case 0x02: return new Integer32((int)n.ToInt64());
            case 0x04: return new OctetString(n.Content);
            case 0x05: return new Null();
            case 0x06: return new ObjectIdentifier(DecodeOid(n));
            case 0x40: return new IP(n.Content);
            case 0x41: return new Counter32((uint)n.ToInt64());
            case 0x42: return new Gauge32((uint)n.ToInt64());
            case 0x43: return new TimeTicks((uint)n.ToInt64());
            case 0x44: return new Opaque(n.Content);
            case 0x46:
            {
                ulong v = 0;
                for (var i = 0; i < n.Length; i++) v = (v << 8) | n.Buffer[n.Start + i];
                return new Counter64(v);
            }
            case 0x80: return new NoSuchObject();
            case 0x81: return new NoSuchInstance();
            case 0x82: return new EndOfMibView();
            default: throw new FormatException($"unknown SNMP value type 0x{n.Tag:X2}");
        }
    }

    private static uint[] DecodeOid(BerNode n)
    {
        if (n.Length == 0) throw new FormatException("empty object identifier");
        var ids = new List<uint>();
        uint value = 0;
        for (var i = n.Start; i < n.End; i++)
        {
            value = (value << 7) | (uint)(n.Buffer[i] & 0x7F);
            if ((n.Buffer[i] & 0x80) != 0) continue;
            if (ids.Count == 0)
            {
                var first = Math.Min(value / 40, 2);
                ids.Add(first);
                ids.Add(value - first * 40);
            }
            else ids.Add(value);
            value = 0;
        }
        return ids.ToArray();
    }
}
