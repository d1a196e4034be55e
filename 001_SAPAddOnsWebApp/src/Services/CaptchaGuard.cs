using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;

namespace SAP_AddOns_WebApp.Middleware;

/// <summary>
/// Câu xác nhận (phép cộng nhỏ) sau nhiều lần đăng nhập sai. Đáp án và hạn nằm trong mã câu hỏi, được bảo vệ
/// bằng Data Protection, nên máy chủ không phải giữ câu hỏi; mỗi câu chỉ dùng được một lần, trong 5 phút.
/// </summary>
public static class CaptchaGuard
{
    private const string Purpose = "SAPAddOns.SignInCaptcha.v1";
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
    private static readonly ConcurrentDictionary<string, long> Used = new(StringComparer.Ordinal);

    /// <summary>Kiểm câu trả lời cho câu hỏi <paramref name="id"/>; câu hỏi bị dùng hết sau lần kiểm này.</summary>
    public static CaptchaChallenge Solve(IDataProtectionProvider protection, string? id, string? answer)
    {
        string payload;
        try { payload = protection.CreateProtector(Purpose).Unprotect(id ?? ""); }
        catch (CryptographicException) { return CaptchaChallenge.Required; }
        // "hạn|đáp án|nonce"
        var parts = payload.Split('|');
        if (parts.Length != 3 || !long.TryParse(parts[0], out var expires)) return CaptchaChallenge.Required;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var (nonce, until) in Used)
            if (until < now) Used.TryRemove(nonce, out _);
        if (expires < now || !Used.TryAdd(parts[2], expires)) return CaptchaChallenge.Required;
        return string.Equals((answer ?? "").Trim(), parts[1], StringComparison.Ordinal)
            ? CaptchaChallenge.Solved
            : CaptchaChallenge.Invalid;
    }

    /// <summary>Thân câu trả lời 401 kèm một câu xác nhận mới.</summary>
    public static object Body(IDataProtectionProvider protection)
    {
        var a = RandomNumberGenerator.GetInt32(2, 10);
        var b = RandomNumberGenerator.GetInt32(2, 10);
        var expires = DateTimeOffset.UtcNow.Add(Lifetime).ToUnixTimeSeconds();
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var id = protection.CreateProtector(Purpose).Protect($"{expires}|{a + b}|{nonce}");
        return new
        {
            detail = "Đăng nhập sai nhiều lần. Trả lời câu hỏi xác nhận rồi đăng nhập lại.",
            captcha = new { id, question = $"{a} + {b} = ?" },
        };
    }
}
