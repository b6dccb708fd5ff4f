/*
 * Holds either the deduplicated hosts to scan or, when TooLarge, an empty host list plus the
 * estimated size; Count returns whichever of the two applies.
 */
using System.Net;

namespace BraveNex.Core.Scan;

/// <summary>Result of parsing scan target text.</summary>
public sealed class ParsedRange
{
    public IReadOnlyList<IPAddress> Hosts { get; init; } = Array.Empty<IPAddress>();
    public int Estimated { get; init; }
    public bool TooLarge { get; init; }
    public string? Warning { get; init; }
    public string Display { get; init; } = "";

    public int Count => TooLarge ? Estimated : Hosts.Count;
}
