namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// Row counts of one checked UDF file, by preview status. ImportableRows counts the rows a start
/// request would send; ALREADY_EXISTS and INVALID rows are never importable.
/// </summary>
public sealed class UdfImportSummary
{
    public int TotalRows { get; set; }
    public int ValidRows { get; set; }
    public int WarningRows { get; set; }
    public int InvalidRows { get; set; }
    public int AlreadyExistsRows { get; set; }
    public int ImportableRows { get; set; }
}
