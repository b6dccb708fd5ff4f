/*
 * Contract for asynchronously and cancellably probing one IP address during a scan.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace BraveNex.Core.Scan;

public interface IHostProber
{
    Task<ProbeValues> ProbeAsync(IPAddress host, ScanOptions options, CancellationToken cancellationToken);
}
