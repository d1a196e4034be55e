/*
 * Configures and starts an ASP.NET Core web app that signs users in to SAP and serves SAP data
 * tools. Launcher mode (from the command-line arguments) and IIS hosting change the logging
 * target, the cookie lifetime, the cookie security and which endpoints can be used. The auth
 * cookie carries a "sapaddons.session" claim whose id must still resolve in SapSessions. The
 * default authorization policy requires that claim, so every [Authorize] endpoint needs a live SAP
 * sign-in. The two inline middlewares run in the order they are registered, cross-site check first
 * and then the settings gate, before any mapped endpoint.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using SAP_AddOns_WebApp.Models;
using SAP_AddOns_WebApp.Services;

var builder = WebApplication.CreateBuilder(args);
// Log ra file KHI chạy dịch vụ (-launcher/-iis); khi mở màn hình cá nhân thì log ra cửa sổ Console như cũ
if (LauncherMode.ParseFromArgs(args) != null || args.Contains("-iis"))
{
    // Service runs write their logs under the app's own base directory, so the log location does
    // not depend on the working directory the service was started from.
    builder.Logging.AddProvider(new LauncherLogProvider(Path.Combine(AppContext.BaseDirectory, "Logs")));
    // In file-logging mode, per-file static asset logging is silenced so it does not flood the log
    // files.
    builder.Logging.AddFilter("Microsoft.AspNetCore.StaticFiles", LogLevel.None);
}

// WebRootPath is optional; when it is missing, the host keeps its default web root.
var webRoot = builder.Configuration["WebRootPath"];
builder.WebHost.UseContentRoot(AppContext.BaseDirectory);
if (!string.IsNullOrEmpty(webRoot))
    builder.WebHost.UseWebRoot(webRoot);
// Without ServerUrls the app listens on every IPv4 interface, on port 6480.
builder.WebHost.UseUrls(builder.Configuration["ServerUrls"] ?? "http://0.0.0.0:6480");

builder.Services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(server =>
{
    // Null removes Kestrel's request body size cap, so large Excel uploads such as those to
    // /api/udo/validate are not cut off by the server.
    server.Limits.MaxRequestBodySize = null;
});

// IndexOf gives -1 when the flag is absent, so the pattern fails and the result is null; a
// trailing "-syspath" with no value also gives null. Example: args "-syspath", " D:\cfg " yields
// "D:\cfg".
var settingsArg = Array.IndexOf(args, "-syspath") is int syspath and >= 0 && syspath + 1 < args.Length ? args[syspath + 1].Trim() : null;
// On non-Windows hosts the literal "Server" replaces the machine name. The directory of the
// resulting path is what the license and update services receive below.
var settingsPath = DbConfigurationService.DefaultSettingsPath(Path.GetDirectoryName(webRoot), OperatingSystem.IsWindows() ? Environment.MachineName : "Server", settingsArg);
// A non-null launcher means launcher mode; later code branches on "launcher != null" and the
// launcher endpoints call into it directly.
var launcher = LauncherMode.FromArgs(args);

// Factory registration lets these singletons take the settings directory and launcher flag
// alongside services from the container; each is built on first resolution.
builder.Services.AddSingleton(services => new LicenseService(builder.Configuration, builder.Environment, Path.GetDirectoryName(settingsPath), launcher != null, services.GetRequiredService<Microsoft.AspNetCore.DataProtection.IDataProtectionProvider>(), services.GetRequiredService<TimeProvider>(), services.GetRequiredService<ILogger<LicenseService>>()));
builder.Services.AddSingleton(services => new UpdateService(builder.Configuration, Path.GetDirectoryName(settingsPath), launcher != null, services.GetRequiredService<LicenseService>(), services.GetRequiredService<SapSessions>(), services.GetRequiredService<IHostApplicationLifetime>(), services.GetRequiredService<ILogger<UpdateService>>()));

// IIS is assumed either from the explicit flag or from runtime detection.
var iis = args.Contains("-iis") || IisHosting.IsIis();

builder.Services.AddAuthentication("Cookies").AddCookie(options =>
{
    options.Cookie.Name = "sapaddons.auth";
    // Under IIS the cookie is only sent over HTTPS.
    if (iis) options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
    options.LoginPath = "/";
    // In launcher mode cookies last 30 days; otherwise the cookie handler's default expiry
    // applies.
    if (launcher != null) options.ExpireTimeSpan = TimeSpan.FromDays(30);
    // Runs whenever a cookie is validated. A principal with no session claim, or with a session id
    // SapSessions still knows, passes unchanged; only a stale session id triggers the branches
    // below.
    options.Events.OnValidatePrincipal = async context =>
    {
        var id = context.Principal?.FindFirst("sapaddons.session")?.Value;
        if (id == null || context.HttpContext.RequestServices.GetRequiredService<SapSessions>().Get(id) != null)
            return;
        // Cookie này được dịch vụ cấp bằng Windows → giữ danh tính Windows, chỉ bỏ phiên SAP đã mất.
        // Không nhận diện được (cookie đăng nhập thủ công) thì bỏ, yêu cầu đăng nhập lại.
        if (AppAuth.FromWindow(context.Principal))
        {
            // Renewing makes the handler reissue the cookie, so later requests no longer carry the
            // lost session id.
            context.ReplacePrincipal(AppAuth.WindowOnly());
            context.ShouldRenew = true;
        }
        else
        {
            context.RejectPrincipal();
            await context.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        }
    };
    // Page requests are sent to the root instead of an access-denied page. For /api, 401 means
    // there is no SAP session yet and the client should sign in. 403 means a session exists but
    // the policy refused it.
    options.Events.OnRedirectToAccessDenied = context =>
    {
        if (!context.Request.Path.StartsWithSegments("/api")) { context.Response.Redirect("/"); return Task.CompletedTask; }
        context.Response.StatusCode = context.HttpContext.User.FindFirst("sapaddons.session") == null ? 401 : 403;
        return Task.CompletedTask;
    };
    // The login path is "/", so page requests land on the sign-in screen.
    options.Events.OnRedirectToLogin = context =>
    {
        // API trả 401 để client đăng nhập lại; chỉ trang mới redirect
        if (context.Request.Path.StartsWithSegments("/api")) { context.Response.StatusCode = StatusCodes.Status401Unauthorized; return Task.CompletedTask; }
        context.Response.Redirect(context.RedirectUri);
        return Task.CompletedTask;
    };
});
builder.Services.AddAuthorization(options =>
{
    // The claim is only checked for presence here; whether the session id is still alive is
    // decided earlier in OnValidatePrincipal.
    options.DefaultPolicy = new AuthorizationPolicyBuilder("Cookies").RequireAuthenticatedUser().RequireClaim("sapaddons.session").Build();
    ServerSetting.AddPolicy(options, launcher != null);
});

var app = builder.Build();
// Reads the license's Team flag from the singleton at call time, not at startup.
bool Team() => app.Services.GetRequiredService<LicenseService>().Team;

// Registered first, so a non-null refusal reason ends the request with a 403 JSON body before any
// later middleware or endpoint runs.
app.Use(async (context, next) =>
{
    var refusal = CrossSiteGuard.Refusal(context.Request);
    if (refusal != null)
    {
        app.Logger.LogWarning("Đã chặn {Method} {Path} gửi từ một trang web khác ({Why}).", context.Request.Method, context.Request.Path.Value, refusal);
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsJsonAsync(new { code = "cross-site", message = "Đã chặn: yêu cầu này được gửi từ một trang web khác, không phải từ màn hình Verimport. Chưa thay đổi gì. Nếu vừa bấm trên Verimport mà gặp thông báo này, tải lại trang rồi làm lại; vẫn bị thì báo IT." });
        return;
    }
    await next();
});

// Setting có toàn bộ cấu hình SAP/SMTP: chỉ dành cho superuser SAP của công ty đang mở, hoặc chạy trên chính máy chủ
app.Use(async (context, next) =>
{
    // StartsWithSegments matches "/api/settings" and its sub-paths but not "/api/settingsX". The
    // gate applies on top of whatever authorization the settings endpoints declare.
    if (context.Request.Path.StartsWithSegments("/api/settings") && !SapAdmin.Allowed(context, context.RequestServices.GetRequiredService<LicenseService>(), launcher != null))
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsJsonAsync(new { code = "admin", message = "Setting chỉ dành cho superuser SAP của công ty đang đăng nhập, hoặc mở trên chính máy chủ. Cần đổi cấu hình: báo quản trị SAP / IT của công ty." });
        return;
    }
    await next();
});

// Front-page state endpoint with no [Authorize], so it answers signed-out callers too;
// SapSessionContext.Current is null then, and user becomes "". The update summary is returned only
// on the host machine, or to an allowed SAP superuser on a Team license; otherwise it is null.
// firstRun is true when no sign-in connection is configured.
app.MapGet("/__open-file", (HttpContext httpContext, DbConfigurationService configurations, LicenseService licence, UpdateService updates) =>
{
    var login = SapSessionContext.Current;
    return Results.Ok(new
    {
        licence = LicenseEndpoints.View(licence, licence.Status()),
        instance = AppRun.Id,
        signedIn = login != null,
        user = login?.UserName ?? "",
        company = login == null ? null : AppAuth.CompanyView(login.Company),
        login = launcher == null ? "password" : "launcher",
        canAdd = launcher == null || AppAuth.FromWindow(httpContext.User),
        firstRun = AppAuth.SignInConnections(configurations, false).Count == 0,
        manage = AppAuth.OnThisMachine(httpContext, launcher != null),
        admin = SapAdmin.View(httpContext, licence, launcher != null),
        serverSetting = ServerSetting.Allowed(httpContext, licence, launcher != null),
        settingHost = ServerSetting.Allowed(httpContext, licence, launcher != null) ? Environment.MachineName : "",
        // Cập nhật: chỉ trên chính máy chạy app, hoặc cho superuser SAP của server Team
        updates = AppAuth.OnThisMachine(httpContext, launcher != null) || (SapAdmin.Allowed(httpContext, licence, launcher != null) && licence.Team && login != null && login.Superuser == true) ? updates.Summary() : null
    });
});
// Kết nối SAP dùng chung (Service Layer) cho màn hình đăng nhập
app.MapGet("/api/login/servers", (HttpContext httpContext, DbConfigurationService configurations) =>
{
    // In launcher mode only a Windows-issued identity may list connections.
    if (launcher != null && !AppAuth.FromWindow(httpContext.User)) return Results.Json(new { message = "Mở Verimport từ cửa sổ Verimport." }, statusCode: StatusCodes.Status403Forbidden);
    var names = configurations.GetCompanyNames();
    // The saved company names label each Service Layer connection in the view.
    return Results.Ok(AppAuth.ServiceLayerConnections(configurations).Select(c => AppAuth.CompanyView(c, names)));
});
app.MapGet("/__open", async (HttpContext httpContext, string t, string n, string s) =>
{
    // The link's t, n and s values must verify for the "open" purpose; otherwise the browser
    // returns to the root with a query flag.
    if (!launcher!.Verify("open", t, n, s)) return Results.Redirect("/?mo=het-han");
    // An existing Windows identity that already holds a SAP session is kept, so opening the link
    // again does not drop that session.
    if (!AppAuth.FromWindow(httpContext.User) || httpContext.User.FindFirst("sapaddons.session") == null) await AppAuth.SignInWindowAsync(httpContext);
    return Results.Redirect("/");
});
// Launcher control call, authorized by the X-Launcher-Auth header; it reports the process ids of
// SAP saves still running.
app.MapGet("/api/claim/desktop", (HttpContext httpContext) =>
    launcher!.VerifyHeader("control", httpContext.Request.Headers["X-Launcher-Auth"])
        ? Results.Ok(new { pids = SapWriteActivity.Current })
        : Results.Unauthorized());
// 409 khi vẫn còn lưu SAP đang chạy
app.MapGet("/api/exit/desktop", (HttpContext httpContext, IHostApplicationLifetime lifetime) =>
{
    // Stopping is refused with 409 while any SAP save is active, so in-flight writes are not cut
    // off. StopApplication starts a graceful shutdown, which lets app.Run return.
    if (!launcher!.VerifyHeader("control", httpContext.Request.Headers["X-Launcher-Auth"])) return Results.Unauthorized();
    var pids = SapWriteActivity.Current;
    if (pids.Count > 0) return Results.Conflict(new { pids });
    lifetime.StopApplication();
    return Results.Ok(new { pids });
});
// Checks run in this order: launcher window, connection still configured, required fields, then
// the SAP attempt. The user name is trimmed but the password is not. Example: a blank user and an
// empty password give one 400 with both field errors.
app.MapPost("/api/session", async (SapSignInRequest request, HttpContext httpContext, DbConfigurationService configurations, SapSignInService signIn, SapSessions sessions, LicenseService licence, SapReadService reads, CancellationToken cancellationToken) =>
{
    var window = launcher != null && AppAuth.FromWindow(httpContext.User);
    if (launcher != null && !window) return Results.Json(new { message = "Mở Verimport từ cửa sổ Verimport." }, statusCode: StatusCodes.Status403Forbidden);
    var connection = AppAuth.ServiceLayerConnections(configurations).FirstOrDefault(c => c.Id == request.ConnectionId);
    if (connection == null) return Results.BadRequest(new { code = "company", title = "Kết nối này không còn trong danh sách", text = "Kết nối vừa bị đổi hoặc xóa ở Setting. Tải lại trang rồi chọn lại." });
    var fields = new List<object>();
    var userName = (request.UserName ?? "").Trim();
    if (userName.Length == 0) fields.Add(new { code = "user", title = "Nhập user SAP." });
    if (string.IsNullOrEmpty(request.Password)) fields.Add(new { code = "password", title = "Nhập mật khẩu SAP." });
    if (fields.Count > 0) return Results.BadRequest(new { code = "fields", fields });
    var result = await signIn.TryAsync(connection, userName, request.Password, cancellationToken);
    if (!result.Ok) return Results.BadRequest(new { code = result.Kind, title = result.Title, text = result.Text, detail = result.Detail });
    // A company name reported by SAP is stored by host and schema. The lookup then uses
    // lower-cased keys; for example "SAPHOST"/"DB1" becomes ("saphost","db1"), falling back to "".
    if (result.CompanyName.Length > 0) configurations.SaveCompanyName(connection.Host, connection.SchemaName, result.CompanyName);
    var companyName = configurations.GetCompanyNames().GetValueOrDefault((connection.Host.ToLowerInvariant(), connection.SchemaName.ToLowerInvariant())) ?? "";
    // Any previous session for this cookie is dropped before the new one is created; with no claim
    // the id passed is null.
    sessions.Remove(httpContext.User.FindFirst("sapaddons.session")?.Value);
    var login = sessions.Create(userName, request.Password, new SapLoginCompany(connection.Id, connection.Environment, connection.Host, connection.SchemaName, companyName, "SERVICE_LAYER"));
    licence.NoteCompany(connection.Host, connection.SchemaName);
    // On Team licenses the superuser flag is read before the cookie is issued, so the admin view
    // returned below reflects it.
    if (licence.Team) await SapAdmin.ReadSuperuserAsync(login, reads, cancellationToken);
    await AppAuth.SignInAsync(httpContext, login, window);
    return Results.Ok(AppAuth.SignedIn(login, licence, SapAdmin.View(httpContext, licence, launcher != null, login)));
});
app.MapPost("/api/session/sap-client", async (HttpContext httpContext, DbConfigurationService configurations, SapClientSignIn client, SapSessions sessions, LicenseService licence, CancellationToken cancellationToken) =>
{
    // Reading the SAP client already open is limited to the host machine and to non-Team licenses.
    if (!AppAuth.OnThisMachine(httpContext, launcher != null)) return Results.Json(new { message = "SAP đang mở chỉ dùng được trên chính máy chạy Verimport." }, statusCode: StatusCodes.Status403Forbidden);
    if (licence.Team) return Results.Json(new { message = "SAP đang mở chỉ có ở bản cá nhân. Bản dùng chung đăng nhập qua Service Layer." }, statusCode: StatusCodes.Status403Forbidden);
    var (open, failure) = await client.ReadAsync("", cancellationToken);
    if (failure != null) return Results.BadRequest(new { code = failure.Kind, title = failure.Title, text = failure.Text, detail = failure.Detail });
    if (open.CompanyDb.Length == 0 || open.Server.Length == 0) return Results.BadRequest(new { code = "refused", title = "Không đọc được SAP Business One đang mở", text = "SAP Business One không cho biết công ty hoặc máy chủ đang mở. Đăng nhập lại công ty trong SAP Business One rồi bấm lại." });
    // Chỉ dùng kết nối SAP Client trùng đúng SAP đang mở (cả máy chủ)
    var matched = configurations.GetServiceLayers(false).Where(AppAuth.IsClient).FirstOrDefault(c => SapClientSignIn.Mismatch(open, c) == null);
    var added = matched == null;
    if (matched == null)
    {
        // Tên môi trường tự thêm không được trùng tên đã có cho cùng máy chủ và công ty
        var used = configurations.GetServiceLayers(false).Where(c => UdfCompanyService.NormalizeHost(c.Host) == UdfCompanyService.NormalizeHost(open.Server) && string.Equals(c.SchemaName, open.CompanyDb, StringComparison.OrdinalIgnoreCase)).Select(c => c.Environment).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var environment = "LOCAL";
        var n = 2;
        while (used.Contains(environment)) { environment = $"LOCAL {n}"; n++; }
        // The connection that was added comes back from AddServiceLayer, and its Id is used for
        // the session below.
        matched = configurations.AddServiceLayer(new ServiceLayerConfiguration
        {
            ConnectionMethod = "DI_API", Environment = environment,
            Host = open.Server, SchemaName = open.CompanyDb,
            DiApi = new DiApiConfiguration { LoginMode = "SAP_CLIENT", DbServerType = 15 }
        });
    }
    configurations.SaveCompanyName(matched.Host, matched.SchemaName, open.CompanyName);
    sessions.Remove(httpContext.User.FindFirst("sapaddons.session")?.Value);
    // The password is empty because this session relies on the open SAP client; a fixed display
    // name is used when the client reports no user.
    var login = sessions.Create(open.UserName.Length > 0 ? open.UserName : "SAP đang mở", "", new SapLoginCompany(matched.Id, matched.Environment, matched.Host, matched.SchemaName, open.CompanyName, "CLIENT"));
    licence.NoteCompany(matched.Host, matched.SchemaName);
    // Máy Verimport: giữ nguyên danh tính cấp bằng Windows
    await AppAuth.SignInAsync(httpContext, login, launcher != null && AppAuth.FromWindow(httpContext.User));
    // "added" tells the client whether a new connection was created for this sign-in.
    return Results.Ok(AppAuth.SignedIn(login, licence, SapAdmin.View(httpContext, licence, launcher != null, login), added));
});
// ArgumentException and InvalidOperationException messages become 400 responses;
// HttpRequestException is wrapped with a connection hint. Any other exception propagates.
app.MapPost("/api/document-copy/templates", [Authorize] async (DocumentCopyTemplateRequest request, DocumentCopyService service, CancellationToken cancellationToken) =>
{
    try
    {
        return Results.Ok(await service.SaveTemplateAsync(request, cancellationToken));
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
    catch (HttpRequestException ex)
    {
        return Results.BadRequest(new { message = "Không kết nối được SAP: " + ex.Message + " Kiểm tra SAP server và Setting → Kết nối công ty SAP." });
    }
});
app.MapPost("/api/lookup/objects", [Authorize] async (SapLookupRequest request, UdfLookupService service, CancellationToken cancellationToken) =>
    Results.Ok(await service.ObjectsAsync(request.Target, cancellationToken)));
app.MapPost("/api/udo/metadata", [Authorize] async (UdoMetadataRequest request, UdoDataImportService service, CancellationToken cancellationToken) =>
    Results.Ok(await service.LoadMetadataAsync(request, cancellationToken)));
app.MapPost("/api/udo/template", [Authorize] async (UdoMetadataRequest request, UdoDataImportService service, CancellationToken cancellationToken) =>
{
    try
    {
        var (content, fileName) = await service.CreateTemplateWorkbookAsync(request, cancellationToken);
        // The workbook is returned as an .xlsx download under the service's chosen file name.
        return Results.File(content, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
});
// The upload is read by hand: a "file" part is required, and the optional "request" field holds
// JSON metadata bound case-insensitively. A blank field, or JSON null, falls back to a default
// request.
app.MapPost("/api/udo/validate", [Authorize] async (HttpRequest httpRequest, UdoDataImportService service, CancellationToken cancellationToken) =>
{
    if (!httpRequest.HasFormContentType) return Results.BadRequest(new { message = "Tải file lên không đúng cách (cần multipart/form-data)." });
    var form = await httpRequest.ReadFormAsync(cancellationToken);
    var file = form.Files.GetFile("file");
    if (file == null) return Results.BadRequest(new { message = "Chưa chọn file Excel." });
    var json = form["request"].ToString();
    var request = (string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<UdoMetadataRequest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })) ?? new UdoMetadataRequest();
    return Results.Ok(await service.ValidateAsync(file, request, cancellationToken));
});
// Starts an import job and returns at once; the client then polls GET /api/udo/import/{jobId}, can
// retry failed rows, and can download results.
app.MapPost("/api/udo/import", [Authorize] (UdoImportStartRequest request, UdoDataImportService service) =>
    Results.Ok(service.StartJob(request)));
app.MapGet("/api/udo/import/{jobId}", [Authorize] (string jobId, UdoDataImportService service) =>
    Results.Ok(service.GetJob(jobId)));
app.MapPost("/api/udo/import/{jobId}/retry", [Authorize] (string jobId, UdoDataImportService service) =>
    Results.Ok(service.RetryFailed(jobId)));
// failedOnly picks both the workbook contents and the file name; an InvalidOperationException from
// the service becomes a 404.
app.MapGet("/api/udo/import/{jobId}/result", [Authorize] (string jobId, bool failedOnly, UdoDataImportService service) =>
{
    try
    {
        return Results.File(service.CreateResultWorkbook(jobId, failedOnly), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", failedOnly ? "UDO_Import_Failed_Only.xlsx" : "UDO_Import_Result.xlsx");
    }
    catch (InvalidOperationException ex)
    {
        return Results.NotFound(new { message = ex.Message });
    }
});
// Blocks until shutdown, for example after /api/exit/desktop calls StopApplication.
app.Run();
