using Microsoft.AspNetCore.Http;
using SAP_AddOns_License;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Cửa chặn theo license cho mọi lệnh /api của các chức năng: chỉ khi license đang dùng được ("active") thì lệnh
/// mới đi tiếp. Không có license, license không kiểm được chữ ký, của máy khác hay đang bị chặn đều bị từ chối.
/// </summary>
public static class LicenseGate
{
    /// <summary>
    /// Những đường dẫn vẫn mở khi chưa có license dùng được: chính màn License, cập nhật (license định dạng mới cần
    /// bản mới), phiên bản đang chạy, đăng nhập / đăng xuất (superuser SAP của bản dùng chung cần đăng nhập để vào
    /// màn License) và lệnh điều khiển của cửa sổ SAP AddOns.
    /// </summary>
    private static readonly string[] Open =
    [
        "/api/license", "/api/update", "/api/app/version", "/api/session", "/api/login", "/api/auth",
        "/api/launcher", "/api/claim", "/api/exit",
    ];

    /// <summary>
    /// Nội dung câu trả lời 403 khi lệnh bị chặn vì license; <c>null</c> khi lệnh được đi tiếp. Trang (không phải /api)
    /// luôn đi tiếp: trang tự đọc trạng thái license và đưa người dùng tới màn License.
    /// </summary>
    public static object? Refusal(HttpRequest request, LicenseStatus status)
    {
        if (!request.Path.StartsWithSegments("/api")) return null;
        if (Open.Any(path => request.Path.StartsWithSegments(path))) return null;
        if (Usable(status)) return null;

        var blocked = status.Evaluation is { Blocked: true } evaluation ? Reason(evaluation.Block) : null;
        return new
        {
            error = "license",
            state = status.Kind,
            problem = status.Problem,
            blocked,
            title = blocked is null ? ProblemTitle(status.Problem) : BlockTitle(status),
            message = blocked is null ? ProblemText(status.Problem) : BlockText(status),
        };
    }

    /// <summary>License đang dùng được: "active", kiểm được và không bị chặn.</summary>
    public static bool Usable(LicenseStatus status)
        => status.Kind == "active" && status.Licence is not null && status.Evaluation is { Blocked: false };

    /// <summary>Mã lý do chặn cho giao diện; <c>null</c> khi không chặn.</summary>
    public static string? Reason(LicenseBlock block) => block switch
    {
        LicenseBlock.TrialEnded => "trial-ended",
        LicenseBlock.Expired => "expired",
        LicenseBlock.Suspended => "suspended",
        LicenseBlock.Revoked => "revoked",
        LicenseBlock.Replaced => "replaced",
        LicenseBlock.OfflineOver => "offline-over",
        LicenseBlock.ClockBack => "clock-back",
        _ => null,
    };

    /// <summary>Tiêu đề của lý do chặn, kèm ngày hết hạn khi chặn vì hết hạn; <c>null</c> khi không chặn.</summary>
    public static string? BlockTitle(LicenseStatus status)
    {
        var licence = status.Licence;
        var until = licence is null ? "" : " ngày " + LicenseRules.VietnamDate(licence.ExpiresAt).ToString("dd/MM/yyyy");
        return status.Evaluation?.Block switch
        {
            LicenseBlock.TrialEnded => "Bản dùng thử đã hết hạn" + until,
            LicenseBlock.Expired => "License đã hết hạn" + until,
            LicenseBlock.Suspended => "License đang tạm ngưng",
            LicenseBlock.Revoked => "License đã bị thu hồi",
            LicenseBlock.Replaced => "License đã được thay bằng license khác",
            LicenseBlock.OfflineOver => "Quá lâu chưa kiểm tra được license",
            LicenseBlock.ClockBack => "Ngày giờ của máy bị lùi",
            _ => null,
        };
    }

    /// <summary>Việc cần làm khi license đang bị chặn.</summary>
    private static string BlockText(LicenseStatus status) => status.Evaluation?.Block switch
    {
        LicenseBlock.TrialEnded or LicenseBlock.Expired =>
            status.Licence is { } licence && LicenseDeliveries.IsFile(licence)
                ? "Gia hạn bằng file giấy phép mới trên màn License."
                : "Gia hạn license rồi bấm Kiểm tra lại trên màn License.",
        LicenseBlock.Suspended or LicenseBlock.Revoked => "Liên hệ bên bán license để biết lý do.",
        LicenseBlock.Replaced => "Kích hoạt license mới bằng \"Dùng mã license khác…\" trên màn License.",
        LicenseBlock.OfflineOver => "Cho máy ra được máy chủ license (hoặc đặt proxy trên màn License) rồi bấm Kiểm tra lại.",
        LicenseBlock.ClockBack => "Chỉnh lại ngày giờ của máy cho đúng rồi bấm Kiểm tra lại trên màn License.",
        _ => "Mở màn License để xem chi tiết.",
    };

    private static string ProblemTitle(string? problem) => problem switch
    {
        "untrusted" => "License trên máy không kiểm được chữ ký",
        "newer" => "License dùng định dạng mới hơn bản SAP AddOns này",
        "broken" => "File license trên máy bị hỏng",
        "foreign" => "License trên máy là của máy khác",
        "old" => "License trên máy cũ hơn license đã dùng",
        "host" => "License không dùng được với cách chạy này",
        _ => "SAP AddOns chưa kích hoạt trên máy này",
    };

    private static string ProblemText(string? problem) => problem switch
    {
        "untrusted" => "Bản SAP AddOns này không kiểm được chữ ký của license. Tải bản SAP AddOns mới nhất rồi kích hoạt lại.",
        "newer" => "Cập nhật SAP AddOns lên bản mới rồi mở lại.",
        "broken" => "File license bị sửa hoặc không đầy đủ. Kích hoạt lại trên màn License.",
        "foreign" => "Kích hoạt lại trên màn License cho đúng máy này.",
        "old" => "Kích hoạt lại hoặc bấm Kiểm tra lại trên màn License để lấy license mới nhất.",
        "host" => "Mở SAP AddOns bằng cửa sổ SAP AddOns (bản cá nhân) hoặc cài trên IIS theo hướng dẫn (bản dùng chung).",
        _ => "Kích hoạt SAP AddOns trên màn License.",
    };
}
