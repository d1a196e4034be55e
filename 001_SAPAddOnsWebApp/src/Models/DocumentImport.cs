namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// Status values of the file-driven document import.
/// </summary>
public static class DocumentImportStatus
{
    /// <summary>
    /// The constants below are compared as plain strings, so any value change must match what
    /// stored rows and the client already use.
    /// </summary>
    public const string Pending = "PENDING";
    public const string Sending = "SENDING";
    public const string Created = "CREATED";
    public const string Failed = "FAILED";
    /// <summary>Transport failed before the server received a response.
    /// The document may already exist, so a retry must check it first.</summary>
    public const string Unknown = "UNKNOWN";
    public const string NotSent = "NOT_SENT";

    /// <summary>
    /// Skipped statuses describe rows not sent in this run because an earlier state or empty
    /// content made sending pointless or unsafe.
    /// </summary>
    public const string SkippedCreated = "SKIPPED_CREATED";
    public const string SkippedUnknown = "SKIPPED_UNKNOWN";
    public const string SkippedEmpty = "SKIPPED_EMPTY";
    /// <summary>Waiting for approval.</summary>
    public const string PendingApproval = "PENDING_APPROVAL";
    public const string SkippedPending = "SKIPPED_PENDING";

    /// <summary>
    /// Only the four SKIPPED_* values count as skipped; PENDING_APPROVAL and NOT_SENT are not, so
    /// callers must handle them separately.
    /// </summary>
    public static bool IsSkipped(string status) => status is SkippedCreated or SkippedUnknown or SkippedEmpty or SkippedPending;
}

/// <summary>A parse/validation problem. <c>Line</c> lives in the original file
/// space; grid cells carry Sheet/Row instead.</summary>
public sealed class DocumentIssue
{
    public int? Line { get; set; }
    public string? Sheet { get; set; }
    public int? Row { get; set; }
    /// <summary>
    /// Only "error" and "warning" are meant here; anything other than "error" should not block a
    /// send if callers test for "error" alone.
    /// </summary>
    public string Severity { get; set; } = "error"; // error | warning
    public string Field { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>Generation basis. Default "file".</summary>
    public string Source { get; set; } = "file";
}

/// <summary>One canonical payload per document. Previous* fields are the
/// per-row state of an earlier send.</summary>
public sealed class DocumentImportPayloadRow
{
    /// <summary>
    /// RowNumber is for display and ordering only; matching across runs goes through ImportId.
    /// </summary>
    public int RowNumber { get; set; }

    /// <summary>Stable doc identifier — never the row number.</summary>
    public string ImportId { get; set; } = "";
    /// <summary>
    /// Defaults to an empty JSON object so the payload always parses even when nothing was mapped.
    /// </summary>
    public string Payload { get; set; } = "{}";
    public string Error { get; set; } = "";

    /// <summary>SKIPPED_CREATED / SKIPPED_UNKNOWN / SKIPPED_EMPTY or
    /// PENDING_APPROVAL.</summary>
    public string SkipStatus { get; set; } = "";

    /// <summary>Per-doc issues.</summary>
    public List<DocumentIssue> Issues { get; set; } = new();

    /// <summary>
    /// Previous* fields are empty strings, not null, when there was no earlier send, so emptiness
    /// is the test for "never sent".
    /// </summary>
    public string PreviousDocEntry { get; set; } = "";
    public string PreviousDocNum { get; set; } = "";
    public string PreviousMessage { get; set; } = "";
    public string PreviousDraftEntry { get; set; } = "";
}

/// <summary>Outcome of sending one document.</summary>
public sealed class DocumentImportResultRow
{
    public int RowNumber { get; set; }
    public string ImportId { get; set; } = "";
    public string Status { get; set; } = DocumentImportStatus.Pending;
    /// <summary>
    /// A row skipped because it was already created still counts as success, so a re-run reports
    /// earlier creations as successes rather than failures.
    /// </summary>
    public bool Success => Status is DocumentImportStatus.Created or DocumentImportStatus.SkippedCreated;
    public int StatusCode { get; set; }
    public string DocEntry { get; set; } = "";
    public string DocNum { get; set; } = "";
    public string DraftEntry { get; set; } = "";
    public string Error { get; set; } = "";
    public string Detail { get; set; } = "";
}
