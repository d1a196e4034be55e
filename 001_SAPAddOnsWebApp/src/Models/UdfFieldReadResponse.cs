namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// A user-defined field as one company holds it, read to fill the UDF form before an update or
/// delete. Found stays false when the company has no such field or the read failed; Message says
/// which.
/// </summary>
public sealed class UdfFieldReadResponse
{
    public bool Found { get; set; }
    public string Message { get; set; } = "";
    public string TableName { get; set; } = "";
    /// <summary>The field name without its "U_" prefix.</summary>
    public string FieldName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Type { get; set; } = "";
    public string SubType { get; set; } = "";
    public int Size { get; set; }
    public string DefaultValue { get; set; } = "";
    public bool Mandatory { get; set; }
    public List<UdfSapFieldValue> ValidValues { get; set; } = [];
}
