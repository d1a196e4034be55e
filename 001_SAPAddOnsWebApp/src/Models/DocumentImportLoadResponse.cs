namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// Documents read from a stored procedure or from an uploaded Excel file: the columns returned,
/// one payload row per document, and whether anything was read.
/// </summary>
public sealed class DocumentImportLoadResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    /// <summary>Where the rows came from, e.g. "SP", or the file's layout (SINGLE / HEADER_LINES).</summary>
    public string Layout { get; set; } = "";
    /// <summary>Column names in the order the source returned them.</summary>
    public List<string> Columns { get; set; } = new();
    public List<DocumentImportPayloadRow> Rows { get; set; } = new();
    /// <summary>Uploaded file only: what its marker says (document type, layout, result/draft, company binding).</summary>
    public DocumentFileInfo? File { get; set; }
    /// <summary>Uploaded file only: the sheets as read, handed back with the import job for its result file.</summary>
    public List<DocumentGridSheet> SourceSheets { get; set; } = new();
}
