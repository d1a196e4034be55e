namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// Documents read from a source other than a file (a stored procedure): the columns returned,
/// one payload row per document, and whether anything was read.
/// </summary>
public sealed class DocumentImportLoadResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    /// <summary>Where the rows came from, e.g. "SP".</summary>
    public string Layout { get; set; } = "";
    /// <summary>Column names in the order the source returned them.</summary>
    public List<string> Columns { get; set; } = new();
    public List<DocumentImportPayloadRow> Rows { get; set; } = new();
}
