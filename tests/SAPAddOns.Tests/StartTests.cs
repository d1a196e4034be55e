/*
 * Starts the app with no licence and no sign-in, and checks three answers: the licence view still
 * reports state none, a guarded udfsap route is refused, and the sign-in status route answers 200
 * as not authenticated.
 */
using System.Net;
using Xunit;

namespace SAPAddOns.Tests;

/// <summary>The back end that Program builds starts, and the licence view answers with no licence.</summary>
[Collection("stand-ins")]
public class StartTests(StandIns standIns)
{
    [Fact]
    public async Task LicenceView_WithNoLicence_AnswersNone_AndGuardedApiIsRefused()
    {
        using var app = new App(standIns);
        using var client = app.CreateClient();

        var view = await client.GetAsync("/api/license");
        Assert.Equal(HttpStatusCode.OK, view.StatusCode);
        Assert.Contains("\"state\":\"none\"", await view.Content.ReadAsStringAsync());

        // Only a non-success status is required here, not a particular code.
        var guarded = await client.GetAsync("/api/udfsap/companies");
        Assert.False(guarded.IsSuccessStatusCode);

        var me = await app.CallAsync("GET", "/api/auth/me");
        Assert.Equal(200, me.Status);
        Assert.False(me.Json.GetProperty("authenticated").GetBoolean());
    }
}
