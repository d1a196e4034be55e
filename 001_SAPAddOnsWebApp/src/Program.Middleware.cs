/*
 * Static helpers on Program for validating database connection requests, shaping HTTP results,
 * running as pipeline middleware and serving settings endpoints. Each middleware delegate either
 * stops the request by setting a status code (403 or 503) and returning without calling next, or
 * awaits next unchanged. AttachSapSession stores the session in the ambient
 * SapSessionContext.Current before later middleware and endpoints run, so it must sit ahead of
 * anything that reads it. The settings handlers require the "setting" policy, and several turn
 * ArgumentException into a 400 with the exception message.
 */
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Sap.Data.Hana;
using SAP_AddOns_WebApp.Models;
using SAP_AddOns_WebApp.Services;

public partial class Program
{
    /// <summary>
    /// Runs every check before returning, so the caller gets all field errors at once rather than
    /// only the first; a config is built only when the list is empty. For example, a DbType of "
    /// hana " becomes "HANA" and passes, while a blank host and user give two errors and a null
    /// config.
    /// </summary>
    internal static (DbConfiguration? Config, List<object> Errors) ValidateDatabaseTest(SetupDatabaseRequest? request)
    {
        var errors = new List<object>();
        // A null request becomes empty strings, so each required field still gets its own error
        // instead of throwing.
        var db = (request?.DbType ?? "").Trim().ToUpperInvariant();
        var host = (request?.Host ?? "").Trim();
        var user = (request?.UserName ?? "").Trim();
        if (db != "SQL" && db != "HANA") errors.Add(new { field = "dbType", message = "Chọn SQL Server hoặc SAP HANA." });
        if (host.Length == 0) errors.Add(new { field = "dbHost", message = "Nhập máy chủ." });
        else if (host.Length > 512) errors.Add(new { field = "dbHost", message = "Tên máy chủ quá dài." });
        if (user.Length == 0) errors.Add(new { field = "dbUser", message = "Nhập tài khoản database." });
        else if (user.Length > 256) errors.Add(new { field = "dbUser", message = "Tài khoản database quá dài." });
        // The password is neither trimmed nor length-checked, so a value of only spaces passes
        // this test.
        if (string.IsNullOrEmpty(request?.Password)) errors.Add(new { field = "dbPass", message = "Nhập mật khẩu." });
        if (errors.Count > 0) return (null, errors);
        return (new DbConfiguration
        {
            DbType = db,
            Host = host,
            UserName = user,
            Password = request!.Password,
            // SQL Server only; HANA ignores it.
            TrustServerCertificate = db == "SQL" && request.TrustServerCertificate,
        }, errors);
    }

    /// <summary>
    /// The MIME type is the one for .xlsx workbooks, so browsers treat the download as an Excel
    /// file named by name.
    /// </summary>
    internal static Microsoft.AspNetCore.Http.IResult DownloadWorkbook(byte[] content, string name) =>
        Microsoft.AspNetCore.Http.Results.File(content, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", name);
    internal static Microsoft.AspNetCore.Http.IResult MissingDataService() =>
        Microsoft.AspNetCore.Http.Results.NotFound(new { message = "Màn hình dữ liệu chủ không có." });
    /// <summary>
    /// Turns known SAP call failures into a 400 with a readable message; any other exception
    /// propagates to the caller.
    /// </summary>
    internal static Microsoft.AspNetCore.Http.IResult SapRequestFailed(Exception ex, System.Threading.CancellationToken cancellationToken)
    {
        switch (ex)
        {
            case ArgumentException:
            case InvalidOperationException:
                return Microsoft.AspNetCore.Http.Results.BadRequest(new { message = ex.Message });
            case HttpRequestException:
                return Microsoft.AspNetCore.Http.Results.BadRequest(new { message =
                    $"Không kết nối được SAP: {ex.Message} Kiểm tra SAP server và Setting → Kết nối công ty SAP." });
            // Counts as a timeout only when the request's own token was not cancelled; a
            // cancellation by the client falls to the default branch and propagates.
            case TaskCanceledException when !cancellationToken.IsCancellationRequested:
                return Microsoft.AspNetCore.Http.Results.BadRequest(new { message =
                    "SAP không trả lời trong thời gian chờ. Thu hẹp bộ lọc hoặc thử lại sau." });
            default:
                throw ex;
        }
    }

    internal static void ConfigureHostOptions(HostOptions options)
    {
        options.ShutdownTimeout = IisHosting.ShutdownTimeout;
    }

    /// <summary>
    /// Non-local callers get a bare 403 with no body, and the rest of the pipeline never runs for
    /// them.
    /// </summary>
    internal static async Task LocalOnly(HttpContext context, Func<Task> next)
    {
        if (!LauncherMode.IsLocalRequest(context))
        {
            context.Response.StatusCode = 403;
            return;
        }
        await next();
    }

    internal static async Task BlockWritesDuringUpdate(HttpContext context, Func<Task> next)
    {
        // Read once so the check and the message below use the same value.
        var what = UpdateGate.What;
        // Only non-GET calls under /api are blocked, and HEAD or OPTIONS count as non-GET.
        // /api/update and any path ending in /stop stay open, so the update can finish and running
        // work can still be stopped. For example, POST /api/orders gets 503 while POST
        // /api/jobs/stop passes.
        if (what != null
            && context.Request.Path.StartsWithSegments("/api")
            && !HttpMethods.IsGet(context.Request.Method)
            && !context.Request.Path.StartsWithSegments("/api/update")
            && !(context.Request.Path.Value ?? "").EndsWith("/stop", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.StatusCode = 503;
            await context.Response.WriteAsJsonAsync(new { message = "Verimport đang " + what + ", chưa gửi gì vào SAP. Thử lại sau ít phút." });
            return;
        }
        await next();
    }

    internal static void NoCacheHtml(StaticFileResponseContext context)
    {
        // Only HTML gets no-cache, so browsers revalidate pages after an update while other static
        // files keep their default headers.
        if (context.File.Name.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
            context.Context.Response.Headers.CacheControl = "no-cache";
    }

    internal static async Task AttachSapSession(HttpContext context, Func<Task> next)
    {
        // When the session claim is missing, null is passed to SapSessions.Get.
        SapSessionContext.Current = context.RequestServices.GetRequiredService<SapSessions>().Get(context.User.FindFirst("sapaddons.session")?.Value);
        await next();
    }

    internal static async Task EnforceLicense(HttpContext context, Func<Task> next)
    {
        // A null refusal lets the request through; otherwise the returned object is sent as the
        // 403 JSON body.
        object? refusal = LicenseGate.Refusal(context.Request, context.RequestServices.GetRequiredService<LicenseService>().Status());
        if (refusal != null)
        {
            context.Response.StatusCode = 403;
            await context.Response.WriteAsJsonAsync<object>(refusal);
            return;
        }
        await next();
    }

    /// <summary>
    /// Remote callers get 404, not 403, so the endpoint looks absent to them.
    /// </summary>
    internal static IResult GetRunningWrites(HttpContext httpContext) =>
        LauncherMode.IsLocalRequest(httpContext)
            ? Results.Ok(new { running = SapWriteActivity.Current })
            : Results.NotFound();

    [Authorize("setting")]
    internal static IResult GetDatabases(DbConfigurationService service) =>
        Results.Ok(service.GetDatabases(false));

    [Authorize("setting")]
    internal static async Task<IResult> TestDatabaseAsync(DbConfiguration? profile, DbConnectionTestService service, CancellationToken cancellationToken)
    {
        if (profile is null)
            return Results.BadRequest(new { message = "Thông tin kết nối không hợp lệ." });
        try
        {
            return Results.Ok(await service.TestAsync(profile, cancellationToken));
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new { message = ex.Message });
        }
    }

    [Authorize("setting")]
    internal static IResult SaveDatabases(List<DbConfiguration>? rows, DbConfigurationService service)
    {
        // A null list or any null element is rejected before the service sees it.
        if (rows == null || rows.Any(row => row == null))
            return Results.BadRequest(new { message = "Danh sách cấu hình không hợp lệ." });
        try
        {
            service.SaveDatabases(rows);
            // Returns the list as read back after saving rather than echoing the input.
            return Results.Ok(service.GetDatabases(false));
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new { message = ex.Message });
        }
    }

    [Authorize("setting")]
    internal static IResult DetectSap(SapConnectionTestService service) =>
        Results.Ok(service.Detect());

    [Authorize("setting")]
    internal static async Task<IResult> TestSapAsync(ServiceLayerConfiguration profile, SapConnectionTestService service, CancellationToken ct) =>
        Results.Ok(await service.TestAsync(profile, ct));

    [Authorize("setting")]
    internal static async Task<IResult> CheckSapReadAsync(UdfSapTargetRow target, SapReadService service, CancellationToken ct) =>
        Results.Ok(await service.CheckAsync(target, ct));
}
