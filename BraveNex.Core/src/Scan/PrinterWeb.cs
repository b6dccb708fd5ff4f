using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace BraveNex.Core.Scan;

/// <summary>
/// HTTP and HTTPS TCP hints for one host, and the web UI link built from them.
/// </summary>
public static class PrinterWeb
{
    /// <summary>
    /// Host text as it belongs inside a URL authority: IPv4 or a hostname stays as typed; IPv6 is bracketed.
    /// </summary>
    public static string Authority(string host)
    {
        // Null is treated as empty, which Url turns into "".
        host = (host ?? "").Trim();
        if (host.Length == 0) return host;

        // IPv6 is bracketed so the port separator cannot be confused with address colons. For
        // example, "fe80::1" becomes "[fe80::1]".
        if (IPAddress.TryParse(host, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return $"[{ip}]";
        }

        return host;
    }

    /// <summary>
    /// Web UI link for a discovered host: <c>https://host/</c> when only HTTPS is up and plain
    /// <c>http://host/</c> otherwise.
    /// </summary>
    public static string Url(string host, bool httpOpen = false, bool httpsOpen = false)
    {
        var authority = Authority(host);
        if (string.IsNullOrEmpty(authority)) return "";

        // When both ports are open, plain http wins. Only HTTPS alone gives an https link.
        if (httpsOpen && !httpOpen) return $"https://{authority}/";
        return $"http://{authority}/";
    }

    /// <summary>Race TCP 80/443/9100/631 optimistically; each connect is capped by <paramref name="timeoutMs"/>.</summary>
    public static Hints Probe(string host, int timeoutMs)
    {
        // Blocks the calling thread. The scanner calls it from inside Task.Run.
        return ProbeAsync(host, timeoutMs).GetAwaiter().GetResult();
    }

    public static async Task<Hints> ProbeAsync(string host, int timeoutMs)
    {
        // A non-positive timeout or a blank host returns all-false hints without connecting.
        if (timeoutMs <= 0 || string.IsNullOrWhiteSpace(host)) return default;

        // All four connects start together, so the total wait is about one timeout rather than
        // four.
        var httpTask = IsOpenTask(host, 80, timeoutMs);
        var httpsTask = IsOpenTask(host, 443, timeoutMs);
        var jetTask = IsOpenTask(host, 9100, timeoutMs);
        var ippTask = IsOpenTask(host, 631, timeoutMs);
        try
        {
            // The overall cap is timeoutMs + 200. With 200 that is 400 ms, and any port still
            // pending then counts as closed.
            await Task.WhenAll(httpTask, httpsTask, jetTask, ippTask).WaitAsync(TimeSpan.FromMilliseconds(timeoutMs + 200)).ConfigureAwait(false);
        }
        catch
        {
            // Hints are best-effort and never fail a scan.
        }

        return new Hints(
            Http: Result(httpTask),
            Https: Result(httpsTask),
            JetDirectOrIpp: Result(jetTask) || Result(ippTask));
    }

    public static bool IsOpen(string host, int port, int timeoutMs)
    {
        return IsOpenTask(host, port, timeoutMs).GetAwaiter().GetResult();
    }

    public static async Task<bool> IsOpenTask(string host, int port, int timeoutMs)
    {
        try
        {
            using var client = new TcpClient();
            // Each connect is cancelled after timeoutMs, at least 1 ms. A refused or cancelled
            // connect returns false.
            using var cts = new CancellationTokenSource(Math.Max(1, timeoutMs));
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    private static bool Result(Task<bool> task)
    {
        try
        {
            // The status is checked first so an unfinished task is read as false instead of
            // blocking on Result.
            return task.Status == TaskStatus.RanToCompletion && task.Result;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Which of HTTP, HTTPS, and JetDirect/IPP answered in the optimistic probe.</summary>
    public readonly record struct Hints(bool Http, bool Https, bool JetDirectOrIpp)
    {
        public string UrlFor(string host) => PrinterWeb.Url(host, Http, Https);
    }
}
