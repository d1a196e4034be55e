using System.Globalization;
using System.Text.Json;
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Template đã lưu theo công ty và loại chứng từ, và dữ liệu tham chiếu (danh sách "mã – tên") của
/// các cột của template.
/// </summary>
public sealed partial class DocumentTemplateService
{
    /// <summary>Danh sách dài hơn số này vẫn dùng để tra mã khi nạp file nhưng không làm danh sách chọn trong ô.</summary>
    private const int DropdownLimit = 5000;
    public const string ReferenceSheet = "ReferenceValues";

    public DocumentTemplateService(DbConfigurationService storage, UdfSapService sap, SapReadService reads)
    {
        _storage = storage;
        _sap = sap;
        _reads = reads;
        _rules = DefaultRules();
    }

    /// <summary>
    /// Khóa lưu template: môi trường, host, công ty và loại chứng từ, viết hoa, dạng mảng JSON (giá
    /// trị chứa dấu phân cách không dính vào nhau).
    /// </summary>
    private static string Key(DocumentTemplateRequest request) =>
        JsonSerializer.Serialize(new[] { request.Target?.Environment, request.Target?.HOST, request.Target?.Name, request.DocumentType }
            .Select(x => (x ?? "").ToUpperInvariant()));

    /// <summary>Template đã lưu của công ty và loại chứng từ; null khi chưa lưu.</summary>
    public SavedDocumentTemplate? GetSaved(DocumentTemplateRequest request)
    {
        var json = _storage.ReadDocumentTemplate(Key(request));
        return json is null ? null : JsonSerializer.Deserialize<SavedDocumentTemplate>(json);
    }

    /// <summary>
    /// Công ty dùng nhiều chi nhánh và công ty bắt buộc gán dòng tiền; không đọc được thì coi như không.
    /// </summary>
    private async Task<(bool HasBranch, bool HasCashFlow)> CompanyFlagsAsync(UdfSapTargetRow target, CancellationToken cancellationToken)
    {
        try
        {
            await using var reads = _reads.Open(target);
            var rows = (await reads.ReadAsync("CompanySettings", new SapReadArgs(), cancellationToken)).Rows;
            return (Yes(rows, "MultipleBranches"), Yes(rows, "CashFlowMandatory"));
        }
        catch (SapReadException)
        {
            return (false, false);
        }
    }

    /// <summary>One reference list: the read query, and the values of a row that belong to the column.</summary>
    private sealed record ReferenceSource(string Key, string Query, Func<Dictionary<string, object?>, bool> Take,
        Func<Dictionary<string, object?>, DocumentReferenceValue> Value);

    private static string Cell(Dictionary<string, object?> row, string column) =>
        (Convert.ToString(row.GetValueOrDefault(column), CultureInfo.InvariantCulture) ?? "").Trim();

    private static bool Flag(Dictionary<string, object?> row, string column) => Cell(row, column) is "tYES" or "Y";

    private static DocumentReferenceValue CodeName(Dictionary<string, object?> row) => new() { Id = Cell(row, "Code"), Name = Cell(row, "Name") };

    /// <summary>Where the values of a template column come from; null for a column without a list.</summary>
    private static ReferenceSource? SourceOf(string documentType, string path)
    {
        var field = FieldOf(path);
        var line = IsLinePath(path);
        var journal = MarketingDocumentTypes.IsJournal(documentType);
        var payment = MarketingDocumentTypes.IsPayment(documentType);
        // Sales documents and receipts use output tax groups; purchases and payments out use input ones.
        var outputTax = payment ? MarketingDocumentTypes.IsIncoming(documentType) : !MarketingDocumentTypes.IsPurchase(documentType);
        ReferenceSource Accounts(bool control) => new("MdAccounts:" + control, "MdAccounts", row => Flag(row, "Control") == control, CodeName);
        ReferenceSource Rules(int dimension) => new("Rules:" + dimension, "MdDistributionRuleLines",
            row => Cell(row, "Dimension") == dimension.ToString(CultureInfo.InvariantCulture) && !(Cell(row, "Active") is "tNO" or "N"), CodeName);

        if (line && CostingFields.Contains(field)) return Rules(Array.IndexOf(CostingFields, field) + 1);
        if (line && ProfitCenterFields.Contains(field)) return Rules(Array.IndexOf(ProfitCenterFields, field) + 1);
        return field switch
        {
            "CashAccount" or "TransferAccount" => Accounts(false),
            "AccountCode" when line => Accounts(false),
            "ShortName" when journal && line => Accounts(false),
            "ControlAccount" => Accounts(true),
            "BPL_IDAssignedToInvoice" or "BPLID" => new("MdBranches", "MdBranches", row => !Flag(row, "Disabled"), CodeName),
            "SalesPersonCode" => new("MdSalesPersons", "MdSalesPersons", row => Cell(row, "Active") is not ("tNO" or "N"), CodeName),
            "DocCurrency" or "Currency" or "FCCurrency" => new("MdCurrencies", "MdCurrencies", _ => true, CodeName),
            "PaymentGroupCode" => new("MdPaymentTerms", "MdPaymentTerms", _ => true, CodeName),
            "TransportationCode" => new("MdShippingTypes", "MdShippingTypes", _ => true, CodeName),
            "Project" or "ProjectCode" => new("MdProjects", "MdProjects", row => Cell(row, "Active") is not ("tNO" or "N"), CodeName),
            "PayToBankCode" => new("MdBanks", "MdBanks", _ => true,
                row => new DocumentReferenceValue { Id = Cell(row, "Code"), Name = Cell(row, "Name"), Context = Cell(row, "Country") }),
            "DocumentsOwner" => new("MdEmployees", "MdEmployees", row => Cell(row, "Active") is not ("tNO" or "N"),
                row => new DocumentReferenceValue { Id = Cell(row, "Code"), Name = (Cell(row, "LastName") + " " + Cell(row, "FirstName")).Trim() }),
            "WarehouseCode" when line => new("MdWarehouses", "MdWarehouses", row => !Flag(row, "Inactive"), CodeName),
            "VatGroup" or "TaxGroup" when line => new("VatGroups:" + (journal ? "" : outputTax ? "O" : "I"), "VatGroups",
                row => !Flag(row, "Inactive") && (journal || (Cell(row, "Category") is "O" or "bovcOutputTax") == outputTax), CodeName),
            _ => null,
        };
    }

    /// <summary>
    /// Đọc lại từ SAP danh sách "mã – tên" cho các cột của template: tài khoản, kho, chi nhánh, nhóm
    /// thuế, cost center, dự án, tiền tệ..., mục dòng tiền và giá trị hợp lệ của UDF. Danh sách đọc
    /// không được thì giữ danh sách đã lưu trước đó, kèm cảnh báo.
    /// </summary>
    public async Task<List<DocumentFieldReference>> ReadReferencesAsync(UdfSapTargetRow target, string documentType,
        SavedDocumentTemplate saved, CancellationToken cancellationToken)
    {
        var references = new List<DocumentFieldReference>();
        var now = DateTimeOffset.Now;
        var lists = new Dictionary<string, List<DocumentReferenceValue>>(StringComparer.Ordinal);
        var rows = new Dictionary<string, List<Dictionary<string, object?>>>(StringComparer.Ordinal);
        var paths = saved.Columns.Select(c => c.Path).Distinct(StringComparer.Ordinal).ToList();

        DocumentFieldReference Kept(string path, string warning)
        {
            // The previous values stay usable; the warning says they were not refreshed.
            var previous = saved.References.FirstOrDefault(r => r.Path == path);
            return new DocumentFieldReference
            {
                Path = path, Values = previous?.Values ?? [], NoDropdown = previous?.NoDropdown ?? false,
                UpdatedAt = previous?.UpdatedAt, Warning = warning,
            };
        }

        DocumentFieldReference Fresh(string path, List<DocumentReferenceValue> values) => new()
        {
            Path = path, Values = values, UpdatedAt = now, NoDropdown = values.Count > DropdownLimit,
            Warning = values.Count > DropdownLimit
                ? $"Danh sách có {values.Count:N0} mã, quá nhiều để làm danh sách chọn trong ô; gõ mã, tra mã ở sheet {ReferenceSheet}."
                : "",
        };

        var sourced = paths.Select(path => (Path: path, Source: SourceOf(documentType, path))).Where(x => x.Source is not null).ToList();
        if (sourced.Count > 0)
        {
            ISapReads? reads = null;
            try
            {
                reads = _reads.Open(target);
                foreach (var (path, source) in sourced)
                {
                    try
                    {
                        if (!lists.TryGetValue(source!.Key, out var values))
                        {
                            if (!rows.TryGetValue(source.Query, out var read))
                                rows[source.Query] = read = (await reads.ReadAsync(source.Query, new SapReadArgs(), cancellationToken)).Rows;
                            // One value per code, in the order read.
                            lists[source.Key] = values = read.Where(source.Take).Select(source.Value)
                                .Where(v => v.Id.Length > 0).DistinctBy(v => v.Id, StringComparer.OrdinalIgnoreCase).ToList();
                        }
                        references.Add(Fresh(path, values));
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        references.Add(Kept(path, "Chưa đọc được danh sách từ SAP: " + exception.Message));
                    }
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The read layer could not be opened: every list of this group keeps what was saved.
                references.AddRange(sourced.Where(x => references.All(r => r.Path != x.Path))
                    .Select(x => Kept(x.Path, "Chưa đọc được danh sách từ SAP: " + exception.Message)));
            }
            finally
            {
                if (reads is not null) await reads.DisposeAsync();
            }
        }

        var flowPaths = paths.Where(p => FieldOf(p) == "CashFlowLineItemID").ToList();
        var udfPaths = paths.Where(p => FieldOf(p).StartsWith("U_", StringComparison.Ordinal) && Tables.ContainsKey(documentType)).ToList();
        if (flowPaths.Count > 0 || udfPaths.Count > 0)
        {
            UdfSapService.UdfSapCompanySession? session = null;
            try
            {
                session = await _sap.CreateCompanySessionAsync(target, "", "", "", cancellationToken);
                if (flowPaths.Count > 0)
                {
                    try
                    {
                        var items = await CashFlowItemsAsync(session, cancellationToken);
                        references.AddRange(flowPaths.Select(path => Fresh(path, items)));
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        references.AddRange(flowPaths.Select(path => Kept(path, "Chưa đọc được danh mục dòng tiền: " + exception.Message)));
                    }
                }
                foreach (var path in udfPaths)
                {
                    var table = IsLinePath(path) ? LineTable(documentType) : Tables[documentType];
                    try
                    {
                        var values = await UserFieldValuesAsync(session, table, FieldOf(path)[2..], cancellationToken);
                        // A UDF without valid values is typed freely and gets no list.
                        if (values.Count > 0) references.Add(Fresh(path, values));
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        references.Add(Kept(path, "Chưa đọc được giá trị hợp lệ của UDF: " + exception.Message));
                    }
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // No session at all: every list of this group keeps what was saved.
                references.AddRange(flowPaths.Concat(udfPaths).Where(p => references.All(r => r.Path != p))
                    .Select(path => Kept(path, "Chưa kết nối được SAP để đọc danh sách: " + exception.Message)));
            }
            finally
            {
                session?.Dispose();
            }
        }
        return references;
    }

    /// <summary>GET một danh sách qua Service Layer, đọc tiếp theo nextLink (tối đa 200 trang).</summary>
    private static async Task<List<JsonElement>> PagesAsync(UdfSapService.UdfSapCompanySession session, string path, CancellationToken cancellationToken)
    {
        var entity = path.Split('?')[0];
        var rows = new List<JsonElement>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        for (var page = 0; page < 200 && path.Length > 0 && visited.Add(path); page++)
        {
            var response = await session.SendRequestAsync(path, HttpMethod.Get, "", cancellationToken);
            if (!response.Success) throw new InvalidOperationException($"{entity}: HTTP {response.StatusCode}.");
            using var document = JsonDocument.Parse(response.ResponseBody);
            rows.AddRange(document.RootElement.GetProperty("value").EnumerateArray().Select(r => r.Clone()));
            var next = document.RootElement.TryGetProperty("odata.nextLink", out var link) || document.RootElement.TryGetProperty("@odata.nextLink", out link)
                ? link.GetString() ?? "" : "";
            // Only a link that stays on the same entity is followed.
            path = next.StartsWith(entity + "?", StringComparison.Ordinal) ? next : "";
        }
        return rows;
    }

    /// <summary>Mục dòng tiền chi tiết đang dùng (mục tổng hợp có mục con thì không chọn được).</summary>
    private static async Task<List<DocumentReferenceValue>> CashFlowItemsAsync(UdfSapService.UdfSapCompanySession session, CancellationToken cancellationToken)
    {
        var rows = await PagesAsync(session, "CashFlowLineItems?$select=LineItemID,LineItemName,ParentArticle,ActiveLineItem", cancellationToken);
        var parents = rows.Select(r => Str(r, "ParentArticle")).Where(p => p.Length > 0).ToHashSet(StringComparer.Ordinal);
        return rows.Where(r => !parents.Contains(Str(r, "LineItemID")) && Str(r, "ActiveLineItem") is not ("tNO" or "N"))
            .Select(r => new DocumentReferenceValue { Id = Str(r, "LineItemID"), Name = Str(r, "LineItemName") })
            .Where(v => v.Id.Length > 0).ToList();
    }

    /// <summary>Giá trị hợp lệ (Valid Values) của một UDF.</summary>
    private static async Task<List<DocumentReferenceValue>> UserFieldValuesAsync(UdfSapService.UdfSapCompanySession session, string table,
        string name, CancellationToken cancellationToken)
    {
        var filter = Uri.EscapeDataString($"TableName eq '{table.Replace("'", "''")}' and Name eq '{name.Replace("'", "''")}'");
        var rows = await PagesAsync(session, $"UserFieldsMD?$filter={filter}&$select=TableName,Name,ValidValuesMD", cancellationToken);
        return rows.Where(r => r.TryGetProperty("ValidValuesMD", out var values) && values.ValueKind == JsonValueKind.Array)
            .SelectMany(r => r.GetProperty("ValidValuesMD").EnumerateArray())
            .Select(v => new DocumentReferenceValue { Id = Str(v, "Value"), Name = Str(v, "Description") })
            .Where(v => v.Id.Length > 0).ToList();
    }

    /// <summary>
    /// Sheet ReferenceValues: mọi giá trị của các danh sách trong template, để tra mã (lọc ở hàng đầu)
    /// khi Excel không lọc được danh sách trong ô.
    /// </summary>
    private static void WriteReferences(XLWorkbook book, SavedDocumentTemplate saved, bool single)
    {
        var sheet = book.Worksheets.Add(ReferenceSheet);
        string[] headings = [single ? "Nhóm" : "Sheet", "Cột", "Chọn trong file", "Mã", "Tên", "Thuộc"];
        for (var i = 0; i < headings.Length; i++) sheet.Cell(1, i + 1).Value = headings[i];
        var row = 2;
        foreach (var column in saved.Columns)
        {
            var reference = saved.References.FirstOrDefault(r => r.Path == column.Path && r.Values.Count > 0);
            if (reference is null) continue;
            var group = IsLinePath(column.Path) ? (single ? "Dòng" : "Lines") : (single ? "Chứng từ" : "Header");
            foreach (var value in reference.Values)
            {
                string[] cells = [group, column.Label, DocumentValueMapper.ReferenceText(value), value.Id, value.Name, value.Context];
                for (var i = 0; i < cells.Length; i++) sheet.Cell(row, i + 1).Value = cells[i][..Math.Min(cells[i].Length, 32_767)];
                row++;
            }
        }
        MasterDataService.FinishReferenceSheet(sheet, row, headings.Length, "Các cột của template không có danh sách cần tra cứu.");
    }
}
