using Microsoft.AspNetCore.Http.Features;
using SAP_AddOns_License;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Các lệnh cập nhật của <see cref="UpdateService"/>: xem trạng thái, kiểm tra bản mới, tải và cài bản máy chủ license
/// báo, dừng tải, nhận gói zip tải lên, cài gói đó, bỏ gói, quay về bản trước; cùng <c>/api/app/version</c> để trình
/// cập nhật chờ bản mới trả lời.
/// </summary>
public static class UpdateEndpoints
{
    /// <summary>
    /// launcher đổi cách xác định "trên chính máy này" (AppAuth.OnThisMachine) và lời báo 403, giống màn License.
    /// </summary>
    public static void MapUpdateApi(this WebApplication app, bool launcher)
    {
        // Trình cập nhật (IIS) và cửa sổ SAP AddOns hỏi bản đang chạy, chưa đăng nhập.
        app.MapGet("/api/app/version", (UpdateService updates) => Results.Ok(new { version = updates.Version }))
            .AllowAnonymous();

        // Ai đăng nhập cũng xem được phiên bản; nút chỉ hiện cho người được cập nhật.
        app.MapGet("/api/update", (HttpContext http, UpdateService updates) =>
            Manage(http) ? Results.Ok(updates.View(true))
                : SapSessionContext.Current is not null ? Results.Ok(updates.View(false))
                : Locked(http)).AllowAnonymous();

        // Hỏi máy chủ license ngay, không chờ lịch.
        app.MapPost("/api/update/check", async (HttpContext http, UpdateService updates, CancellationToken cancellationToken) =>
        {
            if (!Manage(http)) return Locked(http);
            await updates.CheckAsync(cancellationToken);
            return Results.Ok(updates.View(true));
        }).AllowAnonymous();

        // Tải bản máy chủ license đã báo, kiểm chữ ký rồi giao việc cài.
        app.MapPost("/api/update/download", (HttpContext http, UpdateService updates) =>
            Manage(http) ? Started(updates.Start(false, Port(http), By(http)), updates) : Locked(http)).AllowAnonymous();

        app.MapPost("/api/update/stop", (HttpContext http, UpdateService updates) =>
            Manage(http) ? Results.Ok(new { ok = updates.Stop(), status = updates.View(true) }) : Locked(http)).AllowAnonymous();

        // Nhận gói zip người quản trị tải lên (multipart, trường "file"; hoặc nguyên thân yêu cầu với ?name=).
        app.MapPost("/api/update/zip", async (HttpContext http, UpdateService updates, CancellationToken cancellationToken) =>
        {
            if (!Manage(http)) return Locked(http);
            // A package can never unpack to more than MaxUnzippedBytes, so nothing larger is read.
            if (http.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit)
                limit.MaxRequestBodySize = ReleasePackage.MaxUnzippedBytes;
            try
            {
                (ZipReady? Ready, UpdateNotice? Notice) read;
                if (http.Request.HasFormContentType)
                {
                    var form = await http.Request.ReadFormAsync(
                        new FormOptions { MultipartBodyLengthLimit = ReleasePackage.MaxUnzippedBytes }, cancellationToken);
                    var file = form.Files.GetFile("file") ?? form.Files.FirstOrDefault();
                    if (file is null) return Refused(new UpdateNotice("read", "Chọn file zip của bản cập nhật."));
                    await using var stream = file.OpenReadStream();
                    read = await updates.ReadZipAsync(stream, Path.GetFileName(file.FileName), file.Length, cancellationToken);
                }
                else
                {
                    var name = Path.GetFileName(http.Request.Query["name"].ToString());
                    read = await updates.ReadZipAsync(http.Request.Body, name, http.Request.ContentLength, cancellationToken);
                }
                return read.Notice is { } notice ? Refused(notice) : Results.Ok(new { ok = true, status = updates.View(true) });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or BadHttpRequestException)
            {
                return Results.Json(new { ok = false, notice = new UpdateNotice("error", ex.Message) }, statusCode: 500);
            }
        }).AllowAnonymous();

        // Bỏ gói đã tải lên mà chưa cài.
        app.MapDelete("/api/update/zip", (HttpContext http, UpdateService updates) =>
        {
            if (!Manage(http)) return Locked(http);
            updates.DropZip();
            return Results.Ok(new { ok = true, status = updates.View(true) });
        }).AllowAnonymous();

        // Cài gói đã tải lên: giao cho cửa sổ SAP AddOns (bản cá nhân) hoặc tác vụ trên máy chủ (IIS).
        app.MapPost("/api/update/install", (HttpContext http, UpdateService updates) =>
            Manage(http) ? Started(updates.Start(true, Port(http), By(http)), updates) : Locked(http)).AllowAnonymous();

        app.MapPost("/api/update/revert", (HttpContext http, UpdateService updates) =>
            Manage(http) ? Started(updates.Revert(Port(http), By(http)), updates) : Locked(http)).AllowAnonymous();

        // Trên chính máy chạy SAP AddOns, hoặc superuser SAP đang đăng nhập của bản dùng chung.
        bool Manage(HttpContext http)
        {
            if (AppAuth.OnThisMachine(http, launcher)) return true;
            return http.RequestServices.GetRequiredService<LicenseService>().Team
                && SapSessionContext.Current?.Superuser == true;
        }

        IResult Locked(HttpContext http)
        {
            var team = http.RequestServices.GetRequiredService<LicenseService>().Team;
            return Results.Json(new
            {
                error = team ? "admin" : null,
                message = launcher
                    ? "Mở SAP AddOns từ cửa sổ SAP AddOns."
                    : team
                        ? "Cập nhật chỉ dành cho superuser SAP của công ty đang đăng nhập, hoặc làm trên chính máy chủ."
                        : "Cập nhật chỉ làm được trên chính máy chạy SAP AddOns."
            }, statusCode: 403);
        }
    }

    /// <summary><c>null</c> là đã bắt đầu (tiến độ xem ở trạng thái); có thông báo là chưa làm được.</summary>
    private static IResult Started(UpdateNotice? notice, UpdateService updates) =>
        notice is null ? Results.Ok(new { ok = true, status = updates.View(true) }) : Refused(notice);

    /// <summary>Gói không đọc được, sai chữ ký hay cũ hơn là 400; máy đang bận, đang ghi SAP, thiếu chỗ... là 409.</summary>
    private static IResult Refused(UpdateNotice notice) =>
        Results.Json(new { ok = false, notice }, statusCode: notice.Kind is "read" or "sig" or "downgrade" ? 400 : 409);

    /// <summary>Cổng trang đang nhận yêu cầu, để trình cập nhật trên máy chủ hỏi lại đúng trang đó.</summary>
    private static int? Port(HttpContext http) =>
        http.Connection.LocalPort > 0 ? http.Connection.LocalPort : http.Request.Host.Port;

    /// <summary>Người bấm: tên đăng nhập (SAP hoặc Windows); chưa đăng nhập thì ghi là trên chính máy này.</summary>
    private static string By(HttpContext http) =>
        http.User.Identity?.Name is { Length: > 0 } name ? name : "trên máy " + Environment.MachineName;
}
