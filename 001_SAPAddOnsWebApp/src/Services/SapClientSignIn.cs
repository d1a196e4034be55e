using System.Text.Json;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>What the SAP Business One client open on this machine is signed in to.</summary>
public sealed record SapClientOpen(string CompanyDb, string Server, string UserName, string CompanyName);

/// <summary>
/// Đăng nhập bằng SAP Business One đang mở trên máy này: hỏi DI API bridge xem SAP đang mở công ty
/// nào, máy chủ nào, user nào. Chỉ chạy trên Windows.
/// </summary>
public sealed class SapClientSignIn(ILogger<SapClientSignIn> logger)
{
    /// <summary>Level claim value of a sign-in through the open SAP client (see <see cref="SapSignInService.ClaimLevel"/>).</summary>
    public const string Level = "client";

    private static readonly SapClientOpen Nothing = new("", "", "", "");

    /// <summary>
    /// Reads the open client through the DI API bridge, with the given UI API connection string.
    /// Either Open is filled, or Failure says why it could not be read.
    /// </summary>
    public async Task<(SapClientOpen Open, SapSignInResult? Failure)> ReadAsync(string uiConnectionString, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
            return (Nothing, SapSignInService.Fail("windows", "SAP đang mở chỉ dùng được trên Windows",
                "Máy chạy ứng dụng không phải Windows nên không đọc được SAP Business One đang mở. Đăng nhập bằng Service Layer.", ""));

        var connection = new ServiceLayerConfiguration
        {
            ConnectionMethod = "DI_API",
            DiApi = new DiApiConfiguration { LoginMode = "SAP_CLIENT", UiConnectionString = uiConnectionString ?? "" },
        };
        try
        {
            using var client = SapTransport.CreateClient(connection);
            using var response = await client.GetAsync("ClientInfo", cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                return (Nothing, SapSignInService.Fail("refused", "Không đọc được SAP Business One đang mở",
                    "Mở SAP Business One trên máy này, đăng nhập công ty rồi bấm lại.", SapSignInService.SapMessage(body) ?? body));
            using var document = JsonDocument.Parse(body);
            string Text(string name) => document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()!.Trim() : "";
            return (new SapClientOpen(Text("CompanyDb"), Text("Server"), Text("UserName"), Text("CompanyName")), null);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or JsonException or IOException or System.ComponentModel.Win32Exception
                                   || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning("Không đọc được SAP Business One đang mở: {Reason}", ex.Message);
            return (Nothing, SapSignInService.Fail("unreachable", "Không đọc được SAP Business One đang mở",
                "Kiểm tra SAP Business One đang mở và ứng dụng chạy cùng phiên Windows, cùng mức quyền.", ex.Message));
        }
    }

    /// <summary>
    /// Null when the saved connection is the company open in the client (same server and company
    /// database); otherwise what differs.
    /// </summary>
    public static string? Mismatch(SapClientOpen open, ServiceLayerConfiguration connection)
    {
        if (UdfCompanyService.NormalizeHost(connection.Host) != UdfCompanyService.NormalizeHost(open.Server))
            return $"SAP đang mở máy chủ {open.Server}, kết nối này là máy chủ {connection.Host}.";
        if (!string.Equals((connection.SchemaName ?? "").Trim(), open.CompanyDb, StringComparison.OrdinalIgnoreCase))
            return $"SAP đang mở công ty {open.CompanyDb}, kết nối này là công ty {connection.SchemaName}.";
        return null;
    }
}
