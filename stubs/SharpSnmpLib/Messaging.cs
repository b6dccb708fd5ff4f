// Stand-in for Lextm.SharpSnmpLib.Messaging (not served by the package registry here): SNMP
// v1/v2c/v3 messages over UDP (RFC 3416, RFC 3412, RFC 3414), written from the project's callers.
using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

public enum WalkMode
{
    Default,
    WithinSubtree,
}

/// <summary>Thrown when an agent answers with a non-zero error-status.</summary>
public sealed class ErrorException : Exception
{
    public ErrorException(string message) : base(message) { }
}

public interface ISnmpPdu
{
    SnmpType TypeCode { get; }
    Integer32 RequestId { get; }
    Integer32 ErrorStatus { get; }
    /// <summary>For GETBULK: max-repetitions.</summary>
    Integer32 ErrorIndex { get; }
    IList<Variable> Variables { get; }
}

internal sealed class SnmpPdu : ISnmpPdu
{
    public SnmpPdu(SnmpType type, int requestId, int errorStatus, int errorIndex, IList<Variable> variables)
    {
        TypeCode = type;
        RequestId = new Integer32(requestId);
        ErrorStatus = new Integer32(errorStatus);
        ErrorIndex = new Integer32(errorIndex);
        Variables = variables;
    }

    public SnmpType TypeCode { get; }
    public Integer32 RequestId { get; }
    public Integer32 ErrorStatus { get; }
    public Integer32 ErrorIndex { get; }
    public IList<Variable> Variables { get; }

    public byte[] ToBytes() => Ber.Tlv((byte)TypeCode, RequestId.ToBytes(), ErrorStatus.ToBytes(), ErrorIndex.ToBytes(),
        Ber.Tlv(0x30, Variables.Select(v => Ber.Tlv(0x30, v.Id.ToBytes(), v.Data.ToBytes())).ToArray()));

    public static SnmpPdu Parse(BerNode n)
    {
        var c = n.Children();
        if (c.Count != 4 || c[3].Tag != 0x30) throw new FormatException("bad PDU");
        var vars = c[3].Children().Select(vb =>
        {
            var pair = vb.Children();
            if (pair.Count != 2 || pair[0].Tag != 0x06) throw new FormatException("bad variable binding");
            return new Variable((ObjectIdentifier)Ber.Decode(pair[0]), Ber.Decode(pair[1]));
        }).ToList();
        return new SnmpPdu((SnmpType)n.Tag, (int)c[0].ToInt64(), (int)c[1].ToInt64(), (int)c[2].ToInt64(), vars);
    }
}

public interface ISnmpMessage
{
    VersionCode Version { get; }
    ISnmpPdu Pdu();
    byte[] ToBytes();
}

/// <summary>Any SNMP message: a community (v1/v2c) or USM security header (v3) around one PDU.</summary>
public abstract class SnmpMessage : ISnmpMessage
{
    private byte[]? _bytes;
    private readonly SnmpPdu _pdu;

    // v1/v2c
    internal SnmpMessage(VersionCode version, OctetString community, SnmpPdu pdu)
    {
        Version = version;
        Community = community;
        _pdu = pdu;
    }

    // v3: engine data comes from the discovery report (its time advanced by the seconds since).
    internal SnmpMessage(int messageId, OctetString user, OctetString context, SnmpPdu pdu,
        IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage? report)
    {
        Version = VersionCode.V3;
        MessageId = messageId;
        UserName = user;
        ContextName = context;
        _pdu = pdu;
        Privacy = privacy;
        MaxMessageSize = maxMessageSize;
        if (report is SnmpMessage r)
        {
            EngineId = r.EngineId;
            EngineBoots = r.EngineBoots;
            EngineTime = r.EngineTime + (int)(DateTime.UtcNow - r.ReceivedAt).TotalSeconds;
        }
        Flags = (byte)(0x04 | (privacy.AuthenticationProvider.DigestLength > 0 ? 0x01 : 0) | (privacy.Encrypts ? 0x02 : 0));
    }

    public VersionCode Version { get; }
    public OctetString Community { get; } = new("");
    public int MessageId { get; private set; }
    public int MaxMessageSize { get; private set; }
    internal byte Flags { get; private set; }
    public OctetString UserName { get; private set; } = new("");
    public OctetString ContextName { get; private set; } = new("");
    public byte[] EngineId { get; private set; } = Array.Empty<byte>();
    public int EngineBoots { get; private set; }
    public int EngineTime { get; private set; }
    internal IPrivacyProvider? Privacy { get; }
    internal DateTime ReceivedAt { get; private set; } = DateTime.UtcNow;

    public ISnmpPdu Pdu() => _pdu;

    public byte[] ToBytes() => _bytes ??= Encode();

    private byte[] Encode()
    {
        if (Version != VersionCode.V3)
            return Ber.Tlv(0x30, Ber.Integer((int)Version), Community.ToBytes(), _pdu.ToBytes());

        var auth = Privacy!.AuthenticationProvider;
        var scoped = Ber.Tlv(0x30, new OctetString(EngineId).ToBytes(), ContextName.ToBytes(), _pdu.ToBytes());
        var (data, privParams) = Privacy.Encrypt(scoped, EngineId, EngineBoots, EngineTime);
        var msgData = Privacy.Encrypts ? new OctetString(data).ToBytes() : data;
        var global = Ber.Tlv(0x30, Ber.Integer(MessageId), Ber.Integer(MaxMessageSize), Ber.Tlv(0x04, new[] { Flags }), Ber.Integer(3));
        var beforeAuth = new[] { new OctetString(EngineId).ToBytes(), Ber.Integer(EngineBoots), Ber.Integer(EngineTime), UserName.ToBytes() }
            .SelectMany(b => b).ToArray();
        var authTlv = Ber.Tlv(0x04, new byte[auth.DigestLength]);
        var privTlv = new OctetString(privParams).ToBytes();
        var usm = Ber.Tlv(0x30, beforeAuth, authTlv, privTlv);
        var secParams = Ber.Tlv(0x04, usm);
        var body = new[] { Ber.Integer(3), global, secParams, msgData }.SelectMany(b => b).ToArray();
        var message = Ber.Tlv(0x30, body);
        if (auth.DigestLength > 0)
        {
            // The HMAC is computed over the whole message with zeros where it then goes.
            var usmStart = message.Length - body.Length + Ber.Integer(3).Length + global.Length + (secParams.Length - usm.Length);
            var offset = usmStart + (usm.Length - beforeAuth.Length - authTlv.Length - privTlv.Length) + beforeAuth.Length + 2;
            Array.Copy(auth.ComputeHash(message, EngineId), 0, message, offset, auth.DigestLength);
        }
        return message;
    }

    /// <summary>Decodes one datagram; v3 messages are checked and decrypted with the user's provider from the registry.</summary>
    internal static SnmpMessage Parse(byte[] datagram, UserRegistry registry)
    {
        var pos = 0;
        var top = Ber.Read(datagram, ref pos, datagram.Length);
        if (top.Tag != 0x30) throw new FormatException("not an SNMP message");
        var parts = top.Children();
        if (parts.Count < 3 || parts[0].Tag != 0x02) throw new FormatException("bad SNMP message header");
        var version = (VersionCode)parts[0].ToInt64();
        if (version != VersionCode.V3)
        {
            var pdu = SnmpPdu.Parse(parts[2]);
            var community = (OctetString)Ber.Decode(parts[1]);
            return pdu.TypeCode == SnmpType.ReportPdu ? new ReportMessage(version, community, pdu) : new ResponseMessage(version, community, pdu);
        }

        if (parts.Count != 4) throw new FormatException("bad SNMPv3 message");
        var global = parts[1].Children();
        var flags = global[2].Content.FirstOrDefault();
        var usmNode = parts[2].Children().Single();
        var usm = usmNode.Children();
        var engineId = usm[0].Content;
        var boots = (int)usm[1].ToInt64();
        var time = (int)usm[2].ToInt64();
        var user = new OctetString(usm[3].Content);
        IPrivacyProvider? privacy = null;
        if ((flags & 0x03) != 0 && !registry.TryFind(user, out privacy))
            throw new ErrorException($"unknown security name {user} in response");
        if ((flags & 0x01) != 0)
        {
            var copy = (byte[])datagram.Clone();
            Array.Clear(copy, usm[4].Start, usm[4].Length);
            var expected = privacy!.AuthenticationProvider.ComputeHash(copy, engineId);
            if (!expected.SequenceEqual(usm[4].Content))
                throw new ErrorException("authentication failure: WrongDigest in response");
        }

        BerNode scoped;
        if ((flags & 0x02) != 0)
        {
            try
            {
                var plain = privacy!.Decrypt(parts[3].Content, usm[5].Content, engineId, boots, time);
                var p = 0;
                scoped = Ber.Read(plain, ref p, plain.Length);
                if (scoped.Tag != 0x30) throw new FormatException("not a scoped PDU");
            }
            catch (Exception ex) when (ex is not DecryptionException)
            {
                throw new DecryptionException("could not decrypt the response: " + ex.Message);
            }
        }
        else scoped = parts[3];

        var sc = scoped.Children();
        var pdu3 = SnmpPdu.Parse(sc[2]);
        SnmpMessage message = pdu3.TypeCode == SnmpType.ReportPdu
            ? new ReportMessage(VersionCode.V3, new OctetString(""), pdu3)
            : new ResponseMessage(VersionCode.V3, new OctetString(""), pdu3);
        message.MessageId = (int)global[0].ToInt64();
        message.MaxMessageSize = (int)global[1].ToInt64();
        message.Flags = flags;
        message.EngineId = engineId;
        message.EngineBoots = boots;
        message.EngineTime = time;
        message.UserName = user;
        message.ContextName = (OctetString)Ber.Decode(sc[1]);
        message._bytes = datagram;
        return message;
    }
}

public sealed class GetRequestMessage : SnmpMessage
{
    public GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        : base(version, community, new SnmpPdu(SnmpType.GetRequestPdu, requestId, 0, 0, variables)) { }

    public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
        IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage? report)
        : base(messageId, userName, contextName, new SnmpPdu(SnmpType.GetRequestPdu, requestId, 0, 0, variables), privacy, maxMessageSize, report) { }
}

public sealed class GetNextRequestMessage : SnmpMessage
{
    public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        : base(version, community, new SnmpPdu(SnmpType.GetNextRequestPdu, requestId, 0, 0, variables)) { }

    public GetNextRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
        IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage? report)
        : base(messageId, userName, contextName, new SnmpPdu(SnmpType.GetNextRequestPdu, requestId, 0, 0, variables), privacy, maxMessageSize, report) { }
}

public sealed class GetBulkRequestMessage : SnmpMessage
{
    public GetBulkRequestMessage(int requestId, VersionCode version, OctetString community, int nonRepeaters, int maxRepetitions,
        IList<Variable> variables)
        : base(version == VersionCode.V1 ? throw new ArgumentException("GETBULK needs SNMP v2c or v3") : version, community,
            new SnmpPdu(SnmpType.GetBulkRequestPdu, requestId, nonRepeaters, maxRepetitions, variables)) { }

    public GetBulkRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
        int nonRepeaters, int maxRepetitions, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage? report)
        : base(messageId, userName, contextName, new SnmpPdu(SnmpType.GetBulkRequestPdu, requestId, nonRepeaters, maxRepetitions, variables),
            privacy, maxMessageSize, report) { }
}

public sealed class ResponseMessage : SnmpMessage
{
    internal ResponseMessage(VersionCode version, OctetString community, SnmpPdu pdu) : base(version, community, pdu) { }
}

/// <summary>A REPORT PDU: SNMPv3 discovery answers and USM errors.</summary>
public sealed class ReportMessage : SnmpMessage
{
    internal ReportMessage(VersionCode version, OctetString community, SnmpPdu pdu) : base(version, community, pdu) { }
}

/// <summary>SNMPv3 users known to a parser, with their security providers.</summary>
public sealed class UserRegistry
{
    private readonly Dictionary<string, IPrivacyProvider> _users = new(StringComparer.Ordinal);

    internal void Add(OctetString user, IPrivacyProvider privacy) => _users[Convert.ToBase64String(user.GetRaw())] = privacy;

    internal bool TryFind(OctetString user, out IPrivacyProvider? privacy)
    {
        var found = _users.TryGetValue(Convert.ToBase64String(user.GetRaw()), out var p);
        privacy = p;
        return found;
    }
}

/// <summary>
/// ParseMessages here decodes only the first message at the start of the buffer and ignores any
/// bytes after it. The library keeps parsing until the buffer is used up and returns every message
/// it finds.
/// </summary>
public static class MessageFactory
{
    /// <summary>Decodes the SNMP message a datagram holds (one per datagram).</summary>
    public static IList<ISnmpMessage> ParseMessages(byte[] buffer, UserRegistry registry) =>
        new List<ISnmpMessage> { SnmpMessage.Parse(buffer, registry) };
}

/// <summary>SNMPv3 engine discovery (RFC 3414 4): an empty, unauthenticated, reportable GET.</summary>
public sealed class Discovery
{
    private readonly SnmpType _type;
    internal Discovery(SnmpType type) => _type = type;

    public ReportMessage GetResponse(int timeout, IPEndPoint receiver)
    {
        // This stub always sends a GET, whatever type GetNextDiscovery was given, because the
        // stored type is not read. The library's discovery builds a request of the type it was
        // created with.
        var request = new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId, new OctetString(""),
            new OctetString(""), new List<Variable>(), new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance),
            Messenger.MaxMessageSize, null);
        return request.GetResponse(timeout, receiver) as ReportMessage
            ?? throw new ErrorException("SNMPv3 discovery: the agent did not answer with a report");
    }
}

public static class SnmpMessageExtension
{
    public static IList<Variable> Variables(this ISnmpMessage message) => message.Pdu().Variables;

    /// <summary>Sends the request over UDP and waits for the answer with the same id; System.TimeoutException when none comes in time.</summary>
    public static ISnmpMessage GetResponse(this ISnmpMessage request, int timeout, IPEndPoint receiver)
    {
        var registry = new UserRegistry();
        if (request is SnmpMessage { Privacy: { } privacy } m) registry.Add(m.UserName, privacy);
        var bytes = request.ToBytes();
        var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
        using var udp = new UdpClient(receiver.AddressFamily);
        udp.Connect(receiver);
        udp.Send(bytes, bytes.Length);
        while (true)
        {
            var left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            // This stub throws System.TimeoutException. The library throws its own
            // Lextm.SharpSnmpLib.Messaging.TimeoutException, so a catch written for one type does
            // not catch the other.
            if (left <= 0) throw new TimeoutException($"no SNMP response from {receiver} within {timeout} ms");
            udp.Client.ReceiveTimeout = left;
            byte[] datagram;
            IPEndPoint? remote = null;
            try { datagram = udp.Receive(ref remote); }
            catch (SocketException ex) when (ex.SocketErrorCode is SocketError.TimedOut or SocketError.WouldBlock)
            {
                throw new TimeoutException($"no SNMP response from {receiver} within {timeout} ms");
            }
            var response = SnmpMessage.Parse(datagram, registry);
            var matches = request.Version == VersionCode.V3
                ? response.MessageId == ((SnmpMessage)request).MessageId
                : response.Pdu().RequestId.ToInt32() == request.Pdu().RequestId.ToInt32();
            if (matches) return response;
        }
    }
}

public static class Messenger
{
    private static int _requestId = new Random().Next(1, int.MaxValue / 2);
    private static int _messageId = new Random().Next(1, int.MaxValue / 2);

    public static int NextRequestId => Interlocked.Increment(ref _requestId);
    public static int NextMessageId => Interlocked.Increment(ref _messageId);
    public static int MaxMessageSize => 65507;

    // usmStats counters (RFC 3414) an agent names in its REPORT PDUs.
    public static ObjectIdentifier UnsupportedSecurityLevel { get; } = new("1.3.6.1.6.3.15.1.1.1.0");
    public static ObjectIdentifier NotInTimeWindow { get; } = new("1.3.6.1.6.3.15.1.1.2.0");
    public static ObjectIdentifier UnknownSecurityName { get; } = new("1.3.6.1.6.3.15.1.1.3.0");
    public static ObjectIdentifier UnknownEngineId { get; } = new("1.3.6.1.6.3.15.1.1.4.0");
    public static ObjectIdentifier AuthenticationFailure { get; } = new("1.3.6.1.6.3.15.1.1.5.0");
    public static ObjectIdentifier DecryptionError { get; } = new("1.3.6.1.6.3.15.1.1.6.0");

    public static Discovery GetNextDiscovery(SnmpType type) => new(type);

    /// <summary>GETNEXT walk below <paramref name="table"/>; returns the number of rows found.</summary>
    public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table,
        IList<Variable> list, int timeout, WalkMode mode)
    {
        // The mode argument is not read here or in BulkWalk, so every walk stops at the first
        // variable outside table. The library uses WalkMode to decide where a walk stops.
        var cursor = table;
        while (true)
        {
            var response = new GetNextRequestMessage(NextRequestId, version, community, new List<Variable> { new(cursor) })
                .GetResponse(timeout, endpoint);
            var pdu = response.Pdu();
            // SNMPv1 agents end a walk with noSuchName.
            if (version == VersionCode.V1 && pdu.ErrorStatus.ToInt32() == (int)ErrorCode.NoSuchName) break;
            ThrowOnError(pdu);
            if (!AddWithin(table, pdu.Variables.Take(1), list, ref cursor)) break;
        }
        return list.Count;
    }

    /// <summary>GETBULK walk below <paramref name="table"/> (v2c community or v3 user); returns the number of rows found.</summary>
    public static int BulkWalk(VersionCode version, IPEndPoint endpoint, OctetString community, OctetString contextName,
        ObjectIdentifier table, IList<Variable> list, int timeout, int maxRepetitions, WalkMode mode,
        IPrivacyProvider? privacy, ISnmpMessage? report)
    {
        var cursor = table;
        while (true)
        {
            var vars = new List<Variable> { new(cursor) };
            ISnmpMessage request = version == VersionCode.V3
                ? new GetBulkRequestMessage(version, NextMessageId, NextRequestId, community, contextName, 0, maxRepetitions, vars,
                    privacy!, MaxMessageSize, report)
                : new GetBulkRequestMessage(NextRequestId, version, community, 0, maxRepetitions, vars);
            var pdu = request.GetResponse(timeout, endpoint).Pdu();
            ThrowOnError(pdu);
            if (!AddWithin(table, pdu.Variables, list, ref cursor)) break;
        }
        return list.Count;
    }

    private static void ThrowOnError(ISnmpPdu pdu)
    {
        var status = pdu.ErrorStatus.ToInt32();
        if (pdu.TypeCode == SnmpType.ReportPdu)
            throw new ErrorException("report: " + string.Join(", ", pdu.Variables.Select(v => v.Id)));
        if (status != 0)
            throw new ErrorException($"error in response: {(ErrorCode)status} (index {pdu.ErrorIndex.ToInt32()})");
    }

    /// <summary>Adds the variables still inside the subtree; false once the walk has left it.</summary>
    private static bool AddWithin(ObjectIdentifier table, IEnumerable<Variable> variables, IList<Variable> list, ref ObjectIdentifier cursor)
    {
        var prefix = table + ".";
        var any = false;
        foreach (var v in variables)
        {
            if (v.Data is EndOfMibView or NoSuchObject or NoSuchInstance) return false;
            if (!v.Id.ToString().StartsWith(prefix, StringComparison.Ordinal) || v.Id <= cursor) return false;
            list.Add(v);
            cursor = v.Id;
            any = true;
        }
        return any;
    }
}
