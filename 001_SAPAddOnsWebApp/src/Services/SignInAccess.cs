using System.Net;

namespace SAP_AddOns_WebApp.Middleware;

/// <summary>Cửa trước mỗi lần đăng nhập: người thử đang bị tạm khoá vì sai quá nhiều lần thì nhận 429.</summary>
public static class SignInAccess
{
    /// <summary>
    /// null khi được thử đăng nhập. <paramref name="captcha"/> null nghĩa là câu xác nhận trả lời sai: lần đó
    /// được tính là một lần sai trước khi xét khoá.
    /// </summary>
    public static async Task<IResult?> CheckAsync(Func<string, string> protect, IPAddress? address, string? userAgent,
        string? owner, bool company = false, bool? captcha = true)
    {
        if (captcha is null)
            await LoginThrottle.RecordFailureAsync(protect, address, userAgent, owner, company);
        if (LoginThrottle.LockedFor(LoginThrottle.Key(protect, address, userAgent, owner, company)) is not { } wait)
            return null;
        var minutes = Math.Max(1, (int)Math.Ceiling(wait.TotalMinutes));
        return Results.Json(new
        {
            detail = $"Đăng nhập sai quá nhiều lần. Thử lại sau {minutes} phút.",
            retryAfter = (int)Math.Ceiling(wait.TotalSeconds),
        }, statusCode: StatusCodes.Status429TooManyRequests);
    }
}
