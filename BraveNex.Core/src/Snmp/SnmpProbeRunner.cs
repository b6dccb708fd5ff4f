/*
 * Runs a command-line SNMP diagnostic against one host and reports how each read of the supplies
 * table went. Arguments are parsed first, and help or argument errors return before any network or
 * log activity. Otherwise a session is opened that records packets into a shared log. It then runs
 * two identity GETs, walks the supplies table with GETBULK (retrying once with a smaller
 * repetition count) and with GETNEXT, and sends single GETs for every supply index the walks
 * found. Output goes through a tee, so the caller's writer and an in-memory capture both get it. A
 * summary built from the walk errors decides the exit code, and the packet log is written to disk.
 */
using System.Text;

namespace BraveNex.Core.Snmp;

/// <summary>Deep SNMP diagnostics: GET first, then <c>43.11.1.1</c> via GETBULK and GETNEXT with packet dumps.</summary>
public static class SnmpProbeRunner
{
    /// <summary>
    /// Outcome handed back to the caller. LogPath stays empty when the run ends on help, an
    /// argument error or an exception that escapes before or during writing the log.
    /// </summary>
    public sealed class Result
    {
        /// <summary>
        /// 0 for help or a summary not starting with "FAILED", 1 for a failed summary or an escaped
        /// exception, 2 for an argument error.
        /// </summary>
        public int ExitCode { get; init; }

        public string Summary { get; init; } = "";

        public string LogPath { get; init; } = "";

        /// <summary>
        /// Everything written through the tee during the run, taken from the in-memory capture.
        /// </summary>
        public string Output { get; init; } = "";
    }

    /// <summary>
    /// Run the probe CLI. <paramref name="args"/> exclude the program name. Writes packet log next to the app unless overridden.
    /// </summary>
    public static Result Run(
        string[] args,
        TextWriter? stdout = null,
        string? logDirectory = null,
        bool waitForEnter = false,
        TextReader? stdin = null)
    {
        stdout ??= Console.Out;
        var capture = new StringWriter();
        // Every later write uses the tee, so the caller's writer and Output always hold the same
        // text.
        var tee = new TeeWriter(stdout, capture);

        try
        {
            // Parsing stops at the first help flag or unknown option. "--about --bogus" therefore
            // shows help, while "--bogus --about" reports an unknown option.
            var parsed = Parse(args);
            if (parsed.InfoOnly)
            {
                WriteCredits(tee);
                tee.WriteLine("Usage: BraveNex-SNMP-Probe.exe <ip> [community] [--v1|--v2c] [--port 161] [--timeout 3] [--retries 1] [--about]");
                return new Result { ExitCode = 0, Summary = "help", Output = capture.ToString() };
            }

            if (parsed.Error != null)
            {
                tee.WriteLine(parsed.Error);
                tee.WriteLine("Usage: BraveNex-SNMP-Probe.exe <ip> [community] [--v1|--v2c] [--port 161] [--timeout 3] [--retries 1] [--about]");
                return new Result { ExitCode = 2, Summary = parsed.Error, Output = capture.ToString() };
            }

            var pc = new PrinterConfig
            {
                Host = parsed.Host,
                Name = parsed.Host,
                Community = parsed.Community,
                Version = parsed.Version,
                Port = parsed.Port,
                Timeout = parsed.Timeout,
                Retries = parsed.Retries
            };

            // The session writes into this log, and later code reads and fills its FailedRequest
            // and FailureReason. This is how failures detected inside the session end up in the
            // summary.
            var log = new SnmpPacketLog();
            // A null row set means the walk was not tried or failed. bulkRows stays null for
            // SNMPv1.
            string? bulkErr = null;
            string? nextErr = null;
            Dictionary<string, object>? bulkRows = null;
            Dictionary<string, object>? nextRows = null;
            string logPath;
            string summary;
            bool failed;

            try
            {
                // The session is disposed when the inner try block ends. If opening it throws, the
                // inner catch still records the failure, and the log is still written afterwards.
                using var session = SnmpPrinterClient.OpenSession(pc, log);

                tee.WriteLine($"BraveNex SNMP probe  v{AppVersion.Current}");
                WriteCredits(tee);
                tee.WriteLine($"Target {pc.Host}:{pc.Port}  SNMP v{pc.Version}  community '{pc.Community}'  timeout {pc.Timeout}s  retries {pc.Retries}");
                tee.WriteLine();

                // 1) Simple identity GET.
                tee.WriteLine("== 1) Identity GET ==");
                foreach (var oid in new[] { SupplyCatalog.InfoOids["sys_descr"], SupplyCatalog.InfoOids["sys_name"] })
                {
                    // The label comes from the shape of the OID string. When neither pattern
                    // matches, the OID itself is shown.
                    var label = oid.EndsWith(".1.0", StringComparison.Ordinal) && oid.Contains(".1.1.1", StringComparison.Ordinal)
                        ? "sysDescr"
                        : oid.EndsWith(".5.0")
                            ? "sysName"
                            : oid;
                    // Each GET failure is printed and the loop goes on, so one failing identity
                    // OID does not stop the probe.
                    try
                    {
                        var value = session.Get(oid);
                        tee.WriteLine($"  GET {oid}  ({label}) = {Fmt(value)}");
                    }
                    catch (Exception ex)
                    {
                        tee.WriteLine($"  GET {oid}  ({label}) FAILED: {ex.Message}");
                    }
                }

                tee.WriteLine();
                tee.WriteLine("== 2) Supplies walk  1.3.6.1.2.1.43.11.1.1  (GETBULK then GETNEXT) ==");
                const string root = SupplyCatalog.SuppliesTable;

                // GETBULK is tried for any version string other than "1".
                if (pc.Version != "1")
                {
                    try
                    {
                        bulkRows = session.WalkBulkOnly(root, SnmpWalkPolicy.DefaultMaxRepetitions);
                        tee.WriteLine($"  GETBULK max-repetitions={SnmpWalkPolicy.DefaultMaxRepetitions}: {bulkRows.Count} varbind(s).");
                    }
                    catch (Exception ex)
                    {
                        // The first error is kept in case the retry also fails. It is cleared when
                        // the fallback succeeds, so the summary treats GETBULK as having worked.
                        bulkErr = ex.Message;
                        tee.WriteLine($"  GETBULK max-repetitions={SnmpWalkPolicy.DefaultMaxRepetitions}: FAILED: {ex.Message}");
                        try
                        {
                            bulkRows = session.WalkBulkOnly(root, SnmpWalkPolicy.FallbackMaxRepetitions);
                            bulkErr = null;
                            tee.WriteLine($"  GETBULK max-repetitions={SnmpWalkPolicy.FallbackMaxRepetitions}: {bulkRows.Count} varbind(s).");
                        }
                        catch (Exception ex2)
                        {
                            bulkErr = ex2.Message;
                            tee.WriteLine($"  GETBULK max-repetitions={SnmpWalkPolicy.FallbackMaxRepetitions}: FAILED: {ex2.Message}");
                        }
                    }
                }
                else
                {
                    tee.WriteLine("  GETBULK skipped (SNMPv1).");
                }

                try
                {
                    // GETNEXT runs whatever happened with GETBULK, so the summary can compare the
                    // two walks.
                    nextRows = session.WalkGetNextOnly(root);
                    tee.WriteLine($"  GETNEXT: {nextRows.Count} varbind(s).");
                }
                catch (Exception ex)
                {
                    nextErr = ex.Message;
                    tee.WriteLine("  GETNEXT: FAILED: " + ex.Message);
                }

                // The index pairs from both walks are merged without duplicates and sorted by
                // index, then color. For example, bulk pairs (2,1),(1,1) and next pair (1,1) give
                // (1,1),(2,1).
                var indexes = Indexes(bulkRows)
                    .Union(Indexes(nextRows))
                    .OrderBy(x => x.idx)
                    .ThenBy(x => x.color)
                    .ToList();

                tee.WriteLine();
                tee.WriteLine($"== 3) Per-supply GET of description / level / max  ({indexes.Count} index(es)) ==");
                if (indexes.Count == 0)
                {
                    tee.WriteLine("  No supply indexes were discovered, so no single GETs were sent.");
                }

                foreach (var (idx, color) in indexes)
                {
                    foreach (var (cnum, label) in new[] { (6, "description"), (8, "max"), (9, "level") })
                    {
                        // For pair (1,1) and column 9, this builds the supplies root followed by
                        // ".9.1.1", which is the level of that supply.
                        var oid = $"{root}.{cnum}.{idx}.{color}";
                        try
                        {
                            var value = session.Get(oid);
                            tee.WriteLine($"  GET {oid}  ({label} {idx}.{color}) = {Fmt(value)}");
                        }
                        catch (Exception ex)
                        {
                            tee.WriteLine($"  GET {oid}  ({label} {idx}.{color}) FAILED: {ex.Message}");
                        }
                    }
                }

                summary = BuildSummary(pc, bulkErr, nextErr, bulkRows, nextRows, log);
                // The session's own failed-request entry takes precedence. When it has none, one
                // is set only if both walks failed.
                if (log.FailedRequest == null)
                {
                    log.FailedRequest = bulkErr != null && nextErr != null
                        ? "supplies walk of 1.3.6.1.2.1.43.11.1.1"
                        : null;
                }
                // When the session recorded no reason, the summary becomes the reason stored in
                // the packet log.
                if (log.FailureReason == null)
                {
                    log.FailureReason = summary;
                }

                tee.WriteLine();
                tee.WriteLine("SUMMARY: " + summary);
            }
            catch (Exception ex)
            {
                // This summary starts with "FAILED", so the exit code becomes 1.
                summary = "FAILED before the supplies walk finished: " + ex.Message;
                log.MarkFailure("probe setup / identity", ex.Message);
                tee.WriteLine();
                tee.WriteLine("SUMMARY: " + summary);
            }

            // Writing the log sits outside the inner try, so it runs after both success and inner
            // failure. If it throws, the outer catch handles it and LogPath stays empty.
            logPath = SnmpPacketLog.Write(logDirectory ?? AppContext.BaseDirectory, parsed.Host, log, "snmp-probe");
            tee.WriteLine();
            tee.WriteLine("Packet log written to: " + logPath);

            if (waitForEnter)
            {
                tee.WriteLine();
                tee.WriteLine("Press Enter to close.");
                (stdin ?? Console.In).ReadLine();
            }

            // The exit code depends only on this case-insensitive prefix of the summary text.
            failed = summary.StartsWith("FAILED", StringComparison.OrdinalIgnoreCase);
            return new Result
            {
                ExitCode = failed ? 1 : 0,
                Summary = summary,
                LogPath = logPath,
                Output = capture.ToString()
            };
        }
        catch (Exception ex)
        {
            // The whole exception text is written, not just its message, while Summary keeps only
            // the message.
            tee.WriteLine("Probe failed: " + ex);
            return new Result { ExitCode = 1, Summary = ex.Message, Output = capture.ToString() };
        }
    }

    /// <summary>
    /// The checks run in order and the first match wins. Under SNMPv1, bulkErr is always null, so
    /// the both-failed branch applies only to other versions. A GETBULK success with a GETNEXT
    /// failure reaches the final "FAILED: GETNEXT" branch.
    /// </summary>
    private static string BuildSummary(
        PrinterConfig pc,
        string? bulkErr,
        string? nextErr,
        Dictionary<string, object>? bulkRows,
        Dictionary<string, object>? nextRows,
        SnmpPacketLog log)
    {
        if (pc.Version != "1" && bulkErr != null && nextErr == null)
        {
            return "GETBULK walk of 1.3.6.1.2.1.43.11.1.1 failed (" + Describe(bulkErr, log) + "). " +
                   "GETNEXT walk succeeded with " + (nextRows?.Count ?? 0) + " varbind(s). " +
                   "Most likely the printer dropped or truncated a large GETBULK reply (common on Brother firmware when max-repetitions is too high). " +
                   "BraveNex now falls back to GETNEXT automatically.";
        }
        if (bulkErr != null && nextErr != null)
        {
            // Details the session recorded in the log are preferred over the raw exception
            // message.
            var op = log.FailedRequest ?? "GETNEXT walk of 1.3.6.1.2.1.43.11.1.1";
            var reason = log.FailureReason ?? Describe(nextErr, log);
            return "FAILED: " + op + " — " + reason + ". Identity GET may have worked, but the printer stopped answering while reading the supplies table.";
        }
        if (pc.Version != "1" && bulkErr == null && nextErr == null)
        {
            return "Both GETBULK and GETNEXT walks of 1.3.6.1.2.1.43.11.1.1 succeeded " +
                   $"({bulkRows?.Count ?? 0} and {nextRows?.Count ?? 0} varbinds). No response drop was reproduced this run.";
        }
        if (pc.Version == "1" && nextErr == null)
        {
            return "SNMPv1 GETNEXT walk of 1.3.6.1.2.1.43.11.1.1 succeeded with " + (nextRows?.Count ?? 0) + " varbind(s).";
        }
        if (nextErr != null)
        {
            return "FAILED: GETNEXT walk of 1.3.6.1.2.1.43.11.1.1 — " + Describe(nextErr, log) + ".";
        }
        return "Probe finished.";
    }

    /// <summary>
    /// Gives "request: reason" from the log when both are present (the reason must also be
    /// non-empty). Otherwise it returns the exception message unchanged.
    /// </summary>
    private static string Describe(string err, SnmpPacketLog log)
    {
        if (!string.IsNullOrEmpty(log.FailureReason) && log.FailedRequest != null)
        {
            return log.FailedRequest + ": " + log.FailureReason;
        }
        return err;
    }

    /// <summary>
    /// Reads each row key as a dotted OID and takes its last two parts as (index, color). For
    /// example, "…43.11.1.1.6.1.2" yields (1,2). Keys whose last two parts are not integers are
    /// skipped, and a null dictionary yields nothing.
    /// </summary>
    private static IEnumerable<(int idx, int color)> Indexes(Dictionary<string, object>? rows)
    {
        if (rows == null)
        {
            yield break;
        }

        // This removes repeats within one walk. Repeats across walks are removed by the Union in
        // Run.
        var seen = new HashSet<(int, int)>();
        foreach (var key in rows.Keys)
        {
            var parts = key.Split('.');
            if (parts.Length >= 2 && int.TryParse(parts[^2], out var i) && int.TryParse(parts[^1], out var c))
            {
                if (seen.Add((i, c)))
                {
                    yield return (i, c);
                }
            }
        }
    }

    private static string Fmt(object? value) => value == null ? "(null)" : value.ToString() ?? "";

    /// <summary>
    /// Writes the credit lines followed by a blank line, used both in help output and at the start
    /// of a probe.
    /// </summary>
    private static void WriteCredits(TextWriter tee)
    {
        tee.WriteLine(AppVersion.CreatedBy);
        tee.WriteLine(AppVersion.Copyright);
        tee.WriteLine("https://npwellavel.example");
        tee.WriteLine();
    }

    /// <summary>
    /// Single pass in which options and positionals may be mixed in any order.
    /// </summary>
    private static Parsed Parse(string[] args)
    {
        var parsed = new Parsed();
        var positionals = new List<string>();

        // An option that takes a value advances i before its value is parsed. A missing or
        // unparsable value therefore falls through to the unknown-option branch: "--port x"
        // reports "Unknown option: --port", and "x" is not treated as a host.
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (a is "--v1" or "-v1")
            {
                parsed.Version = "1";
            }
            else if (a is "--v2c" or "-v2c" or "--v2")
            {
                parsed.Version = "2c";
            }
            else if (a == "--port" && i + 1 < args.Length && int.TryParse(args[++i], out var port))
            {
                parsed.Port = port;
            }
            else if (a.StartsWith("--port=", StringComparison.Ordinal) && int.TryParse(a[7..], out port))
            {
                parsed.Port = port;
            }
            else if (a == "--timeout" && i + 1 < args.Length && double.TryParse(args[++i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var to))
            {
                parsed.Timeout = to;
            }
            else if (a == "--retries" && i + 1 < args.Length && int.TryParse(args[++i], out var r))
            {
                parsed.Retries = r;
            }
            else if (a is "--help" or "-h" or "/?" or "--about")
            {
                parsed.InfoOnly = true;
                return parsed;
            }
            else if (a.StartsWith("-", StringComparison.Ordinal))
            {
                parsed.Error = "Unknown option: " + a;
                return parsed;
            }
            else
            {
                positionals.Add(a);
            }
        }

        if (positionals.Count == 0)
        {
            parsed.Error = "Missing printer IP address.";
            return parsed;
        }

        // The first positional is the host and the second is the community. Any further
        // positionals are ignored.
        parsed.Host = positionals[0];
        if (positionals.Count >= 2)
        {
            parsed.Community = positionals[1];
        }

        // A host that is not an IP address is accepted as a name unless it contains whitespace.
        if (!System.Net.IPAddress.TryParse(parsed.Host, out _))
        {
            if (parsed.Host.Any(char.IsWhiteSpace))
            {
                parsed.Error = "Invalid host.";
                return parsed;
            }
        }

        return parsed;
    }

    /// <summary>
    /// Defaults apply when an option is not given: community "public", version "2c", port 161,
    /// timeout 3 seconds, one retry.
    /// </summary>
    private sealed class Parsed
    {
        public string? Error { get; set; }

        public bool InfoOnly { get; set; }

        public string Host { get; set; } = "";

        public string Community { get; set; } = "public";

        public string Version { get; set; } = "2c";

        public int Port { get; set; } = 161;

        public double Timeout { get; set; } = 3;

        public int Retries { get; set; } = 1;
    }

    /// <summary>
    /// Sends each write to both writers in order, first _a and then _b. Other TextWriter overloads,
    /// such as the parameterless WriteLine, are routed by the base class through Write(char), so
    /// both targets still receive them.
    /// </summary>
    private sealed class TeeWriter : TextWriter
    {
        private readonly TextWriter _a;

        private readonly TextWriter _b;

        public TeeWriter(TextWriter a, TextWriter b)
        {
            _a = a;
            _b = b;
        }

        /// <inheritdoc />
        public override Encoding Encoding => _a.Encoding;

        public override void Write(char value)
        {
            _a.Write(value);
            _b.Write(value);
        }

        public override void Write(string? value)
        {
            _a.Write(value);
            _b.Write(value);
        }

        /// <inheritdoc />
        public override void WriteLine(string? value)
        {
            _a.WriteLine(value);
            _b.WriteLine(value);
        }
    }
}
