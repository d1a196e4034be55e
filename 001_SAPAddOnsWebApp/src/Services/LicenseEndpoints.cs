/*
 * Maps the licence HTTP API onto the web app. Each route checks who may manage the licence, hands
 * the work to the injected LicenseService and turns its result into JSON. Routes are registered
 * AllowAnonymous and gate themselves through the local Manage function, answering 403 through
 * Locked when it fails. Licence outcomes pass through Answer and server-address changes through
 * ServerAnswer, and both embed the shape built by View, so the client gets a fresh status after
 * each change. Saving and testing proxy settings share the Read validation, so both report field
 * errors the same way.
 */
using System.Text.Json;
using SAP_AddOns_License;

namespace SAP_AddOns_WebApp.Services;

public static class LicenseEndpoints
{
    /// <summary>
    /// launcher is captured by the local Manage and Locked functions: it is passed to the
    /// same-machine check, and when it is true Locked gives only the launcher hint, whatever the
    /// team mode.
    /// </summary>
    public static void MapLicenseApi(this WebApplication app, bool launcher)
    {
        // Reading the status always includes the detail block, because the third argument to View
        // is true.
        app.MapGet("/api/license", (HttpContext http, LicenseService licence) =>
            Manage(http)
                ? Results.Ok(View(licence, licence.Status(), true))
                : Locked(http)).AllowAnonymous();

        app.MapPost("/api/license/activate",
            async (LicenseActivateInput input, HttpContext http, LicenseService licence, CancellationToken cancellationToken) =>
                Manage(http)
                    ? Answer(await licence.ActivateAsync(input?.Code, input?.Replace == true, cancellationToken), licence)
                    : Locked(http)).AllowAnonymous();

        app.MapPost("/api/license/request", (LicenseActivateInput input, HttpContext http, LicenseService licence) =>
            {
                if (!Manage(http))
                {
                    return Locked(http);
                }
                // CreateRequest reports success through its result and hands back the request file
                // through the out parameter, and file is read only after made.Ok is confirmed.
                var made = licence.CreateRequest(input?.Code, out var file);
                if (!made.Ok)
                {
                    return Answer(made, licence);
                }
                // On success the response carries the file name, its text and the pending request
                // instead of the status view that Answer would give.
                return Results.Ok(new { ok = true, file.Name, text = file.Text, licence.Pending });
            }).AllowAnonymous();

        // Nạp file license từ thẻ tải lên.
        app.MapPost("/api/license/import", async (LicenseImportInput input, HttpContext http, LicenseService licence,
            CancellationToken cancellationToken) =>
        {
            if (!Manage(http))
            {
                return Locked(http);
            }
            // Text longer than 20000 characters is refused as not a licence file before it reaches
            // ImportFileAsync; null text passes this check and is left to the service.
            if (input?.Text is { Length: > 20000 })
            {
                return Answer(LicenseResult.Refused("file_none", "Đây không phải file giấy phép Verimport.", null), licence);
            }
            return Answer(await licence.ImportFileAsync(input?.Text, cancellationToken), licence);
        }).AllowAnonymous();

        // Hỏi lại bên phát ngay, không chờ đến lần kiểm tra tự động.
        app.MapPost("/api/license/check", async (HttpContext http, LicenseService licence, CancellationToken cancellationToken) =>
            Manage(http)
                ? Answer(await licence.CheckAsync(cancellationToken), licence)
                : Locked(http)).AllowAnonymous();

        // Trả chỗ trên bên phát và xoá giấy phép trên máy này.
        app.MapPost("/api/license/deactivate", async (HttpContext http, LicenseService licence, CancellationToken cancellationToken) =>
            Manage(http)
                ? Answer(await licence.DeactivateAsync(cancellationToken), licence)
                : Locked(http)).AllowAnonymous();

        app.MapGet("/api/license/network", (HttpContext http, LicenseService licence) =>
        {
            if (!Manage(http))
            {
                return Locked(http);
            }
            var settings = licence.Network();
            // The stored password is never sent back; haveSecret only tells the client whether one
            // is set.
            return Results.Ok(new
            {
                settings.Mode,
                settings.Address,
                settings.Auth,
                settings.User,
                haveSecret = settings.Password.Length > 0,
                server = licence.ServerHost,
                host = licence.Host,
                // Địa chỉ bên phát đang nhận và cờ "đã tự đổi".
                url = licence.ServerUrl,
                @default = licence.DefaultServerUrl,
                custom = licence.CustomServer
            });
        }).AllowAnonymous();

        // Đổi địa chỉ bên phát mà máy gọi về.
        app.MapPost("/api/license/server", async (LicenseServerInput input, HttpContext http, LicenseService licence,
            CancellationToken cancellationToken) =>
            Manage(http)
                ? ServerAnswer(await licence.ChangeServerAsync(input?.Url, cancellationToken), licence)
                : Locked(http)).AllowAnonymous();

        // Quên chỗ đã nhớ, quay về địa chỉ mặc định.
        app.MapDelete("/api/license/server", async (HttpContext http, LicenseService licence, CancellationToken cancellationToken) =>
            Manage(http)
                ? ServerAnswer(await licence.ResetServerAsync(cancellationToken), licence)
                : Locked(http)).AllowAnonymous();

        app.MapPut("/api/license/network", (LicenseNetworkSettings input, HttpContext http, LicenseService licence) =>
        {
            if (!Manage(http))
            {
                return Locked(http);
            }
            // Read validates the submitted values, and the saved settings matter only for deciding
            // whether a blank account password is acceptable.
            var read = Read(input, licence.Network());
            var settings = read.Settings;
            var fields = read.Fields;
            // Read returns null settings only alongside at least one field error, so this check is
            // what lets the following lines use settings without a null test.
            if (fields.Count > 0)
            {
                return Results.BadRequest(new { error = "fields", fields });
            }
            // Đánh thức vòng kiểm tra để cấu hình mới có hiệu lực ngay.
            licence.SaveNetwork(settings!);
            licence.Wake();
            return Results.Ok(new { ok = true });
        }).AllowAnonymous();

        // Đúng kết nối dịch vụ thật sẽ dùng nhưng không ghi, để bấm thử mà không đẩy giá trị dở vào máy.
        app.MapPost("/api/license/network/test", async (LicenseNetworkSettings input, HttpContext http, LicenseService licence,
            CancellationToken cancellationToken) =>
        {
            if (!Manage(http))
            {
                return Locked(http);
            }
            var read = Read(input, licence.Network());
            var fields = read.Fields;
            if (fields.Count > 0)
            {
                return Results.BadRequest(new { error = "fields", fields });
            }
            // Timing covers only the test call, and seconds is rounded to one decimal, so 2.34 s
            // elapsed is reported as 2.3.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var call = await licence.TestNetworkAsync(read.Settings!, cancellationToken);
            return Results.Ok(new
            {
                ok = call.Problem == null,
                problem = call.Problem?.Kind,
                detail = call.Problem?.Detail,
                seconds = Math.Round(watch.Elapsed.TotalSeconds, 1),
                server = licence.ServerHost
            });
        }).AllowAnonymous();

        // Xem và đổi license trên chính máy chạy Verimport, hoặc khi chạy theo nhóm
        // thì superuser SAP đang đăng nhập.
        bool Manage(HttpContext http)
        {
            // Same-machine requests may always manage the licence; otherwise the request needs
            // team mode and a current SAP session whose Superuser flag is true, with a null
            // session counting as false.
            if (AppAuth.OnThisMachine(http, launcher))
            {
                return true;
            }
            return http.RequestServices.GetRequiredService<LicenseService>().Team
                && SapSessionContext.Current?.Superuser == true;
        }

        IResult Locked(HttpContext? http = null)
        {
            // Without an HttpContext team is false, so the message falls to the launcher text or
            // the single-machine text.
            var team = http != null && http.RequestServices.GetRequiredService<LicenseService>().Team;
            return Results.Json(new
            {
                error = team ? "admin" : null,
                message = launcher
                    ? "Mở Verimport từ cửa sổ Verimport."
                    : team
                        ? "Màn License chỉ dành cho superuser SAP của công ty đang đăng nhập, hoặc mở trên chính máy chủ. License có vấn đề: báo quản trị SAP / IT của công ty."
                        : "License chỉ xem và đổi được trên chính máy chạy Verimport."
            }, statusCode: 403);
        }
    }

    // Một LicenseResult thành câu trả lời chung, mã HTTP theo loại lỗi.
    private static IResult Answer(LicenseResult result, LicenseService licence)
    {
        if (result.Ok)
        {
            return Results.Ok(new { ok = true, status = View(licence, licence.Status(), true) });
        }
        // Failures map to status codes by error name: bad_code gives 400, network 502,
        // too_many_attempts 429, and every other error, writing included, 409.
        var code = result.Error switch
        {
            "bad_code" => 400,
            "network" => 502,
            "too_many_attempts" => 429,
            _ => 409
        };
        // The body echoes the service's error details; only a writing error attaches the current
        // SAP write activity, so the client sees which actions are in progress.
        return Results.Json(new
        {
            ok = false,
            error = result.Error,
            message = result.Message,
            edition = result.Edition,
            problem = result.Problem,
            service = result.Service,
            server = licence.ServerHost,
            writing = result.Error == "writing" ? SapWriteActivity.Current : null,
            result.Data
        }, statusCode: code);
    }

    private static IResult ServerAnswer(LicenseServerChange change, LicenseService licence)
    {
        // invalid, network and not_ours end the request here; any other kind falls through to the
        // success body.
        switch (change.Kind)
        {
            case "invalid":
                // An invalid URL is reported in the same fields format that Read uses, keyed url,
                // so the client can mark that input.
                return Results.BadRequest(new { error = "fields", fields = new[] { new { key = "url", message = change.Message! } } });
            case "network":
                return Results.Json(new { ok = false, error = "network", change.Problem }, statusCode: 502);
            // Hỏng ở dịch vụ trả nguyên lý do của dịch vụ.
            case "not_ours":
                return Results.Json(new { ok = false, error = "not_ours", message = change.Message }, statusCode: 409);
        }
        // The follow-up check is summarised only when present; its message falls back to a message
        // property in the service JSON and stays null when neither exists.
        return Results.Ok(new
        {
            ok = true, licence.ServerUrl, custom = licence.CustomServer,
            check = change.Check is not { } check ? null : new
            {
                check.Ok, check.Error,
                message = check.Message ?? (check.Service is { } service && service.TryGetProperty("message", out var message)
                    ? message.GetString() : null),
                check.Problem
            },
            status = View(licence, licence.Status(), true)
        });
    }

    /// <summary>
    /// Builds the status shape shared by every success response; detail adds machine, server and
    /// check-schedule information, and the detail block is null otherwise.
    /// </summary>
    public static object View(LicenseService service, LicenseStatus status, bool detail)
    {
        // With no licence both the licence block and nextCheck are null; otherwise nextCheck is
        // status.Now plus NextCheckDelay.
        var licence = status.Licence;
        // When evaluation is null, blocked, blockTitle, warning and daysLeft are all null; blocked
        // and blockTitle are also null unless Blocked is true, and warning turns only Expiring and
        // NotChecked into strings.
        var evaluation = status.Evaluation;
        // state may be null, and every field read from it then falls back to null, or to 0 for
        // failed.
        var state = status.State;
        // serverClock is set only when the state has ServerAt, as whole minutes of LocalNow minus
        // status.Now, so a local 10:05 against a status time of 10:00 gives 5; pending is included
        // only when FileAllowed.
        return new
        {
            state = status.Kind,
            problem = status.Problem,
            // Tên máy chạy Verimport, để quản trị SAP thấy nơi này.
            server = service.Host,
            licence = licence == null ? null : new
            {
                licence.LicenseId,
                licence.Customer,
                licence.CodeHint,
                licence.Edition,
                licence.Package,
                licence.Kind,
                licence.MaxUsers,
                licence.StartsAt,
                licence.ExpiresAt,
                licence.Status,
                licence.ReplacedBy,
                checkedAt = licence.CheckedAt,
                offlineUntil = licence.OfflineUntil,
                licence.Delivery
            },
            blocked = evaluation is { Blocked: true } ? LicenseGate.Reason(evaluation.Block) : null,
            blockTitle = evaluation is { Blocked: true } ? LicenseGate.BlockTitle(status) : null,
            warning = evaluation?.Warning switch
            {
                LicenseWarning.Expiring => "expiring",
                LicenseWarning.NotChecked => "not-checked",
                _ => null
            },
            daysLeft = evaluation?.DaysLeft,
            now = status.Now,
            lastError = state?.LastError,
            writing = SapWriteActivity.Current.Count > 0,
            links = service.Links,
            menu = LicenseScreens.Menu.ToDictionary(x => x.Key,
                x => new { label = x.Value.Label, doc = x.Value.Doc }),
            detail = detail ? new
            {
                // Tên máy rõ ràng, để quản trị SAP biết đúng máy nào.
                machine = service.MachineName,
                // Tên máy cắt gọn.
                machineShort = service.MachineShort,
                version = service.Version,
                server = service.ServerHost,
                serverConfigured = service.ServerConfigured,
                nextCheck = licence == null ? null : (DateTimeOffset?)status.Now + service.NextCheckDelay(),
                lastCheck = state?.LastAttemptAt,
                lastError = state?.LastError,
                failed = state?.FailedChecks ?? 0,
                secret = state?.Secret != null,
                network = service.FileAllowed,
                pending = service.FileAllowed ? service.Pending : null,
                serverClock = state?.ServerAt == null ? null : (int?)Math.Round((service.LocalNow - status.Now).TotalMinutes),
                actions = SapWriteActivity.Current
            }
            : null
        };
    }

    // Đọc và kiểm trường mạng cho mọi lần gửi (lưu và thử đều cần, lỗi phải báo chung một chỗ).
    private static (LicenseNetworkSettings? Settings, List<object> Fields) Read(LicenseNetworkSettings? input, LicenseNetworkSettings saved)
    {
        var fields = new List<object>();
        // Mode falls back to system for anything other than none or custom, including a null
        // input.
        var mode = input?.Mode is "none" or "custom" ? input.Mode! : "system";
        var address = (input?.Address ?? "").Trim();
        // Auth is kept only in custom mode and only as windows or account; every other case
        // becomes none, so user and password are emptied in the result.
        var auth = mode == "custom" && input?.Auth is "windows" or "account" ? input.Auth! : "none";
        var user = (input?.User ?? "").Trim();
        var password = input?.Password ?? "";
        if (mode == "custom")
        {
            // http và https thì nhận, mọi thứ khác báo lỗi ngay, đừng để lần kiểm tra thất bại mới nhìn thấy,
            // lúc đó cũng không biết ô nào sai.
            if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.Host.Length == 0
                || uri.AbsolutePath is not ("/" or "") || uri.Query.Length > 0 || uri.UserInfo.Length > 0 || address.Length > 300)
            {
                fields.Add(new { key = "address", message = "Nhập địa chỉ proxy dạng http://tên-máy:cổng." });
            }
            if (auth == "account" && user.Length == 0)
            {
                fields.Add(new { key = "user", message = "Nhập tài khoản proxy." });
            }
            // A blank password is accepted only when the saved settings already use account auth
            // with a stored password.
            if (auth == "account" && password.Length == 0 && (saved.Password.Length == 0 || saved.Auth != "account"))
            {
                fields.Add(new { key = "password", message = "Nhập mật khẩu proxy." });
            }
        }
        if (fields.Count > 0)
        {
            return (null, fields);
        }
        // Fields that do not apply to the chosen mode and auth are emptied, so system or none mode
        // never carries an address, user or password.
        return (new LicenseNetworkSettings
        {
            Mode = mode,
            Address = mode == "custom" ? address : "",
            Auth = auth,
            User = auth == "account" ? user : "",
            Password = auth == "account" ? password : ""
        }, fields);
    }
}
