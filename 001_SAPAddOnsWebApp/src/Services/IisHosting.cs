namespace SAP_AddOns_WebApp.Services;

/// <summary>Phát hiện tiến trình đang do IIS khởi chạy (không phải Windows Service).</summary>
public static class IisHosting
{
    /// <summary>
    /// ASP.NET Core Module đặt <c>ASPNETCORE_IIS_PHYSICAL_PATH</c> và
    /// <c>ASPNETCORE_TOKEN</c> khi khởi chạy worker — đây là tín hiệu ta có,
    /// không phụ thuộc cách IIS được quản trị.
    /// </summary>
    public static bool Active =>
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ASPNETCORE_IIS_PHYSICAL_PATH"))
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ASPNETCORE_TOKEN"));

    /// <summary>Thời gian chờ sau khi nhận tín hiệu dừng.</summary>
    public static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(110);
}
