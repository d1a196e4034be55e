namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// State of one UDF import run as the client polls it: READY, PROCESSING, COMPLETED,
/// PARTIAL_SUCCESS, FAILED or STOPPED, with the counts per result status and the result rows in
/// sheet order. A refused start carries only Status and Message (READY asks for confirmation).
/// </summary>
public sealed class UdfImportJobResponse
{
    public string JobId { get; set; } = "";
    /// <summary>The check result the run was started from.</summary>
    public string SessionId { get; set; } = "";
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public int TotalRows { get; set; }
    /// <summary>Rows with a final status; rows still PROCESSING are not counted.</summary>
    public int ProcessedRows { get; set; }
    /// <summary>ProcessedRows as a whole percentage of TotalRows.</summary>
    public int Percent { get; set; }
    public int SuccessRows { get; set; }
    public int SkippedRows { get; set; }
    /// <summary>FAILED and UNKNOWN rows together.</summary>
    public int FailedRows { get; set; }
    public int NotProcessedRows { get; set; }
    public List<UdfImportResultRow> Rows { get; set; } = [];
}
