namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Tên property của cặp cờ dùng / ngừng dùng trên bản ghi dữ liệu chủ, và cột Active suy ra từ cặp
/// đó.
/// </summary>
public static class BpFields
{
    /// <summary>Cột Active của file (không có property riêng).</summary>
    public const string Active = MasterDefinition.ActiveField;

    /// <summary>tYES khi đang dùng.</summary>
    public const string Valid = "Valid";

    /// <summary>tYES khi ngừng dùng.</summary>
    public const string Frozen = "Frozen";
}
