using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>Saved connection details offered as form defaults; deliberately without passwords.</summary>
public sealed class UdfSapBootstrapService(DbConfigurationService configurations)
{
    public UdfSapBootstrapDefaults GetBootstrapDefaults()
    {
        // The first saved database supplies the defaults; with none saved, every field is empty.
        var configuration = configurations.GetDatabases(false).FirstOrDefault();
        return new()
        {
            Server = configuration?.Host ?? "",
            Database = configuration?.Name ?? "",
            UserName = configuration?.UserName ?? "",
            HostNames = [.. configurations.GetDatabases(false).Select(x => x.Host).Distinct()]
        };
    }

    /// <summary>
    /// Stored connection behind one company, resolved by the configuration service.
    /// </summary>
    public SapConnectionSettings GetConnectionSettings(UdfSapTargetRow? target = null) => configurations.ResolveDatabase(target);
}
