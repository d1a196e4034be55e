using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Template;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace SAPAddOns.Tests;

/// <summary>
/// Issue 8: jobs W3 (user-defined fields in several companies), W4 (user-defined fields from Excel) and
/// W10 (user table / UDO data from Excel), from the app Program builds, behind the licence gate, signed
/// in against the Service Layer stand-in.
/// </summary>
[Collection("stand-ins")]
public class UdfUdoJobTests(StandIns standIns)
{
    private sealed record Session(App App, string Cookie, JsonElement[] Targets);

    private sealed record Answer(int Status, byte[] Bytes, string? Cookie)
    {
        public string Body => Encoding.UTF8.GetString(Bytes);
        public JsonElement Json => JsonDocument.Parse(Bytes).RootElement;
        public XLWorkbook Workbook => new(new MemoryStream(Bytes));
    }

    private sealed class BodyDetection(bool canHaveBody) : IHttpRequestBodyDetectionFeature
    {
        public bool CanHaveBody => canHaveBody;
    }

    /// <summary>
    /// As App.CallAsync (a route's own handler, from this machine, behind the licence gate, as the user of the cookie),
    /// with the request marked as able to carry a body (minimal APIs bind no JSON body without
    /// IHttpRequestBodyDetectionFeature) and the answer kept as bytes (workbooks).
    /// </summary>
    private static async Task<Answer> CallAsync(App app, string method, string pathAndQuery, object? body = null, string? cookie = null)
    {
        using var scope = app.Services.CreateScope();
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        context.Features.Set<IHttpRequestBodyDetectionFeature>(new BodyDetection(body is not null));
        var split = pathAndQuery.Split('?', 2);
        context.Request.Method = method;
        context.Request.Path = split[0];
        if (split.Length > 1) context.Request.QueryString = new QueryString("?" + split[1]);
        context.Request.Host = new HostString("localhost");
        context.Request.Scheme = "http";
        context.Connection.RemoteIpAddress = System.Net.IPAddress.Loopback;
        if (body is not null)
        {
            HttpContent content = body as HttpContent ?? new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            context.Request.ContentType = content.Headers.ContentType!.ToString();
            var bytes = await content.ReadAsByteArrayAsync();
            context.Request.Body = new MemoryStream(bytes);
            context.Request.ContentLength = bytes.Length;
        }
        if (cookie is not null)
        {
            context.Request.Headers.Cookie = cookie;
            var auth = await context.AuthenticateAsync("Cookies");
            if (auth.Succeeded) context.User = auth.Principal!;
        }
        var response = new MemoryStream();
        context.Response.Body = response;
        var endpoint = scope.ServiceProvider.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .Where(e => e.Metadata.GetMetadata<HttpMethodMetadata>()?.HttpMethods.Contains(method, StringComparer.OrdinalIgnoreCase) == true)
            .OrderBy(e => e.RoutePattern.Parameters.Count)
            .FirstOrDefault(e =>
            {
                var values = new RouteValueDictionary();
                if (!new TemplateMatcher(TemplateParser.Parse(e.RoutePattern.RawText!.TrimStart('/')), new RouteValueDictionary()).TryMatch(context.Request.Path, values)) return false;
                context.Request.RouteValues = values;
                return true;
            }) ?? throw new InvalidOperationException($"No route for {method} {pathAndQuery}");
        await Program.AttachSapSession(context, () => endpoint.RequestDelegate!(context));
        return new Answer(context.Response.StatusCode, response.ToArray(),
            context.Response.Headers.SetCookie.Select(c => c?.Split(';')[0]).FirstOrDefault(c => c is not null && !c.EndsWith('=')));
    }

    /// <summary>First-run setup through the sign-in routes: the HANA profile, one Service Layer connection per company, signed in to the first.</summary>
    private async Task<Session> SignInAsync()
    {
        var app = new App(standIns);
        var database = new { DbType = "HANA", Host = StandIns.DatabaseServer, UserName = StandIns.DatabaseUser, Password = StandIns.DatabasePassword, TrustServerCertificate = false };
        var tested = await CallAsync(app, "POST", "/api/auth/setup/database", database);
        Assert.True(tested.Json.GetProperty("ok").GetBoolean(), tested.Body);
        var setup = await CallAsync(app, "POST", "/api/auth/setup/server", new
        {
            Database = database, Companies = new[] { StandIns.Company, StandIns.OtherCompany }, Url = standIns.ServiceLayerUrl,
            TrustServerCertificate = false, Environment = "DEV", Enter = StandIns.Company, UserName = StandIns.SapUser, Password = StandIns.SapPassword,
        });
        Assert.Equal(200, setup.Status);
        var cookie = setup.Cookie!;
        var options = await CallAsync(app, "GET", "/api/udfsap/options", null, cookie);
        var targets = options.Json.GetProperty("targetRows").EnumerateArray().ToArray();
        return new Session(app, cookie, targets);
    }

    private static object Target(Session session, string company, bool selected = true)
    {
        var row = session.Targets.Single(t => t.GetProperty("name").GetString() == company);
        return new { Environment = row.GetProperty("environment").GetString(), HOST = row.GetProperty("host").GetString(), Name = company, ConnectionMethod = "SERVICE_LAYER", Selected = selected };
    }

    private static async Task<JsonElement> WaitAsync(App app, string path, string cookie, params string[] running)
    {
        for (var i = 0; i < 150; i++)
        {
            var answer = await CallAsync(app, "GET", path, null, cookie);
            Assert.Equal(200, answer.Status);
            if (!running.Contains(answer.Json.GetProperty("status").GetString())) return answer.Json;
            await Task.Delay(100);
        }
        throw new TimeoutException(path);
    }

    private static MultipartFormDataContent Upload(byte[] workbook, string name, object request)
    {
        var file = new ByteArrayContent(workbook);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        return new MultipartFormDataContent { { file, "file", name }, { new StringContent(JsonSerializer.Serialize(request)), "request" } };
    }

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
        var server = (await CallAsync(app, "GET", "/api/udfsap/companies", null, s.Cookie)).Json.GetProperty("servers").EnumerateArray().Single();
        Assert.Equal(["Demo Trading Inc.", "Công ty TNHH Demo Việt Nam"], Texts(server.GetProperty("companies"), "name"));
        Assert.Equal(2, s.Targets.Length);
        var lists = await CallAsync(app, "POST", "/api/udfsap/lists", new { Target = vn }, s.Cookie);
        Assert.Superset(new HashSet<string> { "SAP_NOTE", "SAP_PROJ", "SAP_PROJL", "SAP_SEQ" }, Texts(lists.Json.GetProperty("items"), "code").ToHashSet());
        var field = await CallAsync(app, "POST", "/api/udfsap/field", new { Target = vn, TableScope = "Table SAP", TableName = "oitm", FieldName = "U_Origin" }, s.Cookie);
        Assert.True(field.Json.GetProperty("found").GetBoolean(), field.Body);
        Assert.Equal(30, field.Json.GetProperty("size").GetInt32());
        Assert.Equal(["VN", "CN", "JP"], Texts(field.Json.GetProperty("validValues"), "value"));

        object Field(string operation, int size, string[] values, string name = "Grade", string confirm = "") => new
        {
            Operation = operation, TableScope = "Table UDT", TableName = "SAP_GRADE", FieldName = name, FieldDescription = "Hạng hàng", FieldType = "db_Alpha",
            FieldLength = size, ValidValues = values.Select(v => new { Value = v, Description = "Hạng " + v }), ConfirmFieldName = confirm, Targets = both,
        };
        async Task<JsonElement> Execute(object request) => (await CallAsync(app, "POST", "/api/udfsap/execute", request, s.Cookie)).Json;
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
        var patch = JsonDocument.Parse(grown.GetProperty("results")[0].GetProperty("requestBody").GetString()!).RootElement;
        Assert.Equal(10, patch.GetProperty("Size").GetInt32());
        Assert.Equal(["B"], Texts(patch.GetProperty("ValidValuesMD"), "Value"));
        Assert.All(Outcomes(await Execute(Field("Update", 10, ["A", "B"]))), o => Assert.StartsWith("Không đổi", o));

        // Delete needs the name retyped.
        var unconfirmed = await Execute(Field("Delete", 10, [], confirm: "Grad"));
        Assert.False(unconfirmed.GetProperty("success").GetBoolean());
        Assert.Empty(unconfirmed.GetProperty("results").EnumerateArray());
        var deleted = await Execute(Field("Delete", 10, [], confirm: "u_grade"));
        Assert.True(deleted.GetProperty("success").GetBoolean(), deleted.ToString());
        Assert.All(Outcomes(deleted), o => Assert.Equal("Đã xóa U_Grade (@SAP_GRADE)", o));
        Assert.All(Outcomes(await Execute(Field("Delete", 10, [], confirm: "Grade"))), o => Assert.Contains("Không có field U_Grade", o));
    }

    // ---------- W4 ----------

    [Fact]
    public async Task W4_FieldsImportedFromWorkbook_ExistingSkipped_BadRowMarked()
    {
        var s = await SignInAsync();
        using var app = s.App;
        var template = await CallAsync(app, "GET", "/api/udfs/import/template", null, s.Cookie);
        Assert.Equal(200, template.Status);
        using var book = template.Workbook;
        var udfs = book.Worksheet("UDFs");
        Assert.Equal(["TableName", "FieldName", "Description", "Type", "SubType", "Size", "Mandatory"], Enumerable.Range(1, 7).Select(c => udfs.Cell(1, c).GetString()));
        // One field the company already has, one the validator refuses (db_Float needs a sub type), one new with two valid values.
        string[][] rows =
        [
            ["OITM", "Brand", "Thương hiệu", "db_Alpha", "st_None", "30", "No"],
            ["OCRD", "U_Weight", "Trọng số", "db_Float", "st_None", "", "No"],
            ["OCRD", "ImportTier", "Hạng khách", "db_Alpha – Alphanumeric", "st_None", "1", "No"],
        ];
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++) udfs.Cell(r + 2, c + 1).Value = rows[r][c];
        string[][] validValues = [["OCRD", "ImportTier", "A", "Hạng A", "Yes"], ["OCRD", "ImportTier", "B", "Hạng B", "No"]];
        for (var r = 0; r < validValues.Length; r++)
            for (var c = 0; c < validValues[r].Length; c++) book.Worksheet("ValidValues").Cell(r + 2, c + 1).Value = validValues[r][c];
        var filled = Save(book);
        var request = new { Targets = new[] { Target(s, StandIns.Company) } };

        var validated = await CallAsync(app, "POST", "/api/udfs/import/validate", Upload(filled, "udf.xlsx", request), s.Cookie);
        Assert.Equal(200, validated.Status);
        var preview = validated.Json.GetProperty("rows");
        Assert.Equal(["ALREADY_EXISTS", "INVALID", "VALID"], Texts(preview, "status"));
        Assert.Contains("db_Float", preview[1].GetProperty("details").GetString());
        Assert.Equal("A", preview[2].GetProperty("defaultValue").GetString());
        var sessionId = validated.Json.GetProperty("sessionId").GetString();

        // With rows left out the start asks for confirmation first.
        var confirm = await CallAsync(app, "POST", "/api/udfs/import/jobs", new { SessionId = sessionId, ContinueWithValidRows = false }, s.Cookie);
        Assert.Equal("READY", confirm.Json.GetProperty("status").GetString());
        var started = await CallAsync(app, "POST", "/api/udfs/import/jobs", new { SessionId = sessionId, ContinueWithValidRows = true }, s.Cookie);
        var jobId = started.Json.GetProperty("jobId").GetString();
        var job = await WaitAsync(app, $"/api/udfs/import/jobs/{jobId}", s.Cookie, "READY", "PROCESSING");
        Assert.Equal("COMPLETED", job.GetProperty("status").GetString());
        Assert.Equal([1, 1, 1], new[] { "successRows", "skippedRows", "notProcessedRows" }.Select(p => job.GetProperty(p).GetInt32()));

        var detail = await CallAsync(app, "GET", $"/api/udfs/import/jobs/{jobId}/detail", null, s.Cookie);
        var sent = detail.Json.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("importStatus").GetString() == "SUCCESS");
        Assert.Contains("\"DefaultValue\": \"A\"", sent.GetProperty("requestBody").GetString());
        Assert.Contains("\"FieldID\"", sent.GetProperty("responseBody").GetString());
        var listed = await CallAsync(app, "GET", $"/api/udfs/import/jobs/{jobId}/rows", null, s.Cookie);
        Assert.Equal(["SKIPPED", "NOT_PROCESSED", "SUCCESS"], Texts(listed.Json, "importStatus"));
        var stop = await CallAsync(app, "POST", $"/api/udfs/import/jobs/{jobId}/stop", null, s.Cookie);
        Assert.Equal("COMPLETED", stop.Json.GetProperty("status").GetString());

        var result = await CallAsync(app, "GET", $"/api/udfs/import/jobs/{jobId}/result", null, s.Cookie);
        using var resultBook = result.Workbook;
        var sheet = resultBook.Worksheet("Result");
        Assert.Equal(["U_Brand", "U_Weight", "U_ImportTier"], Enumerable.Range(2, 3).Select(r => sheet.Cell(r, 4).GetString()));
        Assert.Equal(["Bỏ qua (đã có)", "Không tạo", "Đã tạo"], Enumerable.Range(2, 3).Select(r => sheet.Cell(r, 6).GetString()));

        // The field is now in the company: the same file checks it as already there.
        var again = await CallAsync(app, "POST", "/api/udfs/import/validate", Upload(filled, "udf.xlsx", request), s.Cookie);
        Assert.Equal("ALREADY_EXISTS", again.Json.GetProperty("rows")[2].GetProperty("status").GetString());
    }

    // ---------- W10 ----------

    [Fact]
    public async Task W10_UserTableAndUdoMetadata_RecordsImportedFromWorkbook()
    {
        var s = await SignInAsync();
        using var app = s.App;
        var vn = Target(s, StandIns.Company);
        var objects = await CallAsync(app, "POST", "/api/udo-import/objects", new { Target = vn }, s.Cookie);
        Assert.Superset(new HashSet<string> { "SAP_PROJ", "@SAP_NOTE", "@SAP_SEQ" }, Texts(objects.Json.GetProperty("items"), "code").ToHashSet());

        // A user table without an object: Code and Name (lengths from the company's columns) and its fields.
        var table = (await CallAsync(app, "POST", "/api/udo-import/metadata", new { Target = vn, ObjectKind = "UDT", UdoCode = "@SAP_NOTE" }, s.Cookie)).Json;
        Assert.True(table.GetProperty("success").GetBoolean(), table.ToString());
        Assert.Equal("U_SAP_NOTE", table.GetProperty("entityName").GetString());
        var noteFields = table.GetProperty("sheets")[0].GetProperty("fields");
        Assert.Equal(["Code", "Name", "U_Text"], Texts(noteFields, "propertyName"));
        Assert.Equal([50, 100, 100], noteFields.EnumerateArray().Select(f => f.GetProperty("size").GetInt32()));

        // A UDO: the main table and its child table, each with its fields.
        var form = new { Target = vn, ObjectKind = "UDO", UdoCode = "SAP_PROJ" };
        var udo = (await CallAsync(app, "POST", "/api/udo-import/metadata", form, s.Cookie)).Json;
        Assert.True(udo.GetProperty("success").GetBoolean(), udo.ToString());
        Assert.Equal(["@SAP_PROJ", "@SAP_PROJL"], Texts(udo.GetProperty("sheets"), "tableName"));
        Assert.Equal(["U_Task", "U_Hours"], Texts(udo.GetProperty("sheets")[1].GetProperty("fields"), "propertyName"));

        var template = await CallAsync(app, "POST", "/api/udo-import/template", form, s.Cookie);
        Assert.Equal(200, template.Status);
        using var book = template.Workbook;
        var header = book.Worksheet("Header");
        var lines = book.Worksheet("SAP_PROJL");
        Assert.Equal(["__ImportKey", "Code", "Name", "U_Owner", "U_Budget"], header.Row(1).CellsUsed().Select(c => c.GetString()));
        object[][] records = [["1", "P100", "Dự án 100", "Lan", 1500000], ["2", "P200", "Dự án 200", "Minh", 2500.5], ["3", "P300", "Dự án 300", "Hoa", "nhiều"]];
        for (var r = 0; r < records.Length; r++)
            for (var c = 0; c < records[r].Length; c++) header.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(records[r][c]);
        object[][] tasks = [["1", "Thiết kế", 8], ["1", "Lập trình", 40], ["2", "Kiểm thử", 16]];
        for (var r = 0; r < tasks.Length; r++)
            for (var c = 0; c < tasks[r].Length; c++) lines.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(tasks[r][c]);
        Task<Answer> Validate() => CallAsync(app, "POST", "/api/udo-import/validate", Upload(Save(book), "SAP_PROJ.xlsx", form), s.Cookie);

        var withBad = (await Validate()).Json;
        Assert.False(withBad.GetProperty("canImport").GetBoolean());
        Assert.Equal(["VALID", "VALID", "INVALID"], Texts(withBad.GetProperty("records"), "status"));
        Assert.Contains("'U_Budget' phải là số", withBad.GetProperty("records")[2].GetProperty("details").GetString());

        header.Row(4).Delete();
        // Checked twice before either run: the second run finds the records already made by the first.
        var first = (await Validate()).Json;
        var second = (await Validate()).Json;
        Assert.True(first.GetProperty("canImport").GetBoolean(), first.ToString());
        Assert.Equal([2, 1], first.GetProperty("records").EnumerateArray().Select(r => r.GetProperty("childRows").GetInt32()));

        async Task<(string Id, JsonElement Job)> Run(JsonElement check)
        {
            var started = await CallAsync(app, "POST", "/api/udo-import/jobs", new { SessionId = check.GetProperty("sessionId").GetString() }, s.Cookie);
            var id = started.Json.GetProperty("jobId").GetString()!;
            return (id, await WaitAsync(app, $"/api/udo-import/jobs/{id}", s.Cookie, "READY", "PROCESSING"));
        }
        var (jobId, job) = await Run(first);
        Assert.Equal("COMPLETED", job.GetProperty("status").GetString());
        Assert.Equal(["P100", "P200"], Texts(job.GetProperty("records"), "createdKey"));
        Assert.Contains("\"SAP_PROJLCollection\":[{\"U_Task\"", job.GetProperty("records")[0].GetProperty("requestBody").GetString());

        var (againId, again) = await Run(second);
        Assert.Equal("FAILED", again.GetProperty("status").GetString());
        Assert.True(again.GetProperty("canRetry").GetBoolean());
        var retried = await CallAsync(app, "POST", $"/api/udo-import/jobs/{againId}/retry", null, s.Cookie);
        Assert.Equal(200, retried.Status);
        again = await WaitAsync(app, $"/api/udo-import/jobs/{againId}", s.Cookie, "READY", "PROCESSING");
        Assert.All(again.GetProperty("records").EnumerateArray(), r => Assert.Equal(2, r.GetProperty("attempts").GetInt32()));

        // The result workbooks list each record's outcome.
        using var done = (await CallAsync(app, "GET", $"/api/udo-import/jobs/{jobId}/result?failedOnly=false", null, s.Cookie)).Workbook;
        var outcome = done.Worksheet("ImportResult");
        Assert.Equal(["P100", "P200"], Enumerable.Range(2, 2).Select(r => outcome.Cell(r, 3).GetString()));
        Assert.Equal(["Đã tạo", "Đã tạo"], Enumerable.Range(2, 2).Select(r => outcome.Cell(r, 4).GetString()));
        using var refused = (await CallAsync(app, "GET", $"/api/udo-import/jobs/{againId}/result?failedOnly=true", null, s.Cookie)).Workbook;
        var refusedHeader = refused.Worksheet("Header");
        Assert.Equal("__Status", refusedHeader.Cell(1, 6).GetString());
        Assert.Equal(["Lỗi", "Lỗi"], Enumerable.Range(2, 2).Select(r => refusedHeader.Cell(r, 6).GetString()));
        Assert.Contains("already exists", refusedHeader.Cell(2, 7).GetString());
    }

    // ---------- rules the jobs rest on ----------

    [Fact]
    public async Task Udf_SameCompanyChosenTwice_IsRefusedBeforeAnyCall()
    {
        using var app = new App(standIns);
        object Row(string host) => new { Environment = "DEV", HOST = host, Name = StandIns.Company, Selected = true };
        var answer = await CallAsync(app, "POST", "/api/udfsap/execute", new
        {
            Operation = "Add", TableName = "OITM", FieldName = "Grade", FieldDescription = "Hạng", Targets = new[] { Row("HANA:30015"), Row("https://ndb@hana:30015/b1s/v1.") },
        });
        Assert.Contains("được chọn hai lần", answer.Json.GetProperty("message").GetString());
        Assert.Empty(answer.Json.GetProperty("results").EnumerateArray());
    }

    [Fact]
    public async Task UdfImport_DuplicateRows_BadMandatory_TwoDefaults_AndValuesWithoutField_AreRefused()
    {
        using var app = new App(standIns);
        using var template = (await CallAsync(app, "GET", "/api/udfs/import/template")).Workbook;
        byte[] Fill(string[][] udfs, string[][] values)
        {
            using var book = new XLWorkbook(new MemoryStream(Save(template)));
            for (var r = 0; r < udfs.Length; r++)
                for (var c = 0; c < udfs[r].Length; c++) book.Worksheet("UDFs").Cell(r + 2, c + 1).Value = udfs[r][c];
            for (var r = 0; r < values.Length; r++)
                for (var c = 0; c < values[r].Length; c++) book.Worksheet("ValidValues").Cell(r + 2, c + 1).Value = values[r][c];
            return Save(book);
        }
        var request = new { Targets = new[] { new { Environment = "DEV", HOST = "hana", Name = StandIns.Company, Selected = true } } };

        var rows = await CallAsync(app, "POST", "/api/udfs/import/validate", Upload(Fill(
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
        var orphan = await CallAsync(app, "POST", "/api/udfs/import/validate", Upload(Fill(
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
        using var book = (await CallAsync(app, "POST", "/api/udo-import/template", form, s.Cookie)).Workbook;
        object[][] records = [["1", "R1", "Một"], ["1", "R2", "Hai"], ["3", "R3", "Ba"], ["4", "R3", "Ba nữa"]];
        for (var r = 0; r < records.Length; r++)
            for (var c = 0; c < records[r].Length; c++) book.Worksheet("Header").Cell(r + 2, c + 1).Value = XLCellValue.FromObject(records[r][c]);
        object[][] tasks = [["3", "", 4], ["3", "Đo", 1.5], ["9", "Mồ côi", 1]];
        for (var r = 0; r < tasks.Length; r++)
            for (var c = 0; c < tasks[r].Length; c++) book.Worksheet("SAP_PROJL").Cell(r + 2, c + 1).Value = XLCellValue.FromObject(tasks[r][c]);
        var check = (await CallAsync(app, "POST", "/api/udo-import/validate", Upload(Save(book), "SAP_PROJ.xlsx", form), s.Cookie)).Json;

        Assert.False(check.GetProperty("canImport").GetBoolean());
        Assert.Contains("__ImportKey '9'", check.GetProperty("message").GetString()); // a line with no main record
        var details = Texts(check.GetProperty("records"), "details");
        Assert.Contains("'1' bị trùng", details[1]);
        Assert.Contains("thiếu 'U_Task' (bắt buộc)", details[2]);
        Assert.Contains("'U_Hours' phải là số nguyên", details[2]);
        Assert.All(details[2..], d => Assert.Contains("Code 'R3' có hơn một dòng", d));

        // A template of another object is refused before SAP is read.
        var other = (await CallAsync(app, "POST", "/api/udo-import/validate",
            Upload(Save(book), "SAP_PROJ.xlsx", new { form.Target, ObjectKind = "UDT", UdoCode = "@SAP_NOTE" }), s.Cookie)).Json;
        Assert.Equal("SAP_PROJ", other.GetProperty("fileObjectCode").GetString());
        Assert.Contains("file mẫu của UDO SAP_PROJ", other.GetProperty("message").GetString());
    }

    private static byte[] Save(XLWorkbook book)
    {
        var stream = new MemoryStream(); // ClosedXML reads the last saved stream again on the next save: it stays open
        book.SaveAs(stream);
        return stream.ToArray();
    }
}
