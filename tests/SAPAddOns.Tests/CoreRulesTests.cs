/*
 * Tests the settings store, the parameter binding of read queries and the licence gate, using
 * services registered as the program registers them. Each test instance gets its own temporary
 * folder. The first Service call builds one WebApplication over that folder, with data-protection
 * keys in a keys folder beside the settings file, and later calls in the same test reuse it.
 * Dispose tears the host down, clears the SQLite pools and deletes the folder, in that order. The
 * read-query tests need no host: they call the static SapReadQueries members directly, one of them
 * against an in-memory SQLite database.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SAP_AddOns_WebApp.Middleware;
using SAP_AddOns_WebApp.Models;
using SAP_AddOns_WebApp.Services;
using Xunit;

namespace SAPAddOns.Tests;

/// <summary>
/// The back-end rules the jobs rest on: the settings file, the parameter binding of SAP reads and the licence gate.
/// Services are built the way the program builds them, over a temporary data folder.
/// </summary>
public sealed class CoreRulesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets a fresh folder. It
    /// serves as both the content root and the data folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("core-rules-").FullName;
    /// <summary>
    /// Built lazily by Service and null until a test asks for a service, so tests that never do
    /// start no host.
    /// </summary>
    private WebApplication? _app;

    public void Dispose()
    {
        // Dispose cannot await, so the async disposal is waited on here; the host goes first so
        // its services let go of the database before the pools and folder are touched.
        _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        // Pooled SQLite connections keep settings.db open, and without clearing them the recursive
        // delete below can fail on that file.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    /// <summary>The program's registrations: data folder from Settings:DataDirectory, keys under it, settings and licence services.</summary>
    private T Service<T>() where T : notnull
    {
        // Only the first call in a test builds the host; later calls return services from the same
        // container, so a test's settings and licence services share one folder and key ring.
        if (_app is null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = _dir, EnvironmentName = "Production" });
            // Set before SettingsPath is read, so the settings file and the keys folder both
            // resolve inside _dir, which is where the password test reads settings.db.
            builder.Configuration["Settings:DataDirectory"] = _dir;
            var settingsPath = AppDataLocation.SettingsPath(builder.Configuration, builder.Environment);
            // The application name and this key folder define the key ring; LicenseService takes
            // its IDataProtectionProvider from the container, so it protects data with these same
            // keys.
            builder.Services.AddDataProtection().SetApplicationName("SAPAddOnsWebApp")
                .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(Path.GetDirectoryName(settingsPath)!, "keys")));
            builder.Services.AddSingleton(TimeProvider.System);
            // Registered through a factory because the constructor also takes the settings folder
            // and a boolean alongside the container services; the folder passed is the one holding
            // the settings file.
            builder.Services.AddSingleton<LicenseService>(sp => new LicenseService(sp.GetRequiredService<IConfiguration>(),
                sp.GetRequiredService<IHostEnvironment>(), Path.GetDirectoryName(settingsPath)!, false,
                sp.GetRequiredService<IDataProtectionProvider>(), sp.GetRequiredService<TimeProvider>(),
                sp.GetRequiredService<ILogger<LicenseService>>()));
            builder.Services.AddSingleton<DbConfigurationService>();
            _app = builder.Build();
        }

        // GetRequiredService throws if T is not registered, so only the types added above and
        // framework services can be requested.
        return _app.Services.GetRequiredService<T>();
    }

    /// <summary>
    /// A company row with fixed environment, host and schema; tests vary the URL here and change
    /// other members with a with-expression.
    /// </summary>
    private static ServiceLayerConfiguration Company(string url = "") => new()
    {
        Environment = "PRD", Host = "hana01", SchemaName = "SBO_DEMO", Url = url,
    };

    // ---- 1. Settings file ----

    [Fact]
    public void Settings_ServiceLayerUrl_IsNormalised_AndNoSapCredentialsAreKept()
    {
        var settings = Service<DbConfigurationService>();

        // The URL has surrounding spaces and a doubled trailing slash, and a user name and
        // password are supplied. The read-back shows the spaces trimmed, the slashes reduced to
        // one, and neither credential stored.
        settings.SaveServiceLayers([Company(" https://hana01:50000/b1s/v1// ") with { UserName = "manager", Password = "pw" }]);

        // Even with true, which for database profiles returns the stored password, the Service
        // Layer row has an empty user name and no password.
        var row = Assert.Single(settings.GetServiceLayers(true));
        Assert.Equal("https://hana01:50000/b1s/v1/", row.Url);
        Assert.Equal("", row.UserName);
        Assert.False(row.HasPassword);
        // A URL that carries user info before the host is refused with an ArgumentException whose
        // message begins with the validation text.
        var bad = Assert.Throws<ArgumentException>(() => settings.SaveServiceLayers([Company("https://u:p@hana01:50000/b1s/v1")]));
        Assert.StartsWith("URL Service Layer phải là HTTP/HTTPS hợp lệ", bad.Message);
    }

    [Fact]
    public void Settings_DiApiRow_OutsideSapClientMode_IsRefused_AndNothingIsSaved()
    {
        var settings = Service<DbConfigurationService>();
        var diApi = Company() with { ConnectionMethod = "DI_API", DiApi = new DiApiConfiguration { LoginMode = "USER", UserName = "manager", Password = "pw" } };

        // A DI API row using a user login is refused, and the empty list that follows shows
        // nothing from the failed save was stored.
        var error = Assert.Throws<ArgumentException>(() => settings.SaveServiceLayers([diApi]));

        Assert.StartsWith("DI API chỉ dùng SAP Business One đang mở trên máy này", error.Message);
        Assert.Empty(settings.GetServiceLayers());
        // The same row with login mode sap_client is accepted, and its connection method survives
        // the round trip.
        settings.SaveServiceLayers([diApi with { DiApi = new DiApiConfiguration { LoginMode = "sap_client" } }]);
        Assert.Equal("DI_API", Assert.Single(settings.GetServiceLayers()).ConnectionMethod);
    }

    [Fact]
    public void Settings_DatabaseProfile_ReadsBack_WithPasswordProtectedInTheFile_AndKeptWhenLeftBlank()
    {
        var settings = Service<DbConfigurationService>();
        const string secret = "Secret#Pw-4711";

        // DbType is given with spaces and in lower case; it reads back as SQL.
        settings.SaveDatabases([new DbConfiguration { DbType = " sql ", Environment = "PRD", Name = "SBO_DEMO", Host = "sql01", UserName = "sa", Password = secret, TrustServerCertificate = true }]);

        // The plain read blanks the password but still reports HasPassword true; only
        // GetDatabases(true) returns the secret itself.
        var shown = Assert.Single(settings.GetDatabases());
        Assert.Equal(("SQL", "sql01", "sa", "", true, true), (shown.DbType, shown.Host, shown.UserName, shown.Password, shown.HasPassword, shown.TrustServerCertificate));
        Assert.Equal(secret, Assert.Single(settings.GetDatabases(true)).Password);
        // Closes pooled connections before the database file is read as raw bytes.
        SqliteConnection.ClearAllPools();
        var file = File.ReadAllBytes(Path.Combine(_dir, "settings.db"));
        // The secret's UTF-8 bytes appear nowhere in the file, so the password is not stored as
        // plain text.
        Assert.Equal(-1, file.AsSpan().IndexOf(Encoding.UTF8.GetBytes(secret)));

        // Saving the displayed row with a blank password keeps the stored one, and the next line
        // reads it back unchanged.
        settings.SaveDatabases([shown with { Password = "" }]);
        Assert.Equal(secret, Assert.Single(settings.GetDatabases(true)).Password);
        // The same blank password on a row with an empty Id is refused with an ArgumentException.
        Assert.Throws<ArgumentException>(() => settings.SaveDatabases([shown with { Id = "", Password = "" }]));
    }

    // ---- 2. SAP read queries: binding and refusals ----

    private static readonly SapReadQuery Lots = new()
    {
        Name = "TestLots",
        Subject = "lô",
        Sql = """SELECT "Code" FROM {udt:table} WHERE "Code" IN ({codes}) AND "DocEntry" IN ({entries:numbers}) AND "DocDate" >= {from:date}""",
        HanaSql = """SELECT "Code" FROM {udt:table} WHERE "DocDate" >= {from:date} AND "Code" IN ({codes}) AND "DocEntry" IN ({entries:numbers})""",
    };

    /// <summary>
    /// Arguments for Lots: a table name, a two-item text list whose second value holds a quote, a
    /// numeric list with a negative value, and a date-time whose time part is dropped when it is
    /// bound as a date.
    /// </summary>
    private static SapReadArgs LotArgs() => new SapReadArgs()
        .With("udt", "LOTS").With("codes", new List<string> { "A", "B'" })
        .With("entries", new List<string> { "7", "-2" }).With("from", "2025-01-02T10:30:00");

    [Fact]
    public void ReadQuery_SqlServer_BindsNumberedParameters_InPlaceholderOrder()
    {
        // For SQL Server, {udt:table} becomes the quoted name "@LOTS" and each list item gets its
        // own numbered parameter. Numbering follows placeholder order: codes take p0 and p1,
        // entries p2 and p3, and from p4.
        var (sql, values) = SapReadQueries.Parameterized(Lots, LotArgs(), hana: false);

        Assert.Equal("""SELECT "Code" FROM "@LOTS" WHERE "Code" IN (@p0, @p1) AND "DocEntry" IN (@p2, @p3) AND "DocDate" >= @p4""", sql);
        // Values are typed: entries become int (7 and -2) and the date becomes midnight of its
        // day. The quote in B' travels as a value, not inside the SQL text.
        Assert.Equal(new object[] { "A", "B'", 7, -2, new DateTime(2025, 1, 2) }, values);
    }

    [Fact]
    public void ReadQuery_Hana_UsesItsOwnText_WithPositionalMarkers_InThatTextsOrder()
    {
        // With hana true the HanaSql text is used, and in that text the date comes first.
        var (sql, values) = SapReadQueries.Parameterized(Lots, LotArgs(), hana: true);

        // Markers are plain ?, so the value list must follow this text's order: the date, then the
        // codes, then the entries.
        Assert.Equal("""SELECT "Code" FROM "@LOTS" WHERE "DocDate" >= ? AND "Code" IN (?, ?) AND "DocEntry" IN (?, ?)""", sql);
        Assert.Equal(new object[] { new DateTime(2025, 1, 2), "A", "B'", 7, -2 }, values);
    }

    [Fact]
    public async Task ReadQuery_RunAsync_BindsEveryChunk_AndJoinsTheRows()
    {
        // An in-memory database lives only while this connection stays open, so setup and queries
        // must share it.
        await using var connection = new SqliteConnection("Data Source=:memory:");
        await connection.OpenAsync();
        await using (var setup = connection.CreateCommand())
        {
            setup.CommandText = """CREATE TABLE "OITM" ("ItemCode" TEXT); INSERT INTO "OITM" VALUES ('I0'), ('I250'), ('I600'), ('X');""";
            await setup.ExecuteNonQueryAsync();
        }

        var query = new SapReadQuery { Name = "TestItems", Subject = "mặt hàng", Sql = """SELECT "ItemCode" FROM "OITM" WHERE "ItemCode" IN ({codes})""" };
        // 702 codes in all, two of them repeats of I0 and I1.
        var codes = Enumerable.Range(0, 700).Select(i => "I" + i).Concat(["I0", "I1"]).ToList();

        // The 702 values give two chunks, which RunAsync binds and runs separately before joining
        // their rows.
        Assert.Equal(2, SapReadQueries.Chunks(query, SapReadArgs.List("codes", codes)).Count());
        var rows = await SapReadQueries.RunAsync(connection, false, query, SapReadArgs.List("codes", codes), CancellationToken.None);
        // Only the three table items present in the list come back, each once even though I0 is
        // listed twice; X matches nothing.
        Assert.Equal(["I0", "I250", "I600"], rows.Select(r => (string)r["ItemCode"]!).Order());
        // An empty list yields an empty result without error.
        Assert.Empty(await SapReadQueries.RunAsync(connection, false, query, SapReadArgs.List("codes", []), CancellationToken.None));
    }

    [Fact]
    public void ReadQuery_BadArguments_AreRefusedBeforeAnyQuery()
    {
        // ToList forces the chunks to be enumerated, so any refusal raised during iteration
        // surfaces here; each case must throw with exactly the given message.
        void Refused(SapReadArgs args, string message)
            => Assert.Equal(message, Assert.Throws<ArgumentException>(() => SapReadQueries.Chunks(Lots, args).ToList()).Message);

        // Each case starts from valid arguments and breaks exactly one thing.
        var missing = LotArgs();
        missing.Remove("codes");
        Refused(missing, "Truy vấn TestLots thiếu tham số codes.");
        // A value that is not a plain integer fails the whole numeric list.
        Refused(LotArgs().With("entries", new List<string> { "7", "1 OR 1=1" }), "Tham số entries phải là danh sách số nguyên.");
        // Table names may contain only letters, digits and underscores, so a quote or a semicolon
        // is refused.
        Refused(LotArgs().With("udt", "LOTS\" ; DROP"), "Tên bảng chỉ gồm chữ, số và dấu gạch dưới.");
        Refused(LotArgs().With("codes", new List<string> { "A\nB" }), "Giá trị của codes có ký tự điều khiển.");
        // Shows the length limit on one list value is 254 characters: 255 is refused.
        Refused(LotArgs().With("codes", new List<string> { new('A', 255) }), "Giá trị của codes dài quá 254 ký tự.");
        Refused(LotArgs().With("from", new object()), "Tham số from có kiểu không hỗ trợ.");
        // Codes has 600 values and entries has 501; the refusal names entries.
        Refused(LotArgs().With("codes", Enumerable.Range(0, 600).Select(i => "C" + i).ToList())
            .With("entries", Enumerable.Range(0, 501).Select(i => i.ToString()).ToList()), "Tham số entries quá 500 giá trị.");
    }

    // ---- 3. Licence gate ----

    [Fact]
    public void LicenceGate_WithNoLicence_RefusesGuardedApi_AndLeavesOpenRoutes()
    {
        // Nothing has been activated in the fresh folder, so Status reports kind none.
        var status = Service<LicenseService>().Status();
        // A bare request carrying only a path is enough for both gate checks.
        HttpRequest Request(string path) => new DefaultHttpContext { Request = { Path = path } }.Request;

        Assert.Equal("none", status.Kind);
        // Serialised to JSON, the refusal carries error license and the state none.
        var refusal = JsonSerializer.SerializeToElement(LicenseGate.Refusal(Request("/api/documents/import"), status));
        Assert.Equal("license", refusal.GetProperty("error").GetString());
        Assert.Equal("none", refusal.GetProperty("state").GetString());
        // LicenseGuard.Expired also reports the settings route as blocked when its third argument
        // is true.
        Assert.True(LicenseGuard.Expired(Request("/api/settings/db"), status, true));
        // These paths stay reachable without a licence.
        foreach (var open in new[] { "/api/license", "/api/license/activate", "/api/session", "/api/update/check", "/" })
            Assert.Null(LicenseGate.Refusal(Request(open), status));
        // /api/licenses-export begins with the same text as the open /api/license route yet is
        // refused, so open routes are not matched by a plain string prefix.
        Assert.NotNull(LicenseGate.Refusal(Request("/api/licenses-export"), status));
    }
}
