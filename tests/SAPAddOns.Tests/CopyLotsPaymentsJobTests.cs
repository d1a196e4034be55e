/*
 * Drives three jobs end to end through the routes that App.CallAsync reaches, and checks the lot
 * suggestion rule directly. Each test builds its own App, runs first-run setup and sign-in, and
 * then passes the returned cookie to every call. The usual path is: download a workbook of open
 * documents, edit cells with Edit, post it to a check route, and start a job from the check's id.
 * The test then waits on the import job route and reads the posted documents back with
 * StandIns.ReadServiceLayerAsync. Workbook bytes are never changed in place, so one download can
 * be edited in several different ways.
 */
using System.Text.Json;
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Services;
using Xunit;
using static SAPAddOns.Tests.Workbooks;

namespace SAPAddOns.Tests;

/// <summary>
/// Jobs W7 document copy, W8 lots, W9 payment reference, from the back end's start behind the licence gate,
/// signed in with a HANA database profile (company DB on PostgreSQL) and the Service Layer stand-in. Documents are
/// read from the database and written through the Service Layer; both seeds hold orders 5-7 and invoices 5-6.
/// </summary>
[Collection("stand-ins")]
public class CopyLotsPaymentsJobTests(StandIns standIns)
{
    /// <summary>
    /// Sent with every request of these tests; the same anonymous object names the demo company and
    /// its database server in the DEV environment.
    /// </summary>
    private static readonly object Target = new { Name = StandIns.Company, HOST = StandIns.DatabaseServer, Environment = "DEV" };

    // ---------- joins: sign-in, files, jobs, the Service Layer's own view ----------

    private async Task<string> SignInAsync(App app)
    {
        // Setup saves connections for both companies and enters the demo company; its answer
        // carries the saved connection's id and a signed-in cookie.
        var setup = await app.SetupAsync(standIns.ServiceLayerUrl);
        // Signs in again with the setup cookie and returns the new cookie, which every later call
        // in the test uses.
        return await app.SignInAsync(setup.Json.GetProperty("company").GetProperty("id").GetString()!, App.CookieOf(setup));
    }

    /// <summary>A file route's answer: a workbook.</summary>
    private static async Task<byte[]> FileAsync(App app, string method, string path, object? body, string cookie)
    {
        var answer = await app.CallAsync(method, path, body, cookie);
        // A status other than 200 fails the test here, before the body is read as a workbook.
        Assert.Equal(200, answer.Status);
        return answer.Bytes;
    }

    /// <summary>
    /// The route reads the flow object as JSON from the multipart part named "flow", next to the
    /// file part.
    /// </summary>
    private static MultipartFormDataContent Form(byte[] workbook, object flow) => Upload(workbook, "book.xlsx", "flow", flow);

    /// <summary>The data rows of a sheet (fields in row 1, data from row 4) with their Excel row.</summary>
    private static List<(int Row, Dictionary<string, string> Cells)> Rows(byte[] workbook, string sheetName)
    {
        // Field names come from row 1 and are keyed by column number, so each data row maps field
        // name to formatted cell text.
        using var book = Open(workbook);
        var sheet = book.Worksheet(sheetName);
        var fields = sheet.Row(1).CellsUsed().ToDictionary(c => c.Address.ColumnNumber, c => c.GetString());
        // Rows before 4 are skipped, and so is any used row whose first cell is empty; the Excel
        // row number is kept so Edit can write back to the same row.
        return sheet.RowsUsed().Where(r => r.RowNumber() >= 4 && r.Cell(1).GetFormattedString().Length > 0)
            .Select(r => (r.RowNumber(), fields.ToDictionary(f => f.Value, f => r.Cell(f.Key).GetFormattedString()))).ToList();
    }

    /// <summary>The workbook with cells of a sheet changed: (field of row 1, Excel row, value).</summary>
    private static byte[] Edit(byte[] workbook, string sheetName, params (string Field, int Row, XLCellValue Value)[] cells)
    {
        // Works on a fresh copy opened from the bytes; the caller's array is left as it was, so a
        // download can be edited several times.
        using var book = Open(workbook);
        var sheet = book.Worksheet(sheetName);
        foreach (var (field, row, value) in cells)
            sheet.Cell(row, Column(sheet, field)).Value = value;
        return Save(book);
    }

    /// <summary>
    /// Gathers the error-severity issues from every row of a check result into a flat list of
    /// messages; warnings are dropped. The lot check nests its result, so W8 passes its "result"
    /// property.
    /// </summary>
    private static string[] Errors(JsonElement checkResult) => [.. checkResult.GetProperty("rows").EnumerateArray()
        .SelectMany(r => r.GetProperty("issues").EnumerateArray()).Where(i => i.GetProperty("severity").GetString() == "error")
        .Select(i => i.GetProperty("message").GetString()!)];

    // ---------- W7 ----------

    [Fact]
    public async Task W7_TwoOpenOrdersCopiedIntoInvoices_QuantityPastTheRulesReported_ThenPostedWithBaseLinks()
    {
        using var app = new App(standIns);
        var cookie = await SignInAsync(app);
        var flow = new { SourceType = "Orders", TargetType = "Invoices", Target };

        // The options list must offer customer C0002, which owns order 6 in the seed.
        var options = (await app.CallAsync("POST", "/api/documents/copy/options", flow, cookie)).Json;
        Assert.Contains(options.GetProperty("customers").EnumerateArray(), c => c.GetProperty("code").GetString() == "C0002");
        // Open orders map docEntry to the count of lines still open: order 5 has two and order 6
        // has one, and order 3 must be left out.
        var open = (await app.CallAsync("POST", "/api/documents/copy/open", flow, cookie)).Json.GetProperty("documents").EnumerateArray()
            .ToDictionary(d => d.GetProperty("docEntry").GetInt32(), d => d.GetProperty("openLines").GetInt32());
        Assert.Equal((2, 1), (open[5], open[6]));
        Assert.DoesNotContain(3, open.Keys);

        var catalog = (await app.CallAsync("POST", "/api/documents/copy/template/catalog", new { Target, SourceType = "Orders" }, cookie)).Json;
        var columns = catalog.GetProperty("preset").EnumerateArray().Select(p => p.GetString()).Append("DocDate").Append("DocDueDate").Select(p => new { Path = p }).ToList();
        Assert.Equal(200, (await app.CallAsync("PUT", "/api/documents/copy/template", new { Target, SourceType = "Orders", Columns = columns }, cookie)).Status);

        // Three data rows are expected: two lines of order 5 and one of order 6.
        var workbook = await FileAsync(app, "POST", "/api/documents/copy/download", new { SourceType = "Orders", TargetType = "Invoices", Target, DocEntries = new[] { 5, 6 } }, cookie);
        var rows = Rows(workbook, "Dữ liệu");
        Assert.Equal(3, rows.Count);
        Assert.True(rows[0].Cells.ContainsKey("DocDueDate"));
        // paper is the Excel row of order 5's second line (LineNum 1), and second is the only row
        // of order 6.
        var paper = rows.Single(r => r.Cells["DocEntry"] == "5" && r.Cells["DocumentLines[0].LineNum"] == "1").Row;
        var second = rows.Single(r => r.Cells["DocEntry"] == "6").Row;

        // Config/CopyFlowRules.json: Orders>Invoices does not allow a quantity past the open one.
        var over = await app.CallAsync("POST", "/api/documents/copy/check", Form(Edit(workbook, "Dữ liệu", ("DocumentLines[0].Quantity", paper, 6)), flow), cookie);
        Assert.Contains(Errors(over.Json), m => m.Contains("SL lần này 6 vượt SL còn lại 5"));
        var refused = await app.CallAsync("POST", "/api/documents/copy/jobs", new { Target, CheckId = over.Json.GetProperty("checkId").GetString() }, cookie);
        Assert.Equal("REJECTED", refused.Json.GetProperty("status").GetString());

        // Edit starts again from the downloaded workbook: quantity 4 (inside the 5 left) and a
        // NumAtCard on order 6.
        var fixedBook = Edit(workbook, "Dữ liệu", ("DocumentLines[0].Quantity", paper, 4), ("NumAtCard", second, "SM-812/HD"));
        var check = (await app.CallAsync("POST", "/api/documents/copy/check", Form(fixedBook, flow), cookie)).Json;
        Assert.Empty(Errors(check));
        // Two starts of the same check at once: one creates, the other is refused while the first runs.
        var starts = await Task.WhenAll(Enumerable.Range(0, 2).Select(_ =>
            app.CallAsync("POST", "/api/documents/copy/jobs", new { Target, CheckId = check.GetProperty("checkId").GetString(), FileName = "copy.xlsx" }, cookie)));
        Assert.Single(starts, s => s.Json.GetProperty("status").GetString() == "REJECTED");
        var started = starts.Single(s => s.Json.GetProperty("status").GetString() != "REJECTED");
        var job = await app.WaitAsync($"/api/documents/import/jobs/{started.Json.GetProperty("jobId").GetString()}", cookie);
        // Two invoices are created, one per source order.
        Assert.Equal(2, job.GetProperty("created").GetInt32());

        // Results map importId (the source DocEntry, as a string) to the new invoice's DocEntry.
        var invoices = job.GetProperty("results").EnumerateArray().ToDictionary(r => r.GetProperty("importId").GetString()!, r => r.GetProperty("docEntry").GetString());
        var fromFive = await standIns.ReadServiceLayerAsync($"Invoices({invoices["5"]})");
        Assert.Equal([(17, 5, 0, 30d), (17, 5, 1, 4d)], fromFive.GetProperty("DocumentLines").EnumerateArray()
            .Select(l => (l.GetProperty("BaseType").GetInt32(), l.GetProperty("BaseEntry").GetInt32(), l.GetProperty("BaseLine").GetInt32(), l.GetProperty("Quantity").GetDouble())));
        Assert.Equal("SM-812/HD", (await standIns.ReadServiceLayerAsync($"Invoices({invoices["6"]})")).GetProperty("NumAtCard").GetString());
        // Order 5's second line keeps 5 − 4 = 1 open, while order 6, whose single line was copied,
        // is expected closed.
        Assert.Equal(1, (await standIns.ReadServiceLayerAsync("Orders(5)")).GetProperty("DocumentLines")[1].GetProperty("RemainingOpenQuantity").GetDouble());
        Assert.Equal("bost_Close", (await standIns.ReadServiceLayerAsync("Orders(6)")).GetProperty("DocumentStatus").GetString());
    }

    // ---------- W8 ----------

    [Fact]
    public async Task W8_BatchesAndSerialsSuggestedFifoAndFefo_OverAllocatedLineReported_ThenDelivered()
    {
        using var app = new App(standIns);
        var cookie = await SignInAsync(app);
        var flow = new { SourceType = "Orders", TargetType = "DeliveryNotes", Target };

        // canCheck must be true before any lot check is run for this flow.
        var readiness = (await app.CallAsync("POST", "/api/documents/lots/readiness", flow, cookie)).Json;
        Assert.True(readiness.GetProperty("canCheck").GetBoolean());
        var open = (await app.CallAsync("POST", "/api/documents/lots/open", flow, cookie)).Json;
        // Order 7 is expected to manage batches, serials and bins together.
        Assert.Equal("Lô, Serial, Vị trí", open.GetProperty("documents").EnumerateArray().Single(d => d.GetProperty("docEntry").GetInt32() == 7).GetProperty("manages").GetString());
        // Column choices are written in one order and read back in another; the assertion expects
        // ExpiryDate before ManufacturingDate in the stored lot list.
        Assert.Equal(200, (await app.CallAsync("PUT", "/api/documents/lots/columns", new { Target, lot = new[] { "ManufacturingDate", "ExpiryDate" }, serial = new[] { "ManufacturerSerialNumber" } }, cookie)).Status);
        var chosen = (await app.CallAsync("POST", "/api/documents/lots/columns/read", new { Target }, cookie)).Json;
        Assert.Equal("ExpiryDate,ManufacturingDate|ManufacturerSerialNumber", string.Join(",", chosen.GetProperty("lot").EnumerateArray()) + "|" + string.Join(",", chosen.GetProperty("serial").EnumerateArray()));

        // Downloaded without suggestions, with the new delivery dated before the nearest expiry (2026-12-30).
        var blank = await FileAsync(app, "POST", "/api/documents/lots/download", new { SourceType = "Orders", TargetType = "DeliveryNotes", Target, DocEntries = new[] { 7 }, LotMethod = "NONE" }, cookie);
        Assert.Empty(Rows(blank, "Lô"));
        blank = Edit(blank, "Dòng hàng", ("DocDate", Rows(blank, "Dòng hàng")[0].Row, "2026-12-15"));
        // Lot checks run in the background: the start answer only gives a checkId, which is polled
        // until the status is no longer RUNNING, and must then be DONE.
        async Task<JsonElement> CheckAsync(byte[] workbook)
        {
            var started = (await app.CallAsync("POST", "/api/documents/lots/check", Form(workbook, flow), cookie)).Json;
            var done = await app.WaitAsync($"/api/documents/lots/check/{started.GetProperty("checkId").GetString()}", cookie);
            Assert.Equal("DONE", done.GetProperty("status").GetString());
            return done;
        }
        var empty = await CheckAsync(blank);
        var id = empty.GetProperty("checkId").GetString();
        // With no lots or serials filled in, exactly two errors come back, one about batches and
        // one about serials, in that order.
        Assert.Collection(Errors(empty.GetProperty("result")), m => Assert.Contains("chưa có lô nào", m), m => Assert.Contains("chưa có serial nào", m));
        // Cancelling a check that has already finished leaves it DONE, and its id can still be
        // used for the suggested downloads below.
        Assert.Equal("DONE", (await app.CallAsync("POST", $"/api/documents/lots/check/{id}/cancel", null, cookie)).Json.GetProperty("status").GetString());

        // Turns each lot row into "number:quantity@bin" and each serial row into "serial@bin",
        // joined by spaces, so a whole suggestion compares as one string.
        static string Picks(byte[] workbook) =>
            string.Join(" ", Rows(workbook, "Lô").Select(r => $"{r.Cells["BatchNumber"]}:{r.Cells["Quantity"]}@{r.Cells["BinCode"]}")
                .Concat(Rows(workbook, "Serials").Select(r => $"{r.Cells["SerialNumber"]}@{r.Cells["BinCode"]}")));
        // FIFO takes three lot picks across two batches and bins, while FEFO below fills the same
        // 40 from the single batch LOT2026-012; both pick serials SN-0006 and SN-0007.
        var fifo = await FileAsync(app, "GET", $"/api/documents/lots/check/{id}/suggested?method=FIFO", null, cookie);
        Assert.Equal("LOT2025-009:20@01-A-01 LOT2025-009:10@01-B-01 LOT2026-001:10@01-A-01 SN-0006@01-A-02 SN-0007@01-A-02", Picks(fifo));
        var fefo = await FileAsync(app, "GET", $"/api/documents/lots/check/{id}/suggested?method=FEFO", null, cookie);
        Assert.Equal("LOT2026-012:40@01-B-01 SN-0006@01-A-02 SN-0007@01-A-02", Picks(fefo));

        // Raising the first lot row to 45 on a line that needs 40 gives a single error, and
        // exactly one document line is flagged.
        var over = await CheckAsync(Edit(fefo, "Lô", ("Quantity", Rows(fefo, "Lô")[0].Row, 45)));
        Assert.Equal("Dòng #1 (B0001): tổng SL ở sheet Lô là 45, cần đúng 40. Sửa SL các dòng lô hoặc thêm / bớt dòng.", Errors(over.GetProperty("result")).Single());
        Assert.Single(over.GetProperty("result").GetProperty("documents")[0].GetProperty("lines").EnumerateArray(), l => l.GetProperty("error").GetBoolean());

        // The unedited FEFO workbook checks clean, and the job posts it as one delivery.
        var good = await CheckAsync(fefo);
        Assert.Empty(Errors(good.GetProperty("result")));
        var started = await app.CallAsync("POST", "/api/documents/lots/jobs", new { Target, CheckId = good.GetProperty("checkId").GetString(), FileName = "lots.xlsx" }, cookie);
        var job = await app.WaitAsync($"/api/documents/import/jobs/{started.Json.GetProperty("jobId").GetString()}", cookie);
        Assert.Equal(1, job.GetProperty("created").GetInt32());

        var delivery = await standIns.ReadServiceLayerAsync($"DeliveryNotes({job.GetProperty("results")[0].GetProperty("docEntry").GetString()})");
        var lines = delivery.GetProperty("DocumentLines");
        Assert.Equal((7, 0, "LOT2026-012", 4), (lines[0].GetProperty("BaseEntry").GetInt32(), lines[0].GetProperty("BaseLine").GetInt32(),
            lines[0].GetProperty("BatchNumbers")[0].GetProperty("BatchNumber").GetString(), lines[0].GetProperty("DocumentLinesBinAllocations")[0].GetProperty("BinAbsEntry").GetInt32()));
        Assert.Equal(["SN-0006", "SN-0007"], lines[1].GetProperty("SerialNumbers").EnumerateArray().Select(n => n.GetProperty("InternalSerialNumber").GetString()));
        Assert.All(lines[1].GetProperty("DocumentLinesBinAllocations").EnumerateArray(), b => Assert.Equal(3, b.GetProperty("BinAbsEntry").GetInt32()));
        Assert.Equal("bost_Close", (await standIns.ReadServiceLayerAsync("Orders(7)")).GetProperty("DocumentStatus").GetString());
    }

    // ---------- W9 ----------

    [Fact]
    public async Task W9_OpenItemsOfTwoCustomers_OneInvoicePaidInFullOneInPart_PostedAsIncomingPayments()
    {
        using var app = new App(standIns);
        var cookie = await SignInAsync(app);
        var filter = new { DocumentType = "IncomingPayments", Target, FromDate = "2026-12-01", ToDate = "2026-12-31" };

        var open = (await app.CallAsync("POST", "/api/payments/reference/open", filter, cookie)).Json;
        var items = open.GetProperty("items").EnumerateArray().ToDictionary(i => i.GetProperty("key").GetString()!, i => (i.GetProperty("cardCode").GetString(), i.GetProperty("balance").GetDouble()));
        Assert.Equal(("C0001", 1650000d), items["13-5-1"]);
        Assert.Equal(("C0002", 1650000d), items["13-6-1"]);
        Assert.Equal(("C0002", 1650000d), items["13-6-2"]);

        var workbook = await FileAsync(app, "POST", "/api/payments/reference/download", new
        {
            filter.DocumentType, Target, filter.FromDate, filter.ToDate, Keys = new[] { "13-5-1", "13-6-1", "13-6-2" },
        }, cookie);
        // Rows are keyed here by DocEntry-Line, such as 5-1, 6-1 and 6-2, because invoice 6 has
        // two open items.
        var rows = Rows(workbook, "Dữ liệu").ToDictionary(r => r.Cells["DocumentLines[0].Key.DocEntry"] + "-" + r.Cells["DocumentLines[0].Key.Line"], r => r.Row);
        // Import ids group rows into payments: C0002's two rows share PT-0002, so the three rows
        // post as two payments.
        Assert.Equal("PT-0001 PT-0002 PT-0002", string.Join(" ", Rows(workbook, "Dữ liệu").Select(r => r.Cells["ImportId"])));
        const string amount = "DocumentLines[0].SumApplied";
        // C0001 is paid in cash; C0002 is paid by transfer with 1,000,000 on 6-1 and a blank
        // amount on 6-2.
        var filled = Edit(workbook, "Dữ liệu", ("CashAccount", rows["5-1"], "111100"), ("TransferAccount", rows["6-1"], "112100"),
            ("TransferReference", rows["6-1"], "UNC-2612"), (amount, rows["6-1"], 1000000), (amount, rows["6-2"], Blank.Value));

        // 1,700,000 applied to an item whose balance is 1,650,000 must be reported against that
        // balance.
        var over = (await app.CallAsync("POST", "/api/payments/reference/check", Form(Edit(filled, "Dữ liệu", (amount, rows["5-1"], 1700000)), filter), cookie)).Json;
        Assert.Contains(Errors(over), m => m.Contains("lớn hơn số còn nợ 1.650.000"));

        var check = (await app.CallAsync("POST", "/api/payments/reference/check", Form(filled, filter), cookie)).Json;
        Assert.Empty(Errors(check));
        var payments = check.GetProperty("payments").EnumerateArray().ToDictionary(p => p.GetProperty("cardCode").GetString()!);
        // C0001's cash total is the full 1,650,000 balance, C0002's transfer total is only the
        // 1,000,000 entered, and its first line still shows a balance of 1,650,000.
        Assert.Equal(("Tiền mặt", 1650000d), (payments["C0001"].GetProperty("means").GetString(), payments["C0001"].GetProperty("total").GetDouble()));
        Assert.Equal(("Chuyển khoản", 1000000d), (payments["C0002"].GetProperty("means").GetString(), payments["C0002"].GetProperty("total").GetDouble()));
        Assert.Equal(1650000, payments["C0002"].GetProperty("lines")[0].GetProperty("balanceNow").GetDouble());

        var started = await app.CallAsync("POST", "/api/payments/reference/jobs", new { Target, CheckId = check.GetProperty("checkId").GetString(), FileName = "pay.xlsx" }, cookie);
        var job = await app.WaitAsync($"/api/documents/import/jobs/{started.Json.GetProperty("jobId").GetString()}", cookie);
        Assert.Equal(2, job.GetProperty("created").GetInt32());

        // The partial payment PT-0002 must hold 1,000,000 by transfer to account 112100 against
        // invoice 6, installment 1.
        var part = await standIns.ReadServiceLayerAsync($"IncomingPayments({job.GetProperty("results").EnumerateArray().Single(r => r.GetProperty("importId").GetString() == "PT-0002").GetProperty("docEntry").GetString()})");
        Assert.Equal(("C0002", 1000000d, "112100", 6, 1), (part.GetProperty("CardCode").GetString(), part.GetProperty("TransferSum").GetDouble(), part.GetProperty("TransferAccount").GetString(),
            part.GetProperty("PaymentInvoices")[0].GetProperty("DocEntry").GetInt32(), part.GetProperty("PaymentInvoices")[0].GetProperty("InstallmentId").GetInt32()));
        var full = await standIns.ReadServiceLayerAsync("Invoices(5)");
        // Invoice 5 is fully paid and closes, while invoice 6 stays open with 1,000,000 paid.
        Assert.Equal(("bost_Close", 1650000d), (full.GetProperty("DocumentStatus").GetString(), full.GetProperty("PaidToDate").GetDouble()));
        var partly = await standIns.ReadServiceLayerAsync("Invoices(6)");
        Assert.Equal(("bost_Open", 1000000d), (partly.GetProperty("DocumentStatus").GetString(), partly.GetProperty("PaidToDate").GetDouble()));
    }

    /// <summary>Downloads the open items of these keys, fills the cash account (and the cells given), checks and posts
    /// the file; gives the job.</summary>
    private static async Task<JsonElement> PayAsync(App app, string cookie, string documentType, string[] keys, params (string Field, string Key, XLCellValue Value)[] cells)
    {
        // The date range is wider than in the first W9 test, and rows are keyed by
        // ObjType-DocEntry, such as 13-3, which is the form callers use in cells.
        var filter = new { DocumentType = documentType, Target, FromDate = "2026-11-01", ToDate = "2026-12-31" };
        var workbook = await FileAsync(app, "POST", "/api/payments/reference/download", new { filter.DocumentType, Target, filter.FromDate, filter.ToDate, Keys = keys }, cookie);
        var rows = Rows(workbook, "Dữ liệu").ToDictionary(r => r.Cells["DocumentLines[0].Key.ObjType"] + "-" + r.Cells["DocumentLines[0].Key.DocEntry"], r => r.Row);
        // CashAccount 111100 is filled on every row first; the caller's cells then go on the rows
        // their keys name, and these can also overwrite a cash cell.
        var filled = Edit(workbook, "Dữ liệu", [.. rows.Values.Select(r => ("CashAccount", r, (XLCellValue)"111100")), .. cells.Select(c => (c.Field, rows[c.Key], c.Value))]);
        var check = (await app.CallAsync("POST", "/api/payments/reference/check", Form(filled, filter), cookie)).Json;
        // A check error fails the test before any job is started, so the returned job always comes
        // from a clean check.
        Assert.Empty(Errors(check));
        var started = await app.CallAsync("POST", "/api/payments/reference/jobs", new { Target, CheckId = check.GetProperty("checkId").GetString(), FileName = "pay.xlsx" }, cookie);
        return await app.WaitAsync($"/api/documents/import/jobs/{started.Json.GetProperty("jobId").GetString()}", cookie);
    }

    /// <summary>
    /// Returns DocumentStatus and PaidToDate together, so a test compares both in one assertion.
    /// </summary>
    private static async Task<(string, double)> PaidAsync(StandIns standIns, string entity)
    {
        var document = await standIns.ReadServiceLayerAsync(entity);
        return (document.GetProperty("DocumentStatus").GetString()!, document.GetProperty("PaidToDate").GetDouble());
    }

    [Fact]
    public async Task W9_VendorInvoiceAndJournalLine_PostedAsOneOutgoingPayment()
    {
        using var app = new App(standIns);
        // A purchase invoice and a journal line go into one payment row group, so a single payment
        // is created.
        var job = await PayAsync(app, await SignInAsync(app), "VendorPayments", ["18-1-1", "30-2-1"]);
        Assert.Equal(1, job.GetProperty("created").GetInt32());
        var payment = await standIns.ReadServiceLayerAsync($"VendorPayments({job.GetProperty("results")[0].GetProperty("docEntry").GetString()})");
        // Cash 34,200,000 less the 33,000,000 paid on purchase invoice 1 leaves 1,200,000 applied
        // to the journal line.
        Assert.Equal(("V0001", 34200000d), (payment.GetProperty("CardCode").GetString(), payment.GetProperty("CashSum").GetDouble()));
        Assert.Equal(["it_PurchaseInvoice", "it_JournalEntry"], payment.GetProperty("PaymentInvoices").EnumerateArray().Select(l => l.GetProperty("InvoiceType").GetString()));
        Assert.Equal(("bost_Close", 33000000d), await PaidAsync(standIns, "PurchaseInvoices(1)"));
    }

    [Fact]
    public async Task W9_CreditNoteNetsTheInvoice_ForeignInvoicePaidInPartInItsCurrency()
    {
        using var app = new App(standIns);
        const string amount = "DocumentLines[0].SumApplied";
        // Only invoice 3 gets an explicit amount, 200, which is paid in its own currency; the
        // other rows are applied in full, and the three keys post as two payments.
        var job = await PayAsync(app, await SignInAsync(app), "IncomingPayments", ["13-1-1", "14-1-1", "13-3-1"], (amount, "13-3", 200));
        Assert.Equal(2, job.GetProperty("created").GetInt32());
        Assert.Equal(("bost_Close", 2200000d), await PaidAsync(standIns, "Invoices(1)"));
        Assert.Equal(("bost_Close", 220000d), await PaidAsync(standIns, "CreditNotes(1)"));
        Assert.Equal(("bost_Open", 200d), await PaidAsync(standIns, "Invoices(3)"));
    }

    // ---------- rules the lot job rests on ----------

    [Fact]
    public void LotSuggestion_BinsCappedByFreeBatchQuantity_InactiveBinsAndHeldOrBinlessSerialsSkipped()
    {
        // The stock is built by hand: one batch item B, one serial item S, and warehouse W with
        // bins W-A and W-B active and W-X inactive.
        var stock = new DocumentCopyService.LotStock();
        stock.Items["B"] = new() { ["ItemCode"] = "B", ["InventoryItem"] = "tYES", ["ManageBatchNumbers"] = "tYES" };
        stock.Items["S"] = new() { ["ItemCode"] = "S", ["InventoryItem"] = "tYES", ["ManageSerialNumbers"] = "tYES" };
        stock.Warehouses["W"] = new() { ["WarehouseCode"] = "W", ["EnableBinLocations"] = "tYES" };
        foreach (var (code, inactive) in new[] { ("W-A", "tNO"), ("W-B", "tNO"), ("W-X", "tYES") })
            stock.AddBin(new() { ["BinCode"] = code, ["Warehouse"] = "W", ["Inactive"] = inactive });
        // Builds one batch or serial row in W: item B gets a BatchNumber and any other item a
        // SerialNumber, and extra fields are set from the pairs given.
        Dictionary<string, object?> Row(string item, string number, params (string Key, object Value)[] more)
        {
            var row = new Dictionary<string, object?> { ["ItemCode"] = item, ["WarehouseCode"] = "W", [item == "B" ? "BatchNumber" : "SerialNumber"] = number };
            foreach (var (key, value) in more) row[key] = value;
            return row;
        }
        // B1 has 10 with 4 committed, leaving 6 free; B2 has 20 free and expires later, so FEFO
        // takes B1 first.
        stock.Batches =
        [
            Row("B", "B1", ("Quantity", 10d), ("CommittedQuantity", 4d), ("ExpiryDate", "2027-01-31"), ("Status", "bdsStatus_Released")),
            Row("B", "B2", ("Quantity", 20d), ("CommittedQuantity", 0d), ("ExpiryDate", "2027-06-30"), ("Status", "bdsStatus_Released")),
        ];
        // B1 lies in W-B and W-A with 5 each; B2 has 16 in the inactive W-X and 4 in W-B.
        stock.BatchBins =
        [
            Row("B", "B1", ("BinCode", "W-B"), ("Quantity", 5d)), Row("B", "B1", ("BinCode", "W-A"), ("Quantity", 5d)),
            Row("B", "B2", ("BinCode", "W-X"), ("Quantity", 16d)), Row("B", "B2", ("BinCode", "W-B"), ("Quantity", 4d)),
        ];
        // Only S1 has a committed quantity (1); S3 gets no bin row, and S2's bin is the inactive
        // W-X.
        stock.Serials = [.. new[] { ("S1", 1d), ("S2", 0d), ("S3", 0d), ("S4", 0d), ("S5", 0d) }
            .Select(s => Row("S", s.Item1, ("Quantity", 1d), ("CommittedQuantity", s.Item2), ("Status", "bdsStatus_Released")))];
        stock.SerialBins = [Row("S", "S1", ("BinCode", "W-A")), Row("S", "S2", ("BinCode", "W-X")), Row("S", "S4", ("BinCode", "W-B")), Row("S", "S5", ("BinCode", "W-A"))];
        static string Picks(IEnumerable<DocumentCopyService.Suggestion> picks) => string.Join(" ", picks.Select(p => $"{p.Number}@{p.Bin}:{p.Quantity}"));

        // One usage object is shared by all four calls, so a later call cannot pick again what an
        // earlier one took.
        var usage = new DocumentCopyService.LotUsage();
        // B1 has 6 free of 10: 5 from W-A, 1 from W-B; B2 goes on in W-B, never in the inactive W-X.
        Assert.Equal("B1@W-A:5 B1@W-B:1 B2@W-B:2", Picks(DocumentCopyService.SuggestIssue(stock, "FEFO", "B", "W", 8, "2026-12-15", usage)));
        // Asking for 5 gets only 2: B1 is used up, and B2 in W-B had 4, of which 2 were taken by
        // the earlier call.
        Assert.Equal("B2@W-B:2", Picks(DocumentCopyService.SuggestIssue(stock, "FEFO", "B", "W", 5, "2026-12-15", usage)));
        // S1 is held, S2 sits in an inactive bin, S3 has no bin.
        Assert.Equal("S4@W-B:1 S5@W-A:1", Picks(DocumentCopyService.SuggestIssue(stock, "FIFO", "S", "W", 3, "2026-12-15", usage)));
        // S4 and S5 are now marked used in the shared usage, so even one more serial finds
        // nothing.
        Assert.Empty(DocumentCopyService.SuggestIssue(stock, "FEFO", "S", "W", 1, "2026-12-15", usage));
    }
}
