using System.Text.Json;

namespace SAP_AddOns_WebApp.Services;

/// <summary>Đối số truy vấn, đi bằng tên (@FromDate, @CardKeys, @Keys, …).</summary>
public sealed class SapReadArgs : Dictionary<string, object?>
{
    public SapReadArgs() : base(StringComparer.Ordinal) { }

    /// <summary>
    /// Overwrites any existing value with the same name and returns this instance for chaining.
    /// </summary>
    public SapReadArgs With(string name, object? value)
    {
        this[name] = value;
        return this;
    }

    /// <summary>
    /// The values are copied into a List when called, so later changes to the source sequence have
    /// no effect.
    /// </summary>
    public static SapReadArgs List(string name, IEnumerable<string> values)
        => new SapReadArgs().With(name, values.ToList());
}

/// <summary>
/// Dạng đọc của một truy vấn SAP cho chế độ Service Layer: OData đã dựng sẵn.
/// </summary>
/// <param name="Filters">
/// Bộ lọc OData dựng từ đối số, mỗi phần một điều kiện.
/// </param>
/// <param name="EntityOf">Chọn bảng OData theo đối số; null → dùng Entity.</param>
public sealed record SapServiceLayerForm(
    string Entity,
    string Select,
    Func<SapReadArgs, IEnumerable<string>> Filters,
    Func<JsonElement, Dictionary<string, object?>> Row,
    Func<JsonElement, IEnumerable<Dictionary<string, object?>>>? Rows = null,
    Func<SapReadArgs, string>? EntityOf = null)
{
    /// <summary>Bảng OData của một lần đọc cụ thể.</summary>
    public string EntityFor(SapReadArgs args) => EntityOf?.Invoke(args) ?? Entity;
}

/// <summary>
/// Một truy vấn lấy dữ liệu từ công ty SAP, kèm cách lấy lại cùng dữ liệu đó qua
/// Service Layer.
/// </summary>
public sealed class SapReadQuery
{
    public required string Name { get; init; }
    public required string Subject { get; init; }
    public required string Sql { get; init; }
    /// <summary>
    /// Truy vấn riêng cho HANA. Null → dùng <see cref="Sql"/>.
    /// </summary>
    public string? HanaSql { get; init; }
    /// <summary>Null → truy vấn chạy bằng SQL trong cả hai chế độ.</summary>
    public SapServiceLayerForm? ServiceLayer { get; init; }
    /// <summary>
    /// Chuẩn hóa từng dòng sau khi đọc.
    /// </summary>
    public Action<Dictionary<string, object?>>? Shape { get; init; }
    /// <summary>
    /// Defaults to true when the initializer does not set it.
    /// </summary>
    public bool Checked { get; init; } = true;
}
