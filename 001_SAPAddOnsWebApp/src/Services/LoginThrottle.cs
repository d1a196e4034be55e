using System.Collections.Concurrent;
using System.Net;
using SAP_AddOns_WebApp.Services;

namespace SAP_AddOns_WebApp.Middleware;

/// <summary>
/// Đếm lần đăng nhập sai theo từng người thử: địa chỉ, trình duyệt và user (đã băm), nên kẻ đoán một user
/// không làm khoá user khác. Từ lần sai thứ <see cref="CaptchaAfter"/> thì hỏi câu xác nhận; tới
/// <see cref="LockAfter"/> lần trong <see cref="Window"/> thì tạm khoá đăng nhập của người thử đó.
/// </summary>
public static class LoginThrottle
{
    public const int CaptchaAfter = 3;
    public const int LockAfter = 10;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(15);

    private sealed record Failures(int Count, DateTime First, DateTime Last);

    private static readonly ConcurrentDictionary<string, Failures> Counts = new(StringComparer.Ordinal);

    /// <summary>Mã của người thử: địa chỉ, trình duyệt, user (không phân biệt hoa thường) và có chọn công ty hay không.</summary>
    internal static string Key(Func<string, string> protect, IPAddress? address, string? userAgent, string? owner, bool company)
        => protect(string.Join('\n', address?.ToString() ?? "", userAgent ?? "", (owner ?? "").Trim().ToLowerInvariant(), company ? "1" : "0"));

    /// <summary>
    /// Ghi một lần sai; true khi từ nay cần câu xác nhận. Lần sai không do mật khẩu (<paramref name="inactive"/>:
    /// SAP không tới được, user bị khoá...) thì không đếm.
    /// </summary>
    public static Task<bool> RecordFailureAsync(Func<string, string> protect, IPAddress? address, string? userAgent,
        string? owner, bool company = false, bool inactive = false)
    {
        if (inactive) return Task.FromResult(false);
        var now = DateTime.UtcNow;
        Prune(now);
        var entry = Counts.AddOrUpdate(Key(protect, address, userAgent, owner, company),
            _ => new Failures(1, now, now),
            (_, old) => now - old.First > Window ? new Failures(1, now, now) : old with { Count = old.Count + 1, Last = now });
        return Task.FromResult(entry.Count >= CaptchaAfter);
    }

    /// <summary>Đăng nhập đúng: xoá các lần sai của người thử này.</summary>
    public static Task ResetAsync(Func<string, string> protect, IPAddress? address, string? userAgent,
        string? owner, bool company = false)
    {
        Counts.TryRemove(Key(protect, address, userAgent, owner, company), out _);
        return Task.CompletedTask;
    }

    /// <summary>Còn bị khoá bao lâu nữa; null khi không bị khoá.</summary>
    internal static TimeSpan? LockedFor(string key)
    {
        var now = DateTime.UtcNow;
        if (!Counts.TryGetValue(key, out var entry) || entry.Count < LockAfter) return null;
        var left = entry.Last + Window - now;
        return left > TimeSpan.Zero ? left : null;
    }

    /// <summary>
    /// "password" khi SAP từ chối user / mật khẩu (tính là một lần đoán); "inactive" khi lần đăng nhập không
    /// tới bước kiểm mật khẩu (không tới được SAP, địa chỉ, chứng chỉ, SAP lỗi hoặc từ chối user).
    /// </summary>
    public static string Reason(SapSignInResult result) => result.Kind == "login" ? "password" : "inactive";

    private static void Prune(DateTime now)
    {
        foreach (var (key, entry) in Counts)
            if (now - entry.Last > Window) Counts.TryRemove(key, out _);
    }
}
