namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// One result row of a UDF import run with what was sent to SAP and what SAP answered, for
/// tracing a failure. A row that was never sent has empty bodies.
/// </summary>
public sealed class UdfImportDetailRow
{
    public int RowId { get; set; }
    public int ExcelRow { get; set; }
    public string TableName { get; set; } = "";
    public string PhysicalName { get; set; } = "";
    public string ImportStatus { get; set; } = "";
    public string ErrorCode { get; set; } = "";
    public string ErrorMessage { get; set; } = "";
    public string ProcessedAt { get; set; } = "";
    public string RequestBody { get; set; } = "";
    public string ResponseBody { get; set; } = "";
}
