/*
 * Runs the SNMP probe on the command-line arguments and returns its ExitCode.
 */
using BraveNex.Core.Snmp;

namespace BraveNex.Probe;

internal static class Program
{
    private static int Main(string[] args) => SnmpProbeRunner.Run(args).ExitCode;
}
