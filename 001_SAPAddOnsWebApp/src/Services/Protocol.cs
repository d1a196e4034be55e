namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Body of a sign-in against one configured connection.
/// </summary>
public sealed record SapSignInRequest(string ConnectionId, string UserName, string Password)
{
    /// <summary>Câu xác nhận đang trả lời (mã do CaptchaGuard cấp), khi đã đăng nhập sai nhiều lần.</summary>
    public string? CaptchaId { get; set; }
    public string? CaptchaAnswer { get; set; }
}

/// <summary>
/// Body for configuring a Service Layer connection.
/// </summary>
public sealed record SapSetupRequest(string Url, string CompanyDb, string Environment, bool TrustServerCertificate, string UserName, string Password);

public sealed record SetupDatabaseRequest(string DbType, string Host, string UserName, string Password, bool TrustServerCertificate);

/// <summary>
/// Body for server setup, nesting the database request.
/// </summary>
public sealed record SetupServerRequest(SetupDatabaseRequest Database, List<string> Companies, string Url, bool TrustServerCertificate, string Environment, string Enter, string UserName, string Password);
