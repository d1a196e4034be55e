namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// Which UDO or user table of which company to read, template, check or import. ObjectKind is
/// "UDO" or "UDT"; a UDT may be typed with or without its @. EntityName overrides the Service
/// Layer entity (default: the UDO code, or U_ plus the table name).
/// </summary>
public sealed class UdoMetadataRequest
{
    public UdfSapTargetRow? Target { get; set; }
    public string ObjectKind { get; set; } = "UDO";
    public string UdoCode { get; set; } = "";
    public string EntityName { get; set; } = "";
    public string ServiceUser { get; set; } = "";
    /// <summary>
    /// Holds the service credential in clear text while the request is bound, so it should not be
    /// logged or echoed back.
    /// </summary>
    public string ServicePassword { get; set; } = "";
    public string ProjectCode { get; set; } = "";
}
