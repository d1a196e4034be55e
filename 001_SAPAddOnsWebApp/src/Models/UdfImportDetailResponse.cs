namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// The detail view of one UDF import run: which file went to which company, when, how it ended,
/// and every row with its request and response bodies.
/// </summary>
public sealed class UdfImportDetailResponse
{
    public string JobId { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Company { get; set; } = "";
    public string Environment { get; set; } = "";
    /// <summary>Round-trip ("O") UTC time the run was started.</summary>
    public string StartedAt { get; set; } = "";
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public List<UdfImportDetailRow> Rows { get; set; } = [];
}
