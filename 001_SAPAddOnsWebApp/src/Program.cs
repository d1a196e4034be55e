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
    // Chế độ mở bằng cửa sổ Verimport (null khi không bật); các handler của Program đọc nó.
    private static LauncherMode? launcher;

    // File đơn có định dạng {status, body}. Cơ chế chạy trên thread STA riêng
    // để giữ COM thuần thread, chú thích xem DiApiWorker.cs.
    private static void Main(string[] args)
    {
        if (args.Contains("--di-worker"))
        {
            if (!OperatingSystem.IsWindows())
            {
                Console.WriteLine("{\"status\":500,\"body\":\"DI API requires Windows\"}");
                return;
            }
            var thread = new Thread(DiApiWorker.Run);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return;
        }
        if (args.Contains("--cap-nhat"))
        {
            Environment.ExitCode = UpdateTool.Run(args);
            return;
        }
        var builder = WebApplication.CreateBuilder(args);
        // Bản IIS chạy dưới một Identity app pool — gần như không khi nào là
        // tài khoản đăng nhập của người thật — nếu ghi ngay thì cấu hình và
        // khoá bảo mật bay hết sạch lần update. Chép một lần khi tiến trình
        // trỏ về %ProgramData% còn trống (xem AppDataLocation).
        var migratedFrom = AppDataLocation.CopyFromLegacy(builder.Configuration, builder.Environment);
        var settingsPath = AppDataLocation.SettingsPath(builder.Configuration, builder.Environment);
        var iis = IisHosting.Active;
        // %ProgramData% kế thừa ACL của nó: trên máy người dùng là Users
        // đọc-ghi, nên log cấp thông tin key SAP và phần dưới serverlayer có thể
        // bị mọi tài khoản cục bộ đọc. Bản IIS vốn một máy một tài khoản —
        // giữ Full duy nhất tài khoản tiến trình.
        if (iis) AppDataLocation.CreateTeamFolder(Path.GetDirectoryName(settingsPath)!);
        // Khoá bọc DPAPI, chung application chung khoá. DPAPI theo tài khoản
        // không dùng được dưới IIS AppPool, nên bản IIS dùng DPAPI máy.
        var keysDir = Path.Combine(Path.GetDirectoryName(settingsPath)!, "keys");
        Directory.CreateDirectory(keysDir);
        var dataProtection = builder.Services.AddDataProtection()
            .SetApplicationName("SAPAddOnsWebApp")
            .PersistKeysToFileSystem(new DirectoryInfo(keysDir));

        if (OperatingSystem.IsWindows())
            dataProtection.ProtectKeysWithDpapi(protectToLocalMachine: iis);

        if (iis)
        {
            // Stop/Recycle IIS cắt ngang: không drain thì một lần ghi đang tới
            // SAP bỏ dở.
            builder.Services.Configure<HostOptions>(o =>
                o.ShutdownTimeout = TimeSpan.FromMinutes(4));
            builder.Services.AddHostedService<SapWriteDrain>();
        }

        launcher = LauncherMode.Create(builder.Configuration,
            Path.GetDirectoryName(settingsPath)!);
        if (launcher is not null)
        {
            try { Console.OutputEncoding = new System.Text.UTF8Encoding(false); }
            catch (IOException) { }
            builder.Services.AddSingleton(launcher);
            builder.Services.AddHostedService<LauncherParentWatch>();
        }
        builder.Services.TryAddSingleton(TimeProvider.System);
        builder.Services.AddSingleton<LicenseService>(sp => new LicenseService(
            sp.GetRequiredService<IConfiguration>(),
            sp.GetRequiredService<IHostEnvironment>(),
            Path.GetDirectoryName(settingsPath)!, launcher is not null,
            sp.GetRequiredService<IDataProtectionProvider>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<ILogger<LicenseService>>()));
        builder.Services.AddHostedService<LicenseCheckWorker>();

        builder.Services.AddSingleton<UpdateService>(sp => new UpdateService(
            sp.GetRequiredService<IConfiguration>(),
            Path.GetDirectoryName(settingsPath)!, launcher is not null,
            sp.GetRequiredService<LicenseService>(),
            sp.GetRequiredService<SapSessions>(),
            sp.GetRequiredService<IHostApplicationLifetime>(),
            sp.GetRequiredService<ILogger<UpdateService>>()));
        builder.Services.AddHostedService<UpdateCheckWorker>();

        builder.Services.AddAuthentication("Cookies").AddCookie(options =>
        {
            options.Cookie.Name = SapAuthentication.CookieName;
            options.SlidingExpiration = true;
            options.ExpireTimeSpan = SapAuthentication.IdleTimeout;
            options.Events.OnValidatePrincipal = ctx =>
                SapAuthentication.ValidateAsync(ctx, ctx.HttpContext.RequestServices.GetRequiredService<SapSessions>());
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
        builder.Services.AddAuthorization(options =>
            options.FallbackPolicy = new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder()
                .RequireAuthenticatedUser()
                .Build());
        builder.Services.AddSingleton<SapSessions>();
        builder.Services.AddSingleton<SapSignInService>();
        builder.Services.AddSingleton<SapClientSignIn>();
        builder.Services.AddSingleton<IDataProtectionKeys, DataProtectionKeys>();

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
        if (migratedFrom is not null)
            app.Logger.LogInformation(
                "Đã chép dữ liệu của bản cũ từ {Source} sang {Target}; "
                    + "thư mục cũ giữ nguyên làm dự phòng.",
                migratedFrom, Path.GetDirectoryName(settingsPath));

        app.Services.GetRequiredService<DbConfigurationService>().ServiceLayerOnly =
            () => app.Services.GetRequiredService<LicenseService>().Team;

        SapTransport.Logger = app.Services.GetRequiredService<ILoggerFactory>()
            .CreateLogger(typeof(SapTransport).FullName!);

        // IIS: chặn lệnh ghi mới khi app đang dừng, chờ lệnh đang gửi SAP xong.
        if (iis)
        {
            var stopping = app.Lifetime.ApplicationStopping;
            app.Use((context, next) => RejectWritesWhileStoppingAsync(stopping, context, next));
        }

        app.Use(async (context, next) =>
        {
            if (SapAuthentication.PublicPath(context.Request.Path))
            {
                await next();
                return;
            }

            var info = context.RequestServices.GetRequiredService<LicenseService>().Status();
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

            await next();
        });

        app.UseDefaultFiles();
        var frontendOptions = new StaticFileOptions
        {
            OnPrepareResponse = context =>
            {
                if (context.File.Name == "index.html")
                    context.Context.Response.Headers.CacheControl = "no-cache";
            }
        };
        app.UseStaticFiles(frontendOptions);

        app.UseAuthentication();
        app.Use(AttachSapSession);

        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            var customerToken = context.RequestServices.GetRequiredService<LicenseService>().Status().Licence?.LicenseId ?? "";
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
            if (!await new UserManager(config).NeedsBootstrapAsync())
            {
                await next();
                return;
            }

            if (path.StartsWithSegments("/login"))
            {
                await next();
                return;
            }
            context.Response.Redirect($"/login?setup=1&next={WebUtility.UrlEncode(SapAuthentication.AdminPath)}");
        });
        app.UseAuthorization();

        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            if (context.User.Identity?.IsAuthenticated == true &&
                (path.Equals("/login", StringComparison.OrdinalIgnoreCase) || path.Equals("/login.html", StringComparison.OrdinalIgnoreCase)))
            {
                context.Response.Redirect("/");
                return;
            }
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

        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            if (launcher is not null && app.Lifetime.ApplicationStopping.IsCancellationRequested &&
                !path.StartsWithSegments("/api/launcher"))
            {
                context.Response.Redirect("/mo");
                return;
            }
            if (context.User.FindFirst(SapSignInService.ClaimLevel)?.Value == SapClientSignIn.Level &&
                (path.StartsWithSegments(SapAuthentication.SettingsPath) ||
                 SapAuthentication.ServiceLayerSettingsApi.Matches(path) ||
                 SapAuthentication.AdminPath.Matches(path) || SapAuthentication.AdminApi.Matches(path)))
            {
                await context.SignOutAsync("Cookies");
                if (!path.StartsWithSegments("/api"))
                {
                    context.Response.Redirect("/login");
                    return;
                }
            }
            await next();
        });

        app.MapGet("/api/auth/me", (HttpContext context, DbConfigurationService configuration, LicenseService license, UpdateService update) => LicenseGuard.Locked(context.Request, configuration.Load(), license.ValidateSignature())
            && context.User.Identity?.IsAuthenticated is not true
                ? Results.Json(LicenseGuard.Detail(license.ValidateSignature()), statusCode: StatusCodes.Status403Forbidden)
                : context.User.Identity?.IsAuthenticated is not true
                    ? Results.Ok(new { authenticated = false })
                    : Results.Ok(new
                    {
                        authenticated = true,
                        username = context.User.Identity.Name,
                        company = context.User.FindFirstValue(SapSignInService.ClaimCompanyName) ??
                            "Gói không ràng buộc DB",
                        sessionSlot = context.User.FindFirstValue(SapClientSignIn.ClaimClientSlot),
                        level = context.User.FindFirstValue(SapSignInService.ClaimLevel),
                        routes = context.User.FindFirstValue(SapSignInService.ClaimRoutes),
                        serviceLayer = configuration.Load().SapServiceLayer,
                        serviceLayerOnly = license.ServiceLayerOnly,
                        databaseBacked = configuration.Load().Active != DbConfigurationService.GoiPhanTich,
                        update = new
                        {
                            available = update.ApplyAvailable,
                            state = update.State,
                            version = update.Version,
                            blocked = update.Blocked,
                            progress = update.Progress,
                        },
                    })).AllowAnonymous();

        app.MapGet("/api/auth/companies", (HttpContext context, DbConfigurationService configuration) =>
            LicenseGuard.Locked(context.Request, configuration.Load(), app.Services.GetRequiredService<LicenseService>().ValidateSignature())
                ? Results.Json(LicenseGuard.Detail(app.Services.GetRequiredService<LicenseService>().ValidateSignature()), statusCode: StatusCodes.Status403Forbidden)
                : Results.Ok()).AllowAnonymous();

        if (launcher is not null)
        {
            app.MapGet("/mo", async (HttpContext context, string ap, string sap, string db) =>
            {
                var granted = context.RequestServices.GetRequiredService<SapSessions>().OpenAsync(
                    launcher, context.Request, sap, db);
                context.Response.ContentType = "text/html; charset=utf-8";
                return await granted
                    ? Results.File(Path.Combine(context.RequestServices.GetRequiredService<IHostEnvironment>().ContentRootPath, "wwwroot", "open.html"), "text/html; charset=utf-8")
                    : Results.Content(await File.ReadAllTextAsync(Path.Combine(context.RequestServices.GetRequiredService<IHostEnvironment>().ContentRootPath, "wwwroot", "busy.html")),
                        "text/html; charset=utf-8", statusCode: StatusCodes.Status503ServiceUnavailable);
            }).AllowAnonymous();
            app.MapGet("/api/launcher/status", (HttpContext context) =>
            {
                var (account, database) = launcher.Open(context.Request);
                return Results.Ok(new
                {
                    started = launcher.SessionStarted,
                    stopped = launcher.Stopped,
                    sessions = LauncherMode.Sessions(account) + LauncherMode.Sessions(database),
                    maxSessions = LauncherMode.MaxSessions,
                    account,
                    database,
                });
            }).AllowAnonymous();
            app.MapPost("/api/launcher/stop", (HttpContext context, IHostApplicationLifetime lifetime) =>
            {
                var stop = launcher.Stop(context.Request);
                if (stop.Allowed) lifetime.StopApplication();
                return Results.Json(stop, statusCode: stop.Allowed
                    ? StatusCodes.Status200OK
                    : StatusCodes.Status409Conflict);
            }).AllowAnonymous();
        }

        if (iis)
        {
            app.MapGet("/api/iis/status", (HttpContext context) => Results.Json(
                IisHosting.Status(Path.GetDirectoryName(AppDataLocation.SettingsPath(
                        context.RequestServices.GetRequiredService<IConfiguration>(),
                        context.RequestServices.GetRequiredService<IWebHostEnvironment>()))!, context.User,
                    () => SapWritePause.NextQueuedAt() is not null)
            )).AllowAnonymous();
        }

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
            var config = configuration.Load();
            if (license.ServiceLayerOnly)
            {
                config.Active = DbConfigurationService.GoiPhanTich;
                config.SapServiceLayer = config.SapServiceLayer.Where(s => s.Enabled).Take(1).ToList();
            }
            var state = license.ValidateSignature();
            if (LicenseGuard.Locked(context.Request, config, state))
                return Results.Json(LicenseGuard.Detail(state), statusCode: StatusCodes.Status403Forbidden);
            var owner = request?.Username?.Trim();
            var password = request?.Password;
            var companyId = request?.CompanyId?.Trim();
            var captcha = request is { CaptchaId.Length: > 0 }
                ? CaptchaGuard.Solve(context.RequestServices.GetRequiredService<IDataProtectionProvider>(),
                    request.CaptchaId, request.CaptchaAnswer) : CaptchaChallenge.None;
            var accessError = await SignInAccess.CheckAsync(
                context.RequestServices.GetRequiredService<IDataProtectionKeys>().Protect,
                context.Connection.RemoteIpAddress, context.Request.Headers.UserAgent.ToString(),
                owner, companyId?.Length > 0, captcha == CaptchaChallenge.Invalid ? null : true);
            if (accessError is not null)
                return accessError;
            if (captcha == CaptchaChallenge.Required)
                return Results.Json(CaptchaGuard.Body(
                    context.RequestServices.GetRequiredService<IDataProtectionProvider>()),
                    statusCode: StatusCodes.Status401Unauthorized);
            if (captcha == CaptchaChallenge.Invalid && request is not null)
                request.CaptchaId = null; // Challenge vỡ không được đẩy tới sign-in làm chết login lần sau.
            var result = await signIn.AuthenticateAsync(request!, cancellationToken, LicenseGuard.Clamped(context.Request, config));
            if (result.User is not { } directusUser || result.Principal is not { } principal)
            {
                // Kẻ đoán user dính 429 riêng của nó, login user khác không chung khoá.
                if (await LoginThrottle.RecordFailureAsync(
                    context.RequestServices.GetRequiredService<IDataProtectionKeys>().Protect,
                    context.Connection.RemoteIpAddress, context.Request.Headers.UserAgent.ToString(),
                    owner, companyId?.Length > 0, LoginThrottle.Reason(result) == "inactive"))
                    return Results.Json(CaptchaGuard.Body(
                        context.RequestServices.GetRequiredService<IDataProtectionProvider>()),
                        statusCode: StatusCodes.Status401Unauthorized);
                var level = await reads.InstallerLevelAsync(account: owner, cancellationToken: cancellationToken);
                return Results.Json(new { detail = result.Error, level },
                    statusCode: result.Status == StatusCodes.Status400BadRequest
                        ? StatusCodes.Status403Forbidden : result.Status ?? 401);
            }
            await LoginThrottle.ResetAsync(
                context.RequestServices.GetRequiredService<IDataProtectionKeys>().Protect,
                context.Connection.RemoteIpAddress, context.Request.Headers.UserAgent.ToString(),
                owner, companyId?.Length > 0);
            await sessions.PrepareAsync(principal, request.Username.Trim(), request.Password,
                result.CompanyDatabase!, result.CompanyName!, directusUser.Id, config.SapServiceLayer, cancellationToken);
            await context.SignInAsync("Cookies", principal, new Microsoft.AspNetCore.Authentication.AuthenticationProperties
            {
                IsPersistent = true,
                ExpiresUtc = DateTimeOffset.UtcNow.AddHours(8),
            });
            sessions.CompleteSignIn(principal.FindFirstValue(SapSessions.ClaimSession)!,
                result.Level is not null && result.Level >= 2 && license.SlotLimit(2000) == 1);
            return Results.Ok(new
            {
                username = principal.Identity!.Name,
                sessionSlot = principal.FindFirstValue(SapClientSignIn.ClaimClientSlot),
            });
        }).AllowAnonymous();

        app.MapPost("/api/auth/client-login", async (
            HttpContext context,
            DbConfigurationService configuration,
            SapClientSignIn signIn,
            SapSessions sessions,
            LicenseService license,
            CancellationToken cancellationToken) =>
        {
            var config = configuration.Load();
            var key = context.RequestServices.GetRequiredService<IDataProtectionKeys>();
            var slot = LauncherMode.Slot(context.Request);
            if (slot is not null && sessions.Lookup(slot) is var owner)
            {
                if (owner is null)
                    return Results.Json(new { detail = "No matching Slot record was located in the customer DB.",
                        level = LicenseGuard.HypothesisLevels.First(level =>
                            sessions.Snapshot().Any(e => e.Client && e.Level == level && !e.Invalidated && e.Expires > DateTime.UtcNow)) },
                        statusCode: StatusCodes.Status400BadRequest);
                if (owner.Level > SapClientSignIn.Level)
                    return Results.Json(new { detail = SapAuthentication.Card400Detail, level = owner.Level },
                        statusCode: StatusCodes.Status400BadRequest);
            }
            var accessError = await SignInAccess.CheckAsync(context.RequestServices.GetRequiredService<IDataProtectionKeys>().Protect,
                context.Connection.RemoteIpAddress, context.Request.Headers.UserAgent.ToString(), slot);
            if (accessError is not null)
                return accessError;
            if (LauncherMode.Open(context.Request) is var account && account.Sessions > 0 &&
                account.Prefix is null && account.Expires is null)
                return Results.Json(LauncherMode.WindowRequired, statusCode: 423);
            var lockedState = license.ValidateSignature();
            if (LicenseGuard.Locked(context.Request, config, lockedState) || LicenseGuard.Expired(context.Request, config, lockedState))
                return Results.Json(LicenseGuard.Detail(lockedState), statusCode: StatusCodes.Status403Forbidden);

            var result = await signIn.AuthenticateAsync(cancellationToken);
            if (result.Principal is null)
                return Results.Json(new { detail = result.Error }, statusCode: result.Status ?? StatusCodes.Status503ServiceUnavailable);

            await context.SignInAsync("Cookies", result.Principal, new Microsoft.AspNetCore.Authentication.AuthenticationProperties
            {
                IsPersistent = true,
                ExpiresUtc = DateTimeOffset.UtcNow.AddHours(8),
            });
            await LoginThrottle.ResetAsync(key.Protect, context.Connection.RemoteIpAddress,
                context.Request.Headers.UserAgent.ToString(), slot);
            sessions.CompleteSignIn(result.Principal.FindFirstValue(SapSessions.ClaimSession)!);
            return Results.Ok(new
            {
                username = result.Principal.Identity!.Name,
                sessionSlot = result.Principal.FindFirstValue(SapClientSignIn.ClaimClientSlot),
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
            var config = configuration.Load();
            if (license.ServiceLayerOnly)
            {
                config.Active = DbConfigurationService.GoiPhanTich;
                config.SapServiceLayer = config.SapServiceLayer.Where(s => s.Enabled).Take(1).ToList();
            }
            var state = license.ValidateSignature();
            if (LicenseGuard.Locked(context.Request, config, state))
                return Results.Json(LicenseGuard.Detail(state), statusCode: StatusCodes.Status403Forbidden);
            var result = await signIn.AuthenticateAsync(request!, cancellationToken, LicenseGuard.Clamped(context.Request, config));
            if (result.User is not { } directusUser || result.Principal is not { } principal)
                return Results.Json(new { detail = result.Error }, statusCode: result.Status ?? StatusCodes.Status401Unauthorized);

            await sessions.PrepareAsync(principal, request.Username.Trim(), request.Password,
                result.CompanyDatabase!, result.CompanyName!, directusUser.Id, config.SapServiceLayer, cancellationToken);
            await context.SignInAsync("Cookies", principal, new Microsoft.AspNetCore.Authentication.AuthenticationProperties
            {
                IsPersistent = true,
                ExpiresUtc = DateTimeOffset.UtcNow.AddHours(8),
            });
            sessions.CompleteSignIn(principal.FindFirstValue(SapSessions.ClaimSession)!);
            return Results.Ok(new
            {
                sapUsername = principal.Identity!.Name,
                company = result.CompanyName,
                companyDatabase = result.CompanyDatabase,
            });
        }).AllowAnonymous();

        app.MapPost("/api/auth/setup/database", async (
            SetupDatabaseRequest request,
            HttpContext context,
            DbConfigurationService config,
            DbConnectionTestService tests,
            CancellationToken cancellationToken) =>
        {
            var body = await tests.SetupDatabaseAsync(request, context.Request, cancellationToken);
            if (body.Value is IDictionary<string, object?> d &&
                d.TryGetValue("connected", out _) && request.SetActive == true)
                config.Save(config.Load(), request);
            return body;
        }).AllowAnonymous();
        app.MapPost("/api/auth/setup/server", (
            SetupServerRequest request,
            HttpContext context,
            DbConfigurationService configuration,
            SapSignInService signIn,
            SapSessions sessions,
            LicenseService license,
            SapReadService reads,
            CancellationToken cancellationToken) => ReadCheckAsync(request, context, license, configuration, signIn, sessions, reads, cancellationToken)).AllowAnonymous();

        app.MapPost("/api/auth/logout", async (HttpContext context, SapSessions sessions) =>
        {
            sessions.CloseCurrent(context.User.FindFirstValue(SapSessions.ClaimSession));
            await context.SignOutAsync("Cookies");
            return Results.NoContent();
        }).AllowAnonymous();
        LicenseEndpoints.MapLicenseApi(app, launcher is not null);
        UpdateEndpoints.MapUpdateApi(app, launcher is not null);
        app.MapGet("/api/settings/db", (DbConfigurationService configuration) => Results.Ok(configuration.Get()));
        app.MapPost("/api/settings/db/test", (DbConfiguration settings, DbConnectionTestService tests, CancellationToken cancellationToken) =>
            tests.TestAsync(settings, cancellationToken));
        app.MapPut("/api/settings/db", (List<DbConfiguration> settings, DbConfigurationService configuration) => Results.Ok(configuration.Save(settings)));
        app.MapGet("/api/settings/sap/runtime", (SapConnectionTestService tests) => Results.Ok(tests.RuntimeStatus()));
        app.MapPost("/api/settings/sap/test", (ServiceLayerConfiguration settings, SapConnectionTestService tests, CancellationToken t) =>
            tests.TestAsync(settings, t));
        app.MapPost("/api/settings/sap/read-check", (UdfSapTargetRow target, SapReadService reads, CancellationToken cancellationToken) =>
            reads.ReadCheckAsync(target, cancellationToken));
        app.MapPost("/api/settings/sap/test-account", (ServerSetting.TestRequest req, HttpContext context,
            LicenseService license, SapSignInService signIn, CancellationToken cancellationToken) =>
            Server(new SetupServerRequest
            {
                DatabaseId = req.DatabaseId,
                ServiceLayerBaseUrl = req.BaseUrl, CompanyDatabase = req.CompanyDatabase,
                Username = req.Username, Password = req.Password, Language = req.Language,
            }, context, license, signIn, cancellationToken));
        app.MapPost("/api/settings/sap/read-check-account", (
            ServerSetting.ReadCheckRequest req, HttpContext context, LicenseService license,
            DbConfigurationService configuration, SapSignInService signIn, SapSessions sessions,
            SapReadService reads, CancellationToken cancellationToken) => ReadCheckAsync(new SetupServerRequest
            {
                DatabaseId = req.DatabaseId,
                ServiceLayerBaseUrl = req.BaseUrl, CompanyDatabase = req.CompanyDatabase,
                Username = req.Username, Password = req.Password, Language = req.Language,
                Query = new SapReadQuery { RowCode = req.RowCode, Key = req.Key },
            }, context, license, configuration, signIn, sessions, reads, cancellationToken));
        app.MapGet("/api/settings/service-layer", (DbConfigurationService configuration) => Results.Ok(configuration.GetServiceLayers()));
        app.MapPut("/api/settings/service-layer", (List<ServiceLayerConfiguration> settings, DbConfigurationService configuration, LicenseService license) => Results.Ok(configuration.SaveServiceLayers(settings, license.SlotLimit(settings.Count))));
        app.MapPost("/api/settings/service-layer/discover", (CompanyDiscoveryRequest request, CompanyDiscoveryService discovery, CancellationToken cancellationToken) => discovery.DiscoverAsync(request, cancellationToken));

        app.MapGet("/api/udfsap/options", (IOptions<UdfSapDefaults> options, UdfSapBootstrapService bootstrap, DbConfigurationService config) =>
            Results.Ok(new
            {
                companyCode = options.Value.CompanyCode,
                environment = options.Value.Environment,
                version = options.Value.Version,
                maxConcurrency = options.Value.MaxConcurrency,
                ensureUserObjectsAvailable = options.Value.EnsureUserObjectsAvailable,
                maxPayloadMb = options.Value.MaxPayloadMb,
                maxCompanyListMb = options.Value.MaxCompanyListMb,
                companyListCacheMinutes = options.Value.CompanyListCacheMinutes,
                lookupCacheMinutes = options.Value.LookupCacheMinutes,
                templates = bootstrap.Templates(),
            }));
        app.MapGet("/api/udfsap/companies", (UdfCompanyService companies, CancellationToken cancellationToken) =>
            companies.GetCompaniesAsync(cancellationToken));
        app.MapPost("/api/udfsap/lists", (SapLookupRequest request, UdfLookupService lookups, CancellationToken cancellationToken) =>
            lookups.GetListsAsync(request, cancellationToken));
        app.MapPost("/api/udfsap/field", (SapLookupRequest request, UdfLookupService lookups, CancellationToken cancellationToken) =>
            lookups.GetFieldAsync(request, cancellationToken));
        app.MapPost("/api/udfsap/execute", (UdfSapExecutionRequest request, UdfSapService sapService, CancellationToken cancellationToken) =>
            sapService.ExecuteAsync(request, cancellationToken));

        app.MapGet("/api/udfs/import/template", (UdfImportService importService) =>
            Results.File(importService.BuildImportTemplate(),
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                "UDF_Import_Template.xlsx"));

        app.MapPost("/api/udfs/import/validate", async (
            HttpRequest request, ClaimsPrincipal user, UdfImportService importService, CancellationToken cancellationToken) =>
        {
            if (!request.HasFormContentType)
                return Results.BadRequest(new { detail = "The request must use multipart/form-data." });

            var form = await request.ReadFormAsync(cancellationToken);
            var companyCode = form["companyCode"].ToString();
            var companyDatabase = form["companyDatabase"].ToString();
            var username = form["sapUsername"].FirstOrDefault()
                ?? user.FindFirstValue(UdfSapService.ClaimUsername)
                ?? string.Empty;
            var password = form["sapPassword"].FirstOrDefault()
                ?? user.FindFirstValue(UdfSapService.ClaimPassword)
                ?? LoginPasswordGrant.Password.Read(user, request.Headers["X-Import-Password"].ToString(), username);
            var environment = form["environment"].ToString();
            var version = form["version"].ToString();
            var primaryKeyMode = form["primaryKeyMode"].ToString();
            var file = form.Files.GetFile("file");
            var sheetNames = form["sheetNames"].Select(value => value!).ToList();

            if (file is null)
                return Results.BadRequest(new { detail = "Import file is required." });

            var userErrors = importService.ValidateSapCredentials(username, password);
            if (userErrors.Count > 0)
                return Results.BadRequest(new { detail = "SAP connection error", errors = userErrors });

            try
            {
                using var stream = file.OpenReadStream();
                return Results.Ok(importService.Validate(
                    companyCode, companyDatabase, username, password, environment, version, stream, sheetNames, primaryKeyMode,
                    verifySapTarget: new UdfImportOptions { ValidationMode = ImportValidationMode.Full, VerifySapTarget = true }));
            }
            catch (UdfImportValidationException ex)
            {
                return Results.BadRequest(new { detail = ex.Message, errors = ex.Errors });
            }
        });

        app.MapPost("/api/udfs/import/jobs", (UdfImportStartRequest request, UdfImportService importService) =>
        {
            var userErrors = importService.ValidateSapCredentials(request.SapUsername, request.SapPassword);
            if (userErrors.Count > 0)
                return Results.BadRequest(new { detail = "SAP connection error", errors = userErrors });

            return Results.Ok(importService.StartReview(request));
        });

        app.MapGet("/api/udfs/import/jobs/{jobId}", (string jobId, UdfImportService importService) =>
        {
            var status = importService.GetStatus(jobId);
            return status is null ? Results.NotFound() : Results.Ok(status);
        });

        app.MapGet("/api/udfs/import/jobs/{jobId}/detail", (string jobId, UdfImportService importService) =>
        {
            var detail = importService.GetDetail(jobId);
            return detail is null ? Results.NotFound() : Results.Ok(detail);
        });

        app.MapGet("/api/udfs/import/jobs/{jobId}/rows", (string jobId, UdfImportService importService) =>
        {
            var data = importService.GetRows(jobId);
            return data is null ? Results.NotFound() : Results.Ok(data);
        });

        app.MapPost("/api/udfs/import/jobs/{jobId}/stop", (string jobId, UdfImportService importService) =>
            importService.StopReview(jobId) ? Results.Ok() : Results.NotFound());

        app.MapGet("/api/udfs/import/jobs/{jobId}/result", (string jobId, UdfImportService importService) =>
        {
            var result = importService.GetResult(jobId);
            return result is null ? Results.NotFound() : Results.Ok(result);
        });

        app.MapPost("/api/master-data/{kind}/context", async (
            string kind, MasterRequest request, MasterDataService masterData, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await masterData.ContextAsync(kind, request, cancellationToken)); }
            catch (Exception ex) when (ex is ArgumentException or FormatException) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/master-data/{kind}/template/catalog", async (
            string kind, MasterRequest request, MasterDataService masterData, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await masterData.TemplateCatalogAsync(kind, request, cancellationToken)); }
            catch (Exception ex) when (ex is ArgumentException or FormatException) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPut("/api/master-data/{kind}/template", (
            string kind, MasterTemplateSaveRequest request, MasterDataService masterData) =>
        {
            try { return Results.Ok(masterData.SaveTemplates(kind, request)); }
            catch (Exception ex) when (ex is ArgumentException or FormatException) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/master-data/{kind}/count", async (
            string kind, MasterDownloadRequest request, MasterDataService masterData, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await masterData.CountAsync(kind, request, cancellationToken)); }
            catch (Exception ex) when (ex is ArgumentException or FormatException) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/master-data/{kind}/download", async (
            string kind, MasterDownloadRequest request, MasterDataService masterData,
            HttpResponse response, CancellationToken cancellationToken) =>
        {
            try { return await masterData.DownloadAsync(kind, request, response.WriteAsync, cancellationToken); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            catch (FormatException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapGet("/api/master-data/{kind}/preview/{id}", (string kind, string id, MasterDataService masterData) =>
            masterData.Preview(kind, id) is { } preview ? Results.Ok(preview) : Results.NotFound());
        app.MapPost("/api/master-data/{kind}/check", (string kind, HttpRequest request,
                MasterDataService masterData, CancellationToken cancellationToken) =>
            masterData.StartCheck(kind, request, cancellationToken));
        app.MapGet("/api/master-data/{kind}/check/{id}", (string kind, string id, MasterDataService masterData) =>
            masterData.CheckSnapshot(kind, id) is { } snapshot ? Results.Ok(snapshot) : Results.NotFound());
        app.MapGet("/api/master-data/{kind}/check/{id}/file", (string kind, string id, MasterDataService masterData) =>
            masterData.CheckFile(kind, id) is { } file ? Results.File(file.Path, file.ContentType, file.FileName) : Results.NotFound());
        app.MapPost("/api/master-data/{kind}/check/{id}/cancel", (string kind, string id, MasterDataService masterData) =>
            masterData.CancelCheck(kind, id) ? Results.Ok() : Results.NotFound());
        app.MapPost("/api/master-data/{kind}/jobs", (string kind, MasterJobStartRequest request, MasterDataService masterData) =>
            masterData.StartJob(kind, request));
        app.MapGet("/api/master-data/{kind}/jobs/{id}", (string kind, string id, bool? withDetail, MasterDataService masterData) =>
            masterData.JobSnapshot(kind, id, withDetail ?? false) is { } snapshot ? Results.Ok(snapshot) : Results.NotFound());
        app.MapPost("/api/master-data/{kind}/jobs/{id}/stop", (string kind, string id, MasterDataService masterData) =>
            masterData.StopJob(kind, id) ? Results.Ok() : Results.NotFound());
        app.MapGet("/api/master-data/{kind}/jobs/{id}/result", (string kind, string id, MasterDataService masterData) =>
            masterData.JobResult(kind, id) is { } result ? Results.Ok(result) : Results.NotFound());
        app.MapGet("/api/master-data/{kind}/jobs/{id}/undo", (string kind, string id, MasterDataService masterData) =>
            masterData.UndoFile(kind, id) is { } file ? Results.File(file.Path, file.ContentType, file.FileName) : Results.NotFound());

        app.MapPost("/api/documents/import/template/catalog", async (
            DocumentTemplateRequest request, DocumentTemplateService templates, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await templates.CatalogAsync(request, cancellationToken)); }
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
            try { return Results.File(await templates.WorkbookAsync(request, cancellationToken),
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Import_Document.xlsx"); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/import/load-sp", async (DocumentImportSpRequest request, DocumentImportService imports, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await imports.LoadSpAsync(request, cancellationToken)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/import/preview", async (HttpRequest request, DocumentImportService imports, CancellationToken cancellationToken) =>
        {
            if (!request.HasFormContentType || await request.ReadFormAsync(cancellationToken) is not { } form || form.Files.GetFile("file") is not { } file) return Results.BadRequest(new { error = "Choose a file to preview." });
            try { using var stream = file.OpenReadStream(); return Results.Ok(await imports.PreviewAsync(form["request"].ToString(), stream, form["file"].ToString(), form["sheetName"].ToString(), cancellationToken)); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/import/template/saved-list", (DocumentTemplateRequest request, DocumentTemplateService templates) =>
        {
            try { return Results.Ok(templates.SavedList(request)); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/approval-note", async (DocumentApprovalRequest request, SapApprovalService approvals, CancellationToken cancellationToken) =>
        {
            var approve = request?.Approve == true;
            var result = await approvals.RecordApprovalAsync(request!, approve, cancellationToken);
            return result.Ok
                ? Results.Ok(new { detail = approve ? "Approval recorded for the External ID(s)." :
                    "Cancellation recorded for the External ID(s).", result.Updated })
                : result.Status == 0
                    ? Results.Json(new { detail = result.Error }, statusCode: StatusCodes.Status503ServiceUnavailable)
                    : Results.Json(new { detail = result.Error, notFound = result.NotFound },
                        statusCode: result.Status is >= 400 and < 500 ? result.Status : StatusCodes.Status502BadGateway);
        });
        // Document: Validate Trước vẽ preview — dòng lỗi đỏ hiện trước nút Download.
        app.MapPost("/api/documents/import/validate", async (DocumentImportValidateRequest request, DocumentImportService imports, CancellationToken cancellationToken) =>
        {
            if (request is null) return Results.BadRequest(new { error = "Invalid JSON request." });
            try { return Results.Ok(await imports.ValidateAsync(request, cancellationToken)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/import/jobs", (DocumentImportExecuteRequest request, DocumentImportService imports) =>
        {
            try { return Results.Ok(imports.Start(request)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapGet("/api/documents/import/jobs/{jobId}", (string jobId, bool? freeSlot, DocumentImportService imports) =>
            imports.Progress(jobId, freeSlot ?? false) is { } progress ? Results.Ok(progress) : Results.NotFound());
        app.MapPost("/api/documents/import/jobs/{jobId}/stop", (string jobId, DocumentImportService imports) =>
            imports.Stop(jobId) ? Results.Ok() : Results.NotFound());
        app.MapGet("/api/documents/import/jobs/{jobId}/result", (string jobId, bool? freeSlot, DocumentImportService imports) =>
            imports.Result(jobId, freeSlot ?? false) is { } result ? Results.Ok(result) : Results.NotFound());

        app.MapPost("/api/documents/copy/options", async (DocumentCopyFilter filter, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await copies.IndexedOptionsAsync(cancellationToken)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/copy/open", async (DocumentCopyFilter filter, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            try { return Results.File(await copies.WorkbookAsync(filter, cancellationToken), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Copy_Document.xlsx"); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/copy/download", async (DocumentCopyFilter filter, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            try { return Results.File(await copies.WorkbookAsync(filter, cancellationToken), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Copy_Document.xlsx"); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/copy/check", async (HttpRequest request, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            if (!request.HasFormContentType || await request.ReadFormAsync(cancellationToken) is not { } form || form.Files.GetFile("file") is not { } file)
                return Results.BadRequest(new { error = "Choose a workbook to check." });
            try
            {
                using var stream = file.OpenReadStream();
                return Results.Ok(await copies.CheckWorkbookAsync(form["request"].ToString(), stream, form["file"].ToString(), cancellationToken));
            }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/copy/jobs", async (DocumentCopyStartRequest request, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await copies.StartAsync(request, cancellationToken)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        app.MapPost("/api/payments/reference/open", async (PaymentReferenceFilter filter,
            PaymentReferenceService references, CancellationToken cancellationToken) =>
        {
            try { return Results.File(await references.WorkbookAsync(filter, cancellationToken), PaymentReferenceService.WorkbookContentType, PaymentReferenceService.WorkbookFileName, enableRangeProcessing: true); }
            catch (PaymentReferenceNotFoundException ex) { return Results.NotFound(new { notFound = true, error = ex.Message }); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/payments/reference/download", async (PaymentReferenceFilter filter,
            PaymentReferenceService references, CancellationToken cancellationToken) =>
        {
            try { return Results.File(await references.WorkbookAsync(filter, cancellationToken), PaymentReferenceService.WorkbookContentType, PaymentReferenceService.WorkbookFileName, enableRangeProcessing: true); }
            catch (PaymentReferenceNotFoundException ex) { return Results.NotFound(new { notFound = true, error = ex.Message }); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/payments/reference/check", async (HttpRequest request,
            PaymentReferenceService references, CancellationToken cancellationToken) =>
        {
            if (!request.HasFormContentType || await request.ReadFormAsync(cancellationToken) is not { } form ||
                form.Files.GetFile("file") is not { } file)
                return Results.BadRequest(new { error = "Choose a workbook to check." });
            try
            {
                using var stream = file.OpenReadStream();
                return Results.Ok(await references.CheckWorkbookAsync(form["request"].ToString(),
                    stream, form["file"].ToString(), cancellationToken));
            }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/payments/reference/jobs", (PaymentReferenceStartRequest request,
            PaymentReferenceService references) =>
        {
            try { return Results.Ok(references.Start(request)); }
            catch (PaymentReferenceNotFoundException ex) { return Results.NotFound(new { notFound = true, error = ex.Message }); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        app.MapPost("/api/documents/lots/readiness", async (DocumentCopyFilter filter, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await copies.LotReadinessAsync(filter, cancellationToken)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/lots/open", async (DocumentCopyFilter filter, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            try { return Results.File(await copies.LotWorkbookAsync(filter, cancellationToken), DocumentCopyService.WorkbookType, DocumentCopyService.LotFileName); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/lots/download", async (DocumentCopyFilter filter, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            try { return Results.File(await copies.LotWorkbookAsync(filter, cancellationToken), DocumentCopyService.WorkbookType, DocumentCopyService.LotFileName); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/lots/columns/read", (LotColumnsRequest request, DocumentCopyService copies) =>
        {
            try { return Results.Ok(copies.LotColumns(request)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPut("/api/documents/lots/columns", (LotColumnsRequest request, DocumentCopyService copies) =>
        {
            try { return Results.Ok(copies.SaveLotColumns(request)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/lots/check", async (HttpRequest request, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            if (!request.HasFormContentType || await request.ReadFormAsync(cancellationToken) is not { } form || form.Files.GetFile("file") is not { } file)
                return Results.BadRequest(new { error = "Choose a workbook to check." });
            try { using var stream = file.OpenReadStream(); return Results.Ok(await copies.CheckLotAsync(form["request"].ToString(), stream, cancellationToken)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        }).WithMetadata(new RequestSizeLimitAttribute(200_000_000L))
            .WithMetadata(new RequestFormLimitsAttribute { MultipartBodyLengthLimit = 200_000_000L });
        app.MapGet("/api/documents/lots/check/{checkId}", (string checkId, DocumentCopyService copies) =>
            copies.LotCheck(checkId) is { } check ? Results.Ok(check) : Results.NotFound());
        app.MapPost("/api/documents/lots/check/{checkId}/cancel", (string checkId, DocumentCopyService copies) =>
            copies.CancelLotCheck(checkId) ? Results.Ok() : Results.NotFound());
        app.MapGet("/api/documents/lots/check/{checkId}/suggested", async (
            string checkId, string query, HttpContext context, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            context.Request.Query.TryGetValue("maxResults", out var values);
            string? raw = values.Count == 0 ? null : string.Join(',', values);
            if (!int.TryParse(raw, out var maxResults)) return Results.BadRequest(new { error = "maxResults must be an integer." });
            try { return Results.Ok(await copies.LotSuggestedItemsAsync(checkId, query, maxResults, cancellationToken)); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPost("/api/documents/lots/jobs", async (DocumentCopyStartRequest request, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await copies.StartLotAsync(request, cancellationToken)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        app.MapPost("/api/documents/copy/template/catalog", async (DocumentCopyTemplateRequest request, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await copies.TemplateCatalogAsync(request, cancellationToken)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        app.MapPut("/api/documents/copy/template", async (DocumentCopyTemplateRequest request, DocumentCopyService copies, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await copies.SaveTemplateAsync(request, cancellationToken)); } catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        app.MapPost("/api/udo-import/objects", (SapLookupRequest request, UdfLookupService lookups, CancellationToken cancellationToken) =>
            lookups.GetUserTablesAsync(request, cancellationToken));
        app.MapPost("/api/udo-import/metadata", async (UdoMetadataRequest request, UdoDataImportService udoImports, CancellationToken cancellationToken) =>
        {
            try { return Results.Ok(await udoImports.ReadMetadataAsync(request, cancellationToken)); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            catch (UdoImportException ex) { return Results.Json(new { error = ex.Message }, statusCode: ex.StatusCode); }
        });
        app.MapPost("/api/udo-import/template", async (UdoMetadataRequest request,
            UdoDataImportService udoImports, CancellationToken cancellationToken) =>
        {
            try
            {
                var metadata = await udoImports.ReadMetadataAsync(request, cancellationToken);
                return Results.File(udoImports.BuildTemplate(metadata.FieldMappings),
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    $"UDT_Import_{metadata.SafeObjectCode}_Template.xlsx");
            }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            catch (UdoImportException ex) { return Results.Json(new { error = ex.Message }, statusCode: ex.StatusCode); }
        });
        app.MapPost("/api/udo-import/validate", async (HttpRequest request, UdoDataImportService udoImports, CancellationToken cancellationToken) =>
        {
            if (!request.HasFormContentType || await request.ReadFormAsync(cancellationToken) is not { } form ||
                form.Files.GetFile("file") is not { } file)
                return Results.BadRequest(new { error = "File nhập UDT là bắt buộc." });
            try
            {
                using var stream = file.OpenReadStream();
                return Results.Ok(await udoImports.ValidateAsync(form["request"].ToString(), stream, cancellationToken));
            }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            catch (UdoImportException ex) { return Results.Json(new { error = ex.Message }, statusCode: ex.StatusCode); }
        });
        app.MapPost("/api/udo-import/jobs", (UdoImportStartRequest request, UdoDataImportService udoImports) =>
        {
            try { return Results.Ok(udoImports.Start(request)); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            catch (UdoImportException ex) { return Results.Json(new { error = ex.Message }, statusCode: ex.StatusCode); }
        });
        app.MapGet("/api/udo-import/jobs/{jobId}", (string jobId, UdoDataImportService udoImports) =>
            udoImports.Progress(jobId) is { } progress ? Results.Ok(progress) : Results.NotFound());
        app.MapPost("/api/udo-import/jobs/{jobId}/retry", (string jobId, UdoDataImportService udoImports) =>
        {
            try { return Results.Ok(udoImports.Retry(jobId)); }
            catch (KeyNotFoundException) { return Results.NotFound(); }
        });
        app.MapGet("/api/udo-import/jobs/{jobId}/result", (string jobId, bool log, UdoDataImportService udoImports) =>
            udoImports.Result(jobId, log) is { } result ? Results.Ok(result) : Results.NotFound());

        app.MapFallbackToFile("index.html", frontendOptions);

        app.Run();
    }
}
