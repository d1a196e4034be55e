/*
 * Runs the field, user-table and UDO jobs end to end over HTTP. SignInAsync does first-run setup
 * and sign-in, keeping the cookie and the target rows from /api/udfsap/options; Target turns one
 * of those rows into the shape the udfsap and import routes take. Workbook tests fetch a template,
 * fill it with Put and upload it with Upload. They then validate, start a job from the returned
 * session id and poll it with WaitAsync, and finally read its rows, detail and result workbook.
 * The last three tests check rules that refuse input before any company is called.
 */
using System.Text.Json;
using ClosedXML.Excel;
using Xunit;
using static SAPAddOns.Tests.Workbooks;

namespace SAPAddOns.Tests;

/// <summary>
/// Jobs W3 (user-defined fields in several companies), W4 (user-defined fields from Excel) and
/// W10 (user table / UDO data from Excel), from the app Program builds, behind the licence gate, signed
/// in against the Service Layer stand-in.
/// </summary>
[Collection("stand-ins")]
public class UdfUdoJobTests(StandIns standIns)
{
    /// <summary>
    /// Holds the App, which each test disposes through using var app = s.App, together with the
    /// sign-in cookie and the target rows.
    /// </summary>
    private sealed record Session(App App, string Cookie, JsonElement[] Targets);

    /// <summary>First-run setup through the sign-in routes: the HANA profile, one Service Layer connection per company, signed in to the first.</summary>
    private async Task<Session> SignInAsync()
    {
        var app = new App(standIns);
        // CookieOf takes the cookie from the setup answer; the ! assumes setup signs in, which
        // every call below needs.
        var cookie = App.CookieOf(await app.SetupAsync(standIns.ServiceLayerUrl))!;
        var options = await app.CallAsync("GET", "/api/udfsap/options", null, cookie);
        // One target row per company; W3 expects exactly two.
        var targets = options.Json.GetProperty("targetRows").EnumerateArray().ToArray();
        return new Session(app, cookie, targets);
    }

    private static object Target(Session session, string company, bool selected = true)
    {
        // Single throws unless exactly one target row carries this company name.
        var row = session.Targets.Single(t => t.GetProperty("name").GetString() == company);
        // Serialised as the route's target row, always naming the Service Layer as connection
        // method.
        return new { Environment = row.GetProperty("environment").GetString(), HOST = row.GetProperty("host").GetString(), Name = company, ConnectionMethod = "SERVICE_LAYER", Selected = selected };
    }

    /// <summary>
    /// The request object goes in a form part named request, next to the workbook file.
    /// </summary>
    private static MultipartFormDataContent Upload(byte[] workbook, string name, object request) => Workbooks.Upload(workbook, name, "request", request);

    /// <summary>Writes these rows into a template's sheet from row 2 (row 1 holds its field names).</summary>
    private static void Put(IXLWorksheet sheet, object[][] rows)
    {
        // rows[r][c] lands in row r + 2, column c + 1, so rows[0][0] is A2. FromObject keeps
        // numbers numeric and strings as text, which the UDO type checks depend on.
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++) sheet.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
    }

    /// <summary>
    /// A JSON null reads as an empty string.
    /// </summary>
    private static string[] Texts(JsonElement array, string property) =>
        [.. array.EnumerateArray().Select(e => e.GetProperty(property).GetString() ?? "")];

    // ---------- W3 ----------

    [Fact]
    public async Task W3_TableAndFieldAddedInTwoCompanies_FieldUpdatedAndDeleted_ListsAndFieldReadBack()
    {
        var s = await SignInAsync();
        using var app = s.App;
        var vn = Target(s, StandIns.Company);
        var both = new[] { vn, Target(s, StandIns.OtherCompany) };

        // The companies come from the database server's company list, each with its Service Layer way of writing.
        var server = (await app.CallAsync("GET", "/api/udfsap/companies", null, s.Cookie)).Json.GetProperty("servers").EnumerateArray().Single();
        // Company names are asserted in the order the server lists them.
        Assert.Equal(["Demo Trading Inc.", "Công ty TNHH Demo Việt Nam"], Texts(server.GetProperty("companies"), "name"));
        Assert.Equal(2, s.Targets.Length);
        // Superset: the listed codes may hold more than these four.
        var lists = await app.CallAsync("POST", "/api/udfsap/lists", new { Target = vn }, s.Cookie);
        Assert.Superset(new HashSet<string> { "SAP_NOTE", "SAP_PROJ", "SAP_PROJL", "SAP_SEQ" }, Texts(lists.Json.GetProperty("items"), "code").ToHashSet());
        // The table name is given in lower case and the field with its U_ prefix. The field is
        // still found, with size 30 and three valid values.
        var field = await app.CallAsync("POST", "/api/udfsap/field", new { Target = vn, TableScope = "Table SAP", TableName = "oitm", FieldName = "U_Origin" }, s.Cookie);
        Assert.True(field.Json.GetProperty("found").GetBoolean(), field.Body);
        Assert.Equal(30, field.Json.GetProperty("size").GetInt32());
        Assert.Equal(["VN", "CN", "JP"], Texts(field.Json.GetProperty("validValues"), "value"));

        // Builds one execute request against both companies. The field is named without U_ and the
        // table without @, yet the outcomes read U_Grade (@SAP_GRADE), so the server adds both.
        object Field(string operation, int size, string[] values, string name = "Grade", string confirm = "") => new
        {
            Operation = operation, TableScope = "Table UDT", TableName = "SAP_GRADE", FieldName = name, FieldDescription = "Hạng hàng", FieldType = "db_Alpha",
            FieldLength = size, ValidValues = values.Select(v => new { Value = v, Description = "Hạng " + v }), ConfirmFieldName = confirm, Targets = both,
        };
        // Only the JSON body is kept; the status code is not checked.
        async Task<JsonElement> Execute(object request) => (await app.CallAsync("POST", "/api/udfsap/execute", request, s.Cookie)).Json;
        string[] Outcomes(JsonElement answer)
        {
            var outcomes = Texts(answer.GetProperty("results"), "outcome");
            Assert.Equal(2, outcomes.Length); // one per company
            return outcomes;
        }

        // A new user table in both companies; its description is typed in the field name box.
        var newTable = await Execute(new { Operation = "Add", TableScope = "New Table", TableName = "@SAP_GRADE", FieldName = "Bảng hạng", FieldType = "bott_NoObject", Targets = both });
        Assert.All(Outcomes(newTable), o => Assert.Equal("Đã thêm bảng @SAP_GRADE", o));

        // A bad name is refused by the rules before any company is called.
        var bad = await Execute(Field("Add", 5, ["A"], name: "1Grade"));
        Assert.False(bad.GetProperty("success").GetBoolean());
        Assert.Contains("1Grade", bad.GetProperty("message").GetString());
        Assert.Empty(bad.GetProperty("results").EnumerateArray());

        var added = await Execute(Field("Add", 5, ["A"]));
        Assert.True(added.GetProperty("success").GetBoolean(), added.ToString());
        Assert.All(Outcomes(added), o => Assert.Equal("Đã thêm U_Grade (@SAP_GRADE)", o));

        // Update: the size only grows, valid values are only added.
        var shrunk = await Execute(Field("Update", 3, ["A"]));
        Assert.All(Outcomes(shrunk), o => Assert.Contains("không cho giảm độ dài field (hiện tại 5)", o));
        var grown = await Execute(Field("Update", 10, ["A", "B"]));
        Assert.True(grown.GetProperty("success").GetBoolean(), grown.ToString());
        Assert.All(Outcomes(grown), o => Assert.StartsWith("Đã sửa U_Grade (@SAP_GRADE)", o));
        // The first company's requestBody is the body sent to SAP. It carries Size 10 and, in
        // ValidValuesMD, only B, since A is already there.
        var patch = JsonDocument.Parse(grown.GetProperty("results")[0].GetProperty("requestBody").GetString()!).RootElement;
        Assert.Equal(10, patch.GetProperty("Size").GetInt32());
        Assert.Equal(["B"], Texts(patch.GetProperty("ValidValuesMD"), "Value"));
        // Sending the identical update again finds nothing to change in either company.
        Assert.All(Outcomes(await Execute(Field("Update", 10, ["A", "B"]))), o => Assert.StartsWith("Không đổi", o));

        // Delete needs the name retyped.
        var unconfirmed = await Execute(Field("Delete", 10, [], confirm: "Grad"));
        Assert.False(unconfirmed.GetProperty("success").GetBoolean());
        Assert.Empty(unconfirmed.GetProperty("results").EnumerateArray());
        // The confirmation matches regardless of case and with or without the U_ prefix: u_grade
        // here, Grade below.
        var deleted = await Execute(Field("Delete", 10, [], confirm: "u_grade"));
        Assert.True(deleted.GetProperty("success").GetBoolean(), deleted.ToString());
        Assert.All(Outcomes(deleted), o => Assert.Equal("Đã xóa U_Grade (@SAP_GRADE)", o));
        // The field is already gone, so each company reports it missing.
        Assert.All(Outcomes(await Execute(Field("Delete", 10, [], confirm: "Grade"))), o => Assert.Contains("Không có field U_Grade", o));
    }

    // ---------- W4 ----------

    [Fact]
    public async Task W4_FieldsImportedFromWorkbook_ExistingSkipped_BadRowMarked()
    {
        var s = await SignInAsync();
        using var app = s.App;
        // Fetched signed in here; the rules test further down fetches the same template with no
        // cookie.
        var template = await app.CallAsync("GET", "/api/udfs/import/template", null, s.Cookie);
        Assert.Equal(200, template.Status);
        using var book = template.Workbook;
        var udfs = book.Worksheet("UDFs");
        // Row 1 names these seven columns, in the order each row below follows.
        Assert.Equal(["TableName", "FieldName", "Description", "Type", "SubType", "Size", "Mandatory"], Enumerable.Range(1, 7).Select(c => udfs.Cell(1, c).GetString()));
        // One field the company already has, one the validator refuses (db_Float needs a sub type), one new with two valid values.
        string[][] rows =
        [
            ["OITM", "Brand", "Thương hiệu", "db_Alpha", "st_None", "30", "No"],
            ["OCRD", "U_Weight", "Trọng số", "db_Float", "st_None", "", "No"],
            ["OCRD", "ImportTier", "Hạng khách", "db_Alpha – Alphanumeric", "st_None", "1", "No"],
        ];
        // The third row's type is written with its label after the code and still validates, as
        // its VALID status below shows.
        Put(udfs, rows);
        // The last column marks the default: A is Yes, so the preview shows A as defaultValue.
        string[][] validValues = [["OCRD", "ImportTier", "A", "Hạng A", "Yes"], ["OCRD", "ImportTier", "B", "Hạng B", "No"]];
        Put(book.Worksheet("ValidValues"), validValues);
        var filled = Save(book);
        var request = new { Targets = new[] { Target(s, StandIns.Company) } };

        var validated = await app.CallAsync("POST", "/api/udfs/import/validate", Upload(filled, "udf.xlsx", request), s.Cookie);
        Assert.Equal(200, validated.Status);
        var preview = validated.Json.GetProperty("rows");
        Assert.Equal(["ALREADY_EXISTS", "INVALID", "VALID"], Texts(preview, "status"));
        Assert.Contains("db_Float", preview[1].GetProperty("details").GetString());
        Assert.Equal("A", preview[2].GetProperty("defaultValue").GetString());
        // The session id ties the job start to this validated upload.
        var sessionId = validated.Json.GetProperty("sessionId").GetString();

        // With rows left out the start asks for confirmation first.
        var confirm = await app.CallAsync("POST", "/api/udfs/import/jobs", new { SessionId = sessionId, ContinueWithValidRows = false }, s.Cookie);
        Assert.Equal("READY", confirm.Json.GetProperty("status").GetString());
        var started = await app.CallAsync("POST", "/api/udfs/import/jobs", new { SessionId = sessionId, ContinueWithValidRows = true }, s.Cookie);
        var jobId = started.Json.GetProperty("jobId").GetString();
        // Waits out the READY and PROCESSING states; the job must then be COMPLETED.
        var job = await app.WaitAsync($"/api/udfs/import/jobs/{jobId}", s.Cookie, "READY", "PROCESSING");
        Assert.Equal("COMPLETED", job.GetProperty("status").GetString());
        // One row sent, the existing field skipped, and the invalid row never processed.
        Assert.Equal([1, 1, 1], new[] { "successRows", "skippedRows", "notProcessedRows" }.Select(p => job.GetProperty(p).GetInt32()));

        var detail = await app.CallAsync("GET", $"/api/udfs/import/jobs/{jobId}/detail", null, s.Cookie);
        // The single SUCCESS row keeps the body sent, with its default A, and SAP's answer, which
        // carries the new FieldID.
        var sent = detail.Json.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("importStatus").GetString() == "SUCCESS");
        Assert.Contains("\"DefaultValue\": \"A\"", sent.GetProperty("requestBody").GetString());
        Assert.Contains("\"FieldID\"", sent.GetProperty("responseBody").GetString());
        var listed = await app.CallAsync("GET", $"/api/udfs/import/jobs/{jobId}/rows", null, s.Cookie);
        // Rows are listed in sheet order: ALREADY_EXISTS became SKIPPED, INVALID became
        // NOT_PROCESSED and VALID became SUCCESS.
        Assert.Equal(["SKIPPED", "NOT_PROCESSED", "SUCCESS"], Texts(listed.Json, "importStatus"));
        // Stopping a finished job leaves it COMPLETED.
        var stop = await app.CallAsync("POST", $"/api/udfs/import/jobs/{jobId}/stop", null, s.Cookie);
        Assert.Equal("COMPLETED", stop.Json.GetProperty("status").GetString());

        var result = await app.CallAsync("GET", $"/api/udfs/import/jobs/{jobId}/result", null, s.Cookie);
        using var resultBook = result.Workbook;
        var sheet = resultBook.Worksheet("Result");
        // Column 4 holds each field name with U_ added where the sheet left it off; column 6 holds
        // the outcome text.
        Assert.Equal(["U_Brand", "U_Weight", "U_ImportTier"], Enumerable.Range(2, 3).Select(r => sheet.Cell(r, 4).GetString()));
        Assert.Equal(["Bỏ qua (đã có)", "Không tạo", "Đã tạo"], Enumerable.Range(2, 3).Select(r => sheet.Cell(r, 6).GetString()));

        // The field is now in the company: the same file checks it as already there.
        var again = await app.CallAsync("POST", "/api/udfs/import/validate", Upload(filled, "udf.xlsx", request), s.Cookie);
        // Index 2 is the ImportTier row.
        Assert.Equal("ALREADY_EXISTS", again.Json.GetProperty("rows")[2].GetProperty("status").GetString());
    }

    // ---------- W10 ----------

    [Fact]
    public async Task W10_UserTableAndUdoMetadata_RecordsImportedFromWorkbook()
    {
        var s = await SignInAsync();
        using var app = s.App;
        var vn = Target(s, StandIns.Company);
        // User tables are listed with their @ and UDOs without it.
        var objects = await app.CallAsync("POST", "/api/udo-import/objects", new { Target = vn }, s.Cookie);
        Assert.Superset(new HashSet<string> { "SAP_PROJ", "@SAP_NOTE", "@SAP_SEQ" }, Texts(objects.Json.GetProperty("items"), "code").ToHashSet());

        // A user table without an object: Code and Name (lengths from the company's columns) and its fields.
        var table = (await app.CallAsync("POST", "/api/udo-import/metadata", new { Target = vn, ObjectKind = "UDT", UdoCode = "@SAP_NOTE" }, s.Cookie)).Json;
        Assert.True(table.GetProperty("success").GetBoolean(), table.ToString());
        // The @ becomes U_ in the entity name: @SAP_NOTE gives U_SAP_NOTE.
        Assert.Equal("U_SAP_NOTE", table.GetProperty("entityName").GetString());
        var noteFields = table.GetProperty("sheets")[0].GetProperty("fields");
        Assert.Equal(["Code", "Name", "U_Text"], Texts(noteFields, "propertyName"));
        // Sizes follow the field order above: Code 50, Name 100, U_Text 100.
        Assert.Equal([50, 100, 100], noteFields.EnumerateArray().Select(f => f.GetProperty("size").GetInt32()));

        // A UDO: the main table and its child table, each with its fields.
        var form = new { Target = vn, ObjectKind = "UDO", UdoCode = "SAP_PROJ" };
        var udo = (await app.CallAsync("POST", "/api/udo-import/metadata", form, s.Cookie)).Json;
        Assert.True(udo.GetProperty("success").GetBoolean(), udo.ToString());
        // One sheet per table, main table first; the child sheet holds the line fields.
        Assert.Equal(["@SAP_PROJ", "@SAP_PROJL"], Texts(udo.GetProperty("sheets"), "tableName"));
        Assert.Equal(["U_Task", "U_Hours"], Texts(udo.GetProperty("sheets")[1].GetProperty("fields"), "propertyName"));

        // The anonymous form supports with, which gives the same request with an unknown code; it
        // is refused with 400 and the code is named.
        var missing = await app.CallAsync("POST", "/api/udo-import/template", form with { UdoCode = "NOPE" }, s.Cookie);
        Assert.Equal(400, missing.Status);
        Assert.Contains("NOPE", missing.Json.GetProperty("error").GetString());
        var template = await app.CallAsync("POST", "/api/udo-import/template", form, s.Cookie);
        Assert.Equal(200, template.Status);
        using var book = template.Workbook;
        var header = book.Worksheet("Header");
        var lines = book.Worksheet("SAP_PROJL");
        // __ImportKey comes first and links each child line to its main record by the same value.
        Assert.Equal(["__ImportKey", "Code", "Name", "U_Owner", "U_Budget"], header.Row(1).CellsUsed().Select(c => c.GetString()));
        // U_Budget accepts a whole number and a decimal, but the third record puts text there,
        // which makes that record INVALID.
        object[][] records = [["1", "P100", "Dự án 100", "Lan", 1500000], ["2", "P200", "Dự án 200", "Minh", 2500.5], ["3", "P300", "Dự án 300", "Hoa", "nhiều"]];
        Put(header, records);
        // Key 1 gets two task lines and key 2 gets one, giving childRows 2 and 1 once the bad
        // record is gone.
        object[][] tasks = [["1", "Thiết kế", 8], ["1", "Lập trình", 40], ["2", "Kiểm thử", 16]];
        Put(lines, tasks);
        Task<App.Answer> Validate() => app.CallAsync("POST", "/api/udo-import/validate", Upload(Save(book), "SAP_PROJ.xlsx", form), s.Cookie);

        var withBad = (await Validate()).Json;
        Assert.False(withBad.GetProperty("canImport").GetBoolean());
        Assert.Equal(["VALID", "VALID", "INVALID"], Texts(withBad.GetProperty("records"), "status"));
        Assert.Contains("'U_Budget' phải là số", withBad.GetProperty("records")[2].GetProperty("details").GetString());

        // Records start at row 2, so row 4 holds the third record; deleting it leaves only valid
        // ones.
        header.Row(4).Delete();
        // Checked twice before either run: the second run finds the records already made by the first.
        var first = (await Validate()).Json;
        var second = (await Validate()).Json;
        Assert.True(first.GetProperty("canImport").GetBoolean(), first.ToString());
        Assert.Equal([2, 1], first.GetProperty("records").EnumerateArray().Select(r => r.GetProperty("childRows").GetInt32()));

        // Starts a job from one validation's session id and waits until the job leaves READY and
        // PROCESSING.
        async Task<(string Id, JsonElement Job)> Run(JsonElement check)
        {
            var started = await app.CallAsync("POST", "/api/udo-import/jobs", new { SessionId = check.GetProperty("sessionId").GetString() }, s.Cookie);
            var id = started.Json.GetProperty("jobId").GetString()!;
            return (id, await app.WaitAsync($"/api/udo-import/jobs/{id}", s.Cookie, "READY", "PROCESSING"));
        }
        var (jobId, job) = await Run(first);
        Assert.Equal("COMPLETED", job.GetProperty("status").GetString());
        Assert.Equal(["P100", "P200"], Texts(job.GetProperty("records"), "createdKey"));
        // Task lines are sent nested under SAP_PROJLCollection inside the main record's body.
        Assert.Contains("\"SAP_PROJLCollection\":[{\"U_Task\"", job.GetProperty("records")[0].GetProperty("requestBody").GetString());

        var (againId, again) = await Run(second);
        // The second run's records were already made by the first, so it fails but can be retried.
        Assert.Equal("FAILED", again.GetProperty("status").GetString());
        Assert.True(again.GetProperty("canRetry").GetBoolean());
        var retried = await app.CallAsync("POST", $"/api/udo-import/jobs/{againId}/retry", null, s.Cookie);
        Assert.Equal(200, retried.Status);
        again = await app.WaitAsync($"/api/udo-import/jobs/{againId}", s.Cookie, "READY", "PROCESSING");
        // After one retry, each record shows two attempts.
        Assert.All(again.GetProperty("records").EnumerateArray(), r => Assert.Equal(2, r.GetProperty("attempts").GetInt32()));

        // The result workbooks list each record's outcome.
        using var done = (await app.CallAsync("GET", $"/api/udo-import/jobs/{jobId}/result?failedOnly=false", null, s.Cookie)).Workbook;
        var outcome = done.Worksheet("ImportResult");
        // Column 3 holds each record's key and column 4 its outcome.
        Assert.Equal(["P100", "P200"], Enumerable.Range(2, 2).Select(r => outcome.Cell(r, 3).GetString()));
        Assert.Equal(["Đã tạo", "Đã tạo"], Enumerable.Range(2, 2).Select(r => outcome.Cell(r, 4).GetString()));
        // failedOnly=true answers the uploaded Header sheet with __Status added in column 6, after
        // the five template columns, and SAP's error text in column 7.
        using var refused = (await app.CallAsync("GET", $"/api/udo-import/jobs/{againId}/result?failedOnly=true", null, s.Cookie)).Workbook;
        var refusedHeader = refused.Worksheet("Header");
        Assert.Equal("__Status", refusedHeader.Cell(1, 6).GetString());
        Assert.Equal(["Lỗi", "Lỗi"], Enumerable.Range(2, 2).Select(r => refusedHeader.Cell(r, 6).GetString()));
        Assert.Contains("already exists", refusedHeader.Cell(2, 7).GetString());
    }

    // ---------- rules the jobs rest on ----------

    [Fact]
    public async Task Udf_SameCompanyChosenTwice_IsRefusedBeforeAnyCall()
    {
        // Needs no sign-in: the request is refused before any company is called.
        using var app = new App(standIns);
        object Row(string host) => new { Environment = "DEV", HOST = host, Name = StandIns.Company, Selected = true };
        // The two HOST values are written differently but name the same server, so the same
        // company counts as chosen twice.
        var answer = await app.CallAsync("POST", "/api/udfsap/execute", new
        {
            Operation = "Add", TableName = "OITM", FieldName = "Grade", FieldDescription = "Hạng", Targets = new[] { Row("HANA:30015"), Row("https://ndb@hana:30015/b1s/v1.") },
        });
        Assert.Contains("được chọn hai lần", answer.Json.GetProperty("message").GetString());
        Assert.Empty(answer.Json.GetProperty("results").EnumerateArray());
    }

    [Fact]
    public async Task UdfImport_DuplicateRows_BadMandatory_TwoDefaults_AndValuesWithoutField_AreRefused()
    {
        // No cookie is sent anywhere in this test, yet both the template and the validation
        // answer.
        using var app = new App(standIns);
        using var template = (await app.CallAsync("GET", "/api/udfs/import/template")).Workbook;
        byte[] Fill(string[][] udfs, string[][] values)
        {
            // Each fill starts from a fresh copy of the template, so one call's rows never reach
            // the next.
            using var book = Open(Save(template));
            Put(book.Worksheet("UDFs"), udfs);
            Put(book.Worksheet("ValidValues"), values);
            return Save(book);
        }
        var request = new { Targets = new[] { new { Environment = "DEV", HOST = "hana", Name = StandIns.Company, Selected = true } } };

        // Row 1's Mandatory is neither Yes nor No. Zone and ocrd U_Zone are the same field once
        // case and the U_ prefix are set aside. Pick has two values marked Yes.
        var rows = await app.CallAsync("POST", "/api/udfs/import/validate", Upload(Fill(
            [
                ["OCRD", "Tier", "Hạng", "db_Alpha", "st_None", "1", "Maybe"],
                ["OCRD", "Zone", "Vùng", "db_Alpha", "st_None", "2", "No"],
                ["ocrd", "U_Zone", "Vùng", "db_Alpha", "st_None", "2", "No"],
                ["OCRD", "Pick", "Chọn", "db_Alpha", "st_None", "1", "No"],
            ],
            [["OCRD", "Pick", "A", "a", "Yes"], ["OCRD", "Pick", "B", "b", "Yes"]]), "udf.xlsx", request));
        var preview = rows.Json.GetProperty("rows");
        Assert.Equal(["INVALID", "INVALID", "INVALID", "INVALID"], Texts(preview, "status"));
        Assert.Contains("Mandatory \"Maybe\"", preview[0].GetProperty("details").GetString());
        Assert.All(new[] { preview[1], preview[2] }, r => Assert.Contains("OCRD.U_Zone có hơn một dòng", r.GetProperty("details").GetString()));
        Assert.Contains("chỉ một giá trị hợp lệ được đặt IsDefault = Yes", preview[3].GetProperty("details").GetString());

        // Valid values of a field the UDFs sheet does not have stop the whole file.
        var orphan = await app.CallAsync("POST", "/api/udfs/import/validate", Upload(Fill(
            [["OCRD", "Tier", "Hạng", "db_Alpha", "st_None", "1", "No"]], [["OCRD", "Tyre", "A", "a", "No"]]), "udf.xlsx", request));
        Assert.False(orphan.Json.GetProperty("success").GetBoolean());
        Assert.Contains("không có field OCRD.U_Tyre ở sheet UDFs", orphan.Json.GetProperty("message").GetString());
        Assert.Equal("", orphan.Json.GetProperty("sessionId").GetString());
    }

    [Fact]
    public async Task UdoImport_WorkbookRules_KeysCodesTypesRequiredAndOrphanLines()
    {
        var s = await SignInAsync();
        using var app = s.App;
        var form = new { Target = Target(s, StandIns.Company), ObjectKind = "UDO", UdoCode = "SAP_PROJ" };
        using var book = (await app.CallAsync("POST", "/api/udo-import/template", form, s.Cookie)).Workbook;
        // Key 1 is used twice, and Code R3 appears twice.
        object[][] records = [["1", "R1", "Một"], ["1", "R2", "Hai"], ["3", "R3", "Ba"], ["4", "R3", "Ba nữa"]];
        Put(book.Worksheet("Header"), records);
        // Key 3's lines leave out the required U_Task and give 1.5 for an integer field; key 9
        // matches no record.
        object[][] tasks = [["3", "", 4], ["3", "Đo", 1.5], ["9", "Mồ côi", 1]];
        Put(book.Worksheet("SAP_PROJL"), tasks);
        var check = (await app.CallAsync("POST", "/api/udo-import/validate", Upload(Save(book), "SAP_PROJ.xlsx", form), s.Cookie)).Json;

        Assert.False(check.GetProperty("canImport").GetBoolean());
        Assert.Contains("__ImportKey '9'", check.GetProperty("message").GetString()); // a line with no main record
        // details[2] gathers the errors of key 3's lines alongside its own duplicate Code.
        var details = Texts(check.GetProperty("records"), "details");
        Assert.Contains("'1' bị trùng", details[1]);
        Assert.Contains("thiếu 'U_Task' (bắt buộc)", details[2]);
        Assert.Contains("'U_Hours' phải là số nguyên", details[2]);
        Assert.All(details[2..], d => Assert.Contains("Code 'R3' có hơn một dòng", d));

        // A template of another object is refused before SAP is read.
        var other = (await app.CallAsync("POST", "/api/udo-import/validate",
            Upload(Save(book), "SAP_PROJ.xlsx", new { form.Target, ObjectKind = "UDT", UdoCode = "@SAP_NOTE" }), s.Cookie)).Json;
        // The SAP_PROJ workbook was sent with a UDT form for @SAP_NOTE; fileObjectCode names the
        // object the file was made for.
        Assert.Equal("SAP_PROJ", other.GetProperty("fileObjectCode").GetString());
        Assert.Contains("file mẫu của UDO SAP_PROJ", other.GetProperty("message").GetString());
    }
}
