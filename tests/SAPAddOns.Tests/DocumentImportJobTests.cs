using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;
using static SAPAddOns.Tests.Workbooks;

namespace SAPAddOns.Tests;

/// <summary>Job W6: documents imported from Excel — template, stored procedure, preview, check,
/// import job (or drafts), stop, result workbook, approval note — signed in against the Service Layer stand-in
/// with the HANA (PostgreSQL) database profile, each route called behind the licence gate.</summary>
[Collection("stand-ins")]
public class DocumentImportJobTests(StandIns standIns)
{
    /// <summary>
    /// The company target sent with every call; StandIns supplies the company and database server
    /// names.
    /// </summary>
    private static readonly object Target = new { Name = StandIns.Company, HOST = StandIns.DatabaseServer, Environment = "DEV" };
    /// <summary>
    /// Today's date as yyyy-MM-dd, the form in which dates appear in document payloads.
    /// </summary>
    private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

    [Fact]
    public async Task SalesOrdersFromExcel_CheckedThenImported_ThenAsDrafts_WithResultAndApprovalNote()
    {
        using var app = new App(standIns);
        // CookieOf takes the session cookie from the setup answer, and every later call in the
        // test sends it.
        var cookie = App.CookieOf(await app.SetupAsync(standIns.ServiceLayerUrl))!;

        // Catalog from $metadata with the company's user fields; save, download, list.
        var catalog = await app.CallAsync("POST", "/api/documents/import/template/catalog", new { Target, DocumentType = "Orders" }, cookie);
        // Fields are keyed by path, and line fields carry the DocumentLines[0] prefix.
        var fields = catalog.Json.GetProperty("fields").EnumerateArray().ToDictionary(f => f.GetProperty("path").GetString()!);
        // U_Channel carries its label from the company's user-field metadata.
        Assert.Equal("Kênh bán", fields["U_Channel"].GetProperty("label").GetString());
        Assert.True(fields["DocumentLines[0].U_LineNote"].GetProperty("selectable").GetBoolean());
        Assert.True(fields["CardCode"].GetProperty("required").GetBoolean());
        string[] paths = ["CardCode", "DocDate", "NumAtCard", "U_Channel", "DocumentLines[0].ItemCode", "DocumentLines[0].Quantity",
            "DocumentLines[0].UnitPrice", "DocumentLines[0].WarehouseCode", "DocumentLines[0].U_LineNote"];
        var template = await TemplateAsync(app, cookie, "Orders", paths);
        // The saved list returns the Orders template with its columns in the order they were sent.
        var saved = await app.CallAsync("POST", "/api/documents/import/template/saved-list", new { Target }, cookie);
        Assert.Equal(paths, Assert.Single(saved.Json.EnumerateArray(), t => t.GetProperty("documentType").GetString() == "Orders")
            .GetProperty("columns").EnumerateArray().Select(c => c.GetProperty("path").GetString()));

        // Rows from the demo company's stored procedure; a call outside the allowed shape is refused.
        var fromProcedure = await app.CallAsync("POST", "/api/documents/import/load-sp",
            new { Target, StoredProcedureCall = "CALL \"SBODEMOVN\".\"SP_IMPORT_DOCUMENT\"('C0001', 1)" }, cookie);
        Assert.True(fromProcedure.Json.GetProperty("success").GetBoolean());
        var first = Assert.Single(fromProcedure.Json.GetProperty("rows").EnumerateArray());
        // The procedure's row comes back with an import id and a payload held as JSON text.
        Assert.Equal("SO-1", first.GetProperty("importId").GetString());
        Assert.Contains("\"CardCode\":\"C0001\"", first.GetProperty("payload").GetString());
        // A second statement after the CALL is refused, with success false in the body.
        var refused = await app.CallAsync("POST", "/api/documents/import/load-sp",
            new { Target, StoredProcedureCall = "CALL \"SBODEMOVN\".\"SP_IMPORT_DOCUMENT\"('', 0); DROP TABLE \"OITM\"" }, cookie);
        Assert.False(refused.Json.GetProperty("success").GetBoolean());
        Assert.Contains("Chỉ chấp nhận một lệnh CALL", refused.Json.GetProperty("message").GetString());

        // Two sales orders of two lines, one the check refuses (a supplier, an unknown item), one SAP refuses (an inactive item).
        var preview = await PreviewAsync(app, cookie, template, "Orders",
        [
            new() { ["ImportId"] = "SO-1", ["CardCode"] = "C001", ["DocDate"] = DateTime.Today, ["NumAtCard"] = "W6-1", ["U_Channel"] = "Online",
                ["DocumentLines[0].ItemCode"] = "A1", ["DocumentLines[0].Quantity"] = 2, ["DocumentLines[0].UnitPrice"] = 5000, ["DocumentLines[0].WarehouseCode"] = "WH01", ["DocumentLines[0].U_LineNote"] = "Xanh" },
            new() { ["ImportId"] = "SO-1", ["DocumentLines[0].ItemCode"] = "A2", ["DocumentLines[0].Quantity"] = 1, ["DocumentLines[0].UnitPrice"] = 15000 },
            new() { ["ImportId"] = "SO-2", ["CardCode"] = "C002", ["DocDate"] = DateTime.Today, ["NumAtCard"] = "W6-2", ["DocumentLines[0].ItemCode"] = "A1", ["DocumentLines[0].Quantity"] = 3 },
            new() { ["ImportId"] = "SO-2", ["DocumentLines[0].ItemCode"] = "A2", ["DocumentLines[0].Quantity"] = 4 },
            new() { ["ImportId"] = "SO-3", ["CardCode"] = "V001", ["DocDate"] = DateTime.Today, ["DocumentLines[0].ItemCode"] = "ZZ9", ["DocumentLines[0].Quantity"] = 1 },
            new() { ["ImportId"] = "SO-4", ["CardCode"] = "C001", ["DocDate"] = DateTime.Today, ["DocumentLines[0].ItemCode"] = "X9", ["DocumentLines[0].Quantity"] = 1 },
        ]);
        // The first preview row is SO-1: its two sheet rows merge into one payload with two
        // DocumentLines, and the date cell is written as today's date.
        var so1 = preview.Json.GetProperty("rows")[0].GetProperty("payload").GetString()!;
        Assert.Contains($"\"DocDate\":\"{Today}\"", so1);
        Assert.Equal(2, JsonDocument.Parse(so1).RootElement.GetProperty("DocumentLines").GetArrayLength());

        // The check works per document, not per sheet row.
        var check = await app.CallAsync("POST", "/api/documents/import/validate", new { Target, DocumentType = "Orders", Rows = preview.Json.GetProperty("rows") }, cookie);
        Assert.False(check.Json.GetProperty("success").GetBoolean());
        var rows = check.Json.GetProperty("rows").EnumerateArray().ToList();
        // Rows are per document, so rows[2] is SO-3; its error issues name CardCode and then
        // ItemCode, in that order.
        Assert.Equal(["CardCode", "ItemCode"], rows[2].GetProperty("issues").EnumerateArray()
            .Where(i => i.GetProperty("severity").GetString() == "error").Select(i => i.GetProperty("field").GetString()));
        // rows[3] is SO-4, which passes with an empty error even though posting it will fail.
        Assert.All(new[] { rows[0], rows[1], rows[3] }, r => Assert.Equal("", r.GetProperty("error").GetString()));
        var ready = rows.Where(r => r.GetProperty("error").GetString() == "").ToList();
        // Sending every checked row, including SO-3 with its error, gets 400: the job route will
        // not start while any row carries an error.
        Assert.Equal(400, (await app.CallAsync("POST", "/api/documents/import/jobs", new { Target, DocumentType = "Orders", Rows = rows }, cookie)).Status);

        // Posted: SO-1 and SO-2 created, SO-4 refused by SAP; the result workbook holds each DocEntry or error.
        var (jobId, job) = await ImportAsync(app, cookie, "Orders", preview, ready);
        Assert.Equal("COMPLETED", job.GetProperty("status").GetString());
        var results = job.GetProperty("results").EnumerateArray().ToDictionary(r => r.GetProperty("importId").GetString()!);
        Assert.Equal(["CREATED", "CREATED", "FAILED"], results.Values.Select(r => r.GetProperty("status").GetString()));
        // Reading the created order back shows that both the header and the line user fields
        // reached the Service Layer.
        var order = await standIns.ReadServiceLayerAsync($"Orders({results["SO-1"].GetProperty("docEntry").GetString()})");
        Assert.Equal("Online", order.GetProperty("U_Channel").GetString());
        Assert.Equal("Xanh", order.GetProperty("DocumentLines")[0].GetProperty("U_LineNote").GetString());
        var result = await app.CallAsync("GET", $"/api/documents/import/jobs/{jobId}/result", null, cookie);
        // In the result workbook the data rows start at the fourth used row, and the __DocEntry
        // and __Message columns hold each document's outcome.
        using (var book = result.Workbook)
        {
            var sheet = book.Worksheet("Dữ liệu");
            var written = sheet.RowsUsed().Skip(3).Select(r => (Id: r.Cell(Column(sheet, "ImportId")).GetString(),
                Entry: r.Cell(Column(sheet, "__DocEntry")).GetString(), Message: r.Cell(Column(sheet, "__Message")).GetString())).ToList();
            // First is needed because SO-2 spans two sheet rows, while Single fits SO-4, which has
            // only one.
            Assert.Equal(results["SO-2"].GetProperty("docEntry").GetString(), written.First(w => w.Id == "SO-2").Entry);
            Assert.Contains("Inactive", written.Single(w => w.Id == "SO-4").Message);
        }

        // The same documents once more as drafts.
        var (_, drafts) = await ImportAsync(app, cookie, "Orders", preview, ready, asDraft: true);
        var draft = drafts.GetProperty("results")[0];
        Assert.Equal("CREATED", draft.GetProperty("status").GetString());
        // The draft is read from Drafts, and its DocObjectCode of oOrders marks it as a
        // sales-order draft.
        Assert.Equal("oOrders", (await standIns.ReadServiceLayerAsync($"Drafts({draft.GetProperty("docEntry").GetString()})")).GetProperty("DocObjectCode").GetString());

        // A run stopped at once sends nothing after the document in hand.
        var many = Enumerable.Range(1, 40).Select(n => new { ImportId = $"SO-1.{n}", Payload = so1 });
        var started = await app.CallAsync("POST", "/api/documents/import/jobs", new { Target, DocumentType = "Orders", Rows = many, AsDraft = true }, cookie);
        var stopId = started.Json.GetProperty("jobId").GetString();
        // The stop answer only confirms the request; WaitAsync then polls until the job has
        // actually ended.
        Assert.True((await app.CallAsync("POST", $"/api/documents/import/jobs/{stopId}/stop", null, cookie)).Json.GetProperty("stopRequested").GetBoolean());
        var stopped = await app.WaitAsync($"/api/documents/import/jobs/{stopId}", cookie);
        Assert.Equal("STOPPED", stopped.GetProperty("status").GetString());
        // notSent counts the documents the job never sent.
        Assert.True(stopped.GetProperty("notSent").GetInt32() > 0);

        // Approval note: the company's sales-order template has terms, so these orders may need approval;
        // a template whose users do not include the connecting user does not count.
        var note = await app.CallAsync("POST", "/api/documents/approval-note", new { Target, DocumentType = "Orders",
            Documents = ready.Take(2).Select(r => new { ImportId = r.GetProperty("importId").GetString(), Payload = r.GetProperty("payload").GetString() }) }, cookie);
        // Both documents count as maybe, so the overall level is maybe and the count is 2.
        Assert.Equal("maybe", note.Json.GetProperty("level").GetString());
        Assert.Equal(2, note.Json.GetProperty("maybe").GetInt32());
        Assert.Contains("Duyệt đơn bán hàng lớn", note.Json.GetProperty("message").GetString());
        // The name of the second template is absent from the message.
        Assert.DoesNotContain("Duyệt đơn bán hàng của kho", note.Json.GetProperty("message").GetString());
    }

    [Fact]
    public async Task IncomingPaymentAndJournalEntry_TakeTheSamePath_AndAClosedPostingPeriodIsRefused()
    {
        using var app = new App(standIns);
        var cookie = App.CookieOf(await app.SetupAsync(standIns.ServiceLayerUrl))!;

        // The payment template has header fields only, with no DocumentLines columns.
        var template = await TemplateAsync(app, cookie, "IncomingPayments", ["CardCode", "DocDate", "CashAccount", "CashSum", "CounterReference", "BPLID"]);
        var preview = await PreviewAsync(app, cookie, template, "IncomingPayments",
        [
            new() { ["ImportId"] = "PT-1", ["CardCode"] = "C001", ["DocDate"] = Today, ["CashAccount"] = "1111", ["CashSum"] = 250000, ["CounterReference"] = "W6-PT-1", ["BPLID"] = 1 },
            new() { ["ImportId"] = "PT-2", ["CardCode"] = "C002", ["DocDate"] = "2025-06-10", ["CashAccount"] = "1111", ["CashSum"] = 100000, ["BPLID"] = 1 },
        ]);
        var check = await app.CallAsync("POST", "/api/documents/import/validate", new { Target, DocumentType = "IncomingPayments", Rows = preview.Json.GetProperty("rows") }, cookie);
        var rows = check.Json.GetProperty("rows").EnumerateArray().ToList();
        // PT-1, dated today, passes; PT-2 falls in 2025-06 and is refused for that period.
        Assert.Equal("", rows[0].GetProperty("error").GetString());
        Assert.Contains("Kỳ kế toán 2025-06", rows[1].GetProperty("error").GetString());
        // With PT-2 included, the job refuses to start.
        var refused = await app.CallAsync("POST", "/api/documents/import/jobs", new { Target, DocumentType = "IncomingPayments", Rows = rows }, cookie);
        Assert.Equal(400, refused.Status);
        // Only PT-1 is imported.
        var (_, payment) = await ImportAsync(app, cookie, "IncomingPayments", preview, rows.Take(1));
        Assert.Equal("CREATED", payment.GetProperty("results")[0].GetProperty("status").GetString());

        var (_, journal) = await JournalAsync(app, cookie, "W6-BT-1");
        Assert.Equal("CREATED", journal.GetProperty("results")[0].GetProperty("status").GetString());
    }

    [Fact]
    public async Task LostAnswer_ToAJournalEntry_IsReconciledFromTheServiceLayer()
    {
        // A Service Layer address whose answer to a new journal entry is lost after the entry is made.
        await using var proxy = await LosingProxyAsync("JournalEntries");
        using var app = new App(standIns);
        // Setup uses the proxy's URL, so every Service Layer call from the app passes through it.
        var cookie = App.CookieOf(await app.SetupAsync(proxy.Urls.First() + "/b1s/v1/"))!;

        var (_, job) = await JournalAsync(app, cookie, "W6-LOST-" + Guid.NewGuid().ToString("N")[..6]);
        var entry = job.GetProperty("results")[0];
        // The entry is CREATED even though the answer to its POST was lost, and the detail carries
        // the reconciliation wording.
        Assert.Equal("CREATED", entry.GetProperty("status").GetString());
        Assert.Contains("đối soát", entry.GetProperty("detail").GetString());
        Assert.Equal(entry.GetProperty("docNum").GetString(), (await standIns.ReadServiceLayerAsync($"JournalEntries({entry.GetProperty("docEntry").GetString()})")).GetProperty("Number").ToString());
    }

    // ---------------------------------------------------------------- the job's steps

    private async Task<(string JobId, JsonElement Job)> JournalAsync(App app, string cookie, string reference)
    {
        // Two sheet rows under BT-1 form one entry, a debit on 642 and a credit on 1111 of the
        // same 300000, so the entry balances.
        var template = await TemplateAsync(app, cookie, "JournalEntries",
            ["ReferenceDate", "Memo", "Reference", "DocumentLines[0].ShortName", "DocumentLines[0].Debit", "DocumentLines[0].Credit"]);
        var preview = await PreviewAsync(app, cookie, template, "JournalEntries",
        [
            new() { ["ImportId"] = "BT-1", ["ReferenceDate"] = Today, ["Memo"] = "Chi phí văn phòng", ["Reference"] = reference, ["DocumentLines[0].ShortName"] = "642", ["DocumentLines[0].Debit"] = 300000 },
            new() { ["ImportId"] = "BT-1", ["DocumentLines[0].ShortName"] = "1111", ["DocumentLines[0].Credit"] = 300000 },
        ]);
        var check = await app.CallAsync("POST", "/api/documents/import/validate", new { Target, DocumentType = "JournalEntries", Rows = preview.Json.GetProperty("rows") }, cookie);
        // The balanced entry must pass the check before it is imported.
        Assert.True(check.Json.GetProperty("success").GetBoolean());
        return await ImportAsync(app, cookie, "JournalEntries", preview, check.Json.GetProperty("rows").EnumerateArray());
    }

    /// <summary>Saves the template of these columns and downloads its workbook.</summary>
    private static async Task<byte[]> TemplateAsync(App app, string cookie, string type, string[] paths)
    {
        // The save must return 200 before the download, which fetches the template just saved.
        var save = await app.CallAsync("PUT", "/api/documents/import/template", new { Target, DocumentType = type, Columns = paths.Select(p => new { Path = p }) }, cookie);
        Assert.Equal(200, save.Status);
        var download = await app.CallAsync("POST", "/api/documents/import/template/download", new { Target, DocumentType = type }, cookie);
        Assert.Equal(200, download.Status);
        return download.Bytes;
    }

    /// <summary>The template filled with these rows (each value under its field's column, from the first data row), previewed.</summary>
    private static async Task<App.Answer> PreviewAsync(App app, string cookie, byte[] template, string type, List<Dictionary<string, object>> rows)
    {
        // Values are written from sheet row 4 on, each into the column that Column finds for its
        // field header.
        using var book = Open(template);
        var sheet = book.Worksheet("Dữ liệu");
        for (var i = 0; i < rows.Count; i++)
            foreach (var (field, value) in rows[i])
                sheet.Cell(4 + i, Column(sheet, field)).Value = XLCellValue.FromObject(value);
        // The workbook is posted as a form under the name file, with data mode GRID.
        var form = new MultipartFormDataContent { { new ByteArrayContent(Save(book)), "file", type + ".xlsx" }, { new StringContent("GRID"), "dataMode" } };
        var preview = await app.CallAsync("POST", "/api/documents/import/preview", form, cookie);
        // If the preview fails, the body is shown as the failure message.
        Assert.True(preview.Json.GetProperty("success").GetBoolean(), preview.Body);
        return preview;
    }

    /// <summary>Starts the import job of these checked rows and follows it to its end.</summary>
    private static async Task<(string JobId, JsonElement Job)> ImportAsync(App app, string cookie, string type, App.Answer preview, IEnumerable<JsonElement> rows, bool asDraft = false)
    {
        // The preview's file and source-sheet values are sent back with the rows, along with a
        // file name and the SINGLE layout.
        var start = await app.CallAsync("POST", "/api/documents/import/jobs", new { Target, DocumentType = type, Rows = rows, AsDraft = asDraft,
            File = preview.Json.GetProperty("file"), SourceSheets = preview.Json.GetProperty("sourceSheets"), FileName = type + ".xlsx", Layout = "SINGLE" }, cookie);
        Assert.Equal(200, start.Status);
        var id = start.Json.GetProperty("jobId").GetString()!;
        // WaitAsync polls the job route until the job ends and returns its last state.
        return (id, await app.WaitAsync($"/api/documents/import/jobs/{id}", cookie));
    }

    // ---------------------------------------------------------------- the stand-in

    /// <summary>A Service Layer address in front of the stand-in that hands every call on, but drops the connection
    /// instead of answering a POST to <paramref name="lostSet"/> (after the stand-in has made the entity).</summary>
    private async Task<WebApplication> LosingProxyAsync(string lostSet)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{StandIns.FreePort()}");
        var proxy = builder.Build();
        // Cookies are turned off on the handler, so the session cookie is passed by hand in both
        // directions and unchanged.
        var upstream = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri(standIns.ServiceLayerUrl) };
        proxy.Map("/b1s/v1/{**path}", async (HttpContext http, string path) =>
        {
            using var message = new HttpRequestMessage(new HttpMethod(http.Request.Method), path + http.Request.QueryString);
            // A body is forwarded when there is a length or a content type, and JSON is assumed
            // when the type is missing.
            if (http.Request.ContentLength > 0 || http.Request.ContentType is not null)
                message.Content = new StreamContent(http.Request.Body) { Headers = { { "Content-Type", http.Request.ContentType ?? "application/json" } } };
            if (http.Request.Headers.Cookie.Count > 0) message.Headers.Add("Cookie", http.Request.Headers.Cookie.ToString());
            using var answer = await upstream.SendAsync(message);
            var text = await answer.Content.ReadAsByteArrayAsync();
            if (http.Request.Method == "POST" && path == lostSet)
            {
                // Aborting drops the connection, so the app sees a failed call rather than an
                // error status.
                http.Abort();
                return;
            }
            http.Response.StatusCode = (int)answer.StatusCode;
            // Set-Cookie is copied back so the login session holds through the proxy.
            if (answer.Headers.TryGetValues("Set-Cookie", out var cookies)) http.Response.Headers.SetCookie = cookies.ToArray();
            if (answer.Content.Headers.ContentType is { } type) http.Response.ContentType = type.ToString();
            // Empty answers write no body, leaving only the status and headers.
            if (text.Length > 0) await http.Response.Body.WriteAsync(text);
        });
        await proxy.StartAsync();
        return proxy;
    }
}
