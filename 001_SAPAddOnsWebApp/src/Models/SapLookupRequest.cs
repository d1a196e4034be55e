namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// A lookup in one chosen company: its user tables and objects, or one field's metadata given by
/// table scope, table name and field name.
/// </summary>
public sealed class SapLookupRequest
{
    public UdfSapTargetRow? Target { get; set; }
    public string TableScope { get; set; } = "Table SAP";
    public string TableName { get; set; } = "";
    public string FieldName { get; set; } = "";
}
