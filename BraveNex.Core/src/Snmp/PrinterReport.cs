/*
 * Carries one printer's query result to the dashboard as JSON. Each JsonPropertyName fixes a
 * snake_case key, so renaming a C# property leaves the output unchanged, but editing an attribute
 * changes the key that readers of the JSON see. A report lists its supplies as SupplyReading rows,
 * and each row holds a Status and Severity of its own beside the report's.
 */
using System.Text.Json.Serialization;

namespace BraveNex.Core.Snmp;

/// <summary>Result of one printer query, as the dashboard shows it.</summary>
public sealed class PrinterReport
{
    [JsonPropertyName("host")] public string Host { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("port")] public int Port { get; set; }
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("severity")] public int Severity { get; set; }
    /// <summary>
    /// The values are typed object?, so System.Text.Json writes each one by its runtime type: a
    /// number stays a number and text stays a string.
    /// </summary>
    [JsonPropertyName("info")] public Dictionary<string, object?> Info { get; set; } = new();
    [JsonPropertyName("supplies")] public List<SupplyReading> Supplies { get; set; } = new();
    [JsonPropertyName("http_open")] public bool HttpOpen { get; set; }
    [JsonPropertyName("https_open")] public bool HttpsOpen { get; set; }
    [JsonPropertyName("web_url")] public string WebUrl { get; set; } = "";
    [JsonPropertyName("diagnostic_log")] public string? DiagnosticLog { get; set; }
    [JsonPropertyName("last_seen")] public double? LastSeen { get; set; }
    [JsonPropertyName("consecutive_failures")] public int ConsecutiveFailures { get; set; }
    [JsonPropertyName("skipped")] public bool Skipped { get; set; }
}

/// <summary>One classified row of the Printer-MIB supplies table.</summary>
public sealed class SupplyReading
{
    [JsonPropertyName("device_index")] public int DeviceIndex { get; set; }
    [JsonPropertyName("index")] public int Index { get; set; }
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    /// <summary>
    /// Type, SupplyClass and Unit are object? as well, so each one serializes as whatever value was
    /// stored, whether a number or a name.
    /// </summary>
    [JsonPropertyName("type")] public object? Type { get; set; }
    [JsonPropertyName("supply_class")] public object? SupplyClass { get; set; }
    [JsonPropertyName("unit")] public object? Unit { get; set; }
    [JsonPropertyName("colorant")] public string? Colorant { get; set; }
    /// <summary>
    /// Level, Max and Percent are nullable, so an unset value is written as JSON null rather than
    /// 0.
    /// </summary>
    [JsonPropertyName("level")] public long? Level { get; set; }
    [JsonPropertyName("max")] public long? Max { get; set; }
    [JsonPropertyName("percent")] public double? Percent { get; set; }
    [JsonPropertyName("percent_meaning")] public string PercentMeaning { get; set; } = "";
    [JsonPropertyName("is_receptacle")] public bool IsReceptacle { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("severity")] public int Severity { get; set; }
    [JsonPropertyName("note")] public string Note { get; set; } = "";
}
