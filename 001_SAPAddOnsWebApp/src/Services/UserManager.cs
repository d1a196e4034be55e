namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Người dùng đăng nhập bằng user SAP của công ty qua các kết nối đã lưu; chưa có kết nối nào thì ứng dụng
/// còn phải thiết lập lần đầu.
/// </summary>
public sealed class UserManager(DbConfigurationService configurations)
{
    /// <summary>true khi chưa có kết nối nào để đăng nhập (Service Layer hoặc SAP đang mở).</summary>
    public Task<bool> NeedsBootstrapAsync()
        => Task.FromResult(AppAuth.SignInConnections(configurations, false).Count == 0);
}
