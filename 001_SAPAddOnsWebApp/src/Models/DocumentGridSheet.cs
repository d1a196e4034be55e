namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// One sheet of an uploaded file as plain values, for the source-file preview and for writing
/// the result file: its columns in file order and one dictionary per data row.
/// </summary>
public sealed class DocumentGridSheet
{
    public string Name { get; set; } = "";
    public List<DocumentGridColumn> Columns { get; set; } = new();
    /// <summary>Rows keyed by technical field name.</summary>
    public List<Dictionary<string, object?>> Rows { get; set; } = new();
}
