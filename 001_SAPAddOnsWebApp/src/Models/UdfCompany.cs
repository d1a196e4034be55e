namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// One company database on a server, with the saved connections (ways) that can write to it.
/// A company with no way is on the server but has no connection in Setting yet.
/// </summary>
public sealed class UdfCompany
{
    public string SchemaName { get; set; } = "";
    public string Name { get; set; } = "";
    public List<UdfCompanyWay> Ways { get; set; } = [];
}
