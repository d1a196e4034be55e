namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// Result of checking document payloads before import: the rows with their issues, the names
/// found in SAP per code field, and the error and warning counts.
/// </summary>
public sealed class DocumentImportValidateResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public List<DocumentImportPayloadRow> Rows { get; set; } = new();
    public int ErrorCount { get; set; }
    public int WarningCount { get; set; }
    /// <summary>True when the master data checks against SAP ran.</summary>
    public bool SapChecked { get; set; }
    /// <summary>Why SAP could not be checked; empty when it was.</summary>
    public string SapWarning { get; set; } = "";
    /// <summary>Per field (CardCode, ItemCode ...): code found in SAP mapped to its name.</summary>
    public Dictionary<string, Dictionary<string, string>> Lookups { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
