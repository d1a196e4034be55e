/*
 * Handles the Setting page's SAP sign-in tests and guards them with an authorization rule. The
 * "setting" policy admits a cookie-authenticated request only when the licence is Team and
 * AppAuth.OnThisMachine accepts the request. TestAsync validates a connection posted from the
 * form, forces it to Service Layer with its stored credentials cleared, and returns the sign-in
 * outcome. ReadCheckAsync finds the saved connection matching the target and first tries a Service
 * Layer sign-in where possible. It then runs a read check under a one-off SAP session placed in
 * SapSessionContext.Current and restored afterwards.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>Endpoint server ghi SAP chung cho cả trang — chỉ Team, chỉ máy gốc, không phụ thuộc nơi đặt file.</summary>
public static class ServerSetting
{
    /// <summary>
    /// Name under which AddPolicy registers the rule below.
    /// </summary>
    public const string Policy = "setting";

    /// <summary>
    /// Both conditions must hold, and the launcher flag is handed to OnThisMachine unchanged.
    /// </summary>
    public static bool Allowed(HttpContext http, LicenseService licence, bool launcher)
        => licence.Team && AppAuth.OnThisMachine(http, launcher);

    /// <summary>
    /// If the authorization resource is not an HttpContext, the assertion returns false and the
    /// request is denied. LicenseService is resolved per request from RequestServices.
    /// </summary>
    public static void AddPolicy(AuthorizationOptions options, bool launcher)
        => options.AddPolicy(Policy, policy => policy
            .AddAuthenticationSchemes("Cookies")
            .RequireAssertion(context =>
            {
                // Auth middleware đã đăng nhập; riêng endpoint này chỉ Team và chỉ trên máy gốc.
                return context.Resource is HttpContext http
                    && Allowed(http, http.RequestServices.GetRequiredService<LicenseService>(), launcher);
            }));

    /// <summary>
    /// Returns one anonymous error object per failed check, and an empty list means the fields are
    /// valid. The user is rejected when blank or whitespace, but the password only when empty, so a
    /// password of spaces passes. The 256 limit applies to the trimmed user and the raw password,
    /// and that error is filed under "user" even when only the password is too long. For example,
    /// user "  " with password "" gives two errors.
    /// </summary>
    private static List<object> AccountErrors(string? userName, string? password)
    {
        var errors = new List<object>();
        if (string.IsNullOrWhiteSpace(userName))
            errors.Add(new { name = "user", message = "Nhập user SAP." });
        if (string.IsNullOrEmpty(password))
            errors.Add(new { name = "password", message = "Nhập mật khẩu SAP để thử." });
        if ((userName ?? "").Trim().Length > 256 || (password ?? "").Length > 256)
            errors.Add(new { name = "user", message = "User hoặc mật khẩu SAP quá dài." });
        return errors;
    }

    private static IResult FieldErrors(List<object> errors)
        => Results.BadRequest(new { error = "fields", errors, detail = "Nhập user và mật khẩu SAP để thử (mỗi ô tối đa 256 ký tự)." });

    /// <summary>
    /// Flattens a sign-in result into the JSON shape both endpoints return.
    /// </summary>
    private static object Answer(SapSignInResult result)
        => new { ok = result.Ok, kind = result.Kind, title = result.Title, text = result.Text, detail = result.Detail, companyName = result.CompanyName };

    /// <summary>Đăng nhập thử SAP bằng user + mật khẩu — route không DB nào cả (kết nối đến từ form, chưa lưu).</summary>
    public static async Task<IResult> TestAsync(TestRequest request, SapSignInService signIn, CancellationToken cancellationToken)
    {
        // A null request body or a missing connection both end in a 400 response.
        ServiceLayerConfiguration? connection = request?.Connection;
        if (connection == null)
            return Results.BadRequest(new { error = "Thông tin kết nối không hợp lệ." });

        List<object> errors = AccountErrors(request!.UserName, request.Password);
        if (errors.Count > 0) return FieldErrors(errors);

        // Bản dùng chung (publish) không mở nổi DLL của SAP — chỉ Service Layer mới thử được; DI API sẽ bị từ chối khi lưu.
        if (!string.Equals((connection.ConnectionMethod ?? "").Trim(), "SERVICE_LAYER", StringComparison.OrdinalIgnoreCase))
            return Results.BadRequest(new { error = "Bản dùng chung ghi vào SAP chỉ qua Service Layer. Chọn Service Layer cho kết nối này." });

        if (!Uri.TryCreate((connection.Url ?? "").Trim(), UriKind.Absolute, out Uri? serviceUri) || serviceUri.Scheme is not ("http" or "https"))
            return Results.Ok(new { ok = false, kind = "address", title = "Địa chỉ Service Layer chưa đúng", text = "Sửa kết nối: địa chỉ phải dạng https://may-chu:50000/b1s/v1/.", detail = "", companyName = "" });

        // Works on a copy: the method is normalised, the URL trimmed and DI API settings reset to
        // defaults.
        var oneTry = connection with
        {
            ConnectionMethod = "SERVICE_LAYER",
            Url = connection.Url!.Trim(),
            // Thử với user gõ trực tiếp: không mang UserName/Password đang lưu của kết nối (có thể là user khác).
            UserName = "",
            Password = "",
            DiApi = new DiApiConfiguration(),
        };
        // The user name is trimmed, but the password is passed exactly as typed.
        SapSignInResult result = await signIn.TryAsync(oneTry, request.UserName!.Trim(), request.Password!, cancellationToken);
        return Results.Ok(Answer(result));
    }

    /// <summary>Kiểm tra kết nối SAP trong Setting — chỉ đăng nhập SAP, không đụng UDF / Form Extension.</summary>
    public static async Task<IResult> ReadCheckAsync(ReadCheckRequest request, DbConfigurationService configurations, SapSignInService signIn, SapSessions sessions, SapReadService reads, CancellationToken cancellationToken)
    {
        UdfSapTargetRow? target = request?.Target;
        if (target == null)
            return Results.BadRequest(new { error = "Thông tin kết nối không hợp lệ." });

        List<object> errors = AccountErrors(request!.UserName, request.Password);
        if (errors.Count > 0) return FieldErrors(errors);

        // Compares environment, host and schema name with SameText, so case and surrounding spaces
        // are ignored, and the first match wins.
        ServiceLayerConfiguration? connection = configurations.GetServiceLayers(false).FirstOrDefault(
            c => SameText(c.Environment, target.Environment) && SameText(c.Host, target.HOST) && SameText(c.SchemaName, target.Name));
        if (connection == null)
            return Results.BadRequest(new { error = "Kết nối này không còn trong Setting. Tải lại trang." });

        string userName = request.UserName!.Trim();

        SapSignInResult? loginAttempt = null;
        // Sign-in is tried only for Service Layer with a non-empty URL, and here the method is
        // compared exactly. A failure other than "unreachable" returns at once with sql null,
        // while "unreachable" still goes on to the read check.
        if (connection.ConnectionMethod == "SERVICE_LAYER" && connection.Url.Length > 0)
        {
            loginAttempt = await signIn.TryAsync(connection, userName, request.Password!, cancellationToken);
            if (!loginAttempt.Ok && loginAttempt.Kind != "unreachable")
                return Results.Ok(new { login = Answer(loginAttempt), sql = (object?)null });
        }

        // Keeps the current ambient session so the finally block can put it back even if
        // CheckAsync throws, stopping the one-off session from outliving this call.
        SapLogin? previous = SapSessionContext.Current;
        SapSessionContext.Current = sessions.ForOneTry(userName, request.Password!,
            new SapLoginCompany(connection.Id, connection.Environment, connection.Host, connection.SchemaName, "", "SERVICE_LAYER"));
        try
        {
            // login stays null when no sign-in was attempted.
            object? login = loginAttempt == null ? null : Answer(loginAttempt);
            SapReadCheckResponse sql = await reads.CheckAsync(target, cancellationToken);
            return Results.Ok(new { login, sql });
        }
        finally
        {
            SapSessionContext.Current = previous;
        }
    }

    /// <summary>
    /// Null counts as empty, so SameText(null, "  ") is true.
    /// </summary>
    internal static bool SameText(string? a, string? b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    public sealed record TestRequest(ServiceLayerConfiguration Connection, string? UserName, string? Password);

    public sealed record ReadCheckRequest(UdfSapTargetRow Target, string? UserName, string? Password);
}
