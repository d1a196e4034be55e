using SAP_AddOns_WebApp.Services;

namespace SAP_AddOns_WebApp.Middleware;

/// <summary>
/// License ở cửa đăng nhập và trang: chỉ license đang dùng được ("active", không bị chặn) mới mở các chức
/// năng (xem <see cref="LicenseGate"/>). Trên chính máy chạy ứng dụng thì vẫn đăng nhập được để tới màn License.
/// </summary>
public static class LicenseGuard
{
    /// <summary>
    /// Đăng nhập bị khoá: license không dùng được và yêu cầu đến từ máy khác (bản dùng chung). Trên chính máy
    /// chạy ứng dụng thì không khoá, để còn mở được màn License.
    /// </summary>
    public static bool Locked(HttpRequest request, LicenseStatus status)
        => !LicenseGate.Usable(status) && !LauncherMode.IsLocalRequest(request.HttpContext);

    /// <summary>
    /// License không cho yêu cầu này đi tiếp: lệnh /api theo <see cref="LicenseGate.Refusal"/>; với
    /// <paramref name="pages"/> thì cả các trang, trừ trang đăng nhập.
    /// </summary>
    public static bool Expired(HttpRequest request, LicenseStatus status, bool pages = false)
        => request.Path.StartsWithSegments("/api")
            ? LicenseGate.Refusal(request, status) is not null
            : pages && !LicenseGate.Usable(status) && !SapAuthentication.LoginPath.Matches(request.Path);

    /// <summary>Thân câu trả lời 403 khi đăng nhập bị khoá theo license.</summary>
    public static object Detail(LicenseStatus status)
    {
        var blocked = status.Evaluation is { Blocked: true } evaluation ? LicenseGate.Reason(evaluation.Block) : null;
        return new
        {
            error = "license",
            state = status.Kind,
            problem = status.Problem,
            blocked,
            title = (blocked is null ? null : LicenseGate.BlockTitle(status)) ?? "License trên máy chủ chưa dùng được",
            message = "Báo quản trị SAP / IT của công ty kiểm tra màn License trên chính máy chạy ứng dụng.",
        };
    }
}
