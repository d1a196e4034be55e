using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Template;
using Microsoft.Extensions.DependencyInjection;
using SAP_AddOns_WebApp.Services;
using Xunit;

namespace SAPAddOns.Tests;

/// <summary>The stand-ins the jobs reach: the Service Layer / licence server program (started here) and the
/// company database on PostgreSQL (started by .ci/run with stubs/db/start.sh).</summary>
public sealed class StandIns : IAsyncLifetime
{
    public static readonly string Root = FindRoot();
    public const string Company = "SBODEMOVN";
    public const string OtherCompany = "SBODEMOUS";
    public const string SapUser = "manager";
    public const string SapPassword = "1234";
    public const string DatabaseServer = "127.0.0.1:5432";
    public const string DatabaseUser = "postgres";
    public const string DatabasePassword = "postgres";

    private Process? _serviceLayer;
    public int Port { get; } = FreePort();
    public string ServiceLayerUrl => $"http://127.0.0.1:{Port}/b1s/v1/";
    public string LicenseUrl => $"http://127.0.0.1:{Port}/license/";

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "SAPAddOns.slnx"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("SAPAddOns.slnx not found above the test folder.");
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task InitializeAsync()
    {
        var dll = Path.Combine(Root, "stubs", "ServiceLayer", "bin", "Debug", "net10.0", "ServiceLayer.dll");
        _serviceLayer = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:{Port}")
        {
            WorkingDirectory = Path.GetDirectoryName(dll)!, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        _serviceLayer.OutputDataReceived += (_, _) => { };
        _serviceLayer.ErrorDataReceived += (_, _) => { };
        _serviceLayer.BeginOutputReadLine();
        _serviceLayer.BeginErrorReadLine();
        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try { if ((await http.GetAsync(LicenseUrl + "api/v1/health")).IsSuccessStatusCode) return; }
            catch (HttpRequestException) { }
            await Task.Delay(200);
        }
        throw new InvalidOperationException("The Service Layer stand-in did not start.");
    }

    /// <summary>Reads one entity from the Service Layer stand-in (the demo company), as a job left it.</summary>
    public async Task<JsonElement> ReadServiceLayerAsync(string path)
    {
        using var http = new HttpClient { BaseAddress = new Uri(ServiceLayerUrl) };
        var login = new StringContent(JsonSerializer.Serialize(new { CompanyDB = Company, UserName = SapUser, Password = SapPassword }), Encoding.UTF8, "application/json");
        (await http.PostAsync("Login", login)).EnsureSuccessStatusCode();
        var answer = await http.GetAsync(path);
        Assert.True(answer.IsSuccessStatusCode, path);
        return JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement;
    }

    public Task DisposeAsync()
    {
        try { _serviceLayer?.Kill(true); } catch (InvalidOperationException) { }
        return Task.CompletedTask;
    }
}

[CollectionDefinition("stand-ins")]
public sealed class StandInsCollection : ICollectionFixture<StandIns>;

/// <summary>The app that Program builds, over a new data folder, pointed at the stand-ins.</summary>
public sealed class App : WebApplicationFactory<Program>
{
    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("sapaddons-").FullName;
    private readonly Dictionary<string, string?> _settings;

    public App(StandIns standIns, params (string Key, string Value)[] settings)
    {
        _settings = new() { ["Settings:DataDirectory"] = DataDirectory, ["License:ServerUrl"] = standIns.LicenseUrl };
        foreach (var (key, value) in settings) _settings[key] = value;
    }

    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        foreach (var (key, value) in _settings) builder.UseSetting(key, value);
        // The test server's requests carry no peer address; here they come from this machine, as a
        // browser on the same machine does.
        builder.ConfigureServices(services => services.AddSingleton<Microsoft.AspNetCore.Hosting.IStartupFilter, FromThisMachine>());
    }

    private sealed class FromThisMachine : Microsoft.AspNetCore.Hosting.IStartupFilter
    {
        public Action<Microsoft.AspNetCore.Builder.IApplicationBuilder> Configure(Action<Microsoft.AspNetCore.Builder.IApplicationBuilder> next) => app =>
        {
            app.Use(nextMiddleware => context => { context.Connection.RemoteIpAddress ??= IPAddress.Loopback; return nextMiddleware(context); });
            next(app);
        };
    }

    public sealed record Answer(int Status, string Body, IHeaderDictionary Headers, byte[] Bytes)
    {
        public JsonElement Json => JsonDocument.Parse(Body).RootElement;
        public XLWorkbook Workbook => Workbooks.Open(Bytes);
    }

    /// <summary>
    /// Calls a route's own handler (its endpoint's RequestDelegate) from this machine, behind the
    /// licence gate: the middleware that guards it is not run, the signed-in user (the cookie of an
    /// earlier answer) is read by the app's own cookie scheme and session store.
    /// </summary>
    public async Task<Answer> CallAsync(string method, string pathAndQuery, object? body = null, string? cookie = null)
    {
        using var scope = Services.CreateScope();
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        var split = pathAndQuery.Split('?', 2);
        context.Request.Method = method;
        context.Request.Path = split[0];
        if (split.Length > 1) context.Request.QueryString = new QueryString("?" + split[1]);
        context.Request.Host = new HostString("localhost");
        context.Request.Scheme = "http";
        context.Connection.RemoteIpAddress = IPAddress.Loopback;
        if (body is not null)
        {
            HttpContent content = body as HttpContent ?? new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            context.Request.ContentType = content.Headers.ContentType!.ToString();
            var bytes = await content.ReadAsByteArrayAsync();
            context.Request.Body = new MemoryStream(bytes);
            context.Request.ContentLength = bytes.Length;
            context.Features.Set<Microsoft.AspNetCore.Http.Features.IHttpRequestBodyDetectionFeature>(new WithBody());
        }
        if (cookie is not null)
        {
            context.Request.Headers.Cookie = cookie;
            var auth = await context.AuthenticateAsync("Cookies");
            if (auth.Succeeded) context.User = auth.Principal!;
        }
        var response = new MemoryStream();
        context.Response.Body = response;

        var endpoint = Match(scope.ServiceProvider, context) ?? throw new InvalidOperationException($"No route for {method} {pathAndQuery}");
        await Program.AttachSapSession(context, () => endpoint.RequestDelegate!(context));
        return new Answer(context.Response.StatusCode, Encoding.UTF8.GetString(response.ToArray()), context.Response.Headers, response.ToArray());
    }

    private sealed class WithBody : Microsoft.AspNetCore.Http.Features.IHttpRequestBodyDetectionFeature
    {
        public bool CanHaveBody => true;
    }

    private static RouteEndpoint? Match(IServiceProvider services, HttpContext context)
    {
        var candidates = services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .Where(e => e.Metadata.GetMetadata<Microsoft.AspNetCore.Routing.HttpMethodMetadata>()?.HttpMethods
                .Contains(context.Request.Method, StringComparer.OrdinalIgnoreCase) == true)
            .OrderBy(e => e.RoutePattern.Parameters.Any(p => p.IsCatchAll)).ThenBy(e => e.RoutePattern.Parameters.Count);
        foreach (var endpoint in candidates)
        {
            var values = new RouteValueDictionary();
            var matcher = new TemplateMatcher(TemplateParser.Parse(endpoint.RoutePattern.RawText!.TrimStart('/')), new RouteValueDictionary());
            if (!matcher.TryMatch(context.Request.Path, values)) continue;
            context.Request.RouteValues = values;
            return endpoint;
        }
        return null;
    }

    /// <summary>The cookie an answer set (name=value), for the next call.</summary>
    public static string? CookieOf(Answer answer) =>
        answer.Headers.SetCookie.Select(c => c?.Split(';')[0]).FirstOrDefault(c => c is not null && !c.EndsWith('='));

    /// <summary>
    /// First-run setup through the W1 routes: the HANA profile of the company database (none when <paramref name="database"/>
    /// is false), one Service Layer connection per company at <paramref name="serviceLayerUrl"/>, the demo company entered.
    /// Answers the setup route's answer (its cookie is signed in to the demo company).
    /// </summary>
    public async Task<Answer> SetupAsync(string serviceLayerUrl, string environment = "DEV", bool database = true)
    {
        var profile = database ? new SetupDatabaseRequest("HANA", StandIns.DatabaseServer, StandIns.DatabaseUser, StandIns.DatabasePassword, false) : null;
        if (profile is not null)
        {
            var found = await CallAsync("POST", "/api/auth/setup/database", profile);
            Assert.True(found.Json.GetProperty("ok").GetBoolean(), found.Body);
        }
        var setup = await CallAsync("POST", "/api/auth/setup/server", new SetupServerRequest(profile!, [StandIns.Company, StandIns.OtherCompany],
            serviceLayerUrl, false, environment, StandIns.Company, StandIns.SapUser, StandIns.SapPassword));
        Assert.True(setup.Status == 200, setup.Body);
        return setup;
    }

    /// <summary>POST /api/auth/login to a saved connection as the stand-in's SAP user; answers the signed-in cookie.</summary>
    public async Task<string> SignInAsync(string connectionId, string? cookie = null)
    {
        var login = await CallAsync("POST", "/api/auth/login", new SapSignInRequest(connectionId, StandIns.SapUser, StandIns.SapPassword), cookie);
        Assert.True(login.Status == 200, login.Body);
        return CookieOf(login)!;
    }

    /// <summary>Reads a job's (or a check's) state until its status is none of <paramref name="running"/> (RUNNING when
    /// none is named); answers that state.</summary>
    public async Task<JsonElement> WaitAsync(string path, string? cookie, params string[] running)
    {
        if (running.Length == 0) running = ["RUNNING"];
        for (var i = 0; i < 300; i++)
        {
            var answer = await CallAsync("GET", path, null, cookie);
            Assert.True(answer.Status == 200, answer.Body);
            if (!running.Contains(answer.Json.GetProperty("status").GetString())) return answer.Json;
            await Task.Delay(100);
        }
        throw new TimeoutException(path);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(DataDirectory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>The app Program builds in launcher mode, with the launcher's key written first (as the launcher does).</summary>
public sealed class Launched
{
    public readonly App App;
    public readonly HttpClient Client;
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public Launched(StandIns standIns, params (string Key, string Value)[] settings)
    {
        App = new App(standIns, [("Launcher:Enabled", "true"), .. settings]);
        File.WriteAllText(Path.Combine(App.DataDirectory, LauncherMode.KeyFile), Convert.ToBase64String(_key));
        Client = App.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = false });
    }

    /// <summary>The launcher's signature: HMAC-SHA256 of "purpose|time|nonce", Base64url without padding (WebAppHost.Sign).</summary>
    public (string T, string N, string S) Sign(string purpose)
    {
        var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        var n = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var s = Convert.ToBase64String(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes($"{purpose}|{t}|{n}")))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return (t, n, s);
    }

    public string Link() { var (t, n, s) = Sign("open"); return $"/mo?t={t}&n={n}&s={s}"; }

    public Task<HttpResponseMessage> StopAsync()
    {
        var (t, n, s) = Sign("control");
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/launcher/stop");
        request.Headers.Add("X-Launcher-Auth", $"{t}.{n}.{s}");
        return Client.SendAsync(request);
    }
}

/// <summary>Workbooks as the routes take and give them: bytes in and out, fields named in row 1, uploaded as a form.</summary>
public static class Workbooks
{
    public static XLWorkbook Open(byte[] bytes) => new(new MemoryStream(bytes));

    public static byte[] Save(XLWorkbook book)
    {
        var stream = new MemoryStream(); // ClosedXML reads the last saved stream again on the next save: it stays open
        book.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>The column of the field named in row 1 (0 where the sheet has none).</summary>
    public static int Column(IXLWorksheet sheet, string field) =>
        sheet.Row(1).CellsUsed().FirstOrDefault(c => c.GetString() == field)?.Address.ColumnNumber ?? 0;

    /// <summary>A workbook posted as a form: the file, and the request as JSON in the part the route reads.</summary>
    public static MultipartFormDataContent Upload(byte[] workbook, string fileName, string part, object request)
    {
        var file = new ByteArrayContent(workbook);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        return new MultipartFormDataContent { { file, "file", fileName }, { new StringContent(JsonSerializer.Serialize(request)), part } };
    }
}
