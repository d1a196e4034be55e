/*
 * Top-level startup for a standalone ASP.NET Core host. On Windows it refuses to start, exiting
 * with code 2, when the install folder is not writable. Otherwise it builds a web application
 * rooted at WebAppPath.RootPath, binds four configuration sections to option types, and registers
 * the application services as singletons. It also sets up data-protection key storage, cookie
 * authentication and two role-based policies. It then maps minimal API endpoints that turn HTTP
 * requests into service calls, mostly reporting ArgumentException as 400 and absent results as
 * 404. Import, check and write work is started by one call and then polled, stopped or downloaded
 * by an id in later calls.
 */
using System.Runtime.Versioning;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using SAP_AddOns_WebApp.Models;
using SAP_AddOns_WebApp.Services;

// Chỉ Windows: chặn ghi vào thư mục cài Program Files
if (OperatingSystem.IsWindows() && !WebAppPath.IsUserWritable)
{
    // The check runs before the builder exists, so no service or listener is created. Returning 2
    // from top-level statements becomes the process exit code, which scripts can tell apart from
    // the 0 of a normal shutdown.
    Console.Error.WriteLine("[SAP-AddOns] Thư mục cài đặt (" + WebAppPath.RootPath + ") không ghi được. " +
                            "Chạy lại bằng Run.bat (tự yêu cầu quyền Administrator).");
    return 2;
}

// Content root and web root are set explicitly rather than left to the default current directory,
// so configuration and static files are found however the process is launched.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = WebAppPath.RootPath,
    WebRootPath = Path.Combine(WebAppPath.RootPath, "web")   // file tĩnh nằm trong src/backend/web
});

// Each Configure binds one configuration section for injection as IOptions<T>. A missing section
// leaves the type's default property values rather than failing.
builder.Services.Configure<AppSettings>(builder.Configuration.GetSection("AppSettings"));
builder.Services.Configure<CompanyTemplateOptions>(builder.Configuration.GetSection("CompanyTemplate"));
builder.Services.Configure<RingConnectionOptions>(builder.Configuration.GetSection("RingConnection"));
builder.Services.Configure<UdfSapDefaults>(builder.Configuration.GetSection("UdfSapDefaults"));
// Singletons are created once per process and shared by every request, so any state they keep in
// memory is visible to all users and ends when the process stops.
builder.Services.AddSingleton<ISapDiApiClient, SapDiApiClient>();
builder.Services.AddSingleton<DbConfigurationService>();
builder.Services.AddSingleton<CompanyDiscoveryService>();
builder.Services.AddSingleton<SqlServerService>();
builder.Services.AddSingleton<UdfTableService>();
builder.Services.AddSingleton<UdfFieldService>();
builder.Services.AddSingleton<UdfCompanyService>();
builder.Services.AddSingleton<UdfLookupService>();
builder.Services.AddSingleton<UdfSapBootstrapService>();
builder.Services.AddSingleton<UdfSapService>();
builder.Services.AddSingleton<UdfImportService>();
builder.Services.AddSingleton<DocumentTemplateService>();
builder.Services.AddSingleton<DocumentBuilderService>();
builder.Services.AddSingleton<DocumentImportService>();
builder.Services.AddSingleton<DocumentWriteService>();
builder.Services.AddSingleton<MasterDataService>();
builder.Services.AddSingleton<LicenseService>();
// A client resolved by the name "license" through IHttpClientFactory gets this 15-second timeout.
// Unnamed clients from the plain AddHttpClient below keep HttpClient's default 100 seconds.
builder.Services.AddHttpClient("license", client =>
{
    client.Timeout = TimeSpan.FromSeconds(15);
});
builder.Services.AddSingleton<SapServiceLayerClient>();
builder.Services.AddHttpClient();
// The environment variable overrides the key folder. An empty or whitespace-only value counts as
// unset and falls back to the app_data path.
var protectedKeys = Environment.GetEnvironmentVariable("SAP_ADDONS_DATAPROTECTION_KEYS");
if (string.IsNullOrWhiteSpace(protectedKeys))
{
    // Máy độc lập giữ khóa bảo vệ phiên trong src/backend/app_data/data-protection-keys.
    protectedKeys = Path.Combine(WebAppPath.AppDataPath, "data-protection-keys");
}
var dataProtectionBuilder = builder.Services.AddDataProtection();
if (OperatingSystem.IsWindows())
{
    // Fixing the application name lets payloads protected by these keys, including the auth
    // cookie, be read by any instance sharing the name and key folder. Off Windows the framework's
    // default isolation applies.
    dataProtectionBuilder.SetApplicationName("SAP-AddOns64-WebApp");
}
try
{
    // The folder is created first so PersistKeysToFileSystem gets an existing directory. If either
    // step throws one of the four listed exception types, startup continues with the framework's
    // default key storage. Any other exception type still stops startup.
    Directory.CreateDirectory(protectedKeys);
    dataProtectionBuilder.PersistKeysToFileSystem(new DirectoryInfo(protectedKeys));
}
catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException or
    PlatformNotSupportedException)
{
    // Bỏ qua lỗi đăng ký key (ACL/dung lượng/quyền), thay vì nuốt exception bất kỳ.
}

builder.Services.AddControllers().AddJsonOptions(options =>
{
    // A null naming policy serializes properties with their C# names as written, instead of the
    // default camelCase. The browser code must use the same casing for every controller response.
    options.JsonSerializerOptions.PropertyNamingPolicy = null;
});

builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        // Unauthenticated page requests are redirected to /login.html. A signed-in user who fails
        // a role policy is redirected to /forbidden.html.
        options.LoginPath = "/login.html";
        options.LogoutPath = "/api/logout";
        options.AccessDeniedPath = "/forbidden.html";
        options.Cookie.Name = ".SAPAddOns.WebApp.Auth";
        options.Cookie.HttpOnly = true;
        options.Cookie.IsEssential = true;
        // With sliding expiration, a request made after more than half of the 10-hour window has
        // passed reissues the cookie with a fresh window. Ten hours without any request therefore
        // ends the session.
        options.SlidingExpiration = true;
        options.ExpireTimeSpan = TimeSpan.FromHours(10);
        options.Cookie.SameSite = SameSiteMode.Lax;
        // SameAsRequest marks the cookie Secure only when it is issued over HTTPS, so the host
        // also works on plain HTTP. Lax still sends the cookie on top-level navigations from other
        // sites.
        options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
    });

// "setting" admits only the Admin role, and "user" admits User or Admin. Endpoints below that call
// RequireAuthorization() with no name use the default policy, which only needs an authenticated
// user of any role.
builder.Services.AddAuthorization(options =>
{
    options.AddPolicy("setting", policy => policy.RequireRole("Admin"));
    options.AddPolicy("user", policy => policy.RequireRole("User", "Admin"));
});

var app = builder.Build();

// Danh sách kết nối / cơ sở dữ liệu SQL Server
app.MapGet("/api/db-configurations", (DbConfigurationService service) =>
    Results.Ok(service.GetDatabaseConfigurations()));

// The Authorize attribute on the lambda applies the "setting" policy just as
// RequireAuthorization("setting") does on the other endpoints.
app.MapGet("/api/service-layer-configurations", [Microsoft.AspNetCore.Authorization.Authorize(Policy = "setting")]
    (DbConfigurationService service) => Results.Ok(service.GetServiceLayers(false)));

app.MapPost("/api/service-layer-configurations", (List<ServiceLayerConfiguration>? rows, DbConfigurationService service, LicenseService licence) =>
{
    // A null list, or any null element, is rejected before anything is saved. The later checks can
    // therefore dereference every row.
    if (rows == null || rows.Any(r => r == null))
    {
        return Results.BadRequest(new { message = "Danh sách cấu hình không hợp lệ." });
    }
    // With the Team licence flag set, one DI_API row rejects the whole list. The match trims and
    // ignores case, so " di_api " counts, while a null ConnectionMethod becomes "" and passes.
    if (licence.Team && rows.Any(row =>
        string.Equals((row.ConnectionMethod ?? "").Trim(), "DI_API", StringComparison.OrdinalIgnoreCase)))
    {
        return Results.BadRequest(new { message = "Bản dùng chung ghi vào SAP chỉ qua Service Layer, không lưu được kết nối DI API. Chọn Service Layer cho kết nối này." });
    }
    try
    {
        service.SaveServiceLayers(rows);
        // After saving, the list is read back from the service, so the client sees what was
        // actually stored rather than echoing its own input.
        return Results.Ok(service.GetServiceLayers(false));
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
}).RequireAuthorization("setting");

// Lấy danh sách công ty trong Company Database (SBO_COMMON)
app.MapPost("/api/company-discovery", async (CompanyDiscoveryRequest request, CompanyDiscoveryService service, CancellationToken cancellationToken) =>
{
    try
    {
        // Only ArgumentException is turned into a 400 here. Any other failure from discovery
        // propagates to the framework.
        var response = await service.DiscoverAsync(request.DbConfigurationId, cancellationToken);
        return Results.Ok(response);
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
}).RequireAuthorization("setting");

app.MapGet("/api/options", (
    Microsoft.Extensions.Options.IOptions<UdfSapDefaults> options,
    UdfSapBootstrapService bootstrapService,
    DbConfigurationService dbConfiguration) =>
{
    // The response combines fixed defaults from the UdfSapDefaults section with live targets and
    // bootstrap defaults. GetFieldTypes is called twice, once per table kind, so the browser can
    // switch lists without another request.
    var defaults = options.Value;

    var response = new UdfSapBootstrapResponse
    {
        FieldTypes = defaults.GetFieldTypes(useNewTableTypes: false),
        NewTableTypes = defaults.GetFieldTypes(useNewTableTypes: true),
        FieldSubTypes = defaults.FieldSubTypes,
        TableScopes = defaults.TableScopes,
        TargetRows = dbConfiguration.GetTargets(),
        LinkTables = defaults.LinkTables,
        Message = "Options loaded.",
        BootstrapDefaults = bootstrapService.GetBootstrapDefaults()
    };

    return Results.Ok(response);
}).RequireAuthorization();

// Danh sách công ty đang dùng trên UDF — cho Admin chỉnh sửa/chọn
app.MapGet("/api/udf/companies", [Microsoft.AspNetCore.Authorization.Authorize(Policy = "setting")] async (
    UdfCompanyService service, CancellationToken cancellationToken) =>
{
    // The attribute restricts this listing to the "setting" policy, which means Admin only.
    var response = await service.ListAsync(cancellationToken);
    return Results.Ok(response);
});

app.MapPost("/api/lookup/user-tables", async (SapLookupRequest request, UdfLookupService service, CancellationToken cancellationToken) =>
{
    var response = await service.UserTablesAsync(request.Target, cancellationToken);
    return Results.Ok(response);
}).RequireAuthorization();

app.MapPost("/api/lookup/field", async (SapLookupRequest request, UdfLookupService service, CancellationToken cancellationToken) =>
{
    var response = await service.FieldAsync(request, cancellationToken);
    return Results.Ok(response);
}).RequireAuthorization();

app.MapPost("/api/execute", async (UdfSapExecutionRequest request, UdfSapService service, CancellationToken cancellationToken) =>{
    // The using declaration disposes the activity when the handler returns, including after an
    // exception from ExecuteAsync. The activity therefore spans the whole awaited write.
    using var writing = SapWriteActivity.Begin("UDFSAP");
    var response = await service.ExecuteAsync(request, cancellationToken);
    return Results.Ok(response);
}).RequireAuthorization();

app.MapGet("/api/udf/import/template", (UdfImportService service) =>
{
    // The workbook bytes go out with the spreadsheet MIME type and a file name, so the browser
    // downloads UDF_Import_Template.xlsx.
    var content = service.CreateTemplateWorkbook();
    return Results.File(
        content,
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        "UDF_Import_Template.xlsx");
}).RequireAuthorization();

// Import UDF hàng loạt từ Excel (xem UdfImportService)
app.MapPost("/api/udf/import/validate", async (HttpRequest httpRequest, ClaimsPrincipal user, UdfImportService service, CancellationToken cancellationToken) =>
{
    // ReadFormAsync needs a form content type, so other bodies are answered with 400 before
    // reading.
    if (!httpRequest.HasFormContentType)
    {
        return Results.BadRequest(new { message = "Tải file lên không đúng cách (cần multipart/form-data)." });
    }

    var form = await httpRequest.ReadFormAsync(cancellationToken);
    var fileView = form.Files.GetFile("file");
    if (fileView == null)
    {
        return Results.BadRequest(new { message = "Chưa chọn file Excel." });
    }

    // The options travel as JSON text in the "request" form field, next to the file. A missing or
    // blank field, or the JSON literal null, falls back to a default request. Names match
    // case-insensitively because this manual parse does not use the MVC JSON settings above.
    var requestJson = form["request"].ToString();
    var request = string.IsNullOrWhiteSpace(requestJson)
        ? new UdfImportValidateRequest()
        : System.Text.Json.JsonSerializer.Deserialize<UdfImportValidateRequest>(requestJson, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
          ?? new UdfImportValidateRequest();

    // The cookie principal's name is passed as the acting user, with "unknown" when the identity
    // carries no name.
    var response = await service.ValidateAsync(fileView, request, user.Identity?.Name ?? "unknown", cancellationToken);
    return Results.Ok(response);
}).RequireAuthorization();

app.MapPost("/api/udf/import/start", (UdfImportStartRequest request, UdfImportService service) =>
{
    var response = service.StartJob(request);
    return Results.Ok(response);
}).RequireAuthorization();

app.MapGet("/api/udf/import/jobs/{jobId}", (string jobId, UdfImportService service) =>
{
    var response = service.GetJob(jobId);
    return Results.Ok(response);
}).RequireAuthorization();

app.MapGet("/api/udf/import/jobs/{jobId}/detail", (string jobId, UdfImportService service) =>
{
    // A null detail means the id is not known to the service, and it is answered with 404.
    var response = service.GetJobDetail(jobId);
    return response == null
        ? Results.NotFound(new { message = "Không tìm thấy lần import này (ứng dụng đã khởi động lại?)." })
        : Results.Ok(response);
}).RequireAuthorization();

app.MapGet("/api/udf/import/jobs/{jobId}/rows", (string jobId, UdfImportService service) =>
{
    // Only the Rows collection of the job snapshot is returned, for clients that need the rows
    // without the rest of the job.
    var rows = service.GetJob(jobId).Rows;
    return Results.Ok(rows);
}).RequireAuthorization();

app.MapPost("/api/udf/import/jobs/{jobId}/stop", (string jobId, UdfImportService service) =>
{
    var response = service.StopJob(jobId);
    return Results.Ok(response);
}).RequireAuthorization();

app.MapGet("/api/udf/import/jobs/{jobId}/result", (string jobId, UdfImportService service) =>
{
    try
    {
        // An InvalidOperationException from building the result workbook is reported as 404 with
        // the service's message.
        var content = service.CreateResultWorkbook(jobId);
        return Results.File(content,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            "UDF_Import_Result.xlsx");
    }
    catch (InvalidOperationException ex)
    {
        return Results.NotFound(new { message = ex.Message });
    }
}).RequireAuthorization();

app.MapPost("/api/master/{kind}/context", async (string kind, MasterRequest request, MasterDataService service, CancellationToken cancellationToken) =>
{
    // ByRoute maps the {kind} route segment to a master definition. An unrecognised kind returns
    // through Program.NotFoundKind before any service call, and every master route below repeats
    // this guard.
    var definition = MasterDefinition.ByRoute(kind);
    if (definition == null)
    {
        return Program.NotFoundKind();
    }

    try
    {
        return Results.Ok(await service.ContextAsync(definition, request, cancellationToken));
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
}).RequireAuthorization();

app.MapPost("/api/master/{kind}/catalog", async (string kind, MasterRequest request, MasterDataService service, CancellationToken cancellationToken) =>
{
    var definition = MasterDefinition.ByRoute(kind);
    if (definition == null)
    {
        return Program.NotFoundKind();
    }

    try
    {
        // Both ArgumentException and InvalidOperationException from building the catalog are shown
        // to the user as 400 with their message.
        return Results.Ok(await service.CatalogAsync(definition, request, cancellationToken));
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
}).RequireAuthorization();

app.MapPost("/api/master/{kind}/template", (string kind, MasterTemplateSaveRequest request, MasterDataService service) =>
{
    var definition = MasterDefinition.ByRoute(kind);
    if (definition == null)
    {
        return Program.NotFoundKind();
    }

    try
    {
        // The saved template is wrapped in an object under "template" rather than returned bare.
        return Results.Ok(new { template = service.Save(definition, request) });
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
}).RequireAuthorization();

// Đếm số dòng sẽ tải theo các điều kiện đã chọn.
app.MapPost("/api/master/{kind}/download-count", async (
    string kind,
    MasterDownloadRequest request,
    MasterDataService service,
    CancellationToken cancellationToken) =>
{
    var definition = MasterDefinition.ByRoute(kind);
    if (definition == null)
    {
        return Program.NotFoundKind();
    }

    try
    {
        // The count lets the browser show how many rows a download will contain before it asks for
        // the file itself.
        return Results.Ok(await service.CountAsync(definition, request, cancellationToken));
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
    catch (SapReadException ex)
    {
        // Báo nguyên nhân thật (timeout, mất kết nối…) thay vì giả là "không có dữ liệu".
        return Results.BadRequest(new { message = ex.Message });
    }
}).RequireAuthorization();

app.MapPost("/api/master/{kind}/download", async (
    string kind,
    MasterDownloadRequest request,
    MasterDataService service,
    HttpResponse response,
    CancellationToken cancellationToken) =>
{
    var definition = MasterDefinition.ByRoute(kind);
    if (definition == null)
    {
        return Program.NotFoundKind();
    }

    try
    {
        var result = await service.DownloadAsync(definition, request, cancellationToken);

        // Trả thêm mã bản xem trước trong header
        response.Headers["X-Preview-Id"] = result.PreviewId;

        return Program.ExcelFile(result.Content, result.Name);
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
    catch (SapReadException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
}).RequireAuthorization();

app.MapGet("/api/master/{kind}/download/preview/{id}", (string kind, string id, MasterDataService service) =>
{
    // A null preview means the id is no longer held by the service, and it is answered with 404.
    var preview = service.GetPreview(id);
    return preview == null
        ? Results.NotFound(new { message = "Không còn bản xem trước của file này." })
        : Results.Ok(preview);
}).RequireAuthorization();

// Kiểm tra sẵn file điền — chạy như một công việc trong nền. Trình duyệt xem
// tiến độ bằng check/{id}, tải file kết quả bằng checkfile/{id}.
app.MapPost("/api/master/{kind}/check", async (string kind, HttpRequest request, MasterDataService service, CancellationToken cancellationToken) =>
{
    var definition = MasterDefinition.ByRoute(kind);
    if (definition == null)
    {
        return Program.NotFoundKind();
    }

    if (!request.HasFormContentType)
    {
        return Results.BadRequest(new { message = "Tải file Excel lên bằng biểu mẫu." });
    }

    var form = await request.ReadFormAsync(cancellationToken);
    var file = form.Files.GetFile("file");
    if (file == null)
    {
        return Results.BadRequest(new { message = "Chọn file Excel." });
    }

    // Step-one choices arrive as JSON in the "options" form field. A field holding the JSON
    // literal null yields null and a 400.
    var options = System.Text.Json.JsonSerializer.Deserialize<MasterCheckOptions>(form["options"].ToString(),
        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    if (options == null)
    {
        return Results.BadRequest(new { message = "Thiếu lựa chọn của bước 1." });
    }

    // Đọc toàn bộ nội dung file trong khi yêu cầu còn sống
    using var stream = new MemoryStream();
    await file.CopyToAsync(stream, cancellationToken);

    try
    {
        // Path.GetFileName keeps only the last segment of the client-supplied name. The check
        // itself works on the buffered bytes, so it no longer needs the request body.
        return Results.Ok(service.StartCheck(definition, stream.ToArray(), Path.GetFileName(file.FileName), options));
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
}).RequireAuthorization();

app.MapGet("/api/master/{kind}/check/{id}", (string kind, string id, MasterDataService service) =>
{
    // Polled by the browser for progress. Null means the check id is gone and becomes 404.
    var status = service.GetCheck(id);
    return status == null
        ? Results.NotFound(new { message = "Kết quả kiểm tra đã hết hạn. Tải file lên lại." })
        : Results.Ok(status);
}).RequireAuthorization();

app.MapGet("/api/master/{kind}/checkfile/{id}", (string kind, string id, MasterDataService service) =>
{
    // CheckFile returns a nullable tuple, so Value is read only after the null test.
    var file = service.CheckFile(id);
    return file == null
        ? Results.NotFound(new { message = "Không còn kết quả kiểm tra này. Tải file lên lại." })
        : Program.ExcelFile(file.Value.Content, file.Value.Name);
}).RequireAuthorization();

app.MapPost("/api/master/{kind}/check/{id}/cancel", (string kind, string id, MasterDataService service) =>
{
    // Cancelling returns the updated status, so the browser can show the stopped state without
    // polling again.
    var status = service.CancelCheck(id);
    return status == null
        ? Results.NotFound(new { message = "Không còn lần kiểm tra này." })
        : Results.Ok(status);
}).RequireAuthorization();

app.MapPost("/api/master/{kind}/import", (string kind, MasterJobStartRequest request, MasterDataService service) =>
{
    try
    {
        // ArgumentException from starting the write job becomes 400. The returned value carries
        // what the job/{id} routes below need.
        return Results.Ok(service.StartJob(request));
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
}).RequireAuthorization();

app.MapGet("/api/master/{kind}/job/{id}", (string kind, string id, bool? full, MasterDataService service) =>
{
    // The optional full query flag is null when absent. Comparing with true treats both absent and
    // false as a request for the compact form.
    var job = service.GetJob(id, full == true);
    return job == null
        ? Results.NotFound(new { message = "Không còn thông tin của lần ghi này (ứng dụng đã khởi động lại hoặc đã quá 12 giờ)." })
        : Results.Ok(job);
}).RequireAuthorization();

app.MapPost("/api/master/{kind}/job/{id}/stop", (string kind, string id, MasterDataService service) =>
{
    // Stopping returns the job's current state, or 404 when the id is unknown.
    var job = service.StopJob(id);
    return job == null
        ? Results.NotFound(new { message = "Không còn lần ghi này." })
        : Results.Ok(job);
}).RequireAuthorization();

app.MapGet("/api/master/{kind}/job/{id}/result", (string kind, string id, MasterDataService service) =>
{
    var file = service.ResultFile(id);
    return file == null
        ? Results.NotFound(new { message = "Không còn kết quả của lần ghi này." })
        : Program.ExcelFile(file.Value.Content, file.Value.Name);
}).RequireAuthorization();

app.MapGet("/api/master/{kind}/job/{id}/undo", (string kind, string id, MasterDataService service) =>
{
    // Null here also covers a write that changed no row, which the 404 message explains to the
    // user.
    var file = service.UndoFile(id);
    return file == null
        ? Results.NotFound(new { message = "Lần ghi này không sửa dòng nào nên không có file hoàn tác." })
        : Program.ExcelFile(file.Value.Content, file.Value.Name);
}).RequireAuthorization();

app.MapPost("/api/document-template/builder", async (DocumentTemplateRequest request, DocumentTemplateService service, CancellationToken cancellationToken) =>
{
    try
    {
        // Both argument and state errors while loading the catalog are shown to the user as 400.
        return Results.Ok(await service.LoadCatalogAsync(request, cancellationToken));
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
}).RequireAuthorization();

// Lưu mẫu chứng từ lên máy chủ.
app.MapPost("/api/document-template/save", async (DocumentTemplateSaveRequest request, DocumentTemplateService service, CancellationToken cancellationToken) =>
{
    try
    {
        var response = await service.SaveAsync(request, cancellationToken);
        return Results.Ok(response);
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
}).RequireAuthorization();

app.MapPost("/api/document-template/generate", async (DocumentTemplateRequest request, DocumentTemplateService service, CancellationToken cancellationToken) =>
{
    try
    {
        var content = await service.DownloadAsync(request, cancellationToken);
        // The layout match is exact and case-sensitive. "HEADER_LINES" gives "2sheet" and anything
        // else, null included, gives "1sheet", so DocumentType "INV" with HEADER_LINES downloads
        // INV_Mau_2sheet.xlsx.
        var layoutCode = request.Layout == "HEADER_LINES" ? "2sheet" : "1sheet";
        var fileName = $"{request.DocumentType}_Mau_{layoutCode}.xlsx";

        return Results.File(
            content,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            fileName);
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
    catch (KeyNotFoundException ex)
    {
        // KeyNotFoundException from the service becomes 404, separate from the 400 for bad
        // arguments.
        return Results.NotFound(new { message = ex.Message });
    }
}).RequireAuthorization();

// Nạp dữ liệu chứng từ để in: từ stored procedure hoặc từ file Excel.
app.MapPost("/api/document-template/import-sp", async (DocumentImportSpRequest request, DocumentImportService service, CancellationToken cancellationToken) =>
{
    // No exception is mapped here, so any failure from the stored-procedure load reaches the
    // framework unchanged.
    return Results.Ok(await service.LoadFromStoredProcedureAsync(request, cancellationToken));
}).RequireAuthorization();

app.MapPost("/api/document-template/import-excel", async (HttpRequest request, DocumentImportService service, CancellationToken cancellationToken) =>
{
    if (!request.HasFormContentType)
    {
        return Results.BadRequest(new { message = "Tải file lên không đúng cách (cần multipart/form-data)." });
    }

    var form = await request.ReadFormAsync(cancellationToken);
    var file = form.Files.GetFile("file");
    if (file == null)
    {
        return Results.BadRequest(new { message = "Chưa chọn file Excel." });
    }

    // An absent dataMode field yields an empty string, not null, which is then passed on to the
    // Excel loader.
    var dataMode = form["dataMode"].ToString();
    return Results.Ok(await service.LoadFromExcelAsync(file, dataMode, cancellationToken));
}).RequireAuthorization();

app.MapPost("/api/document-template/saved-list", (DocumentTemplateRequest request, DocumentTemplateService service) =>
{
    try
    {
        // Only Target from the request is used to list saved templates. ArgumentException becomes
        // 400.
        return Results.Ok(service.ListSaved(request.Target));
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { message = ex.Message });
    }
}).RequireAuthorization();

// Authentication must run before authorization so the cookie principal exists when policies are
// checked. WebApplication inserts routing first and endpoint execution last, so the Map calls
// above still run after these middlewares.
app.UseAuthentication();
app.UseAuthorization();
// UseDefaultFiles only rewrites a folder request to its default document, so it must come before
// UseStaticFiles, which serves the file from the web root.
app.UseDefaultFiles();
app.UseStaticFiles();
app.MapControllers();
app.MapGet("/", () => Results.Redirect("/index.html"));
// Run blocks until the host shuts down. Only then does execution reach the return below.
app.Run();

// A normal shutdown exits with 0, distinct from the 2 returned when the install folder is not
// writable.
return 0;

public partial class Program
{
}
