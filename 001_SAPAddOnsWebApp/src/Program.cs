/*
 * Starts the process in one of three modes chosen by command-line flags: a DI API worker on an STA
 * thread, a one-shot update tool, or the web app. In web mode it picks the data folder from
 * settingsPath, then sets up data-protection keys, IIS drain or launcher watch, licence and update
 * workers, cookie sign-in and the singleton services. Requests then pass an ordered middleware
 * chain: write block while stopping, licence and update gates, static files, authentication,
 * first-admin redirect, authorization, page redirects and the client-level restriction. Handlers
 * read the static launcher field and the iis flag captured here.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using SAP_AddOns_WebApp.Middleware;
using SAP_AddOns_WebApp.Models;
using SAP_AddOns_WebApp.Services;

public partial class Program
{
    // Chế độ mở bằng cửa sổ SAP AddOns (null khi không bật); các handler của Program đọc nó.
    private static LauncherMode? launcher;

    // File đơn có định dạng {status, body}. Cơ chế chạy trên thread STA riêng
    // để giữ COM thuần thread, chú thích xem DiApiWorker.cs.
    private static void Main(string[] args)
    {
        // Flags are matched as whole arguments, and "--di-worker" wins over "--cap-nhat" when both
        // are given; either mode returns before any web host is built.
        if (args.Contains("--di-worker"))
        {
            // The DI API worker is only started on Windows; elsewhere it exits at once with an
            // error.
            if (!OperatingSystem.IsWindows())
            {
                // The failure is written in the same single-line {status, body} JSON shape the
                // worker uses, with status 500.
                Console.WriteLine("{\"status\":500,\"body\":\"DI API requires Windows\"}");
                return;
            }
            // DiApiWorker.Run runs on a new thread rather than Main's thread because the apartment
            // state must be set before the thread starts.
            var thread = new Thread(DiApiWorker.Run);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Join holds Main until the worker finishes, so the process does not move past this
            // branch while the worker is still running.
            thread.Join();
            return;
        }
        if (args.Contains("--cap-nhat"))
        {
            // The update tool's return value becomes the process exit code; no web host is built
            // in this mode.
            Environment.ExitCode = UpdateTool.Run(args);
            return;
        }
        // Everything below is web mode.
        var builder = WebApplication.CreateBuilder(args);
        // Bản IIS chạy dưới một Identity app pool — gần như không khi nào là
        // tài khoản đăng nhập của người thật — nếu ghi ngay thì cấu hình và
        // khoá bảo mật bay hết sạch lần update. Chép một lần khi tiến trình
        // trỏ về %ProgramData% còn trống (xem AppDataLocation).
        var migratedFrom = AppDataLocation.CopyFromLegacy(builder.Configuration, builder.Environment);
        // settingsPath's directory is the single data folder passed to the key store, the
        // launcher, LicenseService and UpdateService below.
        var settingsPath = AppDataLocation.SettingsPath(builder.Configuration, builder.Environment);
        // iis is captured once here and decides, both in registration and in the pipeline, whether
        // the write drain, the stopping-write block and /api/iis/status exist.
        var iis = IisHosting.Active;
        // %ProgramData% kế thừa ACL của nó: trên máy người dùng là Users
        // đọc-ghi, nên log cấp thông tin key SAP và phần dưới serverlayer có thể
        // bị mọi tài khoản cục bộ đọc. Bản IIS vốn một máy một tài khoản —
        // giữ Full duy nhất tài khoản tiến trình.
        if (iis) AppDataLocation.CreateTeamFolder(Path.GetDirectoryName(settingsPath)!);
        // Khoá bọc DPAPI, chung application chung khoá. DPAPI theo tài khoản
        // không dùng được dưới IIS AppPool, nên bản IIS dùng DPAPI máy.
        var keysDir = Path.Combine(Path.GetDirectoryName(settingsPath)!, "keys");
        // The keys folder is created up front so PersistKeysToFileSystem has a directory to write
        // into.
        Directory.CreateDirectory(keysDir);
        // A fixed application name keeps protected payloads (cookies, captcha tokens, protected
        // keys) readable whichever path the app is deployed to, as long as the key folder is the
        // same.
        var dataProtection = builder.Services.AddDataProtection()
            .SetApplicationName("SAPAddOnsWebApp")
            .PersistKeysToFileSystem(new DirectoryInfo(keysDir));

        // Key wrapping with DPAPI is applied only on Windows; protectToLocalMachine is true only
        // under IIS, so the app-pool identity and a later process on the same machine can still
        // unwrap the keys.
        if (OperatingSystem.IsWindows())
            dataProtection.ProtectKeysWithDpapi(protectToLocalMachine: iis);

        // Under IIS the host waits up to 4 minutes on shutdown; SapWriteDrain gets that window to
        // let a running SAP write finish.
        if (iis)
        {
            // Stop/Recycle IIS cắt ngang: không drain thì một lần ghi đang tới
            // SAP bỏ dở.
            builder.Services.Configure<HostOptions>(o =>
                o.ShutdownTimeout = TimeSpan.FromMinutes(4));
            // Registered only under IIS; the launcher mode handles stopping through its own
            // endpoints instead.
            builder.Services.AddHostedService<SapWriteDrain>();
        }

        // launcher is non-null only when LauncherMode.Create finds launcher configuration; that
        // one value switches on /mo, the /api/launcher endpoints, the stopping redirect and the
        // window-origin flag passed at sign-in.
        launcher = LauncherMode.Create(builder.Configuration,
            Path.GetDirectoryName(settingsPath)!);
        if (launcher is not null)
        {
            // Console output is switched to UTF-8 without a byte-order mark; if the console
            // refuses with an IOException the app carries on with the old encoding.
            try { Console.OutputEncoding = new System.Text.UTF8Encoding(false); }
            catch (IOException) { }
            // The same instance stored in the static field is also put in the container, so
            // services and the handlers here share one launcher.
            builder.Services.AddSingleton(launcher);
            builder.Services.AddHostedService<LauncherParentWatch>();
        }
        // TryAdd keeps any TimeProvider registered earlier; otherwise LicenseService gets the
        // system clock.
        builder.Services.TryAddSingleton(TimeProvider.System);
        // LicenseService is built by hand because it needs the data folder and the launcher flag,
        // which are not in the container; the other arguments are resolved from it.
        builder.Services.AddSingleton<LicenseService>(sp => new LicenseService(
            sp.GetRequiredService<IConfiguration>(),
            sp.GetRequiredService<IHostEnvironment>(),
            Path.GetDirectoryName(settingsPath)!, launcher is not null,
            sp.GetRequiredService<IDataProtectionProvider>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<ILogger<LicenseService>>()));
        // LicenseCheckWorker runs in the background alongside the request-time licence checks
        // below.
        builder.Services.AddHostedService<LicenseCheckWorker>();

        // UpdateService depends on LicenseService, SapSessions and the application lifetime, so
        // all of them share the same singleton instances.
        builder.Services.AddSingleton<UpdateService>(sp => new UpdateService(
            sp.GetRequiredService<IConfiguration>(),
            Path.GetDirectoryName(settingsPath)!, launcher is not null,
            sp.GetRequiredService<LicenseService>(),
            sp.GetRequiredService<SapSessions>(),
            sp.GetRequiredService<IHostApplicationLifetime>(),
            sp.GetRequiredService<ILogger<UpdateService>>()));
        builder.Services.AddHostedService<UpdateCheckWorker>();

        // Cookie scheme "Cookies" is the only authentication scheme; SignOutAsync and sign-in
        // calls elsewhere name it directly.
        builder.Services.AddAuthentication("Cookies").AddCookie(options =>
        {
            options.Cookie.Name = SapAuthentication.CookieName;
            // With sliding expiration the IdleTimeout counts from the last request that renewed
            // the cookie, not from sign-in.
            options.SlidingExpiration = true;
            options.ExpireTimeSpan = SapAuthentication.IdleTimeout;
            // Every request with a cookie is checked against SapSessions, so a server-side session
            // that is gone can reject an otherwise valid cookie.
            options.Events.OnValidatePrincipal = ctx =>
                SapAuthentication.ValidateAsync(ctx, ctx.HttpContext.RequestServices.GetRequiredService<SapSessions>());
            // Unauthenticated /api calls get a bare 401 instead of a redirect, so script callers
            // do not receive the login page as an API response; any other path is sent to /login.
            options.Events.OnRedirectToLogin = context =>
            {
                if (context.Request.Path.StartsWithSegments("/api"))
                {
                    context.Response.StatusCode = 401;
                    return Task.CompletedTask;
                }
                context.Response.Redirect("/login");
                return Task.CompletedTask;
            };
        });
        // The fallback policy makes every endpoint without AllowAnonymous require a signed-in
        // user; static files served before UseAuthorization are not endpoints and are not covered
        // by it.
        builder.Services.AddAuthorization(options =>
            options.FallbackPolicy = new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder()
                .RequireAuthenticatedUser()
                .Build());
        // These services are singletons; any state they hold is shared by all users and requests.
        builder.Services.AddSingleton<SapSessions>();
        builder.Services.AddSingleton<SapSignInService>();
        builder.Services.AddSingleton<SapClientSignIn>();
        // IDataProtectionKeys supplies the Protect function handed to SignInAccess and
        // LoginThrottle in the sign-in handlers.
        builder.Services.AddSingleton<IDataProtectionKeys, DataProtectionKeys>();

        // Option classes bind from the Udfsap, UdfImport and UdoDataImport configuration sections
        // and reach services through IOptions.
        builder.Services.Configure<UdfSapDefaults>(builder.Configuration.GetSection("Udfsap"));
        builder.Services.Configure<UdfImportOptions>(builder.Configuration.GetSection("UdfImport"));
        builder.Services.Configure<UdoDataImportOptions>(builder.Configuration.GetSection("UdoDataImport"));
        builder.Services.AddSingleton<UdfSapService>();
        builder.Services.AddSingleton<DbConfigurationService>();
        builder.Services.AddSingleton<DbConnectionTestService>();
        builder.Services.AddSingleton<SapConnectionTestService>();
        builder.Services.AddSingleton<CompanyDiscoveryService>();
        builder.Services.AddSingleton<UdfSapBootstrapService>();
        builder.Services.AddSingleton<MasterDataService>();
        builder.Services.AddSingleton<DocumentImportService>();
        builder.Services.AddSingleton<DocumentTemplateService>();
        builder.Services.AddSingleton<DocumentCopyService>();
        builder.Services.AddSingleton<PaymentReferenceService>();
        builder.Services.AddSingleton<SapReadService>();
        builder.Services.AddSingleton<SapApprovalService>();
        builder.Services.AddSingleton<UdfImportService>();
        builder.Services.AddSingleton<UdoDataImportService>();
        builder.Services.AddSingleton<UdfLookupService>();
        builder.Services.AddSingleton<UdfCompanyService>();

        var app = builder.Build();
        // migratedFrom is non-null only when CopyFromLegacy copied old data; the log needs the
        // built app's logger, so it is written after Build.
        if (migratedFrom is not null)
            app.Logger.LogInformation(
                "Đã chép dữ liệu của bản cũ từ {Source} sang {Target}; "
                    + "thư mục cũ giữ nguyên làm dự phòng.",
                migratedFrom, Path.GetDirectoryName(settingsPath));

        // The delegate is set after Build because both services exist only then; it reads
        // LicenseService.Team on each call, so a licence change is seen without restarting.
        app.Services.GetRequiredService<DbConfigurationService>().ServiceLayerOnly =
            () => app.Services.GetRequiredService<LicenseService>().Team;

        // SapTransport takes a static logger, named after its full type name, set once before any
        // request is served.
        SapTransport.Logger = app.Services.GetRequiredService<ILoggerFactory>()
            .CreateLogger(typeof(SapTransport).FullName!);

        // IIS: chặn lệnh ghi mới khi app đang dừng, chờ lệnh đang gửi SAP xong.
        if (iis)
        {
            // The stopping token is captured once and shared by every request through the closure.
            var stopping = app.Lifetime.ApplicationStopping;
            // Added first, so a write arriving during IIS shutdown is turned away before the
            // licence gate or authentication run.
            app.Use((context, next) => RejectWritesWhileStoppingAsync(stopping, context, next));
        }

        // Licence and update gate; it runs before static files and authentication, so pages and
        // APIs are both blocked, and only paths SapAuthentication.PublicPath accepts pass through
        // untouched.
        app.Use(async (context, next) =>
        {
            if (SapAuthentication.PublicPath(context.Request.Path))
            {
                await next();
                return;
            }

            var info = context.RequestServices.GetRequiredService<LicenseService>().Status();
            // An expired licence blocks the request: /api calls get 423 with the LicenseGate
            // refusal as JSON, any other path is redirected to /license.
            if (LicenseGuard.Expired(context.Request, info, true))
            {
                if (context.Request.Path.StartsWithSegments("/api"))
                {
                    context.Response.StatusCode = 423;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    await context.Response.WriteAsync(Json.Serialize(LicenseGate.Refusal(context.Request, info)));
                    return;
                }
                context.Response.Redirect("/license");
                return;
            }

            var up = context.RequestServices.GetRequiredService<UpdateService>();
            // When UpdateGate.What holds a value, requests are blocked the same way: /api gets 423
            // with UpdateGuard.Payload from the update service, pages are sent to /update.
            if (UpdateGate.What is not null)
            {
                if (context.Request.Path.StartsWithSegments("/api"))
                {
                    context.Response.StatusCode = 423;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    await context.Response.WriteAsync(Json.Serialize(UpdateGuard.Payload(up)));
                    return;
                }
                context.Response.Redirect("/update");
                return;
            }

            // The request goes on only when the licence is not expired and no update gate is set.
            await next();
        });

        // UseDefaultFiles rewrites a folder request such as "/" to index.html and must come before
        // UseStaticFiles, which then serves the rewritten path.
        app.UseDefaultFiles();
        var frontendOptions = new StaticFileOptions
        {
            OnPrepareResponse = context =>
            {
                // Only index.html is marked no-cache, so the browser revalidates the entry page
                // while other files keep default caching; the same options are reused for the
                // fallback route.
                if (context.File.Name == "index.html")
                    context.Context.Response.Headers.CacheControl = "no-cache";
            }
        };
        // Static files are served here, before authentication and authorization, so front-end
        // assets load for signed-out visitors.
        app.UseStaticFiles(frontendOptions);

        // Authentication restores the principal from the cookie; everything after this point can
        // read context.User.
        app.UseAuthentication();
        // AttachSapSession runs right after authentication, so it sees the principal already
        // checked by SapAuthentication.ValidateAsync.
        app.Use(AttachSapSession);

        // First-admin redirect: it only applies to admin pages and API, /api/users, a user holding
        // the owner email claim, or a request whose X-License-Token header equals the licence id.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            // With no licence the token is empty; a missing header compares as null, which never
            // equals an empty string ordinally.
            var customerToken = context.RequestServices.GetRequiredService<LicenseService>().Status().Licence?.LicenseId ?? "";
            // Example: a plain /api/documents call from a normal user with no matching header
            // takes the first branch and goes straight on.
            if (!path.StartsWithSegments(SapAuthentication.AdminPath) &&
                !path.StartsWithSegments(SapAuthentication.AdminApi) &&
                !path.StartsWithSegments("/api/users") &&
                !context.User.HasClaim(ClaimTypes.Email, AccessPolicy.Owner) &&
                !string.Equals(context.Request.Headers["X-License-Token"].FirstOrDefault(), customerToken, StringComparison.Ordinal))
            {
                await next();
                return;
            }
            var config = context.RequestServices.GetRequiredService<DbConfigurationService>();
            // UserManager is built per request over DbConfigurationService; once it reports no
            // bootstrap needed, matching requests pass.
            if (!await new UserManager(config).NeedsBootstrapAsync())
            {
                await next();
                return;
            }

            // /login stays reachable while bootstrap is pending, otherwise the redirect below
            // would loop.
            if (path.StartsWithSegments("/login"))
            {
                await next();
                return;
            }
            // Any other matching request is redirected to the login page in setup mode, with next
            // set to the URL-encoded admin path.
            context.Response.Redirect($"/login?setup=1&next={WebUtility.UrlEncode(SapAuthentication.AdminPath)}");
        });
        // Authorization comes after the bootstrap redirect, so that redirect also reaches
        // signed-out visitors.
        app.UseAuthorization();

        // Page redirects for signed-in users and for the old standalone settings and users pages.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            // Both /login and /login.html are matched case-insensitively; a signed-in user is sent
            // to the home page instead.
            if (context.User.Identity?.IsAuthenticated == true &&
                (path.Equals("/login", StringComparison.OrdinalIgnoreCase) || path.Equals("/login.html", StringComparison.OrdinalIgnoreCase)))
            {
                context.Response.Redirect("/");
                return;
            }
            // settings.html and users.html are never served directly: a non-control level goes to
            // /login, a control level to the setting section of the main page.
            if (SapAuthentication.PageExact("/settings.html", path) ||
                SapAuthentication.PageExact("/users.html", path))
            {
                if (context.User.FindFirst(SapSignInService.ClaimLevel)?.Value != SapSignInService.LevelControl)
                {
                    context.Response.Redirect("/login");
                    return;
                }
                context.Response.Redirect("/?section=setting");
                return;
            }
            await next();
        });

        // Launcher stop and client-level restriction, placed after authorization so context.User
        // is available.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            // Once the launcher app is stopping, every request except /api/launcher is sent to
            // /mo, which answers 503 for an invalid link while stopping.
            if (launcher is not null && app.Lifetime.ApplicationStopping.IsCancellationRequested &&
                !path.StartsWithSegments("/api/launcher"))
            {
                context.Response.Redirect("/mo");
                return;
            }
            // Users signed in through the open SAP client level may not use settings, Service
            // Layer settings or admin paths.
            if (context.User.FindFirst(SapSignInService.ClaimLevel)?.Value == SapClientSignIn.Level &&
                (path.StartsWithSegments(SapAuthentication.SettingsPath) ||
                 SapAuthentication.ServiceLayerSettingsApi.Matches(path) ||
                 SapAuthentication.AdminPath.Matches(path) || SapAuthentication.AdminApi.Matches(path)))
            {
                // The cookie is cleared on the response; pages are redirected to /login, while API
                // requests continue down the pipeline with the sign-out applied.
                await context.SignOutAsync("Cookies");
                if (!path.StartsWithSegments("/api"))
                {
                    context.Response.Redirect("/login");
                    return;
                }
            }
            await next();
        });

        // Anonymous on purpose so the front end can ask whether it is signed in; a locked licence
        // yields 403 only for signed-out callers, and signed-in callers always get their profile.
        app.MapGet("/api/auth/me", (HttpContext context, DbConfigurationService configuration, LicenseService license, UpdateService update) => LicenseGuard.Locked(context.Request, license.Status())
            && context.User.Identity?.IsAuthenticated is not true
                ? Results.Json(LicenseGuard.Detail(license.Status()), statusCode: StatusCodes.Status403Forbidden)
                : context.User.Identity?.IsAuthenticated is not true
                    ? Results.Ok(new { authenticated = false })
                    : Results.Ok(new
                    {
                        authenticated = true,
                        username = context.User.Identity.Name,
                        company = context.User.FindFirstValue(SapSignInService.ClaimCompanyName) ??
                            "Gói không ràng buộc DB",
                        sessionSlot = context.User.FindFirstValue(SapSessions.ClaimSession),
                        level = context.User.FindFirstValue(SapSignInService.ClaimLevel),
                        routes = SapAdmin.View(context, license, launcher is not null),
                        serviceLayer = configuration.GetServiceLayers(),
                        serviceLayerOnly = license.Team,
                        databaseBacked = configuration.GetDatabases().Count > 0,
                        update = update.Summary(),
                    })).AllowAnonymous();

        // Anonymous so the login page can list connections; each is shaped by CompanyView using
        // the saved company names, and a locked licence returns 403 instead.
        app.MapGet("/api/auth/companies", (HttpContext context, DbConfigurationService configuration) =>
            LicenseGuard.Locked(context.Request, app.Services.GetRequiredService<LicenseService>().Status())
                ? Results.Json(LicenseGuard.Detail(app.Services.GetRequiredService<LicenseService>().Status()), statusCode: StatusCodes.Status403Forbidden)
                : Results.Ok(AppAuth.ServiceLayerConnections(configuration).Select(c => AppAuth.CompanyView(c, configuration.GetCompanyNames())))).AllowAnonymous();

        // These endpoints exist only in launcher mode; the handlers close over the static launcher
        // field.
        if (launcher is not null)
        {
            // Link mở từ cửa sổ: /mo?t=&n=&s= ký "open", mỗi link dùng một lần.
            app.MapGet("/mo", async (HttpContext context, string? t, string? n, string? s) =>
            {
                // Missing query values become empty strings, so an incomplete link fails
                // verification rather than throwing.
                var granted = launcher.Verify("open", t ?? "", n ?? "", s ?? "");
                // A rejected link answers 503 text while the app is stopping, otherwise redirects
                // home with the mo=het-han query value.
                if (!granted)
                    return app.Lifetime.ApplicationStopping.IsCancellationRequested
                        ? Results.Content("Ứng dụng đang dừng. Mở lại từ cửa sổ.", "text/plain; charset=utf-8", statusCode: StatusCodes.Status503ServiceUnavailable)
                        : Results.Redirect("/?mo=het-han");
                // Phiên SAP đang có trong cookie thì giữ; chưa có danh tính cửa sổ thì cấp.
                if (!AppAuth.FromWindow(context.User) || context.User.FindFirst(SapSessions.ClaimSession) is null)
                    await AppAuth.SignInWindowAsync(context);
                return Results.Redirect("/");
            }).AllowAnonymous();
            // Cửa sổ hỏi (header X-Launcher-Auth ký "control") những gì còn đang ghi vào SAP.
            app.MapGet("/api/launcher/status", (HttpContext context) =>
            {
                // Status needs a valid control signature in X-Launcher-Auth; without it the reply
                // is 401.
                if (!launcher.VerifyHeader("control", context.Request.Headers["X-Launcher-Auth"]))
                    return Results.Unauthorized();
                return Results.Ok(new
                {
                    stopped = app.Lifetime.ApplicationStopping.IsCancellationRequested,
                    writing = SapWriteActivity.Current,
                });
            }).AllowAnonymous();
            // Dừng theo lệnh của cửa sổ; còn lần ghi vào SAP thì từ chối (409) kèm danh sách đang ghi.
            app.MapPost("/api/launcher/stop", (HttpContext context, IHostApplicationLifetime lifetime) =>
            {
                if (!launcher.VerifyHeader("control", context.Request.Headers["X-Launcher-Auth"]))
                    return Results.Unauthorized();
                // SapWriteActivity.Current is read for the count and again for the list; stop is
                // allowed only when no write is registered.
                var stop = new { Allowed = SapWriteActivity.Current.Count == 0, Writing = SapWriteActivity.Current };
                // StopApplication starts the host shutdown; the 200 response is still written with
                // the empty writing list.
                if (stop.Allowed) lifetime.StopApplication();
                return Results.Json(stop, statusCode: stop.Allowed
                    ? StatusCodes.Status200OK
                    : StatusCodes.Status409Conflict);
            }).AllowAnonymous();
        }

        if (iis)
        {
            // Under IIS the running-writes report is anonymous and returned by GetRunningWrites.
            app.MapGet("/api/iis/status", (HttpContext context) => GetRunningWrites(context)).AllowAnonymous();
        }

        // Service Layer sign-in: licence lock, access check, captcha, connection lookup, SAP
        // login, throttle bookkeeping, then a new session and cookie, in that order.
        app.MapPost("/api/auth/login", async (
            SapSignInRequest request,
            HttpContext context,
            DbConfigurationService configuration,
            SapSignInService signIn,
            SapSessions sessions,
            LicenseService license,
            SapReadService reads,
            CancellationToken cancellationToken) =>
        {
            var config = AppAuth.ServiceLayerConnections(configuration);
            var state = license.Status();
            // A locked licence stops sign-in before any captcha or throttle check runs.
            if (LicenseGuard.Locked(context.Request, state))
                return Results.Json(LicenseGuard.Detail(state), statusCode: StatusCodes.Status403Forbidden);
            // User name and connection id are trimmed; the password is passed as sent.
            var owner = request?.UserName?.Trim();
            var password = request?.Password;
            var companyId = request?.ConnectionId?.Trim();
            // A captcha is only solved when a CaptchaId was sent; otherwise the outcome is
            // CaptchaChallenge.None.
            var captcha = request is { CaptchaId.Length: > 0 }
                ? CaptchaGuard.Solve(context.RequestServices.GetRequiredService<IDataProtectionProvider>(),
                    request.CaptchaId, request.CaptchaAnswer) : CaptchaChallenge.None;
            // The access check receives null for an invalid captcha and true otherwise, plus
            // whether a connection id was sent.
            var accessError = await SignInAccess.CheckAsync(
                context.RequestServices.GetRequiredService<IDataProtectionKeys>().Protect,
                context.Connection.RemoteIpAddress, context.Request.Headers.UserAgent.ToString(),
                owner, companyId?.Length > 0, captcha == CaptchaChallenge.Invalid ? null : true);
            if (accessError is not null)
                return accessError;
            // When the captcha outcome is Required, a fresh challenge is returned as 401 before
            // SAP is contacted.
            if (captcha == CaptchaChallenge.Required)
                return Results.Json(CaptchaGuard.Body(
                    context.RequestServices.GetRequiredService<IDataProtectionProvider>()),
                    statusCode: StatusCodes.Status401Unauthorized);
            // Clearing CaptchaId leaves the failed challenge out of the request passed on.
            if (captcha == CaptchaChallenge.Invalid && request is not null)
                request.CaptchaId = null; // Challenge vỡ không được đẩy tới sign-in làm chết login lần sau.
            // The connection id must still be in the current Service Layer list; a stale page gets
            // 400 with code "company".
            var connection = config.FirstOrDefault(c => c.Id == companyId);
            if (connection is null)
                return Results.BadRequest(new { code = "company", title = "Kết nối này không còn trong danh sách", text = "Kết nối vừa bị đổi hoặc xóa ở Setting. Tải lại trang rồi chọn lại." });
            // Null user name or password are sent to SAP as empty strings.
            var result = await signIn.TryAsync(connection, owner ?? "", password ?? "", cancellationToken);
            // On failure the throttle records the attempt; when it asks for a captcha the reply is
            // a 401 challenge, otherwise 401 for Kind "login" and 400 for any other kind.
            if (!result.Ok)
            {
                // Kẻ đoán user dính 429 riêng của nó, login user khác không chung khoá.
                if (await LoginThrottle.RecordFailureAsync(
                    context.RequestServices.GetRequiredService<IDataProtectionKeys>().Protect,
                    context.Connection.RemoteIpAddress, context.Request.Headers.UserAgent.ToString(),
                    owner, companyId?.Length > 0, LoginThrottle.Reason(result) == "inactive"))
                    return Results.Json(CaptchaGuard.Body(
                        context.RequestServices.GetRequiredService<IDataProtectionProvider>()),
                        statusCode: StatusCodes.Status401Unauthorized);
                return Results.Json(new { detail = result.Detail, code = result.Kind, title = result.Title, text = result.Text },
                    statusCode: result.Kind == "login" ? StatusCodes.Status401Unauthorized : StatusCodes.Status400BadRequest);
            }
            // A successful sign-in clears the throttle counters for this IP, user agent and user
            // name.
            await LoginThrottle.ResetAsync(
                context.RequestServices.GetRequiredService<IDataProtectionKeys>().Protect,
                context.Connection.RemoteIpAddress, context.Request.Headers.UserAgent.ToString(),
                owner, companyId?.Length > 0);
            // Tên công ty đọc được lúc đăng nhập thì lưu; trống thì giữ tên đã lưu trước đó.
            configuration.SaveCompanyName(connection.Host, connection.SchemaName, result.CompanyName);
            // The name is read back from the saved map with host and schema lower-cased, so an
            // empty name from SAP falls back to the one saved earlier, or to "".
            var companyName = configuration.GetCompanyNames().GetValueOrDefault((connection.Host.ToLowerInvariant(), connection.SchemaName.ToLowerInvariant())) ?? "";
            // Any session slot already on the cookie is removed before a new one is created, so
            // one browser holds one server session.
            sessions.Remove(context.User.FindFirstValue(SapSessions.ClaimSession));
            // The session keeps the user name and password and is tagged with method
            // "SERVICE_LAYER", which the client-login handler checks.
            var login = sessions.Create(owner!, password!, new SapLoginCompany(connection.Id, connection.Environment, connection.Host, connection.SchemaName, companyName, "SERVICE_LAYER"));
            license.NoteCompany(connection.Host, connection.SchemaName);
            // With a team licence the superuser flag is read from SAP before the cookie is issued.
            if (license.Team)
                await SapAdmin.ReadSuperuserAsync(login, reads, cancellationToken);
            // The window-origin flag is kept only in launcher mode and only when the current
            // principal already came from the window.
            await AppAuth.SignInAsync(context, login, launcher is not null && AppAuth.FromWindow(context.User));
            return Results.Ok(new
            {
                username = login.UserName,
                sessionSlot = login.Id,
            });
        }).AllowAnonymous();

        // Sign-in through the SAP client open on this machine, without a password.
        app.MapPost("/api/auth/client-login", async (
            HttpContext context,
            DbConfigurationService configuration,
            SapClientSignIn signIn,
            SapSessions sessions,
            LicenseService license,
            CancellationToken cancellationToken) =>
        {
            var key = context.RequestServices.GetRequiredService<IDataProtectionKeys>();
            var slot = context.User.FindFirstValue(SapSessions.ClaimSession);
            // An existing non-CLIENT session on this browser blocks client sign-in with 400 and
            // the control level, so it is not silently replaced.
            if (slot is not null && sessions.Get(slot) is { } owner)
            {
                // Phiên Service Layer đang có trên trình duyệt này có quyền cao hơn SAP đang mở.
                if (owner.Company.Method != "CLIENT")
                    return Results.Json(new { detail = SapAuthentication.Card400Detail, level = SapSignInService.LevelControl },
                        statusCode: StatusCodes.Status400BadRequest);
            }
            // This access check is keyed by the current slot, which may be null for a first visit.
            var accessError = await SignInAccess.CheckAsync(context.RequestServices.GetRequiredService<IDataProtectionKeys>().Protect,
                context.Connection.RemoteIpAddress, context.Request.Headers.UserAgent.ToString(), slot);
            if (accessError is not null)
                return accessError;
            // Client sign-in is refused with 403 unless AppAuth.OnThisMachine accepts the request.
            if (!AppAuth.OnThisMachine(context, launcher is not null))
                return Results.Json(new { detail = "SAP đang mở chỉ dùng được trên chính máy chạy SAP AddOns." }, statusCode: StatusCodes.Status403Forbidden);
            var lockedState = license.Status();
            // Unlike Service Layer sign-in, an expired licence also blocks client sign-in here.
            if (LicenseGuard.Locked(context.Request, lockedState) || LicenseGuard.Expired(context.Request, lockedState))
                return Results.Json(LicenseGuard.Detail(lockedState), statusCode: StatusCodes.Status403Forbidden);
            // Team licences allow only Service Layer sign-in.
            if (license.Team)
                return Results.Json(new { detail = "SAP đang mở chỉ có ở bản cá nhân. Bản dùng chung đăng nhập qua Service Layer." }, statusCode: StatusCodes.Status403Forbidden);

            // A failure reading the open SAP client becomes 503 with its detail, code, title and
            // text.
            var (open, failure) = await signIn.ReadAsync("", cancellationToken);
            if (failure is not null)
                return Results.Json(new { detail = failure.Detail, code = failure.Kind, title = failure.Title, text = failure.Text }, statusCode: StatusCodes.Status503ServiceUnavailable);
            // Both company database and server are needed to match or create a connection.
            if (open.CompanyDb.Length == 0 || open.Server.Length == 0)
                return Results.BadRequest(new { code = "refused", title = "Không đọc được SAP Business One đang mở", text = "SAP Business One không cho biết công ty hoặc máy chủ đang mở. Đăng nhập lại công ty trong SAP Business One rồi bấm lại." });
            // Chỉ dùng kết nối SAP Client trùng đúng SAP đang mở (cả máy chủ); chưa có thì thêm "LOCAL", "LOCAL 2"...
            var matched = configuration.GetServiceLayers(false).Where(AppAuth.IsClient).FirstOrDefault(c => SapClientSignIn.Mismatch(open, c) == null);
            // Only a client connection with no mismatch is reused; otherwise a new DI API
            // connection is added.
            if (matched is null)
            {
                // Names are taken from all connections that match the open SAP client, client or
                // not, compared case-insensitively.
                var used = configuration.GetServiceLayers(false).Where(c => SapClientSignIn.Mismatch(open, c) == null).Select(c => c.Environment).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var environment = "LOCAL";
                // Example: with "LOCAL" and "LOCAL 2" taken, n=2 gives "LOCAL 2", n=3 gives "LOCAL
                // 3", which is free, so "LOCAL 3" is used.
                for (var n = 2; used.Contains(environment); n++) environment = $"LOCAL {n}";
                // AddServiceLayer returns the stored connection, whose Id and fields are used for
                // the session below.
                matched = configuration.AddServiceLayer(new ServiceLayerConfiguration
                {
                    ConnectionMethod = "DI_API", Environment = environment,
                    Host = open.Server, SchemaName = open.CompanyDb,
                    DiApi = new DiApiConfiguration { LoginMode = "SAP_CLIENT", DbServerType = 15 }
                });
            }
            // The company name reported by the open client is saved for this host and schema.
            configuration.SaveCompanyName(matched.Host, matched.SchemaName, open.CompanyName);
            sessions.Remove(slot);
            // The session stores an empty password and method "CLIENT"; with no user name from SAP
            // a fixed Vietnamese label is used.
            var result = sessions.Create(open.UserName.Length > 0 ? open.UserName : "SAP đang mở", "", new SapLoginCompany(matched.Id, matched.Environment, matched.Host, matched.SchemaName, open.CompanyName, "CLIENT"));
            license.NoteCompany(matched.Host, matched.SchemaName);
            await AppAuth.SignInAsync(context, result, launcher is not null && AppAuth.FromWindow(context.User));
            // The throttle is reset with the old slot, the same key used by the access check
            // above.
            await LoginThrottle.ResetAsync(key.Protect, context.Connection.RemoteIpAddress,
                context.Request.Headers.UserAgent.ToString(), slot);
            return Results.Ok(new
            {
                username = result.UserName,
                sessionSlot = result.Id,
            });
        }).AllowAnonymous();

        app.MapPost("/api/auth/setup", async (
            SapSetupRequest request,
            HttpContext context,
            DbConfigurationService configuration,
            SapSignInService signIn,
            SapSessions sessions,
            LicenseService license,
            SapReadService reads,
            CancellationToken cancellationToken) =>
        {
            // A locked licence blocks setup; SetupConnectionAsync does the rest.
            var state = license.Status();
            if (LicenseGuard.Locked(context.Request, state))
                return Results.Json(LicenseGuard.Detail(state), statusCode: StatusCodes.Status403Forbidden);
            return await SetupConnectionAsync(request, context, configuration, signIn, sessions, license, reads, cancellationToken);
        }).AllowAnonymous();

        app.MapPost("/api/auth/setup/database", async (
            SetupDatabaseRequest request,
            HttpContext context,
            DbConfigurationService config,
            DbConnectionTestService tests,
            CancellationToken cancellationToken) =>
        {
            // The database test during setup has no licence check in this handler.
            return await TestSetupDatabaseAsync(request, context, config, tests, cancellationToken);
        }).AllowAnonymous();
        // Server setup is anonymous like the other setup steps and handled entirely by
        // SetupServerAsync.
        app.MapPost("/api/auth/setup/server", (
            SetupServerRequest request,
            HttpContext context,
            DbConfigurationService configuration,
            SapSignInService signIn,
            SapSessions sessions,
            LicenseService license,
            SapReadService reads,
            CancellationToken cancellationToken) => SetupServerAsync(request, context, configuration, signIn, sessions, license, reads, cancellationToken)).AllowAnonymous();

        // Logout is anonymous so a client with an expired or rejected cookie can still clear it.
        app.MapPost("/api/auth/logout", async (HttpContext context, SapSessions sessions) =>
        {
            return await SignOutAsync(context, sessions);
        }).AllowAnonymous();
        // Licence and update APIs are mapped elsewhere and told whether launcher mode is on.
        LicenseEndpoints.MapLicenseApi(app, launcher is not null);
        UpdateEndpoints.MapUpdateApi(app, launcher is not null);
        // The settings endpoints carry no AllowAnonymous, so the fallback policy requires a
        // signed-in user; level-based limits come from the middleware above.
        app.MapGet("/api/settings/db", (DbConfigurationService configuration) => GetDatabases(configuration));
        app.MapPost("/api/settings/db/test", (DbConfiguration settings, DbConnectionTestService tests, CancellationToken cancellationToken) =>
            TestDatabaseAsync(settings, tests, cancellationToken));
        app.MapPut("/api/settings/db", (List<DbConfiguration> settings, DbConfigurationService configuration) => SaveDatabases(settings, configuration));
        app.MapGet("/api/settings/sap/runtime", (SapConnectionTestService tests) => DetectSap(tests));
        // The posted Service Layer settings are tested as sent, before any save.
        app.MapPost("/api/settings/sap/test", (ServiceLayerConfiguration settings, SapConnectionTestService tests, CancellationToken t) =>
            tests.TestAsync(settings, t));
        app.MapPost("/api/settings/sap/read-check", (UdfSapTargetRow target, SapReadService reads, CancellationToken cancellationToken) =>
            CheckSapReadAsync(target, reads, cancellationToken));
        app.MapPost("/api/settings/sap/test-account", (ServerSetting.TestRequest req, HttpContext context,
            LicenseService license, SapSignInService signIn, CancellationToken cancellationToken) =>
            TestServerAsync(req, context, license, signIn, cancellationToken));
        app.MapPost("/api/settings/sap/read-check-account", (
            ServerSetting.ReadCheckRequest req, HttpContext context, LicenseService license,
            DbConfigurationService configuration, SapSignInService signIn, SapSessions sessions,
            SapReadService reads, CancellationToken cancellationToken) => ReadCheckAsync(req, context, license, configuration, signIn, sessions, reads, cancellationToken));
        app.MapGet("/api/settings/service-layer", (DbConfigurationService configuration) => Results.Ok(configuration.GetServiceLayers()));
        app.MapPut("/api/settings/service-layer", (List<ServiceLayerConfiguration> settings, DbConfigurationService configuration, LicenseService license) =>
        {
            // A save rejected with ArgumentException becomes 400 with its message; on success the
            // list is read back.
            try { configuration.SaveServiceLayers(settings); return Results.Ok(configuration.GetServiceLayers()); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        // Company discovery returns whatever DiscoverAsync produces for the posted request.
        app.MapPost("/api/settings/service-layer/discover", (CompanyDiscoveryRequest request, CompanyDiscoveryService discovery, CancellationToken cancellationToken) => discovery.DiscoverAsync(request, cancellationToken));

        // The same UDF defaults are read twice, with false filling FieldTypes and true filling
        // NewTableTypes, next to the saved target rows and bootstrap defaults.
        app.MapGet("/api/udfsap/options", (IOptions<UdfSapDefaults> options, UdfSapBootstrapService bootstrap, DbConfigurationService config) =>
            Results.Ok(new UdfSapBootstrapResponse
            {
                FieldTypes = options.Value.GetFieldTypes(false),
                NewTableTypes = options.Value.GetFieldTypes(true),
                FieldSubTypes = options.Value.FieldSubTypes,
                TableScopes = options.Value.TableScopes,
                TargetRows = config.GetTargets(),
                LinkTables = options.Value.LinkTables,
                Message = "Options loaded.",
                BootstrapDefaults = bootstrap.GetBootstrapDefaults(),
            }));
        app.MapGet("/api/udfsap/companies", (UdfCompanyService companies, CancellationToken cancellationToken) =>
            companies.GetCompaniesAsync(cancellationToken));
        app.MapPost("/api/udfsap/lists", (SapLookupRequest request, UdfLookupService lookups, CancellationToken cancellationToken) =>
            lookups.UserTablesAsync(request.Target, cancellationToken));
        app.MapPost("/api/udfsap/field", (SapLookupRequest request, UdfLookupService lookups, CancellationToken cancellationToken) =>
            lookups.FieldAsync(request, cancellationToken));
        // The write marker spans the awaited call and is disposed when the handler ends, including
        // on exceptions, so launcher stop and IIS drain see it for the whole write.
        app.MapPost("/api/udfsap/execute", async (UdfSapExecutionRequest request, UdfSapService sapService, CancellationToken cancellationToken) =>
        {
            // Ghi vào SAP: cửa sổ / IIS chờ lần ghi này xong mới dừng.
            using var writing = SapWriteActivity.Begin("UDFSAP");
            return await sapService.ExecuteAsync(request, cancellationToken);
        });

        // The template workbook is built on each request and sent as an .xlsx download.
        app.MapGet("/api/udfs/import/template", (UdfImportService importService) =>
            Results.File(importService.CreateTemplateWorkbook(),
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                "UDF_Import_Template.xlsx"));

        app.MapPost("/api/udfs/import/validate", async (
            HttpRequest request, ClaimsPrincipal user, UdfImportService importService, CancellationToken cancellationToken) =>
        {
            // Validation needs multipart/form-data with the workbook in the "file" field.
            if (!request.HasFormContentType)
                return Results.BadRequest(new { detail = "The request must use multipart/form-data." });

            var form = await request.ReadFormAsync(cancellationToken);
            var file = form.Files.GetFile("file");

            if (file is null)
                return Results.BadRequest(new { detail = "Import file is required." });

            // Công ty và mã dự án gửi kèm dạng JSON trong trường "request"; user SAP lấy từ phiên đăng nhập.
            var requestJson = form["request"].ToString();
            try
            {
                // An empty or whitespace "request" field, or JSON that deserializes to null, gives
                // an empty request object.
                var validate = string.IsNullOrWhiteSpace(requestJson) ? new UdfImportValidateRequest()
                    : JsonSerializer.Deserialize<UdfImportValidateRequest>(requestJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new UdfImportValidateRequest();
                // The SAP user passed to validation is the signed-in identity name, or "unknown"
                // when none is set.
                return Results.Ok(await importService.ValidateAsync(file, validate, user.Identity?.Name ?? "unknown", cancellationToken));
            }
            catch (UdfImportValidationException ex)
            {
                // Validation errors come back as 400 with the message and the collected errors.
                return Results.BadRequest(new { detail = ex.Message, errors = ex.Errors });
            }
            catch (JsonException ex)
            {
                return Results.BadRequest(new { detail = ex.Message });
            }
        });

        // StartJob returns at once with whatever it reports; progress is read through the job
        // endpoints below.
        app.MapPost("/api/udfs/import/jobs", (UdfImportStartRequest request, UdfImportService importService) =>
        {
            return Results.Ok(importService.StartJob(request));
        });

        // Unknown job ids give 404.
        app.MapGet("/api/udfs/import/jobs/{jobId}", (string jobId, UdfImportService importService) =>
        {
            var status = importService.GetJob(jobId);
            return status is null ? Results.NotFound() : Results.Ok(status);
        });

        app.MapGet("/api/udfs/import/jobs/{jobId}/detail", (string jobId, UdfImportService importService) =>
        {
            var detail = importService.GetJobDetail(jobId);
            return detail is null ? Results.NotFound() : Results.Ok(detail);
        });

        app.MapGet("/api/udfs/import/jobs/{jobId}/rows", (string jobId, UdfImportService importService) =>
        {
            var data = importService.GetJob(jobId).Rows;
            return data is null ? Results.NotFound() : Results.Ok(data);
        });

        app.MapPost("/api/udfs/import/jobs/{jobId}/stop", (string jobId, UdfImportService importService) =>
            Results.Ok(importService.StopJob(jobId)));

        // CreateResultWorkbook's InvalidOperationException is treated as a missing result and
        // mapped to 404.
        app.MapGet("/api/udfs/import/jobs/{jobId}/result", (string jobId, UdfImportService importService) =>
        {
            try { return DownloadWorkbook(importService.CreateResultWorkbook(jobId), "UDF_Import_Result.xlsx"); }
            catch (InvalidOperationException ex) { return Results.NotFound(new { detail = ex.Message }); }
        });

        // Loại dữ liệu chủ theo đoạn đường dẫn; loại không có là lỗi đối số (400).
        MasterDefinition Kind(string kind) => MasterDefinition.ByRoute(kind) ?? throw new ArgumentException("Màn hình dữ liệu chủ không có.");
        // Kind maps the route segment to a MasterDefinition and throws ArgumentException for an
        // unknown one, so every handler that calls it turns a bad kind into 400.
        app.MapPost("/api/master-data/{kind}/context", async (
            string kind, MasterRequest request, MasterDataService masterData, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await masterData.ContextAsync(Kind(kind), request, cancellationToken)); }
            catch (Exception ex) when (ex is ArgumentException or FormatException) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/master-data/{kind}/template/catalog", async (
            string kind, MasterRequest request, MasterDataService masterData, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await masterData.CatalogAsync(Kind(kind), request, cancellationToken)); }
            catch (Exception ex) when (ex is ArgumentException or FormatException) { return Results.BadRequest(new { error = ex.Message }); }
        });
        // Saving a template is synchronous; format or argument errors become 400.
        app.MapPut("/api/master-data/{kind}/template", (
            string kind, MasterTemplateSaveRequest request, MasterDataService masterData) =>
        {
            try { return Results.Ok(masterData.Save(Kind(kind), request)); }
            catch (Exception ex) when (ex is ArgumentException or FormatException) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/master-data/{kind}/count", async (
            string kind, MasterDownloadRequest request, MasterDataService masterData, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await masterData.CountAsync(Kind(kind), request, cancellationToken)); }
            catch (Exception ex) when (ex is ArgumentException or FormatException) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/master-data/{kind}/download", async (
            string kind, MasterDownloadRequest request, MasterDataService masterData,
            HttpResponse response, CancellationToken cancellationToken) =>
        {
            try
            {
                // The workbook is built before the header is set, so an error leaves no
                // X-Preview-Id on the 400 response.
                var file = await masterData.DownloadAsync(Kind(kind), request, cancellationToken);
                // Mã bản xem trước đi trong header, để xem trước bằng preview/{id}.
                response.Headers["X-Preview-Id"] = file.PreviewId;
                return DownloadWorkbook(file.Content, file.Name);
            }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            catch (FormatException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        // Preview, check-status and job lookups do not read the kind segment; they go by id alone.
        app.MapGet("/api/master-data/{kind}/preview/{id}", (string kind, string id, MasterDataService masterData) =>
            masterData.GetPreview(id) is { } preview ? Results.Ok(preview) : Results.NotFound());
        // A missing form, a missing "file" field or an unreadable form all give the same 400.
        app.MapPost("/api/master-data/{kind}/check", async (string kind, HttpRequest request,
                MasterDataService masterData, CancellationToken cancellationToken) =>
        {
            // Kiểm tra file điền chạy nền: đọc hết file khi yêu cầu còn sống, lựa chọn bước 1 ở trường "options".
            if (!request.HasFormContentType || await request.ReadFormAsync(cancellationToken) is not { } form || form.Files.GetFile("file") is not { } file)
                return Results.BadRequest(new { error = "Chọn file Excel." });
            try
            {
                // A missing "options" field is an empty string, which the deserializer rejects
                // with JsonException; a literal null gives the ArgumentException instead, both
                // with the same message.
                var options = JsonSerializer.Deserialize<MasterCheckOptions>(form["options"].ToString(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? throw new ArgumentException("Thiếu lựa chọn của bước 1.");
                // The upload is copied to a byte array before StartCheck; Path.GetFileName drops
                // any directory part of the client file name.
                using var stream = new MemoryStream();
                await file.CopyToAsync(stream, cancellationToken);
                return Results.Ok(masterData.StartCheck(Kind(kind), stream.ToArray(), Path.GetFileName(file.FileName), options));
            }
            catch (JsonException) { return Results.BadRequest(new { error = "Thiếu lựa chọn của bước 1." }); }
            catch (Exception ex) when (ex is ArgumentException or FormatException) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapGet("/api/master-data/{kind}/check/{id}", (string kind, string id, MasterDataService masterData) =>
            masterData.GetCheck(id) is { } snapshot ? Results.Ok(snapshot) : Results.NotFound());
        app.MapGet("/api/master-data/{kind}/check/{id}/file", (string kind, string id, MasterDataService masterData) =>
            masterData.CheckFile(id) is { } file ? DownloadWorkbook(file.Content, file.FileName) : Results.NotFound());
        app.MapPost("/api/master-data/{kind}/check/{id}/cancel", (string kind, string id, MasterDataService masterData) =>
            masterData.CancelCheck(id) is { } status ? Results.Ok(status) : Results.NotFound());
        // StartJob receives only the request body; the kind segment is not passed.
        app.MapPost("/api/master-data/{kind}/jobs", (string kind, MasterJobStartRequest request, MasterDataService masterData) =>
        {
            try { return Results.Ok(masterData.StartJob(request)); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        // withDetail defaults to false when the query omits it.
        app.MapGet("/api/master-data/{kind}/jobs/{id}", (string kind, string id, bool? withDetail, MasterDataService masterData) =>
            masterData.GetJob(id, withDetail ?? false) is { } snapshot ? Results.Ok(snapshot) : Results.NotFound());
        app.MapPost("/api/master-data/{kind}/jobs/{id}/stop", (string kind, string id, MasterDataService masterData) =>
            masterData.StopJob(id) is { } job ? Results.Ok(job) : Results.NotFound());
        app.MapGet("/api/master-data/{kind}/jobs/{id}/result", (string kind, string id, MasterDataService masterData) =>
            masterData.ResultFile(id) is { } result ? DownloadWorkbook(result.Content, result.FileName) : Results.NotFound());
        app.MapGet("/api/master-data/{kind}/jobs/{id}/undo", (string kind, string id, MasterDataService masterData) =>
            masterData.UndoFile(id) is { } file ? DownloadWorkbook(file.Content, file.FileName) : Results.NotFound());

        // Document template handlers map ArgumentException, and for saving also FormatException,
        // to 400 with the message.
        app.MapPost("/api/documents/import/template/catalog", async (
            DocumentTemplateRequest request, DocumentTemplateService templates, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await templates.GetCatalogAsync(request, cancellationToken)); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPut("/api/documents/import/template", async (
            DocumentTemplateSaveRequest request, DocumentTemplateService templates, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await templates.SaveAsync(request, cancellationToken)); }
            catch (Exception ex) when (ex is ArgumentException or FormatException) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/import/template/download", async (
            DocumentTemplateRequest request, DocumentTemplateService templates, CancellationToken cancellationToken) =>
        {
            try { return Results.File(await templates.DownloadAsync(request, cancellationToken),
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Import_Document.xlsx"); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        // The stored-procedure load maps argument errors to 400.
        app.MapPost("/api/documents/import/load-sp", async (DocumentImportSpRequest request, DocumentImportService imports, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await imports.LoadFromStoredProcedureAsync(request, cancellationToken)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        // Preview needs a multipart form with "file"; the "dataMode" field is passed as text,
        // empty when absent.
        app.MapPost("/api/documents/import/preview", async (HttpRequest request, DocumentImportService imports, CancellationToken cancellationToken) =>
        {
            if (!request.HasFormContentType || await request.ReadFormAsync(cancellationToken) is not { } form || form.Files.GetFile("file") is not { } file) return Results.BadRequest(new { error = "Choose a file to preview." });
            try { return Results.Ok(await imports.LoadFromExcelAsync(file, form["dataMode"].ToString(), cancellationToken)); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/import/template/saved-list", (DocumentTemplateRequest request, DocumentTemplateService templates) =>
        {
            try { return Results.Ok(templates.ListSaved(request.Target)); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        // Các handler chứng từ (Program.DocumentEndpoints) không giữ trạng thái: một bản dùng chung.
        var documents = new DocumentEndpoints();
        app.MapPost("/api/documents/approval-note", (DocumentApprovalRequest request, SapApprovalService approvals, CancellationToken cancellationToken) =>
            documents.NoteApprovalAsync(request, approvals, cancellationToken));
        // Document: Validate Trước vẽ preview — dòng lỗi đỏ hiện trước nút Download.
        app.MapPost("/api/documents/import/validate", async (DocumentImportValidateRequest request, DocumentImportService imports, CancellationToken cancellationToken) =>
        {
            // A null body is answered with 400 before validation runs.
            if (request is null) return Results.BadRequest(new { error = "Invalid JSON request." });
            try { return Results.Ok(await imports.ValidateAsync(request, cancellationToken)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/import/jobs", (DocumentImportExecuteRequest request, DocumentImportService imports) =>
        {
            try { return documents.StartImport(request, imports); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        // full and failedOnly are optional query flags passed through as nullable values.
        app.MapGet("/api/documents/import/jobs/{jobId}", (string jobId, bool? full, DocumentImportService imports) =>
            documents.GetImportJob(jobId, full, imports));
        app.MapPost("/api/documents/import/jobs/{jobId}/stop", (string jobId, DocumentImportService imports) =>
            documents.StopImportJob(jobId, imports));
        app.MapGet("/api/documents/import/jobs/{jobId}/result", (string jobId, bool? failedOnly, DocumentImportService imports) =>
            documents.DownloadImportResult(jobId, failedOnly, imports));

        app.MapPost("/api/documents/copy/options", (DocumentCopyFilter filter, DocumentCopyService copies, CancellationToken cancellationToken) =>
            documents.LoadCopyOptionsAsync(filter, copies, cancellationToken));
        app.MapPost("/api/documents/copy/open", (DocumentCopyFilter filter, DocumentCopyService copies, CancellationToken cancellationToken) =>
            documents.FindOpenCopyAsync(filter, copies, cancellationToken));
        app.MapPost("/api/documents/copy/download", (DocumentCopyFilter filter, DocumentCopyService copies, CancellationToken cancellationToken) =>
            documents.DownloadCopyAsync(filter, copies, cancellationToken));
        // Copy and payment checks take the raw request, so DocumentEndpoints reads the form
        // itself.
        app.MapPost("/api/documents/copy/check", (HttpRequest request, DocumentCopyService copies, CancellationToken cancellationToken) =>
            documents.CheckCopyAsync(request, copies, cancellationToken));
        app.MapPost("/api/documents/copy/jobs", async (DocumentCopyStartRequest request, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await copies.StartAsync(request, cancellationToken)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // PaymentReferenceNotFoundException becomes 404 with notFound true, so the client can tell
        // no match apart from a bad filter (400).
        app.MapPost("/api/payments/reference/open", async (PaymentReferenceFilter filter,
            PaymentReferenceService references, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await references.FindAsync(filter, cancellationToken)); }
            catch (PaymentReferenceNotFoundException ex) { return Results.NotFound(new { notFound = true, error = ex.Message }); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/payments/reference/download", async (PaymentReferenceFilter filter,
            PaymentReferenceService references, CancellationToken cancellationToken) =>
        {
            // The result file is sent with range processing enabled.
            try { var (content, fileName) = await references.DownloadAsync(filter, cancellationToken); return Results.File(content, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName, enableRangeProcessing: true); }
            catch (PaymentReferenceNotFoundException ex) { return Results.NotFound(new { notFound = true, error = ex.Message }); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/payments/reference/check", (HttpRequest request,
            PaymentReferenceService references, CancellationToken cancellationToken) =>
            documents.CheckPaymentsAsync(request, references, cancellationToken));
        app.MapPost("/api/payments/reference/jobs", (PaymentReferenceStartRequest request,
            PaymentReferenceService references) =>
        {
            try { return Results.Ok(references.Start(request)); }
            catch (PaymentReferenceNotFoundException ex) { return Results.NotFound(new { notFound = true, error = ex.Message }); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Lot readiness maps argument errors to 400; the other lot endpoints delegate to
        // DocumentEndpoints.
        app.MapPost("/api/documents/lots/readiness", async (DocumentCopyFilter filter, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await copies.LotReadinessAsync(filter, cancellationToken)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/lots/open", (DocumentCopyFilter filter, DocumentCopyService copies, CancellationToken cancellationToken) =>
            documents.FindLotOpenAsync(filter, copies, cancellationToken));
        app.MapPost("/api/documents/lots/download", (DocumentCopyFilter filter, DocumentCopyService copies, CancellationToken cancellationToken) =>
            documents.DownloadLotsAsync(filter, copies, cancellationToken));
        app.MapPost("/api/documents/lots/columns/read", (LotColumnsRequest request, DocumentCopyService copies) =>
            documents.GetLotColumns(request, copies));
        app.MapPut("/api/documents/lots/columns", (LotColumnsRequest request, DocumentCopyService copies) =>
        {
            try { return Results.Ok(copies.SaveLotColumns(request)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        // Only this upload raises both the request size limit and the multipart body limit to
        // 200,000,000 bytes.
        app.MapPost("/api/documents/lots/check", (HttpRequest request, DocumentCopyService copies, CancellationToken cancellationToken) =>
            documents.StartLotCheckAsync(request, copies, cancellationToken)).WithMetadata(new RequestSizeLimitAttribute(200_000_000L))
            .WithMetadata(new RequestFormLimitsAttribute { MultipartBodyLengthLimit = 200_000_000L });
        app.MapGet("/api/documents/lots/check/{checkId}", (string checkId, DocumentCopyService copies) =>
            documents.GetLotCheck(checkId, copies));
        app.MapPost("/api/documents/lots/check/{checkId}/cancel", (string checkId, DocumentCopyService copies) =>
            documents.CancelLotCheck(checkId, copies));
        // The optional method query value is passed to DocumentEndpoints with the check id.
        app.MapGet("/api/documents/lots/check/{checkId}/suggested", (
            string checkId, string? method, HttpContext context, DocumentCopyService copies, CancellationToken cancellationToken) =>
            documents.DownloadLotSuggestionsAsync(checkId, method, context, copies, cancellationToken));
        app.MapPost("/api/documents/lots/jobs", async (DocumentCopyStartRequest request, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await copies.StartLotsAsync(request, cancellationToken)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Copy template catalog and save map argument errors to 400.
        app.MapPost("/api/documents/copy/template/catalog", async (DocumentCopyTemplateRequest request, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await copies.LoadTemplateCatalogAsync(request, cancellationToken)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPut("/api/documents/copy/template", async (DocumentCopyTemplateRequest request, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await copies.SaveTemplateAsync(request, cancellationToken)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // The UDO object list is read for the target in the posted lookup request.
        app.MapPost("/api/udo-import/objects", (SapLookupRequest request, UdfLookupService lookups, CancellationToken cancellationToken) =>
            lookups.ObjectsAsync(request.Target, cancellationToken));
        // UdoImportException carries its own status code, which is returned as is.
        app.MapPost("/api/udo-import/metadata", async (UdoMetadataRequest request, UdoDataImportService udoImports, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await udoImports.LoadMetadataAsync(request, cancellationToken)); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            catch (UdoImportException ex) { return Results.Json(new { error = ex.Message }, statusCode: ex.StatusCode); }
        });
        // Here InvalidOperationException becomes 400, unlike the UDF result download where it
        // becomes 404.
        app.MapPost("/api/udo-import/template", async (UdoMetadataRequest request,
            UdoDataImportService udoImports, CancellationToken cancellationToken) =>
        {
            try
            {
                var (content, fileName) = await udoImports.CreateTemplateWorkbookAsync(request, cancellationToken);
                return Results.File(content,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    fileName);
            }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            catch (InvalidOperationException ex) { return Results.BadRequest(new { error = ex.Message }); }
            catch (UdoImportException ex) { return Results.Json(new { error = ex.Message }, statusCode: ex.StatusCode); }
        });
        app.MapPost("/api/udo-import/validate", async (HttpRequest request, UdoDataImportService udoImports, CancellationToken cancellationToken) =>
        {
            if (!request.HasFormContentType || await request.ReadFormAsync(cancellationToken) is not { } form ||
                form.Files.GetFile("file") is not { } file)
                return Results.BadRequest(new { error = "File nhập UDT là bắt buộc." });
            try
            {
                // Đối tượng UDO / UDT gửi kèm dạng JSON trong trường "request"; trống thì là yêu cầu rỗng.
                var json = form["request"].ToString();
                // An empty "request" field or a JSON null gives an empty UdoMetadataRequest.
                var metadata = (string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<UdoMetadataRequest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })) ?? new UdoMetadataRequest();
                return Results.Ok(await udoImports.ValidateAsync(file, metadata, cancellationToken));
            }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            catch (UdoImportException ex) { return Results.Json(new { error = ex.Message }, statusCode: ex.StatusCode); }
        });
        app.MapPost("/api/udo-import/jobs", (UdoImportStartRequest request, UdoDataImportService udoImports) =>
        {
            try { return Results.Ok(udoImports.StartJob(request)); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            catch (UdoImportException ex) { return Results.Json(new { error = ex.Message }, statusCode: ex.StatusCode); }
        });
        app.MapGet("/api/udo-import/jobs/{jobId}", (string jobId, UdoDataImportService udoImports) =>
            udoImports.GetJob(jobId) is { } progress ? Results.Ok(progress) : Results.NotFound());
        // Retry on an unknown job id throws KeyNotFoundException, answered with 404.
        app.MapPost("/api/udo-import/jobs/{jobId}/retry", (string jobId, UdoDataImportService udoImports) =>
        {
            try { return Results.Ok(udoImports.RetryFailed(jobId)); }
            catch (KeyNotFoundException) { return Results.NotFound(); }
        });
        // failedOnly is a non-nullable bool, so minimal API binding answers 400 when the query
        // omits it; its value also picks the download file name.
        app.MapGet("/api/udo-import/jobs/{jobId}/result", (string jobId, bool failedOnly, UdoDataImportService udoImports) =>
        {
            try { return DownloadWorkbook(udoImports.CreateResultWorkbook(jobId, failedOnly), failedOnly ? "UDO_Import_Failed_Only.xlsx" : "UDO_Import_Result.xlsx"); }
            catch (InvalidOperationException ex) { return Results.NotFound(new { error = ex.Message }); }
        });

        // The page itself holds no data (its API calls are guarded); /login and /license must reach it signed out.
        app.MapFallbackToFile("index.html", frontendOptions).AllowAnonymous();

        // Run blocks until the host stops, which the launcher stop endpoint, an IIS recycle or a
        // process signal can trigger.
        app.Run();
    }
}
