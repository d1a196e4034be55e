namespace SAP_AddOns_WebApp.Middleware;

/// <summary>Câu xác nhận gửi kèm lần đăng nhập.</summary>
public enum CaptchaChallenge
{
    /// <summary>Không gửi câu xác nhận.</summary>
    None,
    /// <summary>Trả lời đúng.</summary>
    Solved,
    /// <summary>Câu đã hết hạn, đã dùng hoặc không đọc được: cần câu mới.</summary>
    Required,
    /// <summary>Trả lời sai.</summary>
    Invalid,
}
