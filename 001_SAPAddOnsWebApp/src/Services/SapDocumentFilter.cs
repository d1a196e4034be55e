namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Conditions of one document read; empty lists and null values add no condition.
/// </summary>
public sealed class SapDocumentFilter
{
    /// <summary>Only open documents (DocStatus 'O').</summary>
    public bool OpenOnly { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public List<int> DocNums { get; set; } = new();
    public List<int> DocEntries { get; set; } = new();
    public List<string> CardCodes { get; set; } = new();
    public int? SalesPerson { get; set; }
    public int? Branch { get; set; }
    /// <summary>Object name (e.g. oInvoices) of the drafts read; empty = no draft filter.</summary>
    public string DraftType { get; set; } = "";
}
