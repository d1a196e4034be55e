namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// State of one background document import run, as polled by the client: counts per outcome,
/// the per-row results and, for the full view, the rows, source sheets and file info sent.
/// </summary>
public sealed class DocumentImportJobResponse
{
    public string JobId { get; set; } = "";
    /// <summary>RUNNING, a finished state, or REJECTED when the run never started.</summary>
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public bool StopRequested { get; set; }
    public string DocumentType { get; set; } = "";
    public string Environment { get; set; } = "";
    public string Host { get; set; } = "";
    public string Company { get; set; } = "";
    public string Layout { get; set; } = "";
    public string FileName { get; set; } = "";
    public bool AsDraft { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public int TotalRows { get; set; }
    public int ToSend { get; set; }
    public int Processed { get; set; }
    public int Created { get; set; }
    public int Failed { get; set; }
    public int Unknown { get; set; }
    public int PendingApproval { get; set; }
    public int Skipped { get; set; }
    public int NotSent { get; set; }
    /// <summary>Source document type of a copy run; empty otherwise.</summary>
    public string SourceType { get; set; } = "";
    public List<DocumentImportResultRow> Results { get; set; } = new();
    /// <summary>Only in the full view; null otherwise.</summary>
    public List<DocumentImportPayloadRow>? Rows { get; set; }
    public List<DocumentGridSheet>? SourceSheets { get; set; }
    public DocumentFileInfo? File { get; set; }
}
