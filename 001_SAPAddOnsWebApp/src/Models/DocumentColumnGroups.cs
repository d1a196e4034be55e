namespace SAP_AddOns_WebApp.Models;

/// <summary>
/// Catalogo de grupos de colunas para os layouts de planilha.
/// </summary>
public static class DocumentColumnGroups
{
    /// <summary>
    /// Group tags used to classify spreadsheet columns, stored as strings so they can be compared
    /// with the sheet layout.
    /// </summary>
    public const string Link = "LINK";
    public const string Header = "HEADER";
    public const string Line = "LINE";
    public const string System = "SYSTEM";
    public const string Source = "SOURCE";
    public const string Key = "KEY";
    public const string LotKey = "LOTKEY";
    public const string Calc = "CALC";
}
