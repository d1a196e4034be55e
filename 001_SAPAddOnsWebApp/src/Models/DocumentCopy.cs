using System.Text.Json.Serialization;

namespace SAP_AddOns_WebApp.Models;

/// <summary>Result of downloading + validating a source document for 문서 복사.</summary>
public sealed class DocumentCopyCheckResponse
{
    /// <summary>False = blocked; true with warning-level issues = confirmation
    /// required before sending.</summary>
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string CheckId { get; set; } = "";

    /// <summary>source doc type / target doc type.</summary>
    public string SourceType { get; set; } = "";
    public string TargetType { get; set; } = "";
    /// <summary>Parsed downloaded date, yyyy-MM-dd.</summary>
    public string DownloadedAt { get; set; } = "";

    public DocumentFileInfo? File { get; set; }
    /// <summary>One canonical payload per document (lines + 로트/시리얼). On a
    /// blocked check it may be empty.</summary>
    public List<DocumentImportPayloadRow> Rows { get; set; } = new();

    /// <summary>Multi-document / multi-layout payloads.</summary>
    public List<DocumentCopyDocument> Documents { get; set; } = new();

    /// <summary>Source-file sheets (values only) for the 원본-엑셀 preview.</summary>
    public List<DocumentGridSheet> SourceSheets { get; set; } = new();

    /// <summary>
    /// Counts are kept alongside the lists so the client can show totals even when Rows is empty on
    /// a blocked check.
    /// </summary>
    public int LineCount { get; set; }
    public int ErrorCount { get; set; }
    public int WarningCount { get; set; }

    /// <summary>Serial/Lot summary. Null when there is nothing to summarize.</summary>
    public LotCheckSummary? Lots { get; set; }

    /// <summary>Checked at, ISO-8601.</summary>
    public string CheckedAt { get; set; } = "";
}

/// <summary>Serial/Lot 검사 summary.</summary>
public sealed class LotCheckSummary
{
    /// <summary>"file" = parsed from the uploaded file; anything else (default "")
    /// = the template's own columns.</summary>
    public string Source { get; set; } = "";
    /// <summary>
    /// Receipt marks whether the target receives stock, which decides how Serial/Lot rows are read.
    /// </summary>
    public bool Receipt { get; set; }
    public int LotRows { get; set; }
    public int SerialRows { get; set; }
    public int BinRows { get; set; }
    /// <summary>
    /// Missing counts rows that need Serial/Lot data but have none.
    /// </summary>
    public int Missing { get; set; }
    /// <summary>File-source Serial/Lot mapping issues.</summary>
    public int FileIssueCount { get; set; }
    public List<string> FileIssues { get; set; } = new();
}

/// <summary>Readiness of a template, shown next to the template name in the
/// 문서 템플릿 dropdown. Informational only.</summary>
public sealed class LotReadiness
{
    /// <summary>
    /// Only "ok" and "warning" are produced; a warning still allows checking unless CanCheck is
    /// false.
    /// </summary>
    public string Level { get; set; } = "ok"; // "ok" | "warning"
    /// <summary>False = the template option is rendered disabled.</summary>
    public bool CanCheck { get; set; } = true;
    public string Message { get; set; } = "";
}

public sealed class LotCheckStatus
{
    public string CheckId { get; set; } = "";
    /// <summary>
    /// Status starts as RUNNING; Result is expected only once the check has finished.
    /// </summary>
    public string Status { get; set; } = "RUNNING"; // RUNNING | DONE | FAILED
    /// <summary>
    /// Stage indexes into Stages, and StageText holds the label for the current stage.
    /// </summary>
    public int Stage { get; set; }
    public string StageText { get; set; } = "";
    public System.Collections.Generic.List<string> Stages { get; set; } = new();
    public DateTimeOffset StartedAt { get; set; }
    public DocumentCopyCheckResponse? Result { get; set; }
    public string Message { get; set; } = "";
    public string FileName { get; set; } = "";
}

/// <summary>Copy context the 문서 복사 page prefills from the download; the
/// server keeps it so executeImport can enforce it.</summary>
public sealed class DocumentCopyContext
{
    /// <summary>
    /// Values are kept as strings so the context round-trips unchanged between the check response
    /// and the execute request.
    /// </summary>
    public string SourceType { get; set; } = "";   // e.g. "PurchaseInvoices"
    public string DownloadedAt { get; set; } = ""; // yyyy-MM-dd
    /// <summary>Keys executeImport locks.</summary>
    public List<string> LockedFields { get; set; } = new();
    /// <summary>Document-level paths the target keeps as new document fields.</summary>
    public List<string> NewDocumentFields { get; set; } = new();
    /// <summary>
    /// Defaults to false, so quantities above the source are refused unless the context explicitly
    /// allows them.
    /// </summary>
    public bool AllowOverQuantity { get; set; }
    /// <summary>
    /// Excluded from JSON so the saved template stays on the server and a client cannot replace it
    /// through the context.
    /// </summary>
    [JsonIgnore] public SavedDocumentTemplate? Template { get; set; }
}

/// <summary>Starts sending a checked document copy.</summary>
public sealed class DocumentCopyStartRequest
{
    public UdfSapTargetRow? Target { get; set; }
    public string CheckId { get; set; } = "";
    /// <summary>Source file name, recorded as the input file of the run.</summary>
    public string FileName { get; set; } = "";
    /// <summary>Save the target as a Draft.</summary>
    public bool AsDraft { get; set; }
}

/// <summary>Import request driven by a stored procedure call.</summary>
public sealed class DocumentImportSpRequest
{
    public UdfSapTargetRow? Target { get; set; }
    public string StoredProcedureCall { get; set; } = "";
    /// <summary>
    /// Defaults to "GRID" when the request omits the mode.
    /// </summary>
    public string DataMode { get; set; } = "GRID";
}

public class DocumentImportValidateRequest
{
    public UdfSapTargetRow? Target { get; set; }
    public string DataMode { get; set; } = "GRID";
    public string DocumentType { get; set; } = "";
    public List<DocumentImportPayloadRow> Rows { get; set; } = new();
}

/// <summary>Execute request for the document import.</summary>
public sealed class DocumentImportExecuteRequest : DocumentImportValidateRequest
{
    /// <summary>Source file metadata (known after the check upload).</summary>
    public DocumentFileInfo? File { get; set; }
    public bool AsDraft { get; set; }
    /// <summary>Copy context (same object that the check response returned).</summary>
    public DocumentCopyContext? CopyFrom { get; set; }
    /// <summary>
    /// BeforeSend runs per document before it is sent and returns a string; it is server-side only
    /// and never bound from the request body.
    /// </summary>
    [JsonIgnore] public System.Func<DocumentImportPayloadRow, CancellationToken, Task<string>>? BeforeSend { get; set; }

    /// <summary>
    /// These server-side hooks are excluded from JSON so a client cannot supply or override them.
    /// </summary>
    [JsonIgnore] public bool ReconcileByNumbers { get; set; }
    /// <summary>
    /// ReadNumbers takes a list of numeric keys and returns one property bag per record found, used
    /// when reconciling by numbers.
    /// </summary>
    [JsonIgnore] public Func<IReadOnlyList<int>, CancellationToken, Task<List<Dictionary<string, object?>>>>? ReadNumbers { get; set; }

    /// <summary>Builds the result workbook.</summary>
    [JsonIgnore] public Func<Dictionary<string, DocumentImportResultRow>, bool, Action<ClosedXML.Excel.XLWorkbook>?, (byte[] Bytes, string Stamp)>? ResultWorkbook { get; set; }
    /// <summary>Source-file sheets (from the check response).</summary>
    public List<DocumentGridSheet> SourceSheets { get; set; } = new();
    /// <summary>Source file name.</summary>
    public string FileName { get; set; } = "";
    public string Layout { get; set; } = "";
}

/// <summary>Approval content for PENDING_APPROVAL documents.</summary>
public sealed class DocumentApprovalNote
{
    /// <summary>
    /// Level starts at "none" and stays there when nothing applies to approval.
    /// </summary>
    public string Level { get; set; } = "none";
    public string Message { get; set; } = "";
    public int Total { get; set; }
    /// <summary>
    /// Applies and Maybe split Total by how surely the approval applies to each document.
    /// </summary>
    public int Applies { get; set; }
    public int Maybe { get; set; }
    public List<DocumentApprovalOutcome> Documents { get; set; } = new();
}
public sealed class DocumentApprovalOutcome
{
    public string ImportId { get; set; } = "";
    public string Level { get; set; } = "none";
}

/// <summary>One pending document to send after approval.</summary>
public sealed class DocumentApprovalDocument
{
    public string ImportId { get; set; } = "";
    /// <summary>
    /// Payload is the JSON body stored when the document was held, and it is sent as is after
    /// approval.
    /// </summary>
    public string Payload { get; set; } = "";
}

public sealed class DocumentApprovalRequest
{
    public UdfSapTargetRow? Target { get; set; }
    public List<DocumentApprovalDocument>? Documents { get; set; }
    public string DocumentType { get; set; } = "";
}

/// <summary>
/// Optional lot and serial columns chosen for a company's lot files (fields of
/// LotWorkbook.LotOptions / SerialOptions). The choice is stored as {"lot": [...], "serial": [...]},
/// so the names are fixed here for both the request body and the stored form.
/// </summary>
public sealed class LotColumnsRequest
{
    public UdfSapTargetRow? Target { get; set; }
    [JsonPropertyName("lot")] public List<string> Lot { get; set; } = new();
    [JsonPropertyName("serial")] public List<string> Serial { get; set; } = new();
}

/// <summary>Export template of a source document type for the copy screen: the company, the
/// source type and, when saving, the chosen columns in order.</summary>
public sealed class DocumentCopyTemplateRequest
{
    public UdfSapTargetRow? Target { get; set; }
    public string SourceType { get; set; } = "";
    public List<DocumentTemplateColumn>? Columns { get; set; }
}
