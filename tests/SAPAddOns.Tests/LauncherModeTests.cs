/*
 * Runs the back end the way the launcher starts it, through Launched against the shared StandIns
 * fixture. Launched supplies the app, its client, the signed /mo link and the signed stop call.
 * The tests cover three things: the link opens a session only once, the stop is refused while a
 * SapWriteActivity scope is open, and licence activation is refused by a plain App but sent on to
 * the licence server under the launcher. Each test disposes the app it builds.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SAP_AddOns_WebApp.Services;
using SAP_AddOns_License;
using Xunit;

namespace SAPAddOns.Tests;

/// <summary>The back end started by the launcher (Launcher:Enabled, the launcher's shared key in the
/// data folder): the signed /mo link, the stop the launcher asks for, and the licence host it reports.</summary>
[Collection("stand-ins")]
public class LauncherModeTests(StandIns standIns)
{
    /// <summary>
    /// Returns only the "name=value" part of the first Set-Cookie header, dropping the attributes
    /// after the first ';', so it can be sent back by hand as a Cookie request header. Returns null
    /// when the answer set no cookie.
    /// </summary>
    private static string? Cookie(HttpResponseMessage answer) =>
        answer.Headers.TryGetValues("Set-Cookie", out var cookies) ? cookies.First().Split(';')[0] : null;

    [Fact]
    public async Task SignedLink_OpensASessionOnce_AndAReplayIsRefused()
    {
        var launched = new Launched(standIns);
        using var app = launched.App;
        var link = launched.Link();

        // First use of the link: the answer redirects to "/" and sets the session cookie. The
        // cookie is then sent to /api/auth/me, which must report a signed-in session that may use
        // the machine route.
        var opened = await launched.Client.GetAsync(link);
        Assert.Equal(HttpStatusCode.Redirect, opened.StatusCode);
        Assert.Equal("/", opened.Headers.Location?.OriginalString);
        var me = new HttpRequestMessage(HttpMethod.Get, "/api/auth/me");
        me.Headers.Add("Cookie", Cookie(opened) ?? throw new Xunit.Sdk.XunitException("/mo set no cookie"));
        var who = JsonDocument.Parse(await (await launched.Client.SendAsync(me)).Content.ReadAsStringAsync()).RootElement;
        Assert.True(who.GetProperty("authenticated").GetBoolean());
        Assert.True(who.GetProperty("routes").GetProperty("machine").GetBoolean());

        // The same link used a second time redirects to "/?mo=het-han" and sets no cookie, so one
        // link opens at most one session.
        var replay = await launched.Client.GetAsync(link);
        Assert.Equal("/?mo=het-han", replay.Headers.Location?.OriginalString);
        Assert.Null(Cookie(replay));
    }

    [Fact]
    public async Task Stop_IsRefusedWhileWritingToSap_AndAllowedOtherwise()
    {
        var launched = new Launched(standIns);
        using var app = launched.App;
        // Read before the stop: once the host stops, Program's run ends and its services are disposed.
        var stopping = app.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;

        // While this scope is open, SapWriteActivity counts a write as running. The stop must
        // answer 409, list the scope's label under "writing", and leave ApplicationStopping
        // untouched. Disposing the scope ends the write.
        using (SapWriteActivity.Begin("Import chứng từ · SBODEMOVN (test)"))
        {
            var refused = await launched.StopAsync();
            Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
            var body = JsonDocument.Parse(await refused.Content.ReadAsStringAsync()).RootElement;
            Assert.Contains("Import chứng từ · SBODEMOVN (test)", body.GetProperty("writing").EnumerateArray().Select(x => x.GetString()));
            Assert.False(stopping.IsCancellationRequested);
        }

        // A plain POST without the launcher's signature is refused with 401 even after the write
        // has ended. Only launched.StopAsync then gets 200 and starts the host's shutdown.
        var unsigned = await launched.Client.PostAsync("/api/launcher/stop", null);
        Assert.Equal(HttpStatusCode.Unauthorized, unsigned.StatusCode);
        var stopped = await launched.StopAsync();
        Assert.Equal(HttpStatusCode.OK, stopped.StatusCode);
        Assert.True(stopping.IsCancellationRequested);
    }

    [Fact]
    public async Task Activate_IsRefusedForThePlainStart_AndAskedOfTheLicenceServerUnderTheLauncher()
    {
        // The plain App (no launcher) refuses activation with 409 "wrong_host" before asking
        // anyone.
        using (var plain = new App(standIns))
        {
            var refused = await plain.CreateClient().PostAsJsonAsync("/api/license/activate", new { code = LicenseCode.Generate() });
            Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
            Assert.Equal("wrong_host", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        }

        var launched = new Launched(standIns);
        using var app = launched.App;
        var activate = new HttpRequestMessage(HttpMethod.Post, "/api/license/activate") { Content = JsonContent.Create(new { code = LicenseCode.Generate() }) };
        // The cookie from following the signed link lets the activation through. The answer
        // "code_not_found" for a freshly generated code shows the request was sent on to the
        // licence server instead of being refused by the host rule.
        activate.Headers.Add("Cookie", Cookie(await launched.Client.GetAsync(launched.Link())));
        var asked = await launched.Client.SendAsync(activate);
        Assert.Equal("code_not_found", (await asked.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }
}
