using System.Net;
using System.Text;
using System.Text.Json;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Outcome of one sign-in attempt at SAP. Kind is "ok" on success, otherwise what went wrong:
/// "address" (not a Service Layer address), "certificate", "unreachable", "login" (user, password
/// or company refused), "refused" (other SAP refusal) or "server" (SAP failed).
/// </summary>
public sealed record SapSignInResult(bool Ok, string Kind, string Title, string Text, string Detail, string CompanyName);

/// <summary>
/// Đăng nhập thử một user SAP vào một kết nối Service Layer (Login, đọc tên công ty, Logout). Không lưu gì.
/// </summary>
public sealed class SapSignInService(ILogger<SapSignInService> logger)
{
    /// <summary>Claim of the sign-in level: <see cref="LevelControl"/> for a Service Layer sign-in, <see cref="SapClientSignIn.Level"/> for the SAP client open on this machine.</summary>
    public const string ClaimLevel = "sapaddons.level";
    public const string LevelControl = "control";
    /// <summary>Claim with the name of the company signed in to.</summary>
    public const string ClaimCompanyName = "sapaddons.company";

    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

    public async Task<SapSignInResult> TryAsync(ServiceLayerConfiguration connection, string userName, string password, CancellationToken cancellationToken)
    {
        HttpClient client;
        try
        {
            client = SapTransport.CreateClient(connection);
        }
        catch (Exception ex) when (ex is UriFormatException or ArgumentException or InvalidOperationException)
        {
            return Fail("address", "Địa chỉ Service Layer chưa đúng", "Sửa kết nối: địa chỉ phải dạng https://may-chu:50000/b1s/v1/.", ex.Message);
        }

        using (client)
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            timeout.CancelAfter(Wait);
            var environment = connection.Environment ?? "";
            string session;
            try
            {
                using var login = new HttpRequestMessage(HttpMethod.Post, "Login")
                {
                    Content = new StringContent(JsonSerializer.Serialize(new { CompanyDB = connection.SchemaName, UserName = userName, Password = password }), Encoding.UTF8, "application/json")
                };
                login.Headers.Add("environment", environment);
                using var response = await client.SendAsync(login, timeout.Token);
                var body = await response.Content.ReadAsStringAsync(timeout.Token);
                if (!response.IsSuccessStatusCode)
                    return Refused(connection, response.StatusCode, body);
                session = SessionOf(body);
                if (session.Length == 0)
                    return Fail("server", "SAP không mở phiên đăng nhập", "Service Layer trả lời đăng nhập nhưng không có phiên làm việc. Kiểm tra địa chỉ có đúng là Service Layer.", Short(body));
            }
            catch (HttpRequestException ex) when (ex.Message == SapTransport.CertificateMessage)
            {
                return Fail("certificate", "Chứng chỉ SSL của Service Layer chưa được tin cậy", SapTransport.CertificateMessage, ex.InnerException?.Message ?? "");
            }
            catch (HttpRequestException ex)
            {
                return Unreachable(connection, ex.Message);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return Unreachable(connection, $"Không trả lời sau {Wait.TotalSeconds:0} giây.");
            }

            // Tên công ty đọc sau khi đăng nhập; không đọc được thì vẫn đăng nhập được, tên để trống.
            var companyName = "";
            try
            {
                using var admin = new HttpRequestMessage(HttpMethod.Post, "CompanyService_GetAdminInfo");
                admin.Headers.Add("environment", environment);
                admin.Headers.Add("Cookie", "B1SESSION=" + session);
                using var response = await client.SendAsync(admin, timeout.Token);
                if (response.IsSuccessStatusCode)
                {
                    using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
                    if (document.RootElement.TryGetProperty("CompanyName", out var name) && name.ValueKind == JsonValueKind.String)
                        companyName = name.GetString()!.Trim();
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                logger.LogInformation("Không đọc được tên công ty {Company} sau khi đăng nhập: {Reason}", connection.SchemaName, ex.Message);
            }

            try
            {
                using var logout = new HttpRequestMessage(HttpMethod.Post, "Logout");
                logout.Headers.Add("environment", environment);
                logout.Headers.Add("Cookie", "B1SESSION=" + session);
                using var _ = await client.SendAsync(logout, timeout.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // Phiên thử tự hết hạn trên SAP; không đăng xuất được không làm hỏng lần thử.
            }

            return new SapSignInResult(true, "ok", "Đăng nhập SAP được", $"User {userName} đăng nhập được công ty {connection.SchemaName}.", "", companyName);
        }
    }

    internal static SapSignInResult Fail(string kind, string title, string text, string detail)
        => new(false, kind, title, text, detail, "");

    private static SapSignInResult Unreachable(ServiceLayerConfiguration connection, string detail)
        => Fail("unreachable", "Không kết nối được Service Layer",
            $"Không tới được {connection.Url}. Kiểm tra địa chỉ, cổng và máy chủ SAP đang chạy, rồi thử lại.", detail);

    private static SapSignInResult Refused(ServiceLayerConfiguration connection, HttpStatusCode status, string body)
    {
        var sap = SapMessage(body);
        // Không có lỗi dạng SAP: địa chỉ trả lời nhưng không phải Service Layer.
        if (sap is null)
            return status == HttpStatusCode.NotFound
                ? Fail("address", "Địa chỉ không phải Service Layer", "Sửa kết nối: địa chỉ phải dạng https://may-chu:50000/b1s/v1/.", $"HTTP {(int)status}: {Short(body)}")
                : Fail((int)status >= 500 ? "server" : "refused", "SAP từ chối đăng nhập", "Service Layer trả lỗi khi đăng nhập. Xem chi tiết bên dưới.", $"HTTP {(int)status}: {Short(body)}");
        if (status == HttpStatusCode.Unauthorized)
            return Fail("login", "SAP không nhận user / mật khẩu", $"Kiểm tra user, mật khẩu SAP và database công ty {connection.SchemaName}.", sap);
        return (int)status >= 500
            ? Fail("server", "Service Layer gặp lỗi khi đăng nhập", "Thử lại sau ít phút; vẫn lỗi thì báo quản trị SAP.", sap)
            : Fail("refused", "SAP từ chối đăng nhập", $"Kiểm tra database công ty {connection.SchemaName} và quyền của user.", sap);
    }

    private static string SessionOf(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("SessionId", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() ?? "" : "";
        }
        catch (JsonException)
        {
            return "";
        }
    }

    /// <summary>"SAP code: message" from a Service Layer error body, or null when the body is not one.</summary>
    internal static string? SapMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (!document.RootElement.TryGetProperty("error", out var error)) return null;
            var message = error.TryGetProperty("message", out var m)
                ? m.ValueKind == JsonValueKind.Object && m.TryGetProperty("value", out var value) ? value.ToString() : m.ToString()
                : "";
            var code = error.TryGetProperty("code", out var c) ? c.ToString() : "";
            return code.Length > 0 ? $"SAP {code}: {message}" : message;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static string Short(string body)
    {
        var text = (body ?? "").Trim();
        return text.Length <= 500 ? text : text[..500];
    }
}
