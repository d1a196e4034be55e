using System.Collections.Concurrent;
using System.Diagnostics;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed record SapReadResult(List<Dictionary<string, object?>> Rows, SapReadSource Source, IReadOnlyList<string> Notes);

public sealed record SapReadQueryCheck(string Query, string Subject, bool Ok, string Message);

public sealed record SapReadSourceCheck(
    string Source,
    string Status,
    long Milliseconds,
    string Message,
    List<SapReadQueryCheck> Queries);

public sealed record SapReadCheckResponse(List<SapReadSourceCheck> Sources, string? Preferred, string Message);

public sealed class SapReadException(string message) : InvalidOperationException(message);

/// <summary>
/// Đọc dữ liệu từ SAP ngang hàng với DI API / DB / SL — cùng bộ truy vấn (SapReadQueries) cho mọi nguồn.
/// </summary>
public interface ISapReads : IAsyncDisposable
{
    Task<SapReadResult> ReadAsync(string queryName, SapReadArgs args, CancellationToken cancellationToken);
    Task<SapDocumentResult> ReadDocumentsAsync(SapDocumentRequest request, CancellationToken cancellationToken);

    /// <summary>Chạy một câu SELECT do công ty chọn (có dạng parameter cho từng nguồn) qua cùng cổng đọc.</summary>
    Task<SapReadResult> ReadSelectAsync(Func<bool, string> sql, CancellationToken cancellationToken)
        => throw new SapReadException("Nguồn đọc này không chạy được truy vấn của công ty.");

    /// <summary>Đọc dữ liệu chủ qua cổng đọc đang chọn.</summary>
    Task<MasterReadResult> ReadMasterAsync(MasterReadRequest request, CancellationToken cancellationToken)
        => throw new SapReadException("Nguồn đọc này không đọc được dữ liệu chủ.");

    /// <summary>Đếm nhanh danh mục; null nếu nguồn không hỗ trợ.</summary>
    Task<Dictionary<string, int>?> CountMasterListsAsync(MasterReadRequest request, CancellationToken cancellationToken)
        => Task.FromResult<Dictionary<string, int>?>(null);

    /// <summary>Đọc danh sách cột của nhóm bảng; null nếu nguồn không hỗ trợ.</summary>
    Task<Dictionary<string, HashSet<string>>?> TableColumnsAsync(IEnumerable<string> tables, CancellationToken cancellationToken)
        => Task.FromResult<Dictionary<string, HashSet<string>>?>(null);
}

/// <summary>
/// Mở cổng đọc cho từng kết nối công ty, ghi nhận nguồn đọc tạm hỏng và kiểm tra các nguồn đọc.
/// </summary>
public class SapReadService(
    DbConfigurationService configurations,
    ILogger<SapReadService> logger)
{
    private static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(2);

    private readonly DbConfigurationService _configurations = configurations;
    private readonly ILogger<SapReadService> _logger = logger;
    // Nguồn lỗi được đánh dấu hỏng tạm thời trong khoảng Cooldown.
    private readonly ConcurrentDictionary<string, DateTime> _down = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Any value other than Database or ServiceLayer is shown as "DI API".
    /// </summary>
    public static string SourceName(SapReadSource source) => source switch
    {
        SapReadSource.Database => "Kết nối DB",
        SapReadSource.ServiceLayer => "Service Layer",
        _ => "DI API"
    };

    public virtual ISapReads Open(UdfSapTargetRow target)
        => new SapReader(this, _configurations, _logger, target);

    internal static string CompanyKey(UdfSapTargetRow target)
        => $"{target.Environment}|{target.HOST}|{target.Name}".ToUpperInvariant();

    internal bool IsDown(string key, SapReadSource source)
        => _down.TryGetValue($"{key}|{source}", out var until) && until > DateTime.UtcNow;

    internal void MarkDown(string key, SapReadSource source)
        => _down[$"{key}|{source}"] = DateTime.UtcNow + Cooldown;

    internal void MarkUp(string key, SapReadSource source)
        => _down.TryRemove($"{key}|{source}", out _);

    /// <summary>
    /// Đo thời gian từng nguồn (Ping trước, xong mới thử bộ truy vấn).
    /// </summary>
    public async Task<SapReadCheckResponse> CheckAsync(UdfSapTargetRow target, CancellationToken cancellationToken)
    {
        var results = new List<SapReadSourceCheck>();
        // One reader is shared across all sources and disposed when the check finishes.
        await using var reader = new SapReader(this, _configurations, _logger, target);
        foreach (var source in Enum.GetValues<SapReadSource>())
        {
            var watch = Stopwatch.StartNew();
            try
            {
                // A source already marked down (or otherwise unavailable for Ping) is reported as
                // "skipped" with 0 ms and is not probed until its cooldown ends.
                var probe = reader.Unavailable(source, SapReadQueries.Get("Ping"), true);
                if (probe != null)
                {
                    results.Add(new SapReadSourceCheck(SourceName(source), "skipped", 0, probe, []));
                    continue;
                }
                await reader.PingAsync(source, cancellationToken);
                // A successful ping clears the down mark before the query checks run, so failing
                // queries alone never put a source back into cooldown here.
                MarkUp(CompanyKey(target), source);
                // Elapsed time is taken right after the ping, so the reported milliseconds exclude
                // the query checks.
                var elapsed = watch.ElapsedMilliseconds;
                var queries = await reader.CheckQueriesAsync(source, cancellationToken);
                var failed = queries.Where(q => !q.Ok).ToList();
                results.Add(new SapReadSourceCheck(
                    SourceName(source), "ok", elapsed,
                    failed.Count == 0
                        ? $"Đọc được; {queries.Count}/{queries.Count} truy vấn chạy được."
                        : $"Đọc được; {failed.Count}/{queries.Count} truy vấn lỗi: {string.Join(", ", failed.Select(f => f.Subject))}.",
                    queries));
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                results.Add(new SapReadSourceCheck(SourceName(source), "error", watch.ElapsedMilliseconds, SapReadQueries.Reason(ex), []));
            }
        }
        // The preferred source is the first "ok" one in enum declaration order, not the fastest,
        // so reordering SapReadSource changes the recommendation.
        var preferred = results.FirstOrDefault(r => r.Status == "ok")?.Source;
        var message = preferred == null
            ? "Chưa đọc được dữ liệu qua nguồn nào. Kiểm tra máy chủ database, Service Layer hoặc DI API của kết nối công ty này."
            : $"Ứng dụng đọc dữ liệu qua: {preferred}."
                + (preferred != SourceName(SapReadSource.Database)
                    ? " Chọn Máy chủ database dùng để đọc (tài khoản chỉ đọc) trong kết nối để đọc nhanh hơn."
                    : "");
        return new SapReadCheckResponse(results, preferred, message);
    }
}
