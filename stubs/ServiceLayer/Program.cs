// Stand-in for the Service Layer (the ERP's OData service under /b1s/v1/) and for the licence and update server
// (/license/api/v1/, and /api/v1/ at the root), for running the back end where neither exists. Service Layer: POST Login / Logout
// with the B1SESSION cookie, GET $metadata, entity sets with $select / $filter / $orderby / $top / $skip,
// paging by odata.nextLink (20 rows, or Prefer: odata.maxpagesize), /$count, GET / PATCH / DELETE by key,
// POST creates, and the actions the back end posts; each company is held in memory from Data/seed.json.
// Licence server: it holds no licence codes, activations or releases, so activate, check, deactivate,
// hello, update/check and update/download answer a refusal ({error, message}); health answers "ok".
// Start: dotnet run --project stubs/ServiceLayer -- --urls http://127.0.0.1:50000
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ServiceLayerStandIn;

/// <summary>An answer in the service's error shape.</summary>
public sealed class SlException(int status, int code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public int Code { get; } = code;
}

public static class Fail
{
    public static SlException Bad(string message) => new(400, -1000, message);
    public static SlException Invalid(string message) => new(400, -10, message);
    public static SlException NotFound(string message) => new(404, -2028, message);
    public static SlException NoResource(string name) => new(404, -1, $"Unrecognized resource path: {name}.");
}

sealed class Session(string id, Company company, string user)
{
    public string Id { get; } = id;
    public Company Company { get; } = company;
    public string User { get; } = user;
    public DateTime LastUse { get; set; } = DateTime.UtcNow;
}

sealed record Reply(int Status, string? Text = null, string Type = "application/json", string? Location = null);

public static partial class Program
{
    const int SessionMinutes = 30;
    const int PageSize = 20;
    static readonly ConcurrentDictionary<string, Session> Sessions = new();
    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:50000");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var data = builder.Configuration["Data"] ?? Path.Combine(AppContext.BaseDirectory, "Data");
        var schema = new Schema(Path.Combine(data, "metadata.xml"));
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "seed.json")))!.AsObject();
        var companies = seed["companies"]!.AsObject()
            .ToDictionary(c => c.Key, c => new Company(c.Key, c.Value!.AsObject(), schema), StringComparer.OrdinalIgnoreCase);
        var app = builder.Build();
        var log = app.Logger;
        app.Map("/b1s/v1/{**path}", async http =>
        {
            await ServiceLayer(http, schema, companies);
            log.LogInformation("{Method} {Path}{Query} -> {Status}", http.Request.Method, http.Request.Path, http.Request.QueryString, http.Response.StatusCode);
        });
        app.MapGet("/license/api/v1/health", () => Results.Text("ok", "text/plain"));
        app.MapPost("/license/api/v1/{**operation}", async (HttpContext http, string operation) =>
        {
            var result = await LicenceAsync(http, operation);
            log.LogInformation("POST /license/api/v1/{Operation} refused", operation);
            return result;
        });
        // An address the user sets for the licence server is a server root (no path): the same answers stand at /api/v1/.
        app.MapGet("/api/v1/health", () => Results.Text("ok", "text/plain"));
        app.MapPost("/api/v1/{**operation}", (HttpContext http, string operation) => LicenceAsync(http, operation));
        foreach (var company in companies.Values)
            log.LogInformation("Company {Company}: users {Users}", company.Name, string.Join(", ", company.Logins.Keys));
        app.Run();
    }

    static async Task ServiceLayer(HttpContext http, Schema schema, Dictionary<string, Company> companies)
    {
        var request = http.Request;
        var path = request.Path.Value!["/b1s/v1/".Length..];
        var baseUrl = $"{request.Scheme}://{request.Host}/b1s/v1/";
        var text = await new StreamReader(request.Body).ReadToEndAsync();
        Reply reply;
        try
        {
            if (path == "Login")
            {
                reply = request.Method == "POST" ? Login(http, companies, Body(text), baseUrl) : new Reply(405);
            }
            else
            {
                var session = Current(request) ?? throw new SlException(401, 301, "Invalid session.");
                if (path == "Logout")
                {
                    Sessions.TryRemove(session.Id, out _);
                    reply = new Reply(204);
                }
                else
                {
                    var company = session.Company;
                    lock (company.Gate) reply = Handle(schema, session, request.Method, path, request.QueryString.Value ?? "", text, request.Headers["Prefer"].ToString(), baseUrl);
                }
            }
        }
        catch (SlException e)
        {
            reply = Error(e.Status, e.Code, e.Message);
        }
        catch (JsonException e)
        {
            reply = Error(400, -1000, "The body is not valid JSON: " + e.Message);
        }
        http.Response.StatusCode = reply.Status;
        if (reply.Location != null) http.Response.Headers.Location = reply.Location;
        if (reply.Text != null)
        {
            http.Response.ContentType = reply.Type + "; charset=utf-8";
            await http.Response.WriteAsync(reply.Text);
        }
    }

    static Reply Error(int status, int code, string message) => new(status, new JsonObject
    {
        ["error"] = new JsonObject { ["code"] = code, ["message"] = new JsonObject { ["lang"] = "en-us", ["value"] = message } },
    }.ToJsonString(Json));

    static JsonObject Body(string text) =>
        text.Trim().Length == 0 ? throw Fail.Bad("The request has no body.") : JsonNode.Parse(text) as JsonObject ?? throw Fail.Bad("The body is not a JSON object.");

    static Reply Login(HttpContext http, Dictionary<string, Company> companies, JsonObject body, string baseUrl)
    {
        var database = J.Str(body["CompanyDB"]);
        var user = J.Str(body["UserName"]);
        if (database is null || !companies.TryGetValue(database, out var company))
            return Error(401, -304, $"Login failed: company database '{database}' does not exist on this server.");
        if (user is null || !company.Logins.TryGetValue(user, out var password) || password != J.Str(body["Password"]))
            return Error(401, -304, $"Login failed: wrong user name or password for company '{company.Name}'.");
        foreach (var stale in Sessions.Values.Where(s => DateTime.UtcNow - s.LastUse > TimeSpan.FromMinutes(SessionMinutes))) Sessions.TryRemove(stale.Id, out _);
        var session = new Session(Guid.NewGuid().ToString(), company, user);
        Sessions[session.Id] = session;
        http.Response.Headers.Append("Set-Cookie", $"B1SESSION={session.Id}; path=/b1s/v1; HttpOnly");
        // The Version in this login answer is a fixed value, where the real Service Layer reports
        // the version of the server it runs on. SessionTimeout is always the 30 minutes set here,
        // where the real service reports the timeout configured for that server.
        return new Reply(200, new JsonObject
        {
            ["odata.metadata"] = baseUrl + "$metadata#B1Sessions/@Element",
            ["SessionId"] = session.Id,
            ["Version"] = "1000000",
            ["SessionTimeout"] = SessionMinutes,
        }.ToJsonString(Json));
    }

    /// <summary>The live session named by a B1SESSION cookie; using it keeps it alive.</summary>
    static Session? Current(HttpRequest request)
    {
        foreach (var header in request.Headers.Cookie)
            foreach (var part in (header ?? "").Split(';', ','))
            {
                var pair = part.Trim().Split('=', 2);
                if (pair.Length != 2 || pair[0] != "B1SESSION" || !Sessions.TryGetValue(pair[1], out var session)) continue;
                if (DateTime.UtcNow - session.LastUse > TimeSpan.FromMinutes(SessionMinutes))
                {
                    Sessions.TryRemove(session.Id, out _);
                    continue;
                }
                session.LastUse = DateTime.UtcNow;
                return session;
            }
        return null;
    }

    [GeneratedRegex(@"^(?<set>[A-Za-z_][A-Za-z0-9_]*)(\((?<key>.*)\))?(/(?<tail>.+))?$", RegexOptions.Singleline)]
    private static partial Regex Resource();

    static Reply Handle(Schema schema, Session session, string method, string path, string query, string text, string prefer, string baseUrl)
    {
        var company = session.Company;
        string Write(JsonObject o) => o.ToJsonString(Json);
        if (path == "$metadata")
            return method == "GET" ? new Reply(200, schema.Xml(company.View), "application/xml") : new Reply(405);
        if (schema.Actions.Contains(path))
        {
            if (method != "POST") return new Reply(405);
            switch (path)
            {
                case "CompanyService_GetAdminInfo":
                    var info = new JsonObject { ["odata.metadata"] = baseUrl + "$metadata#SAPB1.AdminInfo" };
                    foreach (var (name, value) in company.AdminInfo()) info[name] = value?.DeepClone();
                    return new Reply(200, Write(info));
                case "SBOBobService_GetCurrencyRate":
                    return new Reply(200, company.CurrencyRate(Body(text)).ToString(CultureInfo.InvariantCulture));
                case "JournalVouchersService_Add":
                    company.AddVouchers(Body(text));
                    return new Reply(204);
            }
        }
        var match = Resource().Match(path);
        if (!match.Success) throw Fail.NoResource(path);
        var setName = match.Groups["set"].Value;
        var set = company.Set(setName);
        var key = match.Groups["key"].Success ? match.Groups["key"].Value : null;
        var tail = match.Groups["tail"].Success ? match.Groups["tail"].Value : null;
        if (key is null && tail == "$count" && method == "GET")
            return new Reply(200, QueryOptions.Parse(query, set.Type).Apply(company.Store(set.Store)).Count.ToString(CultureInfo.InvariantCulture), "text/plain");
        if (tail != null) throw Fail.NoResource(path);
        if (key is null)
        {
            switch (method)
            {
                case "GET":
                    var options = QueryOptions.Parse(query, set.Type);
                    var rows = options.Apply(company.Store(set.Store));
                    var window = rows.Skip(options.Skip).Take(options.Top ?? int.MaxValue).ToList();
                    var size = Regex.Match(prefer, @"odata\.maxpagesize=(\d+)") is { Success: true } m ? Math.Max(1, int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)) : PageSize;
                    var page = window.Take(size).ToList();
                    var result = new JsonObject { ["odata.metadata"] = baseUrl + "$metadata#" + set.Name };
                    if (options.InlineCount) result["odata.count"] = rows.Count.ToString(CultureInfo.InvariantCulture);
                    result["value"] = new JsonArray(page.Select(r => (JsonNode)Company.Shape(set.Type, r, options.Select)).ToArray());
                    if (window.Count > page.Count) result["odata.nextLink"] = options.NextLink(setName, page.Count);
                    return new Reply(200, Write(result));
                case "POST":
                    var created = Company.Shape(set.Type, company.Create(setName, Body(text), session.User));
                    var entity = new JsonObject { ["odata.metadata"] = baseUrl + "$metadata#" + set.Name + "/@Element" };
                    foreach (var (name, value) in created) entity[name] = value?.DeepClone();
                    return new Reply(201, Write(entity), Location: baseUrl + set.Name + "(" + Company.KeyText(set.Type, created) + ")");
                default:
                    return new Reply(405);
            }
        }
        switch (method)
        {
            case "GET":
                var options = QueryOptions.Parse(query, set.Type);
                var entity = new JsonObject { ["odata.metadata"] = baseUrl + "$metadata#" + set.Name + "/@Element" };
                foreach (var (name, value) in Company.Shape(set.Type, company.Find(set, key), options.Select)) entity[name] = value?.DeepClone();
                return new Reply(200, Write(entity));
            case "PATCH":
                company.Patch(setName, key, Body(text));
                return new Reply(204);
            case "DELETE":
                company.Delete(setName, key);
                return new Reply(204);
            default:
                return new Reply(405);
        }
    }

    /// <summary>The licence and update server's answers: this one knows no licence code, activation or release.</summary>
    static async Task<IResult> LicenceAsync(HttpContext http, string operation)
    {
        JsonObject? body = null;
        try { body = JsonNode.Parse(await new StreamReader(http.Request.Body).ReadToEndAsync()) as JsonObject; }
        catch (JsonException) { }
        bool Has(params string[] names) => body != null && names.All(n => !string.IsNullOrWhiteSpace(J.Str(body[n])));
        IResult Refuse(int status, string error, string message) => Results.Json(new { error, message }, statusCode: status);
        var badRequest = Refuse(400, "bad_request", "Yêu cầu thiếu trường bắt buộc hoặc không phải JSON.");
        var unknown = Refuse(401, "unknown_activation", "Máy chủ license không có lần kích hoạt này.");
        return operation switch
        {
            "activate" => Has("code", "machineKey", "installId")
                ? Refuse(404, "code_not_found", "Mã license này không có trên máy chủ license.") : badRequest,
            "check" or "deactivate" or "update/check" => Has("activationId", "activationSecret") ? unknown : badRequest,
            "update/download" => Has("activationId", "activationSecret", "version") ? unknown : badRequest,
            "hello" => Has("nonce")
                ? Refuse(404, "no_signing_key", "Máy chủ này không giữ khóa ký nên không chứng minh được là máy chủ license.") : badRequest,
            _ => Refuse(404, "not_found", $"Máy chủ license không có api/v1/{operation}."),
        };
    }
}
