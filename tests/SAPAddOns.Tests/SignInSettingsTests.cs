/*
 * Drives the app over HTTP to check sign-in, first-run setup, sign-out and the saved connection
 * settings, using the shared StandIns fixture. Each test builds its own App. The two helpers first
 * save a HANA profile, then build Service Layer connection rows that point back to it by id. The
 * sign-in test runs setup, lists the companies, tries a wrong password, then signs in and out, and
 * looks at server-side session state through SapSessions and at the cookie's ticket. The settings
 * tests save rows and read them back, then check the read-check and company-discovery answers
 * against that profile.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SAP_AddOns_WebApp.Models;
using SAP_AddOns_WebApp.Services;
using Xunit;

namespace SAPAddOns.Tests;

/// <summary>Jobs W1 (sign-in, first-run setup, sign-out) and W2 (connection settings) through the stand-ins.</summary>
[Collection("stand-ins")]
public class SignInSettingsTests(StandIns standIns)
{
    /// <summary>
    /// Written into every profile and connection these tests save, and sent with the read-check
    /// request, so all of them name the same environment.
    /// </summary>
    private const string Environment = "TEST";

    /// <summary>PUT /api/settings/db with the HANA profile of the company database stand-in; answers its Id.</summary>
    private static async Task<string> SaveProfileAsync(App app)
    {
        // The route takes and answers an array. Assert.Single at the return fails unless exactly
        // one saved row comes back. That row's server-assigned id is what connection rows later
        // point to through DbConfigurationId.
        var saved = await app.CallAsync("PUT", "/api/settings/db", new[] { new DbConfiguration
        {
            DbType = "HANA", Environment = Environment, Host = StandIns.DatabaseServer, UserName = StandIns.DatabaseUser, Password = StandIns.DatabasePassword,
        } });
        // Passing saved.Body as the message shows the server's answer whenever the status is not
        // 200.
        Assert.True(saved.Status == 200, saved.Body);
        return Assert.Single(saved.Json.EnumerateArray()).GetProperty("id").GetString()!;
    }

    /// <summary>
    /// One Service Layer connection for one company schema, tied to the saved profile and carrying
    /// SAP credentials. The trailing slash trimmed here is expected back on read.
    /// </summary>
    private ServiceLayerConfiguration Connection(string company, string profileId) => new()
    {
        Environment = Environment, Host = StandIns.DatabaseServer, SchemaName = company, DbConfigurationId = profileId,
        Url = standIns.ServiceLayerUrl.TrimEnd('/'), UserName = StandIns.SapUser, Password = StandIns.SapPassword,
    };

    [Fact]
    public async Task W1_FirstRunSetup_ThenSignIn_WrongPasswordRefusedWithSapsMessage_AndSignOutEndsTheSession()
    {
        using var app = new App(standIns);
        await app.SetupAsync(standIns.ServiceLayerUrl.TrimEnd('/'), Environment);
        // One connection per company, the URL normalised and no SAP user or password kept in the settings file.
        Assert.All(app.Services.GetRequiredService<DbConfigurationService>().GetServiceLayers(true),
            c => Assert.Equal((standIns.ServiceLayerUrl, "", ""), (c.Url, c.UserName, c.Password)));
        // Companies come back with Company first, so companies[1] is OtherCompany, and its id is
        // the connection used by the sign-ins below.
        var companies = (await app.CallAsync("GET", "/api/auth/companies")).Json.EnumerateArray().ToList();
        Assert.Equal([StandIns.Company, StandIns.OtherCompany], companies.Select(c => c.GetProperty("company").GetString()));
        var us = companies[1].GetProperty("id").GetString()!;

        // A wrong password must be answered with 401 and code "login", with the message SAP itself
        // returned passed on in detail.
        var wrong = await app.CallAsync("POST", "/api/auth/login", new SapSignInRequest(us, StandIns.SapUser, "wrong"));
        Assert.Equal(401, wrong.Status);
        Assert.Equal("login", wrong.Json.GetProperty("code").GetString());
        Assert.Contains("wrong user name or password", wrong.Json.GetProperty("detail").GetString());

        var cookie = await app.SignInAsync(us);
        var me = (await app.CallAsync("GET", "/api/auth/me", cookie: cookie)).Json;
        Assert.True(me.GetProperty("authenticated").GetBoolean());
        Assert.Equal("Demo Trading Inc.", me.GetProperty("company").GetString());
        // The server keeps the SAP login; the cookie's ticket holds the session id, never the password.
        var slot = me.GetProperty("sessionSlot").GetString()!;
        var sessions = app.Services.GetRequiredService<SapSessions>();
        Assert.Equal((StandIns.OtherCompany, StandIns.SapPassword), (sessions.Get(slot)!.Company.SchemaName, sessions.Get(slot)!.Password()));
        // The cookie string is name=value. Splitting on the first '=' only keeps any '=' inside
        // the protected value. The Cookies scheme's TicketDataFormat then turns that value back
        // into the ticket so its claims can be read.
        var ticket = app.Services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>().Get("Cookies").TicketDataFormat.Unprotect(cookie.Split('=', 2)[1])!;
        Assert.Equal(slot, ticket.Principal.FindFirst(SapSessions.ClaimSession)?.Value);
        Assert.DoesNotContain(ticket.Principal.Claims, c => c.Value == StandIns.SapPassword);

        // Logging out must drop the session slot on the server; after that, the same cookie reads
        // as not signed in.
        Assert.Equal(200, (await app.CallAsync("POST", "/api/auth/logout", cookie: cookie)).Status);
        Assert.Null(sessions.Get(slot));
        Assert.False((await app.CallAsync("GET", "/api/auth/me", cookie: cookie)).Json.GetProperty("authenticated").GetBoolean());
    }

    [Fact]
    public async Task W2_TwoServiceLayerConnections_SavedAndReadBack_DiApiRowRefused_AndReadCheckNamesTheSources()
    {
        using var app = new App(standIns);
        var profile = await SaveProfileAsync(app);
        var saved = await app.CallAsync("PUT", "/api/settings/service-layer", new[] { Connection(StandIns.Company, profile), Connection(StandIns.OtherCompany, profile) });
        Assert.True(saved.Status == 200, saved.Body);
        var diApi = Connection("SBODEMODI", profile) with { ConnectionMethod = "DI_API", DiApi = new DiApiConfiguration { LoginMode = "USER" } };
        // The whole save is refused because of the DI_API row. The read-back below still finds
        // only the two earlier rows, so a refused save leaves the stored ones in place.
        var refused = await app.CallAsync("PUT", "/api/settings/service-layer", new[] { Connection(StandIns.Company, profile), Connection(StandIns.OtherCompany, profile), diApi });
        Assert.Equal(400, refused.Status);
        Assert.StartsWith("DI API chỉ dùng SAP Business One đang mở", refused.Json.GetProperty("error").GetString());

        var rows = (await app.CallAsync("GET", "/api/settings/service-layer")).Json.EnumerateArray().ToList();
        Assert.Equal([StandIns.Company, StandIns.OtherCompany], rows.Select(r => r.GetProperty("schemaName").GetString()));
        // Connection supplied SAP credentials, yet each row reads back with an empty user name and
        // hasPassword false.
        Assert.All(rows, r => Assert.Equal((standIns.ServiceLayerUrl, profile, "", false),
            (r.GetProperty("url").GetString(), r.GetProperty("dbConfigurationId").GetString(), r.GetProperty("userName").GetString(), r.GetProperty("hasPassword").GetBoolean())));

        // Signed in to one of them, the read-check tries each read source of that company.
        var cookie = await app.SignInAsync(rows[0].GetProperty("id").GetString()!);
        var check = await app.CallAsync("POST", "/api/settings/sap/read-check",
            new UdfSapTargetRow { Environment = Environment, HOST = StandIns.DatabaseServer, Name = StandIns.Company }, cookie);
        Assert.Equal(["Kết nối DB:ok", "Service Layer:ok", "DI API:skipped"],
            check.Json.GetProperty("sources").EnumerateArray().Select(s => s.GetProperty("source").GetString() + ":" + s.GetProperty("status").GetString()));
        Assert.Equal("Kết nối DB", check.Json.GetProperty("preferred").GetString());
    }

    [Fact]
    public async Task W2_SavedProfileTestsWithItsStoredPassword_AndDiscoveryListsTheSeededCompanies()
    {
        using var app = new App(standIns);
        var profile = await SaveProfileAsync(app);
        // No password is sent. The request names the saved profile by Id, so success shows that
        // the password stored with that profile was used.
        var test = await app.CallAsync("POST", "/api/settings/db/test", new DbConfiguration
        {
            Id = profile, DbType = "HANA", Host = StandIns.DatabaseServer, UserName = StandIns.DatabaseUser,
        });
        Assert.True(test.Json.GetProperty("success").GetBoolean(), test.Body);

        var found = await app.CallAsync("POST", "/api/settings/service-layer/discover", new CompanyDiscoveryRequest(profile));
        Assert.Empty(found.Json.GetProperty("errors").EnumerateArray());
        var companies = found.Json.GetProperty("companies").EnumerateArray().ToList();
        // Discovery lists OtherCompany before Company, the reverse of the order in the sign-in
        // company list.
        Assert.Equal([StandIns.OtherCompany, StandIns.Company], companies.Select(c => c.GetProperty("schemaName").GetString()));
        Assert.All(companies, c => Assert.Equal(profile, c.GetProperty("dbConfigurationId").GetString()));
        // Company names are keyed by server and lowercased schema name.
        Assert.Equal("Demo Trading Inc.", app.Services.GetRequiredService<DbConfigurationService>().GetCompanyNames()[(StandIns.DatabaseServer, StandIns.OtherCompany.ToLowerInvariant())]);
    }
}
