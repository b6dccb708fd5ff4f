using System.Globalization;
using System.Text;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace BraveNex.Core.Snmp;

/// <summary>
/// Append-only transcript of the SNMP requests and responses one device required.
/// </summary>
public sealed class SnmpPacketLog
{
    private readonly List<SnmpPacketRecord> _records = new List<SnmpPacketRecord>();
    private readonly object _lock = new object();

    /// <summary>
    /// A copy of every recorded packet, in order.
    /// </summary>
    public IReadOnlyList<SnmpPacketRecord> Records { get { lock (_lock) { return _records.ToList(); } } }

    /// <summary>
    /// The request that ended the walk, when there is one.
    /// </summary>
    public string? FailedRequest { get; set; }

    /// <summary>
    /// Why the walk had to stop, in plain words.
    /// </summary>
    public string? FailureReason { get; set; }

    /// <summary>
    /// Records one packet. Safe to call from the receive thread.
    /// </summary>
    public void Add(SnmpPacketRecord record)
    {
        lock (_lock) { _records.Add(record); }
    }

    /// <summary>
    /// Records the request that failed and why.
    /// </summary>
    public void MarkFailure(string request, string reason)
    {
        // A later call overwrites the earlier request and reason, so only the last failure is
        // kept.
        FailedRequest = request;
        FailureReason = reason;
    }

    /// <summary>
    /// Renders the log as plain text: every packet with its decoded fields and hex dump,
    /// followed by a summary.
    /// </summary>
    public string Format()
    {
        var sb = new StringBuilder();
        sb.AppendLine("BraveNex SNMP packet log");
        sb.AppendLine("Times are local to the machine that ran the query.");
        sb.AppendLine();

        // Iterates a snapshot, so packets added while formatting are left out rather than breaking
        // the loop.
        foreach (var record in Records)
        {
            AppendRecord(sb, record);
        }

        sb.AppendLine("----- summary -----");
        // The summary keys on the request alone; a reason recorded with an empty request reports
        // no failure.
        if (!string.IsNullOrEmpty(FailedRequest))
        {
            sb.AppendLine("FAILED: " + FailedRequest + " — " + FailureReason);
        }
        else
        {
            sb.AppendLine("No hard failure recorded. See the transcript above for timeouts that were retried or fell back.");
        }

        return sb.ToString();
    }

    private static void AppendRecord(StringBuilder sb, SnmpPacketRecord r)
    {
        // The offset is included so local times from different machines can still be compared.
        sb.Append(r.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture));
        sb.Append("  ").Append(r.Direction.ToUpperInvariant());
        sb.Append("  ").Append(r.PduType);
        sb.Append("  request-id=").Append(r.RequestId);
        if (r.MaxRepetitions.HasValue)
        {
            sb.Append("  max-repetitions=").Append(r.MaxRepetitions.Value);
        }

        if (r.ErrorStatus.HasValue)
        {
            sb.Append("  error-status=").Append(r.ErrorStatus.Value).Append(" (").Append(r.ErrorName).Append(')');
        }

        sb.Append("  elapsed-ms=").Append(r.ElapsedMs);
        // Shows "-" when the raw bytes were not captured.
        sb.Append("  bytes=").Append(r.ByteLength?.ToString(CultureInfo.InvariantCulture) ?? "-");
        sb.Append("  outcome=").Append(r.Outcome);
        sb.AppendLine();

        if (r.Oids.Count > 0)
        {
            sb.AppendLine("  OIDs: " + string.Join(", ", r.Oids));
        }

        if (r.Varbinds.Count > 0)
        {
            sb.AppendLine("  varbinds:");
            foreach (var line in r.Varbinds)
            {
                sb.Append("    ").AppendLine(line);
            }
        }

        if (!string.IsNullOrEmpty(r.Note))
        {
            sb.Append("  note: ").AppendLine(r.Note);
        }

        sb.AppendLine("  hex:");
        // Normalising line endings before splitting puts each dump row on its own indented line on
        // any platform.
        foreach (var line in HexDump(r.Bytes).ReplaceLineEndings("\n").Split('\n'))
        {
            sb.Append("    ").AppendLine(line);
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Writes the log to a uniquely named file under <paramref name="directory"/> and
    /// returns its path.
    /// </summary>
    public static string Write(string directory, string host, SnmpPacketLog log, string prefix = "snmp-trace")
    {
        Directory.CreateDirectory(directory);

        var safeHost = string.Join("-", (host ?? "host").Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        if (safeHost.Length == 0)
        {
            safeHost = "host";
        }

        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var path = Path.Combine(directory, $"{prefix}-{safeHost}-{stamp}.log");
        // The stamp has one-second resolution, so a second write in the same second gets a hex
        // tick suffix. WriteAllText would otherwise overwrite the earlier file.
        if (File.Exists(path))
        {
            path = Path.Combine(directory, $"{prefix}-{safeHost}-{stamp}-{Environment.TickCount:x}.log");
        }

        File.WriteAllText(path, log.Format());
        return path;
    }

    /// <summary>
    /// Renders bytes as an offset/hex/ASCII dump.
    /// </summary>
    public static string HexDump(byte[]? bytes)
    {
        // Null and empty input both render as a single placeholder line.
        if (bytes == null || bytes.Length == 0)
        {
            return "(no bytes)";
        }

        var sb = new StringBuilder();
        // Each row holds 16 bytes behind a 4-digit hex offset. For example, 20 bytes give rows
        // 0000 and 0010.
        for (var row = 0; row < bytes.Length; row += 16)
        {
            sb.Append(row.ToString("X4", CultureInfo.InvariantCulture));
            sb.Append("  ");

            var remaining = Math.Min(16, bytes.Length - row);
            for (var col = 0; col < 16; col++)
            {
                if (col == 8)
                {
                    sb.Append(' ');
                }

                if (col < remaining)
                {
                    sb.Append(bytes[row + col].ToString("X2", CultureInfo.InvariantCulture)).Append(' ');
                }
                else
                {
                    // Pads missing bytes on a short final row so the ASCII column stays aligned.
                    sb.Append("   ");
                }
            }

            sb.Append(' ');
            for (var col = 0; col < remaining; col++)
            {
                var b = bytes[row + col];
                // Only printable ASCII (32–126) is shown; every other byte prints as '.'.
                sb.Append(b is >= 32 and < 127 ? (char)b : '.');
            }

            sb.AppendLine();
        }

        // Drops the final newline so callers splitting on lines get no empty last row.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The PDU name as it is usually written in RFCs and MIB discussion.
    /// </summary>
    public static string PduName(SnmpType type) => type switch
    {
        SnmpType.GetRequestPdu => "GET",
        SnmpType.GetNextRequestPdu => "GETNEXT",
        SnmpType.GetBulkRequestPdu => "GETBULK",
        SnmpType.ResponsePdu => "RESPONSE",
        SnmpType.ReportPdu => "REPORT",
        SnmpType.SetRequestPdu => "SET",
        _ => type.ToString()
    };

    /// <summary>
    /// SNMP error-status → its name. Unknown values print as the number.
    /// </summary>
    public static string ErrorNameOf(int status)
        => System.Enum.IsDefined(typeof(ErrorCode), status)
            ? ((ErrorCode)status).ToString()
            : status.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Renders one variable binding as its OID, its data type and its value.
    /// </summary>
    public static string FormatBind(Variable v)
    {
        var data = v.Data;
        var syntax = data.TypeCode.ToString();
        return $"{v.Id} = {syntax}: {data}";
    }

    /// <summary>
    /// Builds a record from a message the walker has already decoded.
    /// </summary>
    public static SnmpPacketRecord FromMessage(
        string direction,
        ISnmpMessage message,
        byte[]? raw,
        int elapsedMs,
        string outcome = "ok",
        string? note = null)
    {
        var pdu = message.Pdu();
        var type = pdu.TypeCode;

        // A GETBULK request carries max-repetitions in the error-index field.
        int? maxRepetitions = type == SnmpType.GetBulkRequestPdu ? pdu.ErrorIndex.ToInt32() : null;
        // Error-status is only reported for responses and reports.
        int? errorStatus = type == SnmpType.ResponsePdu || type == SnmpType.ReportPdu ? pdu.ErrorStatus.ToInt32() : null;

        var oids = pdu.Variables.Select(v => v.Id.ToString()!).ToList();
        var binds = pdu.Variables.Select(FormatBind).ToList();

        // The timestamp is when the record is built, not when the packet crossed the wire.
        return new SnmpPacketRecord
        {
            Timestamp = DateTimeOffset.Now,
            Direction = direction,
            RequestId = pdu.RequestId.ToInt32(),
            PduType = PduName(type),
            MaxRepetitions = maxRepetitions,
            Oids = oids,
            Varbinds = binds,
            ErrorStatus = errorStatus,
            ErrorName = errorStatus.HasValue ? ErrorNameOf(errorStatus.Value) : null,
            ElapsedMs = elapsedMs,
            ByteLength = raw?.Length,
            Bytes = raw,
            Outcome = outcome,
            Note = note
        };
    }
}

/// <summary>
/// Opt-in diagnostic options plumbed through to SNMP protocol captures.
/// </summary>
public sealed class SnmpDiagnosticOptions
{
    public bool Enabled { get; set; }
    public string Directory { get; set; } = "";
}
