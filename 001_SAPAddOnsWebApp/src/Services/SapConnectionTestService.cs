using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Thử một kết nối công ty SAP trong Setting, và cho biết máy chạy ứng dụng dùng được cách kết nối nào
/// (Service Layer luôn được; DI API chỉ trên Windows có cài SAP Business One).
/// </summary>
public sealed class SapConnectionTestService(SapSignInService signIn, SapClientSignIn client)
{
    /// <summary>Những gì máy này có để nối SAP: hệ điều hành, 64-bit, UI API và DI API của SAP Business One.</summary>
    public object Detect()
    {
        var windows = OperatingSystem.IsWindows();
        return new
        {
            windows,
            process64 = Environment.Is64BitProcess,
            machine = Environment.MachineName,
            serviceLayer = true,
            uiApi = windows && Registered("SAPbouiCOM.SboGuiApi"),
            diApi = windows && Registered("SAPbobsCOM.Company"),
        };
    }

    private static bool Registered(string progId)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try { return Type.GetTypeFromProgID(progId) is not null; }
        catch (Exception ex) when (ex is System.Security.SecurityException or PlatformNotSupportedException) { return false; }
    }

    /// <summary>
    /// Kết nối Service Layer: đăng nhập thử (Login, đọc tên công ty, Logout) bằng user / mật khẩu gửi kèm.
    /// Kết nối DI API bằng SAP đang mở: đọc SAP Business One đang mở trên máy này và so với máy chủ, công ty
    /// của kết nối.
    /// </summary>
    public async Task<SapSignInResult> TestAsync(ServiceLayerConfiguration profile, CancellationToken cancellationToken)
    {
        if (profile is null)
            return new SapSignInResult(false, "address", "Thông tin kết nối không hợp lệ", "Tải lại trang rồi thử lại.", "", "");
        if (AppAuth.IsClient(profile))
        {
            var (open, failure) = await client.ReadAsync(profile.DiApi.UiConnectionString ?? "", cancellationToken);
            if (failure is not null) return failure;
            var mismatch = SapClientSignIn.Mismatch(open, profile);
            return mismatch is null
                ? new SapSignInResult(true, "ok", "SAP đang mở đúng công ty này", $"SAP Business One đang mở công ty {open.CompanyDb} trên máy chủ {open.Server}.", "", open.CompanyName)
                : new SapSignInResult(false, "mismatch", "SAP đang mở không phải công ty này", mismatch, "", open.CompanyName);
        }
        if (!Uri.TryCreate((profile.Url ?? "").Trim(), UriKind.Absolute, out var address) || address.Scheme is not ("http" or "https"))
            return new SapSignInResult(false, "address", "Địa chỉ Service Layer chưa đúng", "Sửa kết nối: địa chỉ phải dạng https://may-chu:50000/b1s/v1/.", "", "");
        return await signIn.TryAsync(profile with { Url = profile.Url!.Trim() }, (profile.UserName ?? "").Trim(), profile.Password ?? "", cancellationToken);
    }
}
