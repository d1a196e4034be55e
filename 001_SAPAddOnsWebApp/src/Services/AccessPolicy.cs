namespace SAP_AddOns_WebApp.Middleware;

/// <summary>Ai được coi là chủ của bản cài đặt.</summary>
public static class AccessPolicy
{
    /// <summary>
    /// Danh tính dạng e-mail của chủ bản cài: tài khoản Windows đang chạy ứng dụng trên máy này
    /// (user@máy, chữ thường). Người dùng mang nó làm claim e-mail thì được coi là chủ.
    /// </summary>
    public static readonly string Owner = $"{Environment.UserName}@{Environment.MachineName}".ToLowerInvariant();
}
