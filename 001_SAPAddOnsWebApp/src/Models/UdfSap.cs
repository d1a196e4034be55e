/*
 * Holds the shapes passed between server and page for setting up user-defined fields and tables on
 * SAP targets: a bootstrap response with the type lists, target rows, link tables and defaults; a
 * defaults holder with matching lists; and a company list grouped by server, each server carrying
 * its companies or the error met while reading them.
 */
namespace SAP_AddOns_WebApp.Models;

public sealed class UdfSapBootstrapResponse
{
    public bool LoadedFromDb { get; set; }
    public string[] FieldTypes { get; set; } = Array.Empty<string>();
    public string[] NewTableTypes { get; set; } = Array.Empty<string>();
    public string[] FieldSubTypes { get; set; } = Array.Empty<string>();
    public string[] TableScopes { get; set; } = Array.Empty<string>();
    public List<UdfSapTargetRow> TargetRows { get; set; } = new();
    public List<UdfSapLookupItem> LinkTables { get; set; } = new();
    public string Message { get; set; } = "";
    public UdfSapBootstrapDefaults BootstrapDefaults { get; set; } = new();
}

public sealed class UdfSapDefaults
{
    /// <summary>
    /// Builds a new array on each call: when newTable is true it gives the bott_ table kinds,
    /// otherwise the db_ field kinds.
    /// </summary>
    public string[] GetFieldTypes(bool newTable)
    {
        return newTable
            ? new[] { "bott_NoObject", "bott_NoObjectAutoIncrement", "bott_MasterData", "bott_MasterDataLines", "bott_Document", "bott_DocumentLines" }
            : new[] { "db_Alpha", "db_Date", "db_Float", "db_Memo", "db_Numeric" };
    }

    public string[] FieldSubTypes { get; set; } = Array.Empty<string>();
    public string[] TableScopes { get; set; } = Array.Empty<string>();
    public List<UdfSapLookupItem> LinkTables { get; set; } = new();
    public string DefaultProjectCode { get; set; } = "";
}

public sealed record UdfSapLookupItem(string Code, string Name);

/// <summary>
/// As a record, two rows with the same eight property values compare equal and hash alike, so
/// changing a property on a row kept in a hash set or dictionary key breaks the lookup.
/// </summary>
public sealed record UdfSapTargetRow
{
    public string ConnectionMethod { get; set; } = "SERVICE_LAYER";
    public bool Selected { get; set; } = true;
    public string Environment { get; set; } = "DEV";
    public string Name { get; set; } = "";
    public string HOST { get; set; } = "";
    public string STATUS { get; set; } = "";
    public string PRJ { get; set; } = "";
    public string LoginMode { get; set; } = "";
}

public sealed class UdfCompanyListResponse
{
    public List<UdfCompanyServer> Servers { get; set; } = new();
    public string Message { get; set; } = "";
}

public sealed class UdfCompanyServer
{
    public string Id { get; set; } = "";
    public string Environment { get; set; } = "";
    public string Host { get; set; } = "";
    public string DbType { get; set; } = "";
    public List<UdfCompany> Companies { get; set; } = new();
    public bool DeclaredOnly { get; set; }
    public string ReadError { get; set; } = "";
}

public sealed class UdfCompanyWay
{
    public string Kind { get; set; } = "OWN";
    public string Text { get; set; } = "";
    /// <summary>
    /// Starts as a new row, so it carries the row defaults (SERVICE_LAYER, selected, DEV) until it
    /// is replaced.
    /// </summary>
    public UdfSapTargetRow Target { get; set; } = new();
}
