namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// Saved connection details offered as form defaults: the first saved database's server, name and
/// user, and every saved database host. It never carries a password.
/// </summary>
public sealed class UdfSapBootstrapDefaults
{
    public string Server { get; set; } = "";
    public string Database { get; set; } = "";
    public string UserName { get; set; } = "";
    public List<string> HostNames { get; set; } = [];
}
