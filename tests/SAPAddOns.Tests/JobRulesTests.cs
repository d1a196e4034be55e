/*
 * Checks the rule helpers behind the back end's job services by calling them directly on small
 * inputs built in each test: UDF checks and update patches, master-data workbooks written with
 * ClosedXML, value mapping for imported documents, copy flows and copy-line checks, lot
 * suggestions, and payment grouping and cash/transfer splits. Most tests are pure calls on static
 * helpers. The service-based tests build their services with null dependencies and supply only
 * what the checked path reads: an in-memory workbook, an ephemeral data-protection provider, a
 * content root and a fake SAP reader. Expected messages are matched by Vietnamese fragments, so
 * changing message wording breaks these asserts.
 */
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging.Abstractions;
using SAP_AddOns_WebApp.Models;
using SAP_AddOns_WebApp.Services;
using Xunit;

namespace SAPAddOns.Tests;

/// <summary>The rules of the web back end's job services (UDFs, master data, document import, copy, lots, payments).</summary>
public class JobRulesTests
{
    /// <summary>
    /// Shared target company for the requests that need one; only the name, host and environment
    /// are set.
    /// </summary>
    private static readonly UdfSapTargetRow Company = new() { Name = "SBO_TEST", HOST = "hana", Environment = "DEV" };

    // ---------- 1. user-defined fields ----------

    private static List<string> UdfProblems(string alias = "Field1", string type = "db_Alpha", string subType = "st_None",
        int size = 10, string defaultValue = "", (string, string)[]? values = null, string linkedTable = "", string table = "OCRD") =>
        UdfRules.Problems(table, alias, "Mô tả", type, subType, size, defaultValue, values ?? [], linkedTable, "");

    /// <summary>
    /// One problem is expected for each bad input, so a rule that starts reporting two problems for
    /// one fault fails here too.
    /// </summary>
    [Fact]
    public void Udf_BadNamesAreRefused_AndNamesAreNormalised()
    {
        Assert.Empty(UdfProblems());
        // An alias may not start with a digit, may not contain non-ASCII letters, and is refused
        // at 51 characters, so 50 is the longest accepted length.
        Assert.Single(UdfProblems(alias: "1abc"));
        Assert.Single(UdfProblems(alias: "Mã_hàng"));
        Assert.Single(UdfProblems(alias: new string('A', 51)));
        Assert.Single(UdfProblems(table: "OC RD"));
        // Alias normalising trims the text and removes repeated "U_" prefixes, so " U_U_X "
        // becomes "U_X".
        Assert.Equal("U_X", UdfRules.Alias(" U_U_X "));
        // A UDT name keeps a single leading "@" however many are typed, while an SAP table name is
        // upper-cased.
        Assert.Equal("@ABC", UdfRules.Table("Table UDT", "@@ABC"));
        Assert.Equal("OCRD", UdfRules.Table("Table SAP", "ocrd"));
    }

    /// <summary>
    /// Sizes here use the default db_Alpha type unless another is given.
    /// </summary>
    [Fact]
    public void Udf_TypeSubTypeAndSizeRules()
    {
        Assert.Single(UdfProblems(type: "db_Text", size: 0)); // unknown type stops the other checks
        // For alpha fields the accepted size is 1 to 254: 0 and 255 each give one problem and 254
        // gives none.
        Assert.Single(UdfProblems(size: 0));
        Assert.Single(UdfProblems(size: 255));
        Assert.Empty(UdfProblems(size: 254));
        // Size 12 is refused for db_Numeric.
        Assert.Single(UdfProblems(type: "db_Numeric", size: 12));
        // A float needs a real subtype, and once it has one (st_Price), size 0 is accepted, as it
        // is for a date with st_Time.
        Assert.Single(UdfProblems(type: "db_Float", subType: "st_None"));
        Assert.Empty(UdfProblems(type: "db_Float", subType: "st_Price", size: 0));
        Assert.Empty(UdfProblems(type: "db_Date", subType: "st_Time", size: 0));
    }

    /// <summary>
    /// Each pair is (value, description).
    /// </summary>
    [Fact]
    public void Udf_ValidValueRules()
    {
        // An all-empty pair is skipped rather than reported, and one-character values fit size 1.
        Assert.Empty(UdfProblems(size: 1, defaultValue: "a", values: [("A", "a"), ("B", "b"), ("", "")]));
        // " a" clashes with "A" once it is trimmed and compared without case, giving exactly one
        // duplicate problem.
        Assert.Single(UdfProblems(values: [("A", "a"), (" a", "again")]));
        // A value longer than the field size (4 > 3) is refused.
        Assert.Single(UdfProblems(size: 3, values: [("ABCD", "too long")]));
        // A default must be one of the valid values when a list is given; with no list (the next
        // line) any default passes.
        Assert.Single(UdfProblems(defaultValue: "C", values: [("A", "a")]));
        Assert.Empty(UdfProblems(defaultValue: "C"));
        // A field linked to a table may not also carry a valid-value list.
        Assert.Single(UdfProblems(linkedTable: "OCRD", values: [("A", "a")]));
    }

    /// <summary>
    /// The current field in SAP is alpha, size 20, with one valid value "A"; UpdatePayload compares
    /// each request with it and returns a patch, notes and an optional refusal.
    /// </summary>
    [Fact]
    public void UdfUpdate_SizeOnlyGrows_ValidValuesOnlyAdded()
    {
        using var current = JsonDocument.Parse("""
            {"Type":"db_Alpha","SubType":"st_None","Size":20,"EditSize":20,"Description":"Cũ",
             "ValidValuesMD":[{"Value":"A","Description":"a"}]}
            """);
        (Dictionary<string, object?> Patch, List<string> Notes, string? Refusal) Update(int size, string defaultValue, params (string, string)[] values) =>
            UdfSapService.UpdatePayload(new UdfSapExecutionRequest { FieldLength = size, DefaultValue = defaultValue },
                current.RootElement, "db_Alpha", "st_None", [.. values]);

        // Shrinking from 20 to 10 is refused, and so is growing past the 254 limit.
        Assert.Contains("không cho giảm", Update(10, "").Refusal);
        Assert.Contains("tối đa 254", Update(300, "").Refusal);
        // "Q" is neither an existing value nor a new one, so the default is refused.
        Assert.NotNull(Update(30, "Q", ("B", "b")).Refusal);

        // "a" repeats the existing "A" regardless of case and is dropped; only "B" is new.
        var grown = Update(30, "B", ("a", "again"), ("B", "b"));
        Assert.Null(grown.Refusal);
        // Both Size and EditSize follow the new size of 30.
        Assert.Equal(30, grown.Patch["Size"]);
        Assert.Equal(30, grown.Patch["EditSize"]);
        Assert.Equal("B", grown.Patch["DefaultValue"]);
        var added = JsonSerializer.Serialize(grown.Patch["ValidValuesMD"]);
        Assert.Contains("\"B\"", added);
        // The serialized list of added values holds "B" and not the duplicate "a", so existing
        // values are not sent again.
        Assert.DoesNotContain("\"a\"", added);

        // When the size is unchanged (20), no Size key is put in the patch.
        Assert.False(Update(20, "").Patch.ContainsKey("Size"));
    }

    // ---------- 2. master data workbook ----------

    [Fact]
    public async Task MasterData_WorkbookReadIntoRows_BadRowsReported()
    {
        // The workbook uses row 1 for field names, row 2 for labels and data from row 3 on.
        using var book = new XLWorkbook();
        var main = book.Worksheets.Add("Business Partners");
        string[] mainHeaders = ["ImportId", "CardCode", "CardName"];
        for (var c = 0; c < mainHeaders.Length; c++) { main.Cell(1, c + 1).Value = mainHeaders[c]; main.Cell(2, c + 1).Value = "Nhãn " + c; }
        main.Cell(3, 1).Value = 1; main.Cell(3, 2).Value = "C1"; main.Cell(3, 3).Value = "Công ty A";
        // Row 4 repeats ImportId 1 as text instead of a number, and row 5 has no ImportId at all.
        main.Cell(4, 1).Value = "1"; main.Cell(4, 2).Value = "C2";
        main.Cell(5, 2).Value = "C3";
        var contacts = book.Worksheets.Add("Contact Persons");
        contacts.Cell(1, 1).Value = "ImportId"; contacts.Cell(1, 2).Value = "ContactEmployees.Name";
        // Contact row 3 links to main row ImportId 1, while row 4 points to ImportId 9, which no
        // main row has.
        contacts.Cell(3, 1).Value = 1; contacts.Cell(3, 2).Value = "Anh Ba";
        contacts.Cell(4, 1).Value = 9; contacts.Cell(4, 2).Value = "Chị Tư";
        var content = Workbooks.Save(book);

        // Parsing alone reports nothing: duplicates, missing ids and broken links are left to the
        // analysis step.
        var parsed = MasterDataService.Parse(BusinessPartnerDefinition.Instance, new MemoryStream(content));
        Assert.Empty(parsed.Errors);
        // Row numbers are the sheet's own Excel rows, so the first data row is 3.
        Assert.Equal(new[] { 3, 4, 5 }, parsed.Main!.Rows.Select(r => r.Row));
        Assert.Equal("Công ty A", parsed.Main.Rows[0].Values["CardName"]);
        // Both contact rows are read, including the one with an unknown id.
        Assert.Equal(2, parsed.Sheets.Single(s => !s.Sheet.IsMain).Rows.Count);

        // The service dependencies are null, so the test expects AnalyzeAsync to stop on the file
        // errors before it needs any of them.
        var service = new MasterDataService(null!, null!, null!, NullLogger<MasterDataService>.Instance);
        var (summary, plan) = await service.AnalyzeAsync(new MasterCheckOptions { Target = Company, CardType = "C" },
            BusinessPartnerDefinition.Instance, "bp.xlsx", content, (_, _) => { });
        // With file errors there is no plan, and exactly three errors are expected: the duplicate
        // id, the missing id and the unknown contact link.
        Assert.Null(plan);
        Assert.Equal(3, summary.FileErrors.Count);
        Assert.Contains(summary.FileErrors, e => e.Contains("dòng 4") && e.Contains("trùng với dòng 3"));
        Assert.Contains(summary.FileErrors, e => e.Contains("dòng 5: thiếu"));
        // The contact error names its sheet and Excel row and quotes the unknown id "9".
        Assert.Contains(summary.FileErrors, e => e.StartsWith("Sheet Contact Persons, dòng 4") && e.Contains("\"9\""));
    }

    // ---------- 3. document values ----------

    [Fact]
    public void DocumentValues_EnumsMapToSapValues()
    {
        // Only Rounding is typed in the template, as SAPB1.BoYesNoEnum.
        var mapper = new DocumentValueMapper(new SavedDocumentTemplate
        {
            Columns = [new DocumentTemplateColumn { Path = "Rounding", DataType = "SAPB1.BoYesNoEnum" }],
        });
        var issues = new List<DocumentIssue>();
        // Free yes/no words in either language and the SAP name itself all map to tYES or tNO.
        Assert.Equal("tYES", mapper.Map("Rounding", "yes", "Làm tròn", null, issues));
        Assert.Equal("tNO", mapper.Map("Rounding", "Không", "Làm tròn", null, issues));
        Assert.Equal("tNO", mapper.Map("Rounding", "tNO", "Làm tròn", null, issues));
        // DocType is not in the template but still maps, and so does a line-level enum path given
        // with a line number.
        Assert.Equal("dDocument_Service", mapper.Map("DocType", "Dịch vụ", "Loại", null, issues));
        Assert.Equal("tYES", mapper.Map("DocumentLines[0].UseBaseUnits", "Yes", "ĐVT cơ sở", 1, issues));
        Assert.Empty(issues);

        // An unknown enum word is passed through unchanged and adds one error issue.
        Assert.Equal("maybe", mapper.Map("Rounding", "maybe", "Làm tròn", null, issues));
        Assert.Equal("error", Assert.Single(issues).Severity);
    }

    [Fact]
    public void DocumentValues_ReferencesResolveToCodes_AndNumbers()
    {
        // Two customers share the name "Công ty A", so that name is ambiguous, while "Công ty B"
        // is unique.
        var template = new SavedDocumentTemplate
        {
            References =
            [
                new DocumentFieldReference { Path = "CardCode", Values =
                [
                    new DocumentReferenceValue { Id = "C1", Name = "Công ty A" },
                    new DocumentReferenceValue { Id = "C2", Name = "Công ty B" },
                    new DocumentReferenceValue { Id = "C3", Name = "Công ty A" },
                ] },
                new DocumentFieldReference { Path = "SalesPersonCode", Values = [new DocumentReferenceValue { Id = "5", Name = "Nguyễn" }] },
            ],
        };
        var mapper = new DocumentValueMapper(template);
        var issues = new List<DocumentIssue>();
        // A reference matches by code regardless of case, by "code – name" text, or by a unique
        // name regardless of case.
        Assert.Equal("C1", mapper.Map("CardCode", "c1", "Khách", null, issues));
        Assert.Equal("C2", mapper.Map("CardCode", "C2 – Công ty B", "Khách", null, issues));
        Assert.Equal("C2", mapper.Map("CardCode", "công ty b", "Khách", null, issues));
        // A numeric reference id comes back as a long, not a string.
        Assert.Equal(5L, mapper.Map("SalesPersonCode", "5 – Nguyễn", "NV", null, issues));
        Assert.Empty(issues);

        // An ambiguous name is left unchanged and reported as an error.
        Assert.Equal("Công ty A", mapper.Map("CardCode", "Công ty A", "Khách", null, issues));
        Assert.Equal("error", Assert.Single(issues).Severity);
        issues.Clear();
        // An unknown code is kept and only warned about.
        Assert.Equal("C9", mapper.Map("CardCode", "C9", "Khách", null, issues));
        Assert.Equal("warning", Assert.Single(issues).Severity);

        issues.Clear();
        // Naming CardCode in the second argument turns off the warning for that field.
        Assert.Equal("C9", new DocumentValueMapper(template, ["CardCode"]).Map("CardCode", "C9", "Khách", null, issues));
        Assert.Empty(issues);

        // A code containing "–" still resolves: the predicate picks the last part "Main" in one
        // case and the whole text in the other.
        Assert.Equal("Main", DocumentValueMapper.CodeOf("DEL – WH / HQ – Main", c => c == "Main"));
        Assert.Equal("DEL – WH / HQ", DocumentValueMapper.CodeOf("DEL – WH / HQ", c => c == "DEL – WH / HQ"));
    }

    // ---------- 4. copy flows ----------

    [Fact]
    public void CopyFlows_AllowedAndRefused_AndRulesFileNamesOnlyAllowedFlows()
    {
        // Copy flows run one way only and keep sales and purchasing documents apart.
        Assert.True(DocumentCopyFlows.IsAllowed("Orders", "Invoices"));
        Assert.True(DocumentCopyFlows.IsAllowed("PurchaseInvoices", "PurchaseCreditNotes"));
        Assert.False(DocumentCopyFlows.IsAllowed("Invoices", "Orders"));
        Assert.False(DocumentCopyFlows.IsAllowed("PurchaseOrders", "Invoices"));
        // The expectation is that stock moves only when the source has not already moved it:
        // delivery to invoice does not, order to invoice does.
        Assert.False(DocumentCopyFlows.MovesStock("DeliveryNotes", "Invoices"));
        Assert.True(DocumentCopyFlows.MovesStock("Orders", "Invoices"));

        // The web app's CopyFlowRules.json is read with comments and trailing commas allowed.
        var path = Path.Combine(StandIns.Root, "001_SAPAddOnsWebApp", "Config", "CopyFlowRules.json");
        using var rules = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var configured = rules.RootElement.GetProperty("Flows").EnumerateObject().Select(p => p.Name).Order().ToList();
        // Targets maps each target to its allowed sources, so each pair is written "source>target"
        // to match the key names in the file.
        var allowed = DocumentCopyFlows.Targets.SelectMany(t => t.Value.Select(s => s + ">" + t.Key)).Order().ToList();
        // The sorted lists must match exactly: a flow missing from the file, or one in the file
        // that is not allowed, fails the test.
        Assert.Equal(allowed, configured);
    }

    /// <summary>
    /// A host environment whose web and content roots both point at the given folder, handed to the
    /// copy service as its content root.
    /// </summary>
    private sealed class ContentRoot(string path) : IWebHostEnvironment
    {
        public string WebRootPath { get; set; } = path;
        public IFileProvider WebRootFileProvider { get; set; } = new NullFileProvider();
        public string ApplicationName { get; set; } = "tests";
        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
        public string ContentRootPath { get; set; } = path;
        public string EnvironmentName { get; set; } = "Development";
    }

    /// <summary>
    /// A fake SAP reader that serves one fixed source document.
    /// </summary>
    private sealed class SourceReads(JsonElement document) : ISapReads
    {
        /// <summary>
        /// Any query read throws, so a check that needs one fails this test.
        /// </summary>
        public Task<SapReadResult> ReadAsync(string queryName, SapReadArgs args, CancellationToken cancellationToken) =>
            throw new SapReadException("not read here");
        /// <summary>
        /// Requests for Drafts get no documents; every other entity gets the single source
        /// document.
        /// </summary>
        public Task<SapDocumentResult> ReadDocumentsAsync(SapDocumentRequest request, CancellationToken cancellationToken) =>
            Task.FromResult(new SapDocumentResult(request.Entity == "Drafts" ? new List<JsonElement>() : new List<JsonElement> { document },
                false, new Dictionary<int, string>(), SapReadSource.Database, []));
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task CopyCheck_OverOpenQuantity_ChangedSourceColumn_AndEditedLink_AreReported()
    {
        // An ephemeral provider gives the test and the service the same keys for this run only.
        var protection = new EphemeralDataProtectionProvider();
        var service = new DocumentCopyService(null!, null!, null!, null!, protection, new ContentRoot(Path.Combine(StandIns.Root, "001_SAPAddOnsWebApp")), null!);
        // The protector purpose must match the one the service checks with, or every row link
        // would look edited.
        var signer = protection.CreateProtector("SAPAddOns.CopyImport.RowLink.v1");
        var marker = new DocumentCopyWorkbook.MarkerInfo("Quotations", "Orders", "key", new DocumentFileInfo(), "2026-03-01", [], []);
        // The source order has four open lines of 5 each.
        using var source = JsonDocument.Parse("""
            {"DocEntry":1,"DocNum":100,"CardCode":"C1","DocumentStatus":"bost_Open","DocumentLines":[
              {"LineNum":0,"VisualOrder":0,"ItemCode":"A","RemainingOpenQuantity":5},
              {"LineNum":1,"VisualOrder":1,"ItemCode":"B","RemainingOpenQuantity":5},
              {"LineNum":2,"VisualOrder":2,"ItemCode":"C","RemainingOpenQuantity":5},
              {"LineNum":3,"VisualOrder":3,"ItemCode":"D","RemainingOpenQuantity":5}]}
            """);

        const string item = "DocumentLines[0].ItemCode";
        // Row builds one sheet row for a source line, signs its canonical values and, when
        // editedTo is given, changes the value and its original after signing.
        Dictionary<string, object> Row(int line, string itemCode, double quantity, string? editedTo = null)
        {
            var values = new Dictionary<string, object>
            {
                ["ObjType"] = 23d, ["DocEntry"] = 1d, ["DocumentLines[0].LineNum"] = (double)line,
                [item] = itemCode, ["Orig." + item] = itemCode, ["DocumentLines[0].Quantity"] = quantity,
            };
            values["Key.Signature"] = DocumentCopyWorkbook.Sign(signer, DocumentCopyWorkbook.Canonical(marker, values));
            if (editedTo != null) values[item] = values["Orig." + item] = editedTo;
            return values;
        }
        var over = Row(0, "A", 7);
        var changed = Row(1, "B", 2);
        // The item is changed while its "Orig." copy stays B, which reads as an edit to a source
        // column.
        changed[item] = "X";
        // Each row is paired with its Excel row number: 4 is over quantity, 5 has the changed
        // column, 6 is correct, 7 has an edited link.
        List<(int, Dictionary<string, object>)> rows = [(4, over), (5, changed), (6, Row(2, "C", 3)), (7, Row(3, "D", 1, editedTo: "Z"))];
        var sheet = new DocumentGridSheet
        {
            Columns = [.. new[] { "ObjType", "DocEntry", "DocumentLines[0].LineNum", item, "Orig." + item, "DocumentLines[0].Quantity", "Key.Signature" }
                .Select(f => new DocumentGridColumn { Field = f, Label = f })],
        };

        var result = await service.CheckLinesAsync(new DocumentCopyCheckResponse(), marker, new DocumentCopyWorkbook.ReadResult(sheet, rows),
            new DocumentCopyFilter { SourceType = "Quotations", TargetType = "Orders", Target = Company },
            new SavedDocumentTemplate(), false, new SourceReads(source.RootElement), CancellationToken.None);

        var document = Assert.Single(result!.Documents);
        var errors = document.Issues.Where(i => i.Severity == "error").ToList();
        Assert.Equal(3, errors.Count);
        Assert.Contains(errors, i => i.Field == "Quantity" && i.Line == 1 && i.Message.Contains("vượt SL còn lại 5"));
        Assert.Contains(errors, i => i.Field == item && i.Message.StartsWith("Dòng Excel 5"));
        Assert.Contains(errors, i => i.Field == "Link" && i.Message.StartsWith("Dòng Excel 7"));
        Assert.Equal(new[] { 1, 2, 3 }, document.Lines.Select(l => l.BaseLine));
        Assert.NotEmpty(document.Row.Error);
    }

    // ---------- 5. lot suggestions ----------

    [Fact]
    public void LotSuggestion_FifoTakesOldestReceipt_FefoNearestExpiry_AndLinesShareStock()
    {
        // Item A is batch-managed in W1 without bins, and each batch holds 5.
        DocumentCopyService.LotStock Stock()
        {
            var stock = new DocumentCopyService.LotStock();
            stock.Items["A"] = new() { ["ItemCode"] = "A", ["InventoryItem"] = "tYES", ["ManageBatchNumbers"] = "tYES" };
            stock.Warehouses["W1"] = new() { ["WarehouseCode"] = "W1", ["EnableBinLocations"] = "tNO" };
            Dictionary<string, object?> Batch(string number, string admitted, string expires, string status = "bdsStatus_Released", double committed = 0) => new()
            {
                ["ItemCode"] = "A", ["WarehouseCode"] = "W1", ["BatchNumber"] = number, ["Quantity"] = 5d, ["CommittedQuantity"] = committed,
                ["AdmissionDate"] = admitted, ["ExpiryDate"] = expires, ["Status"] = status,
            };
            // B0 expires before the document date, B4 is locked and B5 is fully committed, so the
            // expected picks include none of them even though all three were admitted earliest.
            stock.Batches =
            [
                Batch("B1", "2026-01-10", "2026-12-31"),
                Batch("B2", "2026-02-01", "2026-06-30"),
                Batch("B3", "2025-12-01", ""),
                Batch("B0", "2025-01-01", "2026-02-01"),
                Batch("B4", "2025-01-01", "2026-04-01", status: "bdsStatus_Locked"),
                Batch("B5", "2025-01-02", "2026-04-02", committed: 5),
            ];
            return stock;
        }
        static string Picks(IEnumerable<DocumentCopyService.Suggestion> picks) => string.Join(" ", picks.Select(p => $"{p.Number}:{p.Quantity}"));

        // FIFO takes the earliest usable admission first: all 5 of B3, then 2 of B1 to reach 7.
        Assert.Equal("B3:5 B1:2", Picks(DocumentCopyService.SuggestIssue(Stock(), "FIFO", "A", "W1", 7, "2026-03-01", new())));

        var stock = Stock();
        var usage = new DocumentCopyService.LotUsage();
        // FEFO takes the nearest expiry first, B2 then B1; B3 has no expiry date and comes last.
        Assert.Equal("B2:5 B1:2", Picks(DocumentCopyService.SuggestIssue(stock, "FEFO", "A", "W1", 7, "2026-03-01", usage)));
        // The second line shares the usage with the first: B2 is used up and B1 has 3 left, so 4
        // becomes B1:3 and B3:1.
        Assert.Equal("B1:3 B3:1", Picks(DocumentCopyService.SuggestIssue(stock, "FEFO", "A", "W1", 4, "2026-03-01", usage)));
    }

    // ---------- 6. payments ----------

    [Fact]
    public void Payment_OneGroupPerPartnerAndCurrency_ForeignItemsSettleInTheirCurrency()
    {
        // Local items settle in Balance and foreign ones in BalanceFC.
        var local = new PaymentOpenItem { CardCode = "C1", Currency = "VND", Balance = 100 };
        var sameCaseless = new PaymentOpenItem { CardCode = "c1", Currency = "", Balance = 50 };
        var dollars = new PaymentOpenItem { CardCode = "C1", Currency = "usd", Foreign = true, Balance = 2_500_000, BalanceFC = 100 };
        var other = new PaymentOpenItem { CardCode = "C2", Balance = 10 };

        // Card code case is ignored and an empty currency groups with VND, while another currency
        // or another partner forms its own group.
        Assert.Equal(PaymentReferenceService.GroupOf(local), PaymentReferenceService.GroupOf(sameCaseless));
        Assert.NotEqual(PaymentReferenceService.GroupOf(local), PaymentReferenceService.GroupOf(dollars));
        Assert.NotEqual(PaymentReferenceService.GroupOf(local), PaymentReferenceService.GroupOf(other));
        // The currency code is upper-cased, and a foreign item is due its 100 in dollars, not the
        // 2,500,000 local balance.
        Assert.Equal("USD", PaymentReferenceService.CurrencyOf(dollars));
        Assert.Equal(100, PaymentReferenceService.Due(dollars));
        Assert.Equal(100, PaymentReferenceService.Due(local));
    }

    [Fact]
    public void Payment_TotalSplitBetweenCashAndTransfer()
    {
        (double, double)? Split(bool cash, bool transfer, double? cashSum, double? transferSum, out int problems)
        {
            var found = new List<DocumentImportService.MeansProblem>();
            // The total to split is 1000; every problem found is collected so the test can count
            // them.
            var split = DocumentImportService.SplitMeans(cash, transfer, cashSum, transferSum, 1000, 0, f => f, found);
            problems = found.Count;
            return split;
        }

        // With one account the whole 1000 goes to it; with both, a missing side gets the rest (300
        // cash leaves 700 transfer).
        Assert.Equal((0d, 1000d), Split(false, true, null, null, out _));
        Assert.Equal((1000d, 0d), Split(true, false, null, null, out _));
        Assert.Equal((300d, 700d), Split(true, true, 300, null, out _));
        Assert.Equal((400d, 600d), Split(true, true, null, 600, out _));
        Assert.Equal((300d, 700d), Split(true, true, 300, 700, out _));

        Assert.Null(Split(true, false, null, 5, out var p1));       // amount on the side without an account
        Assert.Null(Split(false, true, null, 900, out var p2));     // one account: its sum must be the total
        Assert.Null(Split(true, true, 1200, null, out var p3));     // more than the total
        Assert.Null(Split(true, true, 300, 600, out var p4));       // both given, not adding up
        Assert.Null(Split(true, true, null, null, out var p5));     // both accounts, no amount
        Assert.Null(Split(true, true, -1, null, out var p6));       // negative
        // Each refused case reports exactly one problem and returns no split.
        Assert.Equal(new[] { 1, 1, 1, 1, 1, 1 }, new[] { p1, p2, p3, p4, p5, p6 });
    }
}
