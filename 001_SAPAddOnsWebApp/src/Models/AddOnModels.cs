/*
 * Plain data shapes with no behavior: database connection settings, company connection settings
 * that nest a DiApiConfiguration and carry a DbConfigurationId string, a discovery request with
 * its response of found companies plus error texts, and the filters, options, open documents and
 * per-line quantities used for document copying. The configuration types are records, so two
 * instances with equal property values compare equal, including the nested DiApi record, while the
 * remaining classes compare by reference. Every list and dictionary is created empty rather than
 * null.
 */
namespace SAP_AddOns_WebApp.Models;

public sealed record DbConfiguration
{
    /// <summary>
    /// The empty-string defaults apply only at construction, and any caller can still assign null
    /// to these nullable strings, so readers should handle both null and empty.
    /// </summary>
    public string? Id { get; set; } = "";
    public string? DbType { get; set; } = "HANA";
    public string? Environment { get; set; } = "";
    public string? Name { get; set; } = "";
    public string? Host { get; set; } = "";
    public string? UserName { get; set; } = "";
    public string? Password { get; set; } = "";
    /// <summary>
    /// HasPassword is an independent flag: setting or clearing Password does not update it, so
    /// whoever fills this record must keep the two consistent.
    /// </summary>
    public bool HasPassword { get; set; }
    public bool TrustServerCertificate { get; set; }
}

public sealed record DiApiConfiguration
{
    public string? LoginMode { get; set; } = "SAP_CLIENT";
    /// <summary>
    /// Defaults to 9 when not assigned; nothing in this type checks or limits the value.
    /// </summary>
    public int DbServerType { get; set; } = 9;
    public string? SldServer { get; set; } = "";
    public string? LicenseServer { get; set; } = "";
    public string? UserName { get; set; } = "";
    public string? Password { get; set; } = "";
    public bool HasPassword { get; set; }
    public string? UiConnectionString { get; set; } = "";
    /// <summary>
    /// Like HasPassword, this flag is not derived from UiConnectionString and can disagree with it.
    /// </summary>
    public bool HasUiConnectionString { get; set; }
}

public sealed record ServiceLayerConfiguration
{
    public string? ConnectionMethod { get; set; } = "SERVICE_LAYER";
    /// <summary>
    /// A fresh DiApiConfiguration is created at construction, so DiApi is non-null unless a caller
    /// later replaces it.
    /// </summary>
    public DiApiConfiguration DiApi { get; set; } = new DiApiConfiguration();
    public string? Id { get; set; } = "";
    public string? DbConfigurationId { get; set; } = "";
    public string? Environment { get; set; } = "";
    public string? Host { get; set; } = "";
    public string? SchemaName { get; set; } = "";
    public string? Url { get; set; } = "";
    public string? UserName { get; set; } = "";
    public string? Password { get; set; } = "";
    public bool HasPassword { get; set; }
    public bool TrustServerCertificate { get; set; }
}

public sealed class CompanyDiscoveryResponse
{
    public List<ServiceLayerConfiguration> Companies { get; set; } = new();
    public List<string> Errors { get; set; } = new();
}

/// <summary>
/// Positional record: DbConfigurationId has no default and must be passed to the constructor, after
/// which it is init-only.
/// </summary>
public sealed record CompanyDiscoveryRequest(string DbConfigurationId);

public sealed class DocumentCopyFilter
{
    public string SourceType { get; set; } = "";
    public string TargetType { get; set; } = "";
    public UdfSapTargetRow? Target { get; set; }
    public string Customer { get; set; } = "";
    public int? SalesPersonCode { get; set; }
    public int? BranchId { get; set; }
    public string FromDate { get; set; } = "";
    public string ToDate { get; set; } = "";
    public string DocNumbers { get; set; } = "";
    /// <summary>
    /// Null and an empty list are distinct states here, unlike DocNumbers, which is a single string
    /// with no parsing in this type.
    /// </summary>
    public List<int>? DocEntries { get; set; }
    public string LotMethod { get; set; } = "";
}

public sealed class DocumentCopyOption
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class DocumentCopyOptionsResponse
{
    public List<DocumentCopyOption> Customers { get; set; } = new();
    public List<DocumentCopyOption> SalesPersons { get; set; } = new();
    public List<DocumentCopyOption> Branches { get; set; } = new();
    public string Warning { get; set; } = "";
}

public sealed class DocumentCopyOpenDocument
{
    public int DocEntry { get; set; }
    public int DocNum { get; set; }
    public string SeriesName { get; set; } = "";
    public string DocDate { get; set; } = "";
    public string CardCode { get; set; } = "";
    public string CardName { get; set; } = "";
    public string Currency { get; set; } = "";
    public int OpenLines { get; set; }
    public double OpenValue { get; set; }
    public string Manages { get; set; } = "";
}

public sealed class DocumentCopyOpenResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public List<DocumentCopyOpenDocument> Documents { get; set; } = new();
    public bool TooMany { get; set; }
    public int Limit { get; set; }
    public int LineCount { get; set; }
    public int ServiceDocuments { get; set; }
}

public sealed class DocumentCopyLine
{
    public int BaseLine { get; set; }
    public int LineNo { get; set; }
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string Warehouse { get; set; } = "";
    public string Manage { get; set; } = "";
    /// <summary>
    /// These quantities are nullable, so null means no value and is distinct from zero.
    /// </summary>
    public double? OpenAtDownload { get; set; }
    public double? OpenNow { get; set; }
    public string Allocation { get; set; } = "";
    public double? Quantity { get; set; }
    public int ExcelRow { get; set; }
    public bool Error { get; set; }
    public bool HasBins { get; set; }
    public double? Need { get; set; }
    public double? Filled { get; set; }
}

public sealed class DocumentCopyDocument
{
    public int DocNum { get; set; }

    public string Key { get; set; } = "";
    public string SeriesName { get; set; } = "";
    public string DocDate { get; set; } = "";
    public string CardCode { get; set; } = "";
    public string CardName { get; set; } = "";
    /// <summary>
    /// Created with the default string comparer, so header keys are matched ordinally and
    /// case-sensitively.
    /// </summary>
    public Dictionary<string, string> NewHeader { get; set; } = new();
    public List<DocumentCopyLine> Lines { get; set; } = new();
    public List<string> ExistingDrafts { get; set; } = new();
}
