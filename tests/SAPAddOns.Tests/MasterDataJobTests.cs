/*
 * Runs the master-data routes end to end against the shared StandIns fixture for items, business
 * partners and cost centers. A sign-in yields a cookie and a company target that every later call
 * carries. The Walk records supply the codes, paths and values for each kind. Fill turns a
 * downloaded workbook into the filled one, and Rows and ExportAsync read workbooks back as
 * path-to-value dictionaries. The main theory runs, in order, template setup, download, check,
 * cancel, import, stop, result and undo for each kind, while the conflict fact imports two checks
 * of the same row in reverse order.
 */
using System.Text.Json;
using ClosedXML.Excel;
using Xunit;
using static SAPAddOns.Tests.Workbooks;

namespace SAPAddOns.Tests;

/// <summary>
/// Job W5, master data (items, business partners, cost centers), from the app Program builds, behind the licence
/// gate, signed in against the Service Layer stand-in, with and without the HANA database profile.
/// </summary>
[Collection("stand-ins")]
public class MasterDataJobTests(StandIns standIns)
{
    /// <summary>
    /// Sent to setup and also placed in each target. Inside this class the name hides the
    /// System.Environment type.
    /// </summary>
    private const string Environment = "TEST";

    /// <summary>First-run setup through the W1 routes, then the sign-in; answers the cookie and the company target.</summary>
    private async Task<(string Cookie, object Target)> SignInAsync(App app, bool database)
    {
        // The database flag decides whether this sign-in reads through the HANA profile. In the
        // database run this method is called a second time on another App with false, and each App
        // does its own setup.
        await app.SetupAsync(standIns.ServiceLayerUrl, Environment, database);
        var companies = await app.CallAsync("GET", "/api/auth/companies");
        // First throws when no connection lists StandIns.Company, so a missing company fails here
        // rather than at sign-in.
        var connection = companies.Json.EnumerateArray().First(c => c.GetProperty("company").GetString() == StandIns.Company);
        var cookie = await app.SignInAsync(connection.GetProperty("id").GetString()!);
        // The anonymous target carries the company name, the connection's enterprise value under
        // HOST, and the environment. It is passed unchanged in every request body that names a
        // target.
        return (cookie, new { Name = StandIns.Company, HOST = connection.GetProperty("enterprise").GetString(), Environment });
    }

    /// <summary>
    /// One kind's walk: the row of the company edited (a column and a list row where the kind has lists), the new row
    /// (with its list rows) and the row with a mistake the check catches.
    /// </summary>
    private sealed record Walk(string Kind, string Key, string Name, string[] Lists, int[] PriceLists, string ExtraColumn,
        string Code, (string Sheet, string Path, object Value)[] Edit, string NewCode, (string Sheet, string Path, object Value)[] New,
        (string Path, object Value) Mistake);

    /// <summary>
    /// The edited code depends on the profile, since each profile holds different rows. Price list
    /// 1 is the only one requested, and the edit writes the ItemPrice:1 column. The mistake row
    /// puts 999 in ItemsGroupCode, which the check must report on that field.
    /// </summary>
    private static Walk Items(bool database, string stamp) => new("items", "ItemCode", "ItemName", [], [1], "ForeignName",
        database ? "A0001" : "A2",
        [("", "ItemName", "Hàng sửa bằng file " + stamp), ("", "ItemPrice:1", 16000)],
        "N" + stamp, [("", "ItemName", "Mặt hàng mới " + stamp), ("", "ItemsGroupCode", "100 – Hàng hóa"), ("", "ItemPrice:1", 12000)],
        ("ItemsGroupCode", "999"));

    /// <summary>
    /// Lists names the three collections asked for at download. With the database profile the edit
    /// writes an Addresses list row; without it, a Contact Persons row. The new partner gets one
    /// row on each of the three list sheets, and the bank code chosen depends on the profile.
    /// </summary>
    private static Walk Partners(bool database, string stamp) => new("business-partners", "CardCode", "CardName",
        ["BPAddresses", "ContactEmployees", "BPBankAccounts"], [], "Phone2",
        database ? "C0001" : "C001",
        database
            ? [("", "CardName", "Đối tác sửa bằng file " + stamp), ("Addresses", "BPAddresses.Street", "Đường sửa " + stamp)]
            : [("", "CardName", "Đối tác sửa bằng file " + stamp), ("Contact Persons", "ContactEmployees.E_Mail", "sua" + stamp + "@minhan.vn")],
        "K" + stamp,
        [("", "CardName", "Đối tác mới " + stamp), ("", "Currency", "VND – Việt Nam Đồng"),
         ("Addresses", "BPAddresses.AddressType", "B – Bill To"), ("Addresses", "BPAddresses.AddressName", "Trụ sở"), ("Addresses", "BPAddresses.City", "Hà Nội"),
         ("Contact Persons", "ContactEmployees.Name", "Người liên hệ " + stamp), ("Contact Persons", "ContactEmployees.E_Mail", "lienhe" + stamp + "@moi.vn"),
         ("Bank Accounts", "BPBankAccounts.Country", "VN – Việt Nam"),
         ("Bank Accounts", "BPBankAccounts.BankCode", database ? "NHA – Ngân hàng Thương mại A (VN)" : "VCB – Ngân hàng TMCP Ngoại thương Việt Nam (VN)"),
         ("Bank Accounts", "BPBankAccounts.AccountNo", "9" + stamp)],
        ("Currency", "XYZ"));

    /// <summary>
    /// Cost centers have no lists or price lists, so every edit and new cell sits on the main
    /// sheet. The mistake row's EffectiveFrom value is the field the check must flag.
    /// </summary>
    private static Walk CostCenters(bool database, string stamp) => new("cost-centers", "CenterCode", "CenterName", [], [], "GroupCode",
        database ? "KD" : "PC02",
        [("", "CenterName", "Phòng sửa " + stamp)],
        "T" + stamp, [("", "CenterName", "Cost center mới " + stamp), ("", "InWhichDimension", "1 – Phòng ban"), ("", "EffectiveFrom", "2026-01-01"), ("", "Active", "Yes")],
        ("EffectiveFrom", "31/02/2026"));

    /// <summary>The values of a sheet's data rows (from row 3), by path.</summary>
    private static List<Dictionary<string, string>> Rows(IXLWorksheet sheet)
    {
        // Row 1 holds the paths, keyed by column number. ToDictionary throws if two headers repeat
        // a path. Row 2 is never read.
        var paths = sheet.Row(1).CellsUsed().ToDictionary(c => c.Address.ColumnNumber, c => c.GetString());
        // The count is clamped at zero so a sheet with no data rows gives an empty range. For
        // example, a last used row of 7 reads rows 3 to 7. Rows whose cells are all empty are
        // dropped.
        return Enumerable.Range(3, Math.Max(0, (sheet.LastRowUsed()?.RowNumber() ?? 0) - 2))
            .Select(r => paths.ToDictionary(p => p.Value, p => sheet.Cell(r, p.Key).GetString()))
            .Where(r => r.Values.Any(v => v.Length > 0)).ToList();
    }

    /// <summary>
    /// The filled workbook from the downloaded one: of the company's rows only the one edited (and its list rows), the
    /// edit made, the new row with its list rows, and (when asked) the row with a mistake.
    /// </summary>
    private static byte[] Fill(byte[] export, Walk walk, bool mistake)
    {
        using var book = Open(export);
        var main = book.Worksheet(1);
        // Finds the edited row by its key. First throws when the code is not on the sheet, so each
        // walk's Code must exist in the company.
        var keep = Enumerable.Range(3, main.LastRowUsed()!.RowNumber() - 2).First(r => main.Cell(r, Column(main, walk.Key)).GetString() == walk.Code);
        var idColumn = Column(main, "ImportId");
        // The kept row's ImportId is what ties list-sheet rows to it. When the main sheet has no
        // ImportId column this is empty and no ids are written later.
        var importId = idColumn > 0 ? main.Cell(keep, idColumn).GetString() : "";
        // Rows are deleted bottom-up so a deletion never shifts a row still to be visited. On the
        // main sheet every row but the kept one goes, so the kept row ends up at row 3. On list
        // sheets only rows with the kept row's ImportId stay, and the first of them also lands on
        // row 3.
        foreach (var sheet in book.Worksheets.Where(s => s.Visibility == XLWorksheetVisibility.Visible && (Column(s, "ImportId") > 0 || s == main)))
            for (var r = sheet.LastRowUsed()!.RowNumber(); r >= 3; r--)
                if (sheet == main ? r != keep : sheet.Cell(r, Column(sheet, "ImportId")).GetString() != importId)
                    sheet.Row(r).Delete();
        // Edits always write row 3, which relies on the deletions above having moved the kept row,
        // or its first list row, there. An empty sheet name means the main sheet.
        foreach (var (name, path, value) in walk.Edit)
        {
            var sheet = name.Length == 0 ? main : book.Worksheet(name);
            sheet.Cell(3, Column(sheet, path)).Value = XLCellValue.FromObject(value);
        }
        // Appends one row after the last used one. The id links a main row with its list rows on
        // other sheets.
        void Add(IXLWorksheet sheet, IEnumerable<(string Path, object Value)> cells, string id)
        {
            // On a sheet holding only the two header rows, the last used row is 2, so the new row
            // goes to 3. After the kept row at 3, it goes to 4.
            var row = Math.Max(3, (sheet.LastRowUsed()?.RowNumber() ?? 0) + 1);
            // Ids are written only when the main sheet had an ImportId column, even on list
            // sheets.
            if (idColumn > 0) sheet.Cell(row, Column(sheet, "ImportId")).Value = id;
            foreach (var (path, value) in cells) sheet.Cell(row, Column(sheet, path)).Value = XLCellValue.FromObject(value);
        }
        // An empty NewCode, as in the conflict test, skips the new main row. The key cell is
        // prepended so the code is set with the other main-sheet cells.
        if (walk.NewCode.Length > 0)
            Add(main, walk.New.Where(c => c.Sheet.Length == 0).Select(c => (c.Path, c.Value)).Prepend((walk.Key, walk.NewCode)), "90");
        // List cells are grouped by sheet name so each list sheet gets one new row sharing id 90
        // with the new main row.
        foreach (var group in walk.New.Where(c => c.Sheet.Length > 0).GroupBy(c => c.Sheet))
            Add(book.Worksheet(group.Key), group.Select(c => (c.Path, c.Value)), "90");
        // The mistake row is added last, under id 91, with no list rows. Its code is NewCode plus
        // X, which the test later looks up.
        if (mistake)
            Add(main, [(walk.Key, walk.NewCode + "X"), (walk.Name, "Dòng có lỗi"), walk.Mistake], "91");
        return Save(book);
    }

    /// <summary>
    /// The workbook goes up as filled.xlsx, with the options object under the options part.
    /// </summary>
    private static MultipartFormDataContent Form(byte[] workbook, object options) => Upload(workbook, "filled.xlsx", "options", options);

    /// <summary>
    /// Starts a check, then polls its status route through WaitAsync. It fails the test unless the
    /// start answers 200 and the final status is DONE. The returned JSON carries both checkId and
    /// result, which later calls use.
    /// </summary>
    private static async Task<JsonElement> CheckAsync(App app, Walk walk, object target, string cookie, byte[] workbook, string mode)
    {
        var started = await app.CallAsync("POST", $"/api/master-data/{walk.Kind}/check", Form(workbook, new { Target = target, Mode = mode }), cookie);
        Assert.True(started.Status == 200, started.Body);
        var done = await app.WaitAsync($"/api/master-data/{walk.Kind}/check/{started.Json.GetProperty("checkId").GetString()}", cookie);
        Assert.True(done.GetProperty("status").GetString() == "DONE", done.ToString());
        return done;
    }

    /// <summary>
    /// Throws when no result row has the code, which makes a missing row fail the calling test.
    /// </summary>
    private static JsonElement Row(JsonElement check, string code) =>
        check.GetProperty("result").GetProperty("rows").EnumerateArray().First(r => r.GetProperty("code").GetString() == code);

    /// <summary>
    /// Starts a job from a finished check's id. Detail is requested so the conflict test can read
    /// the per-row rows array.
    /// </summary>
    private static async Task<JsonElement> ImportAsync(App app, Walk walk, string cookie, JsonElement check)
    {
        var started = await app.CallAsync("POST", $"/api/master-data/{walk.Kind}/jobs", new { CheckId = check.GetProperty("checkId").GetString() }, cookie);
        Assert.True(started.Status == 200, started.Body);
        // Returns whatever WaitAsync ends on. Callers assert the status and counts themselves.
        return await app.WaitAsync($"/api/master-data/{walk.Kind}/jobs/{started.Json.GetProperty("jobId").GetString()}?withDetail=true", cookie);
    }

    /// <summary>The company's rows of the given codes, downloaded through the program's own route.</summary>
    private static async Task<List<Dictionary<string, string>>> ExportAsync(App app, Walk walk, object target, string cookie, params string[] codes)
    {
        // The Codes filter limits the download to the named rows, and the walk's lists and price
        // lists are included so list-sheet values can be compared.
        var download = await app.CallAsync("POST", $"/api/master-data/{walk.Kind}/download",
            new { Target = target, Mode = "upsert", Source = "export", walk.Lists, walk.PriceLists, Filter = new { Codes = codes } }, cookie);
        Assert.True(download.Status == 200, download.Body);
        using var book = download.Workbook;
        // Rows from all matching sheets are flattened into one list, each tagged with its sheet
        // under __sheet. Callers can then look up any path without knowing which sheet holds it.
        return book.Worksheets.Where(s => s.Visibility == XLWorksheetVisibility.Visible && (Column(s, "ImportId") > 0 || Column(s, walk.Key) > 0))
            .SelectMany(s => Rows(s).Select(r => { r["__sheet"] = s.Name; return r; })).ToList();
    }

    /// <summary>
    /// Context, template catalog and save, count, download of the company's rows and its preview, check of a filled workbook
    /// (one new row, one edited row, one row with a mistake), the check's file and cancel, the import (new row POSTed, edited
    /// row PATCHed after it is read again), its stop, result and undo workbook, and the undo workbook imported again, for
    /// items, business partners and cost centers; reads through the HANA database profile or through the Service Layer.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task MasterData_DownloadCheckImportUndo(bool database)
    {
        // The App is used for every call except the reads that must show what SAP holds after a
        // write.
        using var app = new App(standIns);
        var (cookie, target) = await SignInAsync(app, database);
        // With the database profile the reads come from the company database, which the Service Layer stand-in does not
        // write to: what SAP holds after a write is read through a sign-in without the profile.
        using var serviceLayerApp = database ? new App(standIns) : null;
        // In the database run a second App signs in without the profile. Otherwise the reader
        // shares the main sign-in.
        var (readerCookie, readerTarget) = database ? await SignInAsync(serviceLayerApp!, false) : (cookie, target);
        var reader = serviceLayerApp ?? app;
        // Plain digits from 100000 to 999998 make each run's new codes and names unique, so reruns
        // against the same company do not collide.
        var stamp = Random.Shared.Next(100000, 999999).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The kinds run in sequence on one sign-in, and a failure in one kind stops the later
        // ones.
        foreach (var walk in new[] { Items(database, stamp), Partners(database, stamp), CostCenters(database, stamp) })
        {
            var route = "/api/master-data/" + walk.Kind;
            // Context must list at least one type.
            var context = await app.CallAsync("POST", route + "/context", new { Target = target }, cookie);
            Assert.True(context.Status == 200, context.Body);
            Assert.NotEmpty(context.Json.GetProperty("types").EnumerateArray());

            // The catalog must offer ExtraColumn so it can be added to the saved template.
            var catalog = await app.CallAsync("POST", route + "/template/catalog", new { Target = target }, cookie);
            Assert.True(catalog.Status == 200, catalog.Body);
            Assert.Contains(catalog.Json.GetProperty("fields").EnumerateArray(), f => f.GetProperty("path").GetString() == walk.ExtraColumn);
            // The saved template is the preset plus ExtraColumn, with empty labels. The download
            // below then proves the template drives the workbook columns.
            var columns = catalog.Json.GetProperty("preset").EnumerateArray().Select(p => p.GetString()!).Append(walk.ExtraColumn).ToList();
            var saved = await app.CallAsync("PUT", route + "/template", new { Target = target, Columns = columns.Select(c => new { Path = c, Label = "" }) }, cookie);
            Assert.True(saved.Status == 200, saved.Body);
            Assert.Contains(saved.Json.EnumerateArray(), c => c.GetProperty("path").GetString() == walk.ExtraColumn);
            // Reading the catalog again must now report the saved template as an array.
            catalog = await app.CallAsync("POST", route + "/template/catalog", new { Target = target }, cookie);
            Assert.Equal(JsonValueKind.Array, catalog.Json.GetProperty("saved").ValueKind);

            // Count uses the same mode, source and lists as the download and must find at least
            // one row.
            var count = await app.CallAsync("POST", route + "/count", new { Target = target, Mode = "upsert", Source = "export", walk.Lists }, cookie);
            Assert.True(count.Status == 200, count.Body);
            Assert.True(count.Json.GetProperty("count").GetInt32() > 0, count.Body);

            // This workbook's bytes are reused by every Fill below, so each check starts from the
            // same download.
            var download = await app.CallAsync("POST", route + "/download", new { Target = target, Mode = "upsert", Source = "export", walk.Lists, walk.PriceLists }, cookie);
            Assert.True(download.Status == 200, download.Body);
            using (var book = download.Workbook)
            {
                Assert.True(Column(book.Worksheet(1), walk.ExtraColumn) > 0);
                Assert.Contains(Rows(book.Worksheet(1)), r => r[walk.Key] == walk.Code);
            }
            // The preview is fetched by the id the download returns in its X-Preview-Id header.
            var preview = await app.CallAsync("GET", $"{route}/preview/{download.Headers["X-Preview-Id"]}", null, cookie);
            Assert.True(preview.Status == 200, preview.Body);
            Assert.Contains(preview.Json.GetProperty("sheets")[0].GetProperty("rows").EnumerateArray(), r => r.EnumerateArray().Any(c => c.GetString() == walk.Code));
            // Snapshot of the edited row before any import, compared with the restored values at
            // the end.
            var before = (await ExportAsync(reader, walk, readerTarget, readerCookie, walk.Code)).ToList();

            // The check: the new row is added, the edited one is an edit with its before and after, the mistake is caught.
            var check = await CheckAsync(app, walk, target, cookie, Fill(download.Bytes, walk, mistake: true), "upsert");
            // The exact tuple comparison requires one add, one edit and one error, so any extra
            // row classified differently fails.
            var result = check.GetProperty("result");
            Assert.True((1, 1, 1) == (result.GetProperty("add").GetInt32(), result.GetProperty("edit").GetInt32(), result.GetProperty("errors").GetInt32()), result.ToString());
            Assert.Equal("add", Row(check, walk.NewCode).GetProperty("kind").GetString());
            var edited = Row(check, walk.Code);
            Assert.Equal("edit", edited.GetProperty("kind").GetString());
            // Edit[0] is the main-sheet name in all three walks, so its value must appear as an
            // after value among the changes.
            Assert.Contains(edited.GetProperty("changes").EnumerateArray(), c => c.GetProperty("after").GetString() == walk.Edit[0].Value.ToString());
            var mistake = Row(check, walk.NewCode + "X");
            Assert.Equal("error", mistake.GetProperty("kind").GetString());
            Assert.Contains(mistake.GetProperty("issues").EnumerateArray(), i => i.GetProperty("field").GetString() == walk.Mistake.Path);
            // The check file marks the mistake row in its __Status column. GetValueOrDefault keeps
            // rows without that column from throwing.
            var checkId = check.GetProperty("checkId").GetString();
            var checkFile = await app.CallAsync("GET", $"{route}/check/{checkId}/file", null, cookie);
            Assert.True(checkFile.Status == 200, checkFile.Body);
            using (var book = checkFile.Workbook)
                Assert.Contains(Rows(book.Worksheet(1)), r => r.GetValueOrDefault("__Status") == "Lỗi");
            // A check with errors cannot start a job, and the route answers 400.
            var refused = await app.CallAsync("POST", route + "/jobs", new { CheckId = checkId }, cookie);
            Assert.Equal(400, refused.Status);

            // This check is not awaited before the cancel. It may already be finished, so both
            // CANCELLED and DONE are accepted.
            var again = await app.CallAsync("POST", route + "/check", Form(Fill(download.Bytes, walk, mistake: false), new { Target = target, Mode = "upsert" }), cookie);
            var cancel = await app.CallAsync("POST", $"{route}/check/{again.Json.GetProperty("checkId").GetString()}/cancel", null, cookie);
            Assert.True(cancel.Status == 200, cancel.Body);
            Assert.Contains((await app.WaitAsync($"{route}/check/{again.Json.GetProperty("checkId").GetString()}", cookie)).GetProperty("status").GetString(), new[] { "CANCELLED", "DONE" });

            // The file mended: the import adds the new row and writes the edit.
            check = await CheckAsync(app, walk, target, cookie, Fill(download.Bytes, walk, mistake: false), "upsert");
            // Without the mistake row the check must report no errors, or the job would be
            // refused.
            Assert.Equal(0, check.GetProperty("result").GetProperty("errors").GetInt32());
            // The job must create exactly the new row and update exactly the edited one.
            var job = await ImportAsync(app, walk, cookie, check);
            Assert.True(job.GetProperty("status").GetString() == "COMPLETED" && job.GetProperty("created").GetInt32() == 1 && job.GetProperty("updated").GetInt32() == 1, job.ToString());
            var jobId = job.GetProperty("jobId").GetString();
            // Stopping a job that has already finished still answers 200 and leaves its status
            // COMPLETED.
            var stop = await app.CallAsync("POST", $"{route}/jobs/{jobId}/stop", null, cookie);
            Assert.True(stop.Status == 200 && stop.Json.GetProperty("status").GetString() == "COMPLETED", stop.Body);
            var resultFile = await app.CallAsync("GET", $"{route}/jobs/{jobId}/result", null, cookie);
            Assert.True(resultFile.Status == 200, resultFile.Body);
            // The result sheet must hold exactly two rows. Their statuses are sorted so the row
            // order does not matter.
            using (var book = resultFile.Workbook)
                Assert.Equal(["Đã sửa", "Đã thêm"], Rows(book.Worksheet(1)).Select(r => r["__Status"]).Order());
            // Read through the reader so the database run sees what the Service Layer holds. Each
            // edit value may be on any sheet, and numbers are compared through ToString.
            var after = await ExportAsync(reader, walk, readerTarget, readerCookie, walk.Code, walk.NewCode);
            foreach (var (sheet, path, value) in walk.Edit)
                Assert.Contains(after, r => r.GetValueOrDefault(path) == value.ToString());
            Assert.Contains(after, r => r.GetValueOrDefault(walk.Key) == walk.NewCode);

            // The undo workbook holds the values before the edit; imported again, it restores them.
            var undo = await app.CallAsync("GET", $"{route}/jobs/{jobId}/undo", null, cookie);
            // The undo workbook is checked and imported through the reader, so in the database run
            // the check compares it with the values after the import rather than with the company
            // database.
            Assert.True(undo.Status == 200, undo.Body);
            var restore = await CheckAsync(reader, walk, readerTarget, readerCookie, undo.Bytes, "edit");
            Assert.Equal("edit", Row(restore, walk.Code).GetProperty("kind").GetString());
            // Exactly one update is expected from the undo import.
            Assert.Equal(1, (await ImportAsync(reader, walk, readerCookie, restore)).GetProperty("updated").GetInt32());
            var restored = await ExportAsync(reader, walk, readerTarget, readerCookie, walk.Code);
            // For each edited path, the non-empty values before and after the restore are compared
            // as sorted lists. Null and empty values drop out, so rows of other sheets that lack
            // the path do not count.
            foreach (var (sheet, path, _) in walk.Edit)
                Assert.Equal(before.Select(r => r.GetValueOrDefault(path)).Where(v => v is { Length: > 0 }).Order(),
                    restored.Select(r => r.GetValueOrDefault(path)).Where(v => v is { Length: > 0 }).Order());
        }
    }

    /// <summary>
    /// A row edited in SAP after the check (here by another import of the same row) is read again before the write and
    /// is not overwritten: the job reports a conflict. The other import's undo workbook puts the row back.
    /// </summary>
    [Fact]
    public async Task MasterData_RowChangedInSapAfterTheCheck_IsAConflict()
    {
        // Uses only the Service Layer sign-in, with the profile off.
        using var app = new App(standIns);
        var (cookie, target) = await SignInAsync(app, false);
        var stamp = Random.Shared.Next(100000, 999999).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Builds a walk that only renames row U1. An empty NewCode means Fill adds no new or
        // mistake row. ImportAsync and ExportAsync use only its kind, key and lists, so the name
        // passed there does not matter.
        Walk Edit(string name) => new("items", "ItemCode", "ItemName", [], [], "", "U1", [("", "ItemName", name)], "", [], ("", ""));
        // Edit mode, filtered to U1, so the workbook holds that row alone.
        var download = await app.CallAsync("POST", "/api/master-data/items/download", new { Target = target, Mode = "edit", Source = "export", Filter = new { Codes = new[] { "U1" } } }, cookie);
        Assert.True(download.Status == 200, download.Body);

        // Both checks read the row in the same state before either import.
        var first = await CheckAsync(app, Edit("Giấy lần một " + stamp), target, cookie, Fill(download.Bytes, Edit("Giấy lần một " + stamp), false), "edit");
        var second = await CheckAsync(app, Edit("Giấy lần hai " + stamp), target, cookie, Fill(download.Bytes, Edit("Giấy lần hai " + stamp), false), "edit");
        Assert.Equal("edit", Row(first, "U1").GetProperty("kind").GetString());
        // The second check is imported first and writes its name.
        var written = await ImportAsync(app, Edit(""), cookie, second);
        Assert.Equal(1, written.GetProperty("updated").GetInt32());

        // The first check's row has changed since it was checked. The job must update nothing,
        // report one conflict, and leave the second name in place.
        var refused = await ImportAsync(app, Edit(""), cookie, first);
        Assert.Equal((0, 1), (refused.GetProperty("updated").GetInt32(), refused.GetProperty("conflict").GetInt32()));
        var row = refused.GetProperty("rows")[0];
        Assert.Equal("CONFLICT", row.GetProperty("status").GetString());
        Assert.Contains("sau lúc kiểm tra", row.GetProperty("message").GetString());
        // Single also asserts that the filtered export holds exactly one row.
        Assert.Equal("Giấy lần hai " + stamp, (await ExportAsync(app, Edit(""), target, cookie, "U1")).Single()["ItemName"]);

        // The undo of the job that wrote must bring back the name U1 had before either import,
        // which the last line compares with that literal.
        var undo = await app.CallAsync("GET", $"/api/master-data/items/jobs/{written.GetProperty("jobId").GetString()}/undo", null, cookie);
        await ImportAsync(app, Edit(""), cookie, await CheckAsync(app, Edit(""), target, cookie, undo.Bytes, "edit"));
        Assert.Equal("Giấy A4 (cái / hộp 12)", (await ExportAsync(app, Edit(""), target, cookie, "U1")).Single()["ItemName"]);
    }
}
