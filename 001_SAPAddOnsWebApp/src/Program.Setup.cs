/*
 * Serves the setup endpoints used before and after first run, sign-out, two setting checks, and a
 * middleware step that turns away API writes while the server is stopping. Each setup handler
 * first gathers every input problem into one list and returns it as a single 400 with error
 * "fields". It then tries a SAP sign-in against a connection object that has not been saved, and
 * it persists configuration through DbConfigurationService only after that sign-in succeeds. On
 * success it drops the caller's previous session from the "sapaddons.session" claim, creates a new
 * session, notes the company with LicenseService and signs in the cookie.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using SAP_AddOns_WebApp.Models;
using SAP_AddOns_WebApp.Services;

public partial class Program
{
    /// <summary>
    /// Adds one Service Layer connection for one company. It checks only that the request comes
    /// from this machine, not SetupBlocked, so it still works after the first setup exists.
    /// Validation runs to the end and reports every bad field together.
    /// </summary>
    private static async Task<IResult> SetupConnectionAsync(
        SAP_AddOns_WebApp.Services.SapSetupRequest request,
        HttpContext httpContext,
        DbConfigurationService configurations,
        SapSignInService signIn,
        SapSessions sessions,
        LicenseService licence,
        SapReadService reads,
        CancellationToken cancellationToken)
    {
        if (!AppAuth.OnThisMachine(httpContext, launcher is not null))
            return Results.Json(new { error = "Thêm kết nối chỉ làm được trên chính máy chạy Verimport." }, statusCode: 403);

        var fields = new List<object>();
        // Null and whitespace inputs both become empty strings, so the length checks below treat a
        // missing value and a blank value the same way.
        var url = (request.Url ?? "").Trim();
        var companyDb = (request.CompanyDb ?? "").Trim();
        var environment = (request.Environment ?? "").Trim();
        var userName = (request.UserName ?? "").Trim();
        Uri? address = null;
        if (url.Length == 0)
            fields.Add(new { field = "url", message = "Nhập địa chỉ Service Layer." });
        else if (!Uri.TryCreate(url, UriKind.Absolute, out address) ||
            address.Scheme is not ("http" or "https") ||
            address.UserInfo.Length > 0 ||
            address.Query.Length > 0 ||
            address.Fragment.Length > 0)
            fields.Add(new { field = "url", message = "Địa chỉ Service Layer phải có dạng https://may-chu:50000/b1s/v1/." });

        if (companyDb.Length == 0)
            fields.Add(new { field = "companyDb", message = "Nhập database công ty." });
        if (environment.Length == 0)
            fields.Add(new { field = "environment", message = "Nhập tên kết nối." });
        if (userName.Length == 0)
            fields.Add(new { field = "user", message = "Nhập user SAP." });
        // The password is not trimmed, and only null or empty is rejected, so a password made of
        // spaces goes on to the sign-in attempt unchanged.
        if (string.IsNullOrEmpty(request.Password))
            fields.Add(new { field = "password", message = "Nhập mật khẩu SAP để thử." });

        // Any of the three length limits is reported under the companyDb field, even when the URL
        // or the connection name is the one that is too long.
        if (companyDb.Length > 256 || environment.Length > 100 || url.Length > 2048)
            fields.Add(new { field = "companyDb", message = "Thông tin quá dài." });

        // Không nối connection trùng máy-chủ-host + database công ty + tên kết nối
        var setupHost = address?.Host ?? "";
        // The duplicate test runs only when there are no other errors, which guarantees that
        // address was parsed. It compares connection name, host and company database without
        // regard to case.
        if (fields.Count == 0 && configurations.GetServiceLayers(false).Any(c =>
            string.Equals(c.Environment, environment, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(c.Host, setupHost, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(c.SchemaName, companyDb, StringComparison.OrdinalIgnoreCase)))
            fields.Add(new { field = "environment", message = "Công ty này đã có kết nối tên này. Đặt tên kết nối khác." });

        if (fields.Count > 0)
            return Results.BadRequest(new { error = "fields", fields });

        var connection = new ServiceLayerConfiguration
        {
            ConnectionMethod = "SERVICE_LAYER",
            Environment = environment,
            Host = setupHost,
            SchemaName = companyDb,
            Url = url.TrimEnd('/') + "/",
            TrustServerCertificate = request.TrustServerCertificate
        };
        // The sign-in is attempted before anything is saved. A failure returns the login's kind,
        // title, text and detail as a 400 and leaves the configuration untouched.
        var login = await signIn.TryAsync(
            connection, userName, request.Password, cancellationToken);
        if (!login.Ok)
            return Results.BadRequest(new { error = login.Kind, title = login.Title, text = login.Text, detail = login.Detail });

        // Everything after this line reads Id, Host and SchemaName from saved rather than
        // connection, so any values that AddServiceLayer assigns carry through into the new
        // session.
        var saved = configurations.AddServiceLayer(connection);
        configurations.SaveCompanyName(saved.Host, saved.SchemaName, login.CompanyName);

        // Phiên được ký lại bằng connection mới; phiên ở connection trước không còn dùng để ghi.
        sessions.Remove(httpContext.User.FindFirst("sapaddons.session")?.Value);
        var session = sessions.Create(userName, request.Password, new SapLoginCompany(
            saved.Id,
            saved.Environment,
            saved.Host,
            saved.SchemaName,
            login.CompanyName,
            "SERVICE_LAYER"));
        licence.NoteCompany(saved.Host, saved.SchemaName);
        // The superuser read needs the session just created, so it has to come after Create, and
        // it only happens under a Team licence.
        if (licence.Team)
            await SapAdmin.ReadSuperuserAsync(session, reads, cancellationToken);
        // The second argument is true only when launcher is set and FromWindow reports the current
        // user as coming from the window.
        await AppAuth.SignInAsync(httpContext, session,
            launcher is not null && AppAuth.FromWindow(httpContext.User));
        return Results.Ok(AppAuth.SignedIn(session, licence,
            SapAdmin.View(httpContext, licence, launcher is not null, session),
            false));
    }

    /// <summary>
    /// Tests a database server profile during first setup. A connection failure still returns 200
    /// with ok false plus the tester's kind and message; only field errors produce a 400. When the
    /// connection works, the discovered companies are returned as schema and name pairs.
    /// </summary>
    private static async Task<IResult> TestSetupDatabaseAsync(
        SetupDatabaseRequest request,
        HttpContext httpContext,
        DbConfigurationService configurations,
        DbConnectionTestService tester,
        CancellationToken cancellationToken)
    {
        var blocked = SetupBlocked(httpContext, configurations);
        if (blocked is not null)
            return blocked;

        var (profile, fields) = ValidateDatabaseTest(request);
        if (fields.Count > 0)
            return Results.BadRequest(new { error = "fields", fields });

        var test = await tester.TestAsync(profile, cancellationToken);
        if (!test.Success)
            return Results.Ok(new { ok = false, error = test.Kind, message = test.Message });

        try
        {
            var found = await CompanyDiscoveryService.ListCompaniesAsync(profile, cancellationToken);
            return Results.Ok(new
            {
                ok = true,
                companies = found.Select(c => new { schema = c.Item1, name = c.Item2 })
            });
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Any exception from listing companies becomes ok false with error "list". The filter
            // lets exceptions through whenever cancellation was requested, so a cancelled request
            // is not reported as unreadable.
            return Results.Ok(new
            {
                ok = false,
                error = "list",
                message = "Kết nối được máy chủ nhưng tài khoản này chưa đọc được danh sách công ty. " +
                    CompanyDiscoveryService.UnreadableMessage(profile) + "."
            });
        }
    }

    /// <summary>
    /// The final first-run step. It takes a Service Layer URL, one or more company databases and
    /// optionally the database server profile from the earlier steps. It signs in with one chosen
    /// company and then saves the database profile plus one Service Layer connection per company.
    /// </summary>
    private static async Task<IResult> SetupServerAsync(
        SetupServerRequest request,
        HttpContext httpContext,
        DbConfigurationService configurations,
        SapSignInService signIn,
        SapSessions sessions,
        LicenseService licence,
        SapReadService reads,
        CancellationToken cancellationToken)
    {
        var blocked = SetupBlocked(httpContext, configurations);
        if (blocked is not null)
            return blocked;

        // A null body is replaced with an all-empty request, so the normal field checks report
        // what is missing instead of dereferencing null.
        request ??= new SetupServerRequest(null, null, null, false, null, null, null, null);

        var fields = new List<object>();
        var url = (request.Url ?? "").Trim();
        var environment = (request.Environment ?? "").Trim();
        var userName = (request.UserName ?? "").Trim();
        Uri? address = null;
        // Unlike SetupConnectionAsync, the 2048-character limit is checked here inside the URL
        // branch and reported under the url field.
        if (url.Length == 0)
            fields.Add(new { field = "url", message = "Nhập địa chỉ Service Layer." });
        else if (url.Length > 2048 ||
            !Uri.TryCreate(url, UriKind.Absolute, out address) ||
            address.Scheme is not ("http" or "https") ||
            address.UserInfo.Length > 0 ||
            address.Query.Length > 0 ||
            address.Fragment.Length > 0)
            fields.Add(new { field = "url", message = "Địa chỉ Service Layer phải có dạng https://may-chu:50000/b1s/v1/." });

        if (environment.Length == 0)
            fields.Add(new { field = "environment", message = "Nhập tên kết nối, ví dụ PROD hoặc DEV." });
        else if (environment.Length > 100)
            fields.Add(new { field = "environment", message = "Tên kết nối quá dài." });

        var companies = new List<string>();
        // Blank rows are skipped without an error, and duplicates are caught without regard to
        // case. Index is the position in the original list, so the UI can mark the right row. For
        // example, ["A", "", "a"] keeps "A", skips row 1 and flags row 2 as a duplicate.
        foreach (var (company, index) in (request.Companies ?? new List<string>())
            .Select((c, i) => ((c ?? "").Trim(), i)))
        {
            if (company.Length == 0)
                continue;
            if (company.Length > 256)
                fields.Add(new { field = "companies", index, message = "Database công ty quá dài." });
            else if (companies.Contains(company, StringComparer.OrdinalIgnoreCase))
                fields.Add(new { field = "companies", index, message = "Database công ty này đã có ở dòng trên." });
            else
                companies.Add(company);
        }
        // The wording depends on whether a database profile was sent: with a profile the user
        // picks from a discovered list, and without one the user types the name.
        if (companies.Count == 0)
            fields.Add(new
            {
                field = "companies",
                index = 0,
                message = request.Database is null ? "Nhập database công ty." : "Chọn ít nhất một công ty."
            });
        if (companies.Count > 100)
            fields.Add(new { field = "companies", index = 0, message = "Chọn tối đa 100 công ty một lần; thêm tiếp ở Setting." });
        if (userName.Length == 0)
            fields.Add(new { field = "user", message = "Nhập user SAP." });
        if (string.IsNullOrEmpty(request.Password))
            fields.Add(new { field = "password", message = "Nhập mật khẩu SAP để thử." });

        DbConfiguration? database = null;
        // Field problems in the database profile collapse into one "database" error that points
        // back to step 1, and this returns before the other field errors. The parsed profile takes
        // the connection name as its Environment.
        if (request.Database is not null)
        {
            var (parsed, databaseFields) = ValidateDatabaseTest(request.Database);
            if (databaseFields.Count > 0)
                return Results.BadRequest(new
                {
                    error = "database",
                    title = "Thông tin máy chủ database chưa đủ",
                    text = "Quay lại bước 1 để khai lại máy chủ database."
                });
            database = parsed with { Environment = environment };
        }

        if (fields.Count > 0)
            return Results.BadRequest(new { error = "fields", fields });

        // Schema names from the server are keyed without regard to case, so a company the user
        // typed as "sbodemo" still matches a server schema "SBODEMO".
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (database is not null)
        {
            List<(string, string)> found;
            try
            {
                found = await CompanyDiscoveryService.ListCompaniesAsync(database, cancellationToken);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                return Results.BadRequest(new
                {
                    error = "database",
                    title = "Không đọc được máy chủ database",
                    text = CompanyDiscoveryService.UnreadableMessage(database) + ". Quay lại bước 1 để kiểm tra lại. Chưa lưu gì."
                });
            }
            foreach (var (schema, name) in found)
                names[schema] = name;

            // Every chosen company must still exist on the server. Only the first missing one is
            // named, and nothing has been saved yet at this point.
            var missing = companies.FirstOrDefault(c => !names.ContainsKey(c));
            if (missing is not null)
                return Results.BadRequest(new
                {
                    error = "database",
                    title = "Không còn công ty " + missing + " trên máy chủ database",
                    text = "Quay lại bước 2 để chọn lại. Chưa lưu gì."
                });

            // Dùng đúng cách viết tên database như máy chủ trả về.
            companies = companies
                .Select(c => names.Keys.First(k => string.Equals(k, c, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        // address is set whenever validation passed, because the URL is always checked. The
        // database host takes priority when a profile exists.
        var host = database?.Host ?? address!.Host;
        // The company used for sign-in is the requested Enter value when it matches a chosen
        // company without regard to case; otherwise it is the first company. companies cannot be
        // empty here because of the check above.
        var enter = companies.FirstOrDefault(c =>
            string.Equals(c, (request.Enter ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? companies[0];
        var tried = new ServiceLayerConfiguration
        {
            ConnectionMethod = "SERVICE_LAYER",
            Environment = environment,
            Host = host,
            SchemaName = enter,
            Url = url.TrimEnd('/') + "/",
            TrustServerCertificate = request.TrustServerCertificate
        };
        // As in SetupConnectionAsync, a failed sign-in returns before any configuration is
        // written.
        var login = await signIn.TryAsync(tried, userName, request.Password, cancellationToken);
        if (!login.Ok)
            return Results.BadRequest(new { error = login.Kind, title = login.Title, text = login.Text, detail = login.Detail });

        // dbId stays empty when no database profile was given, and each new connection stores that
        // empty value.
        var dbId = "";
        if (database is not null)
        {
            // An existing profile counts as the same server when host and connection name match
            // without regard to case and its Name is empty.
            bool SameServer(DbConfiguration d) =>
                string.Equals(d.Host, database.Host, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(d.Environment, environment, StringComparison.OrdinalIgnoreCase) &&
                d.Name.Length == 0;

            var databases = configurations.GetDatabases(true);
            // A matching profile is replaced but keeps its existing Id; otherwise the new profile
            // is appended. The Id is then read back from the saved list, and First throws if no
            // entry matches.
            var existing = databases.FindIndex(SameServer);
            if (existing >= 0)
                databases[existing] = database with { Id = databases[existing].Id };
            else
                databases.Add(database);
            configurations.SaveDatabases(databases);
            dbId = configurations.GetDatabases(false).First(SameServer).Id;
        }

        var connections = configurations.GetServiceLayers(true);
        // One connection per company is copied from tried with an empty Id. DbServerType is 9 when
        // the database type is "HANA" and 15 for any other type or when no database was given.
        connections.AddRange(companies.Select(schema => tried with
        {
            Id = "",
            SchemaName = schema,
            DbConfigurationId = dbId,
            DiApi = new DiApiConfiguration
            {
                LoginMode = "SAP_CLIENT",
                DbServerType = database?.DbType == "HANA" ? 9 : 15
            }
        }));
        configurations.SaveServiceLayers(connections);
        // Discovered names are saved only for the chosen companies. The line after that then
        // overwrites the signed-in company's name with the one the login returned.
        foreach (var (schema, name) in names)
            if (companies.Contains(schema))
                configurations.SaveCompanyName(host, schema, name);
        configurations.SaveCompanyName(host, enter, login.CompanyName);

        // The saved connection is looked up by method, host, company database and connection name;
        // if several match, First takes the earliest.
        var saved = configurations.GetServiceLayers(false).First(c =>
            c.ConnectionMethod == "SERVICE_LAYER" &&
            string.Equals(c.Host, host, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(c.SchemaName, enter, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(c.Environment, environment, StringComparison.OrdinalIgnoreCase));
        // Company names are keyed by the lowercased (host, schema) pair, so the lookup lowercases
        // both parts, and it falls back to "" when no name is stored.
        var companyName = configurations.GetCompanyNames()
            .GetValueOrDefault((host.ToLowerInvariant(), enter.ToLowerInvariant())) ?? "";

        sessions.Remove(httpContext.User.FindFirst("sapaddons.session")?.Value);
        var session = sessions.Create(userName, request.Password, new SapLoginCompany(
            saved.Id,
            saved.Environment,
            saved.Host,
            saved.SchemaName,
            companyName,
            "SERVICE_LAYER"));
        licence.NoteCompany(saved.Host, saved.SchemaName);
        if (licence.Team)
            await SapAdmin.ReadSuperuserAsync(session, reads, cancellationToken);
        await AppAuth.SignInAsync(httpContext, session,
            launcher is not null && AppAuth.FromWindow(httpContext.User));
        return Results.Ok(AppAuth.SignedIn(session, licence,
            SapAdmin.View(httpContext, licence, launcher is not null, session),
            false));
    }

    /// <summary>
    /// Returns null when first setup may proceed. It returns 403 for a request from another
    /// machine, and 409 with error "done" once SignInConnections reports at least one connection.
    /// </summary>
    private static IResult? SetupBlocked(HttpContext httpContext, DbConfigurationService configurations)
    {
        if (!AppAuth.OnThisMachine(httpContext, launcher is not null))
            return Results.Json(new { error = "Thiết lập chỉ làm được trên chính máy chạy Verimport." }, statusCode: 403);
        if (AppAuth.SignInConnections(configurations, false).Count > 0)
            return Results.Json(new
            {
                error = "done",
                message = "Verimport đã được thiết lập. Thêm công ty hoặc máy chủ database ở Setting."
            }, statusCode: 409);
        return null;
    }

    /// <summary>
    /// Removes the server-side session first. When launcher is set and the user came from the
    /// window, it calls SignInWindowAsync instead of signing out of the cookie scheme.
    /// </summary>
    private static async Task<IResult> SignOutAsync(HttpContext httpContext, SapSessions sessions)
    {
        sessions.Remove(httpContext.User.FindFirst("sapaddons.session")?.Value);
        if (launcher is not null && AppAuth.FromWindow(httpContext.User))
            await AppAuth.SignInWindowAsync(httpContext);
        else
            await httpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        return Results.Ok();
    }

    [Authorize("setting")]
    private static async Task<IResult> TestServerAsync(
        ServerSetting.TestRequest request,
        HttpContext httpContext,
        LicenseService licence,
        SapSignInService signIn,
        CancellationToken ct)
    {
        // A request that ServerSetting.Allowed rejects gets 404 rather than 403.
        if (!ServerSetting.Allowed(httpContext, licence, launcher is not null))
            return Results.NotFound();
        return await ServerSetting.TestAsync(request, signIn, ct);
    }

    [Authorize("setting")]
    private static async Task<IResult> ReadCheckAsync(
        ServerSetting.ReadCheckRequest request,
        HttpContext httpContext,
        LicenseService licence,
        DbConfigurationService configurations,
        SapSignInService signIn,
        SapSessions sessions,
        SapReadService reads,
        CancellationToken ct)
    {
        if (!ServerSetting.Allowed(httpContext, licence, launcher is not null))
            return Results.NotFound();
        return await ServerSetting.ReadCheckAsync(request, configurations, signIn, sessions, reads, ct);
    }

    /// <summary>Khi máy chủ đang dừng: từ chối mọi lệnh ghi vào /api (trừ lệnh dừng) với 503.</summary>
    private static async Task RejectWritesWhileStoppingAsync(
        CancellationToken stopping,
        HttpContext context,
        Func<Task> next)
    {
        // Four conditions must all hold to reject a request: the stopping token is cancelled, the
        // path is under /api, the method is not GET, and the path does not end with "/stop". For
        // example, during shutdown "POST /api/x/stop" still passes, while "POST /api/import" gets
        // 503; HEAD is not GET, so it is rejected too.
        if (stopping.IsCancellationRequested &&
            context.Request.Path.StartsWithSegments("/api") &&
            !HttpMethods.IsGet(context.Request.Method) &&
            !(context.Request.Path.Value ?? "").EndsWith("/stop", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.StatusCode = 503;
            await context.Response.WriteAsJsonAsync(new
            {
                error = "Verimport đang dừng trên máy chủ (nâng cấp hoặc khởi động lại), chưa gửi gì vào SAP. Thử lại sau ít phút."
            });
            // Returning without calling next ends the pipeline here, so no later handler sees the
            // rejected request.
            return;
        }
        await next();
    }
}
