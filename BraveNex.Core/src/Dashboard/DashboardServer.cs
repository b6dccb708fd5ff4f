/*
 * Runs a minimal hand-written HTTP/1.1 server on a raw TcpListener. Start binds a loopback port
 * and launches an accept loop, and each connection is handled on its own task. Handle reads the
 * header block byte by byte, reads a capped body, checks Host (and for POST also Origin and
 * Content-Type), then routes the request to HandleGet or HandlePost. Those handlers call
 * MonitorService for status, config, license and polling, and NetworkScanner for subnet scans,
 * shaping the results into anonymous objects serialized with the shared JsonOptions. Every
 * response goes through WriteBytes, which emits one fixed header set, and Stop tears the loop
 * down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BraveNex.Core.Config;
using BraveNex.Core.Scan;
using BraveNex.Core.Snmp;

namespace BraveNex.Core.Dashboard
{
    /// <summary>
    /// Local HTTP server for the web dashboard. Binds to 127.0.0.1 at the first free port
    /// from the preferred one and serves the SPA plus a small JSON API. Bound to loopback
    /// (not reachable off-box).
    /// <para><b>Security:</b> bound to loopback, but a loopback bind alone does not stop a
    /// hostile <i>web page</i> in the operator's own browser — the browser sends its
    /// requests from the machine itself. So every request is validated: the <c>Host</c>
    /// header must be this server's own loopback address, and a <c>POST</c> must carry a
    /// loopback <c>Origin</c> (when present) plus <c>Content-Type: application/json</c> (a POST
    /// with a plain Content-Type is a "simple request" that skips CORS preflight, so the
    /// Content-Type check matters — it makes the browser preflight, and the absent
    /// <c>Access-Control-Allow-Origin</c> response then blocks the page). Responses carry
    /// <c>nosniff</c>, <c>X-Frame-Options: DENY</c> and a restrictive Content-Security-Policy.</para>
    /// </summary>
    public sealed class DashboardServer : IDisposable
    {
        public static readonly JsonSerializerOptions JsonOptions = new()
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        private readonly MonitorService _monitor;
        private readonly NetworkScanner _scanner;
        private readonly Action? _onQuit;
        /// <summary>
        /// _listener, _cts and _loop stay null until Start runs, which is why Stop uses
        /// null-conditional calls and can be called before Start.
        /// </summary>
        private TcpListener? _listener;
        private CancellationTokenSource? _cts;
        private Task? _loop;

        /// <summary>Port actually bound (valid after <see cref="Start"/>).</summary>
        public int Port { get; private set; }

        public string Url => $"http://127.0.0.1:{Port}/";

        public DashboardServer(MonitorService monitor, Action? onQuit = null,
                               NetworkScanner? scanner = null)
        {
            _monitor = monitor;
            _onQuit = onQuit;
            // When no scanner is passed, a default NetworkScanner is built here, so _scanner is
            // never null for the scan endpoints.
            _scanner = scanner ?? new NetworkScanner(null);
        }

        /// <summary>Binds to the first free port in [preferredPort, preferredPort + 19].</summary>
        public void Start(int preferredPort)
        {
            TcpListener? listener = null;
            var port = preferredPort;
            // Tries at most 20 consecutive ports. For example, with preferredPort 8080 it tries
            // 8080 through 8099; if 8080 and 8081 are taken it binds 8082. Only a SocketException
            // from Start counts as "busy"; any other exception propagates to the caller.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                port = preferredPort + attempt;
                var candidate = new TcpListener(IPAddress.Loopback, port);
                try
                {
                    candidate.Start();
                    listener = candidate;
                    break;
                }
                catch (SocketException)
                {
                    // Releases the candidate that failed to bind before the next port is tried.
                    candidate.Stop();
                }
            }
            if (listener == null)
                throw new IOException($"Could not open a local port between {preferredPort} and {preferredPort + 19}.");

            _listener = listener;
            // Reads the port back from the bound endpoint rather than reusing the loop variable.
            // With preferredPort 0 the OS picks an ephemeral port, and this still records the real
            // one that Url, AllowedHost and the Origin check depend on.
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _cts = new CancellationTokenSource();
            // The loop captures the token from this source; Stop cancels it to end the loop.
            _loop = Task.Run(() => AcceptLoop(_cts.Token));
        }

        public void Dispose() => Stop();

        public void Stop()
        {
            // The order matters. Cancelling first makes the loop's condition fail, and stopping
            // the listener makes the blocked AcceptTcpClient throw so the loop actually wakes up
            // and exits. Each step swallows its own errors, so Stop can run twice or after a
            // partial Start.
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            // Waits at most three seconds for the loop. Handlers already running on their own
            // tasks are not waited for.
            try { _loop?.Wait(TimeSpan.FromSeconds(3)); } catch { }
        }

        // ------------------------------------------------------------------ accept loop

        private void AcceptLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _listener != null)
            {
                TcpClient client;
                // Blocks until a client connects. An exception here, including the one caused by
                // Stop stopping the listener, ends the loop.
                try { client = _listener.AcceptTcpClient(); }
                catch { break; }   // listener stopped or socket error

                // Each connection is handled fire-and-forget on the thread pool. The token only
                // prevents a handler from starting after cancellation; it does not interrupt one
                // already running. Any exception that escapes Handle is discarded, and the client
                // is always disposed, which closes the connection.
                _ = Task.Run(() =>
                {
                    try { Handle(client); }
                    catch { }
                    finally { try { client.Dispose(); } catch { } }
                }, ct);
            }
        }

        private void Handle(TcpClient client)
        {
            // With 30-second timeouts, a client that stalls mid-request makes a read throw.
            // ReadHeaders turns that into null and a 400, while an exception from ReadExact
            // escapes to the per-connection task.
            client.ReceiveTimeout = 30000;
            client.SendTimeout = 30000;
            using var stream = client.GetStream();

            // Anything over 64 KiB of headers, or a connection closed before the blank line,
            // yields null and a 400.
            var headers = ReadHeaders(stream, max: 64 * 1024);
            if (headers == null) { WriteRaw(stream, 400, "application/json; charset=utf-8", "{\"error\":\"bad request\"}"); return; }

            // The header block is decoded as ASCII, so any non-ASCII byte becomes '?' and cannot
            // match the expected Host or Origin values.
            var head = Encoding.ASCII.GetString(headers);
            var lines = head.Split("\r\n");
            if (lines.Length == 0) { WriteRaw(stream, 400, "application/json; charset=utf-8", "{\"error\":\"bad request\"}"); return; }

            // For "GET /api/status HTTP/1.1", req[0] is "GET" and req[1] is "/api/status". The
            // HTTP version is not checked.
            var req = lines[0].Split(' ');
            if (req.Length < 2) { WriteRaw(stream, 400, "application/json; charset=utf-8", "{\"error\":\"bad request\"}"); return; }

            var method = req[0].ToUpperInvariant();
            var target = req[1];
            // Strips the query for routing, so "/api/snmp-log?name=x" routes as "/api/snmp-log".
            // The full target is kept because ServeSnmpLog needs the query.
            var path = target.Split('?', 2)[0];

            var hdrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                var idx = lines[i].IndexOf(':');
                if (idx > 0) hdrs[lines[i][..idx].Trim()] = lines[i][(idx + 1)..].Trim();
            }
            // A missing or non-numeric Content-Length leaves the value at 0, so no body is read.
            int.TryParse(hdrs.GetValueOrDefault("Content-Length"), out int contentLength);
            // Negative lengths become 0, and anything above one million bytes is read only up to
            // 1,000,000.
            contentLength = Math.Clamp(contentLength, 0, 1_000_000);
            // The body is read before any validation, so even rejected requests have their body
            // consumed. ReadExact may return fewer bytes if the peer closes early.
            var body = contentLength > 0 ? ReadExact(stream, contentLength) : Array.Empty<byte>();

            // --- validate before dispatch -------------------------------------
            if (!AllowedHost(hdrs.GetValueOrDefault("Host")))
            {
                // The Host check runs for every method before dispatch, so a request naming any
                // other host gets 403 and nothing else runs.
                WriteJson(stream, 403, new { error = "forbidden host" });
                return;
            }

            // GET routes are gated only by the Host check above; the Origin and Content-Type
            // checks below apply to POST alone.
            if (method == "GET")
            {
                HandleGet(stream, path, target);
                return;
            }
            if (method == "POST")
            {
                var origin = hdrs.GetValueOrDefault("Origin");
                if (!string.IsNullOrEmpty(origin) &&
                    !origin.Equals($"http://127.0.0.1:{Port}", StringComparison.OrdinalIgnoreCase) &&
                    !origin.Equals($"http://localhost:{Port}", StringComparison.OrdinalIgnoreCase))
                {
                    WriteJson(stream, 403, new { error = "forbidden origin" });
                    return;
                }
                var ctype = hdrs.GetValueOrDefault("Content-Type") ?? "";
                // This is a substring test, so "application/json; charset=utf-8" passes, while
                // text/plain or a missing header gets 415.
                if (!ctype.Contains("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    WriteJson(stream, 415, new { error = "JSON required" });
                    return;
                }

                JsonElement jbody;
                // An empty body is parsed as {}, so POSTs with no body, such as /api/refresh,
                // still reach HandlePost. The root is cloned because the JsonDocument is disposed
                // when the try block ends, and an uncloned element would not outlive it.
                try { using var doc = JsonDocument.Parse(body.Length == 0 ? Encoding.UTF8.GetBytes("{}") : body);
                      jbody = doc.RootElement.Clone(); }
                catch (JsonException) { WriteJson(stream, 400, new { error = "bad JSON" }); return; }

                HandlePost(stream, path, jbody);
                return;
            }
            // Any method other than GET or POST, for example PUT or HEAD, gets 405 after passing
            // the Host check.
            WriteJson(stream, 405, new { error = "method not allowed" });
        }

        /// <summary>Host header must be this server's own loopback host name.</summary>
        private bool AllowedHost(string? host)
        {
            host = (host ?? "").ToLowerInvariant();
            return host == $"127.0.0.1:{Port}" || host == $"localhost:{Port}" || host == $"[::1]:{Port}";
        }

        // ------------------------------------------------------------------ dispatch

        private void HandleGet(NetworkStream stream, string path, string target)
        {
            // Paths are matched exactly and case-sensitively, so "/API/status" or "/index.htm"
            // fall through to 404.
            switch (path)
            {
                case "/":
                case "/index.html":
                    WriteBytes(stream, 200, "text/html; charset=utf-8", DashboardAssets.IndexHtml);
                    break;
                case "/favicon.ico":
                    WriteBytes(stream, 200, "image/x-icon", DashboardAssets.Favicon);
                    break;
                case "/logo.png":
                    WriteBytes(stream, 200, "image/png", DashboardAssets.LogoPng);
                    break;
                case "/api/status":
                    WriteJson(stream, 200, _monitor.Snapshot());
                    break;
                case "/api/config":
                    WriteJson(stream, 200, PublicConfigJson());
                    break;
                case "/api/ping":
                    WriteJson(stream, 200, new { service = AppVersion.AppId });
                    break;
                case "/api/license":
                    // A failure while building the license view is reported as 500 with the
                    // exception message instead of ending the connection with no reply.
                    try { WriteJson(stream, 200, _monitor.LicensePublic()); }
                    catch (Exception ex) { WriteJson(stream, 500, new { error = ex.Message }); }
                    break;
                case "/api/request-code":
                    // RequestCodeCached is read before RequestInfo is called, so the cached flag
                    // reflects the state from before this call.
                    try { var cached = _monitor.RequestCodeCached;
                          var info = _monitor.RequestInfo();
                          WriteJson(stream, 200, new { requestCode = info.RequestCode, vm = info.Vm,
                              vmReason = info.VmReason, components = info.Components, cached });
                    } catch (Exception ex) { WriteJson(stream, 500, new { error = ex.Message }); }
                    break;
                case "/api/scan/defaults":
                    WriteJson(stream, 200, ScanDefaults());
                    break;
                case "/api/scan":
                    WriteJson(stream, 200, ScanStatusJson());
                    break;
                case "/api/snmp-log":
                    ServeSnmpLog(stream, target);
                    break;
                default:
                    WriteJson(stream, 404, new { error = "not found" });
                    break;
            }
        }

        private void HandlePost(NetworkStream stream, string path, JsonElement body)
        {
            try
            {
                switch (path)
                {
                    case "/api/refresh":
                    {
                        // The value returned by RefreshNow is handed to WaitForPoll, so this
                        // request can block for up to three minutes. The wait's result is not
                        // inspected; the reply is {ok:true} whichever way it ends.
                        var before = _monitor.RefreshNow();
                        _monitor.WaitForPoll(before, TimeSpan.FromMinutes(3));
                        WriteJson(stream, 200, new { ok = true });
                        break;
                    }
                    case "/api/config":
                    {
                        var cfg = _monitor.SaveConfig(body);
                        // wait for the poll this queued, so the caller's status reflects it
                        _monitor.WaitForPoll(_monitor.LastRefreshRequest, TimeSpan.FromMinutes(3));
                        // Returns the saved config in the same shape as GET /api/config, so the
                        // page can reuse one renderer.
                        WriteJson(stream, 200, ConfigToAnonymous(cfg));
                        break;
                    }
                    case "/api/test":
                    {
                        // A test query requires a license. When RefreshLicense yields null, the
                        // reply is 400 with LicenseError, or "license required" if that is null.
                        var lic = _monitor.RefreshLicense();
                        if (lic == null) { WriteJson(stream, 400, new { error = _monitor.LicenseError ?? "license required" }); break; }
                        // The thrown ArgumentException is caught at the end of HandlePost and
                        // becomes a 400 carrying this message.
                        if (!body.TryGetProperty("printer", out var pe))
                            throw new ArgumentException("printer is required");
                        // Wraps the single printer object in a JSON array to match the list shape
                        // MergeSecrets is called with here. merged[0] is the result for that one
                        // printer.
                        using var printerDoc = JsonDocument.Parse("[" + pe.GetRawText() + "]");
                        var merged = FleetConfigStore.MergeSecrets(_monitor.Config.Printers, printerDoc.RootElement);
                        // ApplyDiagnostics runs before the query.
                        _monitor.ApplyDiagnostics();
                        var report = _monitor.Queries.Query(merged[0], _monitor.Config.Thresholds);
                        WriteJson(stream, 200, report);
                        break;
                    }
                    case "/api/license/reload":
                    {
                        var lic = _monitor.RefreshLicense();
                        // On license failure the reply is 400, but its body is the public license
                        // view rather than an {error} object.
                        if (lic == null) { WriteJson(stream, 400, _monitor.LicensePublic()); break; }
                        // Unlike /api/refresh, this queues a refresh and replies without waiting
                        // for the poll.
                        _monitor.RefreshNow();
                        WriteJson(stream, 200, _monitor.LicensePublic());
                        break;
                    }
                    case "/api/scan/start":
                    {
                        var lic = _monitor.RefreshLicense();
                        if (lic == null) { WriteJson(stream, 400, new { error = _monitor.LicenseError ?? "license required" }); break; }
                        // Each option falls back when it is missing or of the wrong JSON type:
                        // range "", community "public", version "2c", port 161, timeout_ms 1500.
                        // For example, "port":"162" is a string, so 161 is used. A non-integer
                        // number such as 1.5 makes GetInt32 throw FormatException, which becomes a
                        // 400.
                        var range = body.TryGetProperty("range", out var re) && re.ValueKind == JsonValueKind.String
                            ? re.GetString() ?? "" : "";
                        var community = body.TryGetProperty("community", out var ce) && ce.ValueKind == JsonValueKind.String
                            ? ce.GetString() ?? "public" : "public";
                        var version = body.TryGetProperty("version", out var ve) && ve.ValueKind == JsonValueKind.String
                            ? ve.GetString() ?? "2c" : "2c";
                        int port = body.TryGetProperty("port", out var pp) && pp.ValueKind == JsonValueKind.Number
                            ? pp.GetInt32() : 161;
                        int timeoutMs = body.TryGetProperty("timeout_ms", out var tm) && tm.ValueKind == JsonValueKind.Number
                            ? tm.GetInt32() : 1500;
                        // The TCP probe timeout is fixed at 200 ms and cannot be set from the
                        // request.
                        _scanner.Start(range, new ScanOptions
                        {
                            Community = community, Version = version, Port = port,
                            TimeoutMs = timeoutMs, TcpTimeoutMs = 200,
                        });
                        // Replies with the scan status right after Start returns; clients follow
                        // progress through GET /api/scan.
                        WriteJson(stream, 200, ScanStatusJson());
                        break;
                    }
                    case "/api/scan/cancel":
                        _scanner.Cancel();
                        WriteJson(stream, 200, ScanStatusJson());
                        break;
                    case "/api/shutdown":
                        WriteJson(stream, 200, new { ok = true });
                        // defer the teardown so the 200 reaches the client first
                        if (_onQuit != null) Task.Run(_onQuit);
                        else Task.Run(Stop);
                        break;
                    default:
                        WriteJson(stream, 404, new { error = "not found" });
                        break;
                }
            }
            catch (ArgumentException ex)
            { WriteJson(stream, 400, new { error = ex.Message }); }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException)
            { WriteJson(stream, 400, new { error = ex.Message }); }
        }

        /// <summary>
        /// The first detected subnet supplies the default suggestion, or "" when none is found. The
        /// suggestions list is de-duplicated in detection order, while subnets keeps every entry.
        /// </summary>
        private static object ScanDefaults()
        {
            var subnets = NetworkRange.DetectLocalSubnets();
            return new
            {
                suggested = subnets.Count > 0 ? subnets[0].Suggested : "",
                suggestions = subnets.Select(s => s.Suggested).Distinct().ToList(),
                subnets = subnets.Select(s => new
                {
                    iface = s.InterfaceName,
                    address = s.Address,
                    prefix = s.PrefixLength,
                    cidr = s.Cidr,
                    suggested = s.Suggested,
                    note = s.Note,
                }).ToList(),
            };
        }

        private object ScanStatusJson()
        {
            var cfg = _monitor.Config;
            // The configured printers and known serials are passed into Status, and the
            // alreadyAdded fields below come from that call.
            var status = _scanner.Status(cfg.Printers, _monitor.KnownSerials());
            return new
            {
                running = status.Running,
                cancelled = status.Cancelled,
                done = status.Done,
                total = status.Total,
                scanned = status.Scanned,
                error = status.Error,
                warning = status.Warning,
                range = status.Range,
                found = status.Found.Select(h => new
                {
                    host = h.Host,
                    name = h.Name,
                    model = h.Model,
                    serial = h.Serial,
                    alreadyAdded = h.AlreadyAdded,
                    alreadyAddedBy = h.AlreadyAddedBy,
                    tcpHint = h.TcpHint,
                    httpOpen = h.HttpOpen,
                    httpsOpen = h.HttpsOpen,
                    webUrl = string.IsNullOrEmpty(h.WebUrl) ? PrinterWeb.Url(h.Host, h.HttpOpen, h.HttpsOpen) : h.WebUrl,
                    community = h.Community,
                    version = h.Version,
                    port = h.Port,
                }).ToList(),
            };
        }

        /// <summary>Config as the config page expects.</summary>
        private object PublicConfigJson() => ConfigToAnonymous(_monitor.PublicConfig());

        /// <summary>
        /// Produces the snake_case shape shared by GET and POST /api/config. past_events_max is a
        /// constant 250, not a config value.
        /// </summary>
        private static object ConfigToAnonymous(FleetConfig cfg) => new
        {
            printers = cfg.Printers.Select(p => new
            {
                name = p.Name,
                host = p.Host,
                port = p.Port,
                version = p.Version,
                community = p.Community,
                user = p.User,
                auth_key = p.AuthKey,
                priv_key = p.PrivKey,
                auth_proto = p.AuthProto,
                priv_proto = p.PrivProto,
                context = p.Context,
                timeout = p.Timeout,
                retries = p.Retries,
            }),
            thresholds = cfg.Thresholds.ToDict(),
            refresh_minutes = cfg.RefreshMinutes,
            refresh_seconds = cfg.RefreshSeconds,
            notifications = cfg.Notifications,
            log_raw_snmp = cfg.LogRawSnmp,
            past_events_max = 250,
            // license is reported separately via /api/license
        };

        private void ServeSnmpLog(NetworkStream stream, string target)
        {
            // ?name=snmp-trace-<key>.log  — constrained to the snmp-(trace|probe)-*.log pattern
            var query = "";
            var q = target.IndexOf('?');
            if (q >= 0) query = target[(q + 1)..];
            var name = "";
            // A later name= parameter overrides an earlier one, and '+' is turned into a space
            // before percent-decoding.
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=', 2);
                if (kv.Length == 2 && kv[0] == "name")
                    name = Uri.UnescapeDataString(kv[1].Replace('+', ' '));
            }
            // basename only — no ".." / directory separators, then the strict prefix pattern
            var fileName = Path.GetFileName(name);
            // Requiring GetFileName(name) to equal name rejects any input with directory parts.
            // For example, "../snmp-trace-a.log" reduces to "snmp-trace-a.log", which differs from
            // the input, so it gets 404. The regex then accepts "snmp-probe-192.168.1.5.log" but
            // not "snmp-trace-.log", because at least one character must follow the dash.
            if (string.IsNullOrEmpty(fileName) || fileName != name ||
                !Regex.IsMatch(fileName, @"^snmp-(trace|probe)-[A-Za-z0-9._-]+\.log$"))
            {
                WriteJson(stream, 404, new { error = "log not found" });
                return;
            }
            // Only bare names that passed the checks above are joined onto the log directory.
            var path = Path.Combine(_monitor.SnmpLogDirectory, fileName);
            if (!File.Exists(path))
            {
                WriteJson(stream, 404, new { error = "log not found" });
                return;
            }
            // The whole file is read into memory and sent in one response.
            WriteBytes(stream, 200, "text/plain; charset=utf-8", File.ReadAllBytes(path));
        }

        // ------------------------------------------------------------------ HTTP I/O

        private static byte[]? ReadHeaders(NetworkStream stream, int max)
        {
            // read until CRLFCRLF
            var ms = new List<byte>(1024);
            // Reading one byte at a time stops exactly at the blank line, leaving the body bytes
            // in the stream for ReadExact. A buffered read could consume part of the body here.
            var b = new byte[1];
            while (ms.Count < max)
            {
                int n;
                try { n = stream.Read(b, 0, 1); }
                catch { return null; }
                if (n <= 0) return null;
                ms.Add(b[0]);
                // Checks whether the last four bytes are CR LF CR LF (13, 10, 13, 10). The
                // returned block excludes that terminator.
                if (ms.Count >= 4 && ms[^4] == 13 && ms[^3] == 10 && ms[^2] == 13 && ms[^1] == 10)
                    return ms.Take(ms.Count - 4).ToArray();
            }
            return null;
        }

        private static byte[] ReadExact(NetworkStream stream, int length)
        {
            var data = new byte[length];
            int got = 0;
            while (got < length)
            {
                // Read can return fewer bytes than requested, so the loop keeps reading until the
                // declared length or end of stream. A short result usually fails JSON parsing and
                // becomes a 400.
                int n = stream.Read(data, got, length - got);
                if (n <= 0) break;
                got += n;
            }
            return got == length ? data : data.Take(got).ToArray();
        }

        private void WriteJson(NetworkStream stream, int code, object payload)
        {
            var json = JsonSerializer.Serialize(payload, JsonOptions);
            WriteRaw(stream, code, "application/json; charset=utf-8", json);
        }

        private void WriteBytes(NetworkStream stream, int code, string contentType, byte[] body)
        {
            var sb = new StringBuilder();
            // Reason supplies the status text; every code this class sends is in its table.
            sb.Append("HTTP/1.1 ").Append(code).Append(' ').Append(Reason(code)).Append("\r\n");
            sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
            // Uses the byte count of the encoded body, which is why WriteRaw encodes to UTF-8
            // before calling here. A string's character count would be wrong for multibyte text.
            sb.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            sb.Append("Cache-Control: no-store\r\n");
            sb.Append("X-Content-Type-Options: nosniff\r\n");
            sb.Append("X-Frame-Options: DENY\r\n");
            // every script/style/image in the app is first-party; nothing may frame it
            sb.Append("Content-Security-Policy: default-src 'self'; style-src 'self' 'unsafe-inline'; script-src 'self' 'unsafe-inline'; img-src 'self' data:; frame-ancestors 'none'\r\n");
            sb.Append("Server: BraveNexFleetManager/").Append(AppVersion.Current).Append("\r\n");
            // Every response closes the connection, matching one request per TcpClient in
            // AcceptLoop. The empty line ends the header block.
            sb.Append("Connection: close\r\n\r\n");
            var head = Encoding.ASCII.GetBytes(sb.ToString());
            stream.Write(head);
            stream.Write(body);
            // Flushing here ensures the reply is sent before the handler returns and the client is
            // disposed.
            stream.Flush();
        }

        private void WriteRaw(NetworkStream stream, int code, string contentType, string body)
            => WriteBytes(stream, code, contentType, Encoding.UTF8.GetBytes(body));

        /// <summary>
        /// Unlisted codes fall back to "OK".
        /// </summary>
        private static string Reason(int code) => code switch
        {
            200 => "OK",
            400 => "Bad Request",
            403 => "Forbidden",
            404 => "Not Found",
            405 => "Method Not Allowed",
            415 => "Unsupported Media Type",
            500 => "Internal Server Error",
            _ => "OK",
        };
    }

    /// <summary>
    /// JsonPropertyName pins the serialized names to lowercase id, time, severity and message,
    /// regardless of JsonOptions.
    /// </summary>
    public sealed class FleetEvent
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("time")] public double Time { get; set; }
        [JsonPropertyName("severity")] public int Severity { get; set; }
        [JsonPropertyName("message")] public string Message { get; set; } = "";
    }

    /// <summary>
    /// Holds a request code, a VM flag with its reason, and a component list. It has no naming
    /// attributes, so it serializes with its property names as written.
    /// </summary>
    public sealed class RequestCodeInfo
    {
        public bool Vm { get; set; }
        public string RequestCode { get; set; } = "";
        public string VmReason { get; set; } = "";
        public List<string> Components { get; set; } = new();
    }
}
