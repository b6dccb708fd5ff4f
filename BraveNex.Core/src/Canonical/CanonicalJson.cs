using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace BraveNex.Core.Canonical;

/// <summary>
/// Canonical JSON serializer: ordinal-sorted keys, compact separators.
/// </summary>
public static class CanonicalJson
{
    /// <summary>
    /// Serialize <paramref name="element"/> to canonical JSON bytes.
    /// </summary>
    public static byte[] GetBytes(JsonElement element, bool ensureAscii, string? skipTopKey = null)
    {
        var sb = new StringBuilder();
        // top: true is what lets skipTopKey apply, and Write passes it only to the root, so a
        // same-named key inside a nested object is still written.
        Write(sb, element, ensureAscii, skipTopKey, top: true);
        // With ensureAscii false, non-ASCII characters are left raw in the text and come out as
        // multibyte UTF-8 here.
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Returns exactly the text GetBytes builds, decoded back from its UTF-8 bytes.
    /// </summary>
    public static string Stringify(JsonElement element, bool ensureAscii, string? skipTopKey = null) =>
        Encoding.UTF8.GetString(GetBytes(element, ensureAscii, skipTopKey));

    public static JsonElement Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // Clone detaches the element from the document, which is disposed when this method
        // returns; without it the returned element could not be read.
        return doc.RootElement.Clone();
    }

    private static void Write(StringBuilder sb, JsonElement element, bool ensureAscii, string? skipTopKey, bool top)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                WriteObject(sb, element, ensureAscii, top ? skipTopKey : null);
                break;
            case JsonValueKind.Array:
                sb.Append('[');
                var first = true;
                foreach (var item in element.EnumerateArray())
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, item, ensureAscii, null, top: false);
                }
                sb.Append(']');
                break;
            case JsonValueKind.String:
                WriteString(sb, element.GetString() ?? string.Empty, ensureAscii);
                break;
            case JsonValueKind.Number:
                WriteNumber(sb, element);
                break;
            case JsonValueKind.True:
                sb.Append("true");
                break;
            case JsonValueKind.False:
                sb.Append("false");
                break;
            case JsonValueKind.Null:
                sb.Append("null");
                break;
            default:
                // Reached for JsonValueKind.Undefined, such as a default JsonElement.
                throw new FormatException($"Unsupported JSON value {element.ValueKind}.");
        }
    }

    private static void WriteObject(StringBuilder sb, JsonElement element, bool ensureAscii, string? skipKey)
    {
        var pairs = element.EnumerateObject()
            .Where(p => skipKey is null || p.Name != skipKey)
            .Select(p => (p.Name, p.Value))
            .ToList();

        // Ordinal comparison sorts by UTF-16 code unit, without culture rules, so "B" (0x42) sorts
        // before "a" (0x61). Duplicate names are all written, and because List.Sort is not stable
        // their relative order is not fixed.
        pairs.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

        sb.Append('{');
        for (var i = 0; i < pairs.Count; i++)
        {
            if (i > 0) sb.Append(',');
            // Keys are always written with ensureAscii false, so non-ASCII characters in a key
            // stay raw even when values are being escaped.
            WriteString(sb, pairs[i].Name, ensureAscii: false);
            sb.Append(':');
            Write(sb, pairs[i].Value, ensureAscii, null, top: false);
        }

        sb.Append('}');
    }

    private static void WriteNumber(StringBuilder sb, JsonElement element)
    {
        var raw = element.GetRawText();

        // Canonical integers are copied verbatim, so "12345678901234567890" keeps all its digits
        // instead of losing precision through double.
        if (IsCanonicalInteger(raw))
        {
            sb.Append(raw);
            return;
        }

        // Everything else goes through double. For example "1.50" becomes "1.5", and "1e2" becomes
        // 100 and then "100.0".
        var d = element.GetDouble();
        sb.Append(FormatPythonFloat(d));
    }

    private static bool IsCanonicalInteger(string raw)
    {
        // Accepts an optional minus followed by either a lone "0" or digits with no leading zero.
        // "-0" and "42" pass, while "007", "1.0", "1e3" and "-" fail.
        if (raw.Length == 0) return false;

        var i = 0;
        if (raw[0] == '-')
        {
            if (raw.Length == 1) return false;
            i = 1;
        }

        // A leading zero is allowed only as the whole number: "0" is true, "05" is false.
        if (raw[i] == '0')
        {
            return raw.Length == i + 1;
        }

        while (i < raw.Length)
        {
            if (raw[i] < '0' || raw[i] > '9') return false;
            i++;
        }

        return true;
    }

    /// <summary>
    /// Approximate Python's <c>repr(float)</c> / json.dumps.
    /// </summary>
    internal static string FormatPythonFloat(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d))
        {
            throw new FormatException("Non-finite numbers cannot be encoded in JSON.");
        }

        if (d == 0)
        {
            // d == 0 is also true for negative zero, so the sign bit decides. Input "-0.0" is not
            // a canonical integer, so it reaches this point and yields "-0.0".
            return d < 0 && BitConverter.DoubleToInt64Bits(d) < 0 ? "-0.0" : "0.0";
        }

        // Whole values below 1e16 in magnitude get one decimal place: 100 becomes "100.0" and -3
        // becomes "-3.0". Larger ones take the round-trip path below.
        if (d == Math.Truncate(d) && Math.Abs(d) < 1e16)
        {
            return d.ToString("0.0", CultureInfo.InvariantCulture);
        }

        // "R" gives the shortest text that round-trips. For example 1e16 gives "1E+16", which the
        // next step lowercases to "1e+16".
        var s = d.ToString("R", CultureInfo.InvariantCulture);
        if (s.Contains('E'))
        {
            s = s.Replace('E', 'e');
        }

        // Keeps a fractional or exponent marker so the output always reads back as a float, never
        // as an integer.
        if (!s.Contains('.') && !s.Contains('e'))
        {
            s += ".0";
        }

        return s;
    }

    internal static void WriteString(StringBuilder sb, string s, bool ensureAscii)
    {
        sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20 || (ensureAscii && c >= 0x80))
                    {
                        sb.Append("\\u");
                        sb.Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(c);
                    }

                    break;
            }
        }

        sb.Append('"');
    }
}
