namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// State of one UDO / UDT import run as the client polls it: the SAP login state, the counts per
/// result status, whether failed rows may be sent again, and every record in sheet order. A
/// refused start or an unknown job carries only Status and Message.
/// </summary>
public sealed class UdoImportJobResponse
{
    public string JobId { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public string ServiceLayerLoginStatus { get; set; } = "NOT_CHECKED";
    public string ServiceLayerLoginMessage { get; set; } = "";
    public int TotalRecords { get; set; }
    /// <summary>Records with a final status (SUCCESS, FAILED or UNKNOWN).</summary>
    public int ProcessedRecords { get; set; }
    public int SuccessRecords { get; set; }
    public int FailedRecords { get; set; }
    public int UnknownRecords { get; set; }
    public int Percent { get; set; }
    /// <summary>True when the run is not processing and some record FAILED; UNKNOWN records are never re-sent.</summary>
    public bool CanRetry { get; set; }
    public string ObjectKind { get; set; } = "";
    public string UdoCode { get; set; } = "";
    public string UdoName { get; set; } = "";
    public string Company { get; set; } = "";
    public string Environment { get; set; } = "";
    public string FileName { get; set; } = "";
    public List<UdoImportResultRecord> Records { get; set; } = [];
}
