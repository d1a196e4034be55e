namespace SAP_AddOns_WebApp.Services;

/// <summary>Một danh mục đọc theo tên truy vấn của <see cref="SapReadQueries"/> (ví dụ "MdGroups"), không đối số.</summary>
public sealed record StiEntityQuery(string Query);

public static class StiEntityQueryReads
{
    /// <summary>
    /// Đọc hết các dòng của danh mục qua cổng đọc đang mở; cổng đọc tự theo các trang
    /// (nextLink của Service Layer) nên trả đủ mọi dòng.
    /// </summary>
    public static async Task<List<Dictionary<string, object?>>> GetPagedAsync(this ISapReads reads,
        StiEntityQuery query, CancellationToken cancellationToken) =>
        (await reads.ReadAsync(query.Query, new SapReadArgs(), cancellationToken)).Rows;
}
