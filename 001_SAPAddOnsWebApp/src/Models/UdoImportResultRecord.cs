namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// Outcome of one main row of a UDO / UDT import: PENDING until sent, then PROCESSING, SUCCESS,
/// FAILED or UNKNOWN (the reply was lost and SAP could not be read back). Attempts counts every
/// POST made for the row, retries included.
/// </summary>
public sealed class UdoImportResultRecord
{
    public string ImportKey { get; set; } = "";
    public int ExcelRow { get; set; }
    /// <summary>The row's Code, empty for objects without one.</summary>
    public string BusinessKey { get; set; } = "";
    public string Status { get; set; } = "PENDING";
    public int Attempts { get; set; }
    /// <summary>HTTP status of the last reply; 0 when none came.</summary>
    public int HttpStatus { get; set; }
    /// <summary>Key SAP gave the new row (Code, DocEntry or DocNum).</summary>
    public string CreatedKey { get; set; } = "";
    public string ErrorCode { get; set; } = "";
    public string ErrorMessage { get; set; } = "";
    public string RequestBody { get; set; } = "";
    public string ResponseBody { get; set; } = "";
    /// <summary>Round-trip ("O") UTC time of the last reply.</summary>
    public string ProcessedAt { get; set; } = "";
}
