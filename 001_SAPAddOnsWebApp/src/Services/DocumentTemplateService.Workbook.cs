/*
 * Builds the list of template fields a company's metadata allows, saves a user's choice of
 * columns, and renders that saved choice as a downloadable Excel workbook. Properties walks an
 * entity or complex type and its base types in the metadata XML, and AddFields turns each property
 * into a catalog field with its selectability, label, note, section and required flag, using the
 * rules in _rules and the per-family field lists. SaveAsync checks a request against the catalog
 * from GetCatalogAsync and stores the result as JSON under Key(request), which ListSaved and
 * GetSaved read back. BuildDownload takes a saved template and writes the data sheet, a sample
 * sheet, guides, references and a marker that ties the file to its company and document type.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using ClosedXML.Excel;
using Microsoft.Extensions.Options;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Tạo template Excel động từ SAP Service Layer metadata. Copy từ UDF Manager theo quy ước
/// "template độc lập companyDb": khi import, người dùng chọn company;
/// nếu số cột/tên/kiểu trong Excel khác template đã lưu thì từ chối cả lô.
/// </summary>
public sealed partial class DocumentTemplateService
{
    /// <summary>
    /// Yields a type's properties with its base type's properties first, recursing through
    /// BaseType; the shared visited set stops a cycle or a repeated type name, and a type not in
    /// the XML yields nothing.
    /// </summary>
    private static IEnumerable<XElement> Properties(XDocument xml, string type, HashSet<string>? visited = null)
    {
        visited ??= [];
        if (!visited.Add(type)) yield break;
        // Matching on the local name ignores XML namespaces, and if two elements share the name
        // only the first is used.
        var node = xml.Descendants().FirstOrDefault(x => (x.Name.LocalName == "EntityType" || x.Name.LocalName == "ComplexType") && (string?)x.Attribute("Name") == type);
        if (node is null) yield break;
        // BaseType is namespace-qualified, so only the part after the last dot is looked up, e.g.
        // "X.Document" becomes "Document".
        if ((string?)node.Attribute("BaseType") is { } baseType)
            foreach (var p in Properties(xml, baseType.Split('.').Last(), visited)) yield return p;
        foreach (var p in node.Elements().Where(x => x.Name.LocalName == "Property")) yield return p;
    }

    private void AddFields(DocumentTemplateCatalog catalog, IEnumerable<XElement> properties, string scope, string table,
        Dictionary<string,string> descriptions, string documentType)
    {
        var inventory = MarketingDocumentTypes.IsInventory(documentType);
        var payment = MarketingDocumentTypes.IsPayment(documentType);
        var accountPayment = MarketingDocumentTypes.IsAccountPayment(documentType);
        var journal = MarketingDocumentTypes.IsJournal(documentType);
        foreach (var p in properties)
        {
            var name = (string?)p.Attribute("Name") ?? "";
            // Line fields carry the "DocumentLines[0]." prefix, so a header and a line property
            // with the same name stay distinct; the exclusion list and every later lookup use this
            // full path.
            var path = scope == "Lines" ? $"DocumentLines[0].{name}" : name;
            if (ExcludedTemplateFields.Contains(path)) continue;
            var type = (string?)p.Attribute("Type") ?? "";
            // Collection-typed properties and the two extension objects are treated as navigation
            // and never become selectable.
            var navigation = type.StartsWith("Collection(", StringComparison.Ordinal) || name is "AddressExtension" or "TaxExtension";
            var rule = _rules.FirstOrDefault(x => x.Scope == scope && x.Property == name);
            var udf = name.StartsWith("U_", StringComparison.Ordinal);
            // A property is locked when it carries an annotation whose Term ends in ".Computed"
            // with Bool "true", or a creatable="false" attribute.
            var locked = p.Descendants().Any(x => x.Name.LocalName == "Annotation" && ((string?)x.Attribute("Term") ?? "").EndsWith(".Computed", StringComparison.Ordinal) && (string?)x.Attribute("Bool") == "true")
                || p.Attributes().Any(x => x.Name.LocalName == "creatable" && x.Value == "false");
            // Each document family restricts fields differently: inventory documents drop listed
            // paths, while account payments, partner payments and journals accept only their
            // listed names; UDFs (U_ prefix) are exempt from those allow-lists. For incoming
            // payments, a name that is also in PayToBankFields is unavailable.
            var unavailable = (inventory && NotForInventory.Contains(path))
                || (accountPayment && !udf && !(scope == "Lines" ? AccountPaymentLineFields : AccountPaymentHeaderFields).Contains(name))
                || (payment && !accountPayment && !udf && !(PaymentFields.Contains(name) && (!MarketingDocumentTypes.IsIncoming(documentType) || !PayToBankFields.Contains(name))))
                || (journal && !udf && !(scope == "Lines" ? JournalLineFields : JournalHeaderFields).Contains(name));
            // Ordinary documents need a rule marking the property writable, but UDFs, journal
            // fields and account-payment fields become selectable once they pass the checks above.
            var selectable = !navigation && !locked && !unavailable && (udf || rule?.Writable == true || journal || accountPayment);
            string? label, note;
            // The label comes from the first source that applies: a non-empty UDF description
            // keyed "table.name", then a family-specific label, then the rule's label, then the
            // raw property name.
            label = udf && descriptions.TryGetValue($"{table}.{name}", out var description) && description.Length > 0 ? description : (accountPayment && scope == "Lines" ? AccountLineLabel(name) : payment && PaymentLabels.ContainsKey(name) ? PaymentLabel(name, documentType) : journal ? JournalLabel(path) : rule?.Label ?? name);
            // The note reflects the first reason found, in this order, so a locked UDF gets the
            // read-only note rather than the UDF note.
            note = unavailable ? (accountPayment ? "Chưa dùng cho phiếu thu / chi theo tài khoản (tiền phiếu ứng dụng tự tính từ các dòng)." : payment ? "Chưa dùng cho phiếu thu / phiếu chi theo đối tác." : journal ? "Chưa dùng cho import bút toán." : "Không dùng cho phiếu xuất kho / nhập kho.")
                : navigation ? "Cấu trúc con/collection: chưa hỗ trợ chọn ở màn hình này."
                : locked || rule?.Writable == false ? "Chỉ đọc hoặc SAP tự quản lý; không chọn khi tạo mới."
                : !selectable ? "Chưa xác minh quyền tạo mới; chưa hỗ trợ trong template."
                : udf ? "Trường tùy chỉnh (UDF) của công ty."
                : Meaning(documentType, path) ?? "SAP kiểm tra điều kiện nghiệp vụ khi tạo.";
            // Only one path can be required per family (the journal code field, the
            // account-payment code field, or the header CardCode), and only if it is selectable.
            var required = selectable && (journal
                ? path == JournalCodeField
                : accountPayment
                    ? path == AccountPaymentCodeField
                    : (scope == "Header" && name == "CardCode"));
            // The section groups UDFs by scope and otherwise looks the name up in the family's
            // section map, falling back to "Khác".
            catalog.Fields.Add(new DocumentTemplateField { Path = path, Label = label, Scope = scope, DataType = type,
                Selectable = selectable, Note = note,
                Section = udf ? (scope == "Header" ? "Trường tùy chỉnh (UDF)" : "Trường tùy chỉnh dòng (UDF)")
                    : accountPayment && scope == "Lines" ? AccountLineSections.GetValueOrDefault(name, "Khác")
                    : payment ? PaymentSections.GetValueOrDefault(name,"Khác") : journal ? (scope == "Header" ? JournalHeaderSections : JournalLineSections).GetValueOrDefault(name, "Khác")
                    : (scope == "Header" ? HeaderSections : LineSections).GetValueOrDefault(name, "Khác"),
                Required = required,
                SystemName = SystemName(documentType, path) });
        }
    }

    /// <summary>
    /// Count and duplicate checks run before the catalog is fetched, then every column must match a
    /// selectable catalog field; the stored data type always comes from the catalog, and a blank
    /// label falls back to the catalog label.
    /// </summary>
    public async Task<SavedDocumentTemplate> SaveAsync(DocumentTemplateSaveRequest request, CancellationToken cancellationToken)
    {
        // The negated property pattern also rejects a null Columns list.
        if (request.Columns is not { Count:>=1 and <=250 })
            throw new ArgumentException("Chọn 1–250 field.");
        // The null check runs first, and the short-circuit means Path is never read from a null
        // entry; duplicate paths are compared case-sensitively.
        if (request.Columns.Any(x => x is null) || request.Columns.Select(x=>x.Path).Distinct(StringComparer.Ordinal).Count() != request.Columns.Count)
            throw new ArgumentException("Danh sách field không hợp lệ hoặc bị trùng.");
        var catalog = await GetCatalogAsync(request, cancellationToken);
        var required = catalog.Fields.FirstOrDefault(f => f.Required);
        // Only the first required field found in the catalog is enforced.
        if (required is not null && request.Columns.All(c => c.Path != required.Path))
            throw new ArgumentException($"Template phải có cột \"{required.Label}\" ({required.Path}).");
        // References from the template already saved under the same key are kept; otherwise the
        // list starts empty.
        var saved = new SavedDocumentTemplate {References = GetSaved(request)?.References ?? new()};
        foreach (var column in request.Columns)
        {
            var field = catalog.Fields.FirstOrDefault(x => x.Path == column.Path && x.Selectable)
                ?? throw new ArgumentException($"Field '{column.Path}' không được chọn hoặc không tồn tại trong company.");
            var label = (column.Label ?? "").Trim();
            if (label.Length > 256) throw new ArgumentException("Tên hiển thị tối đa 256 ký tự.");
            saved.Columns.Add(new DocumentTemplateColumn { Path = field.Path, Label = label.Length == 0 ? field.Label : label, DataType = field.DataType });
        }
        // Storage is called only after every column has passed, so a request that fails any check
        // never reaches it.
        _storage.SaveDocumentTemplate(Key(request), JsonSerializer.Serialize(saved));
        return saved;
    }

    /// <summary>
    /// Returns one summary for each key of Tables that has a saved template with at least one
    /// column.
    /// </summary>
    public List<DocumentSavedTemplateSummary> ListSaved(UdfSapTargetRow target)
    {
        if (target is null) throw new ArgumentException("Chọn công ty trước.");
        return Tables.Keys.Select(type => (type, saved: GetSaved(new DocumentTemplateRequest { DocumentType=type, Target=target })))
            .Where(x => x.saved?.Columns is { Count:>0 })
            .Select(x => new DocumentSavedTemplateSummary { DocumentType=x.type, Columns=x.saved!.Columns })
            .ToList();
    }

    /// <summary>
    /// Partner payments, account payments and journals always use the single-sheet layout; other
    /// types get separate Header and Lines sheets only when Layout equals "HEADER_LINES", compared
    /// case-insensitively.
    /// </summary>
    private byte[] BuildDownload(DocumentTemplateRequest request, SavedDocumentTemplate saved)
    {
        var payment = MarketingDocumentTypes.IsPartnerPayment(request.DocumentType);
        var accountPayment = MarketingDocumentTypes.IsAccountPayment(request.DocumentType);
        var journal = MarketingDocumentTypes.IsJournal(request.DocumentType);
        var body = payment || accountPayment || journal || !string.Equals(request.Layout, "HEADER_LINES", StringComparison.OrdinalIgnoreCase);
        using var wb = new XLWorkbook();
        var lists = new Dictionary<string,(IXLRange Cells,string First)>(StringComparer.Ordinal);
        // For each column with a drop-down list, keeps the list range and its first cell's text;
        // SampleRows uses that text as a fallback example value.
        foreach (var c in saved.Columns)
            if (DocumentWorkbook.TemplateList(wb, c.Path, c.DataType, saved) is { } cells)
                lists[c.Path] = (cells, cells.FirstCell().GetString());
        // The ImportId link column groups rows into documents, and only payments, account payments
        // and journals get an explanatory hint.
        var link = new DocumentWorkbook.SheetColumn("ImportId", "Số thứ tự chứng từ", "LINK", "Edm.String",
            payment ? "Mỗi dòng là một phiếu, mỗi phiếu một số riêng (không trùng). Có thể dùng số phiếu của bạn, ví dụ PT-0001. Số này dùng để đối chiếu kết quả, không gửi vào SAP." : accountPayment ? "Các dòng tài khoản của cùng một phiếu dùng chung số này, ví dụ PC-0001. Số này dùng để gom dòng và đối chiếu kết quả, không gửi vào SAP." : journal ? "Các dòng của cùng một bút toán dùng chung số này, ví dụ BT-0001. Số này dùng để gom dòng và đối chiếu kết quả, không gửi vào SAP." : null);
        var titles = DocumentWorkbook.BandTitles(request.DocumentType);
        var headerColumns = saved.Columns.Where(c => !c.Path.StartsWith("DocumentLines[0].", StringComparison.Ordinal))
            .Select(c => new DocumentWorkbook.SheetColumn(c.Path, c.Label, "HEADER", c.DataType, null, lists.GetValueOrDefault(c.Path).Cells)).ToList();
        List<DocumentWorkbook.SheetColumn> columns;
        IXLWorksheet data;
        // Single-sheet layout: the link column, then header columns, then line columns; the data
        // sheet starts empty and the sample sheet repeats the same columns with example rows.
        if (body)
        {
            var lineColumns = saved.Columns.Where(c => c.Path.StartsWith("DocumentLines[0].", StringComparison.Ordinal))
                .Select(c => new DocumentWorkbook.SheetColumn(c.Path, c.Label, "LINE", c.DataType, null, lists.GetValueOrDefault(c.Path).Cells)).ToList();
            columns =
            [
                link,
                .. headerColumns,.. lineColumns
            ];
            // Journals get an extra balance column appended at the end when the helper returns
            // one.
            if (journal) if (DocumentWorkbook.JournalBalanceColumn(columns) is { } balance) columns.Add(balance);
            data = DocumentWorkbook.WriteSheet(wb, "Dữ liệu", columns, true, [], bandTitles: titles);
            var samples = payment ? PaymentSampleRows(columns, lists, request.DocumentType) : accountPayment ? AccountPaymentSampleRows(columns, lists, request.DocumentType) : journal ? JournalSampleRows(columns, lists) : SampleRows(columns, lists);
            var guide = DocumentWorkbook.WriteSheet(wb, "Ví dụ", columns, true, samples, bandTitles: titles);
            // Balance formulas cover JournalFormulaRows rows on the data sheet but only as many
            // rows as there are samples on the sample sheet.
            if (journal) { DocumentWorkbook.WriteJournalBalance(data, columns, DocumentWorkbook.JournalFormulaRows); DocumentWorkbook.WriteJournalBalance(guide, columns, samples.Count); }
            // The note goes in column A at row 4 + sample count + 1, e.g. row 8 for the three
            // generic samples.
            var note = guide.Cell(4 + samples.Count + 1, 1);
            note.Value = payment
                ? "Sheet ví dụ: 2 phiếu, mỗi dòng một phiếu. Phiếu 1 bằng tiền mặt, phiếu 2 bằng chuyển khoản. Ứng dụng không đọc sheet này khi import."
                : accountPayment ? "Sheet ví dụ: 2 phiếu theo tài khoản. Phiếu 1 bằng tiền mặt, 2 dòng tài khoản (dòng đầu có nhóm thuế nếu template có cột Tax Group); phiếu 2 bằng chuyển khoản, 1 dòng. Thông tin phiếu chỉ điền ở dòng đầu. Ứng dụng không đọc sheet này khi import."
                : journal ? "Sheet ví dụ: 2 bút toán, mỗi bút toán 2 dòng (một dòng Debit, một dòng Credit). Bút toán 1 nộp tiền mặt vào ngân hàng; bút toán 2 khách hàng trả tiền mặt, dòng Credit gõ mã khách hàng ở G/L Acct/BP Code (dòng đối tác). Ứng dụng không đọc sheet này khi import."
                : "Sheet ví dụ: 2 chứng từ, 3 dòng hàng. Chứng từ 1 có 2 dòng; dòng thứ hai để trống thông tin chứng từ. Ứng dụng không đọc sheet này khi import.";
            note.Style.Font.Italic = true;
        }
        else
        {
            // Two-sheet layout: both sheets start with the link column, and line columns lose
            // their "DocumentLines[0]." prefix and are grouped as "HEADER" on the Lines sheet.
            data = DocumentWorkbook.WriteSheet(wb, "Header", [link, .. headerColumns], false, []);
            var lines = saved.Columns.Where(c => c.Path.StartsWith("DocumentLines[0].", StringComparison.Ordinal))
                .Select(c => new DocumentWorkbook.SheetColumn(c.Path["DocumentLines[0].".Length..], c.Label, "HEADER", c.DataType, null, lists.GetValueOrDefault(c.Path).Cells)).ToList();
            DocumentWorkbook.WriteSheet(wb, "Lines", [link, .. lines], false, []);
        }

        if (payment) WritePaymentGuide(wb, request.DocumentType); else if (accountPayment) WriteAccountPaymentGuide(wb, request.DocumentType); else if (journal) WriteJournalGuide(wb); else WriteGuide(wb, body);
        WriteReferences(wb,saved, body);
        WriteFieldGuide(wb, saved, body,request.DocumentType);
        var target = request.Target;
        // The marker records the layout actually written (SINGLE or HEADER_LINES), the document
        // type, the storage key and the target company's environment, host and name.
        DocumentWorkbook.WriteMarker(wb, body ? "SINGLE" : "HEADER_LINES", request.DocumentType, Key(request), target.Environment, target.HOST, target.Name, false, false);
        DocumentWorkbook.Arrange(wb, data);
        // The workbook is written to memory and returned as bytes before the using declarations
        // dispose it.
        using var stream = new MemoryStream(); wb.SaveAs(stream); return stream.ToArray();
    }

    private static List<IReadOnlyDictionary<string, object?>> SampleRows(List<DocumentWorkbook.SheetColumn> columns, Dictionary<string, (IXLRange Cells,string First)> lists)
    {
        var rows = new List<IReadOnlyDictionary<string, object?>>();
        var definitions = new[] { (Document: 1, Line: 1), (Document: 1, Line: 2), (Document: 2, Line: 1) };
        foreach (var definition in definitions)
        {
            var row = new Dictionary<string, object?>(StringComparer.Ordinal) { ["ImportId"] = definition.Document };
            foreach (var column in columns.Where(c => c.Group != "LINK"))
            {
                // Because of this skip, document 1's second row leaves its header cells empty,
                // showing how continuation rows of a document look.
                if (column.Group == "HEADER" && definition.Line > 1) continue; // Second line fills only line fields.
                // The prefix is stripped so SampleValue can match line fields by their bare names,
                // e.g. "DocumentLines[0].Quantity" becomes "Quantity".
                var lineFieldPath = column.Field.StartsWith("DocumentLines[0].", StringComparison.Ordinal)
                    ? column.Field["DocumentLines[0].".Length..] : column.Field;
                // Rows are keyed by the full column path, while a column with a drop-down passes
                // its first option as the fallback value.
                row[column.Field] = SampleValue(lineFieldPath, definition.Document, definition.Line, lists.TryGetValue(column.Field, out var lookup) ? lookup.First : null);
            }
            rows.Add(row);
        }
        return rows;
    }

    private static object? SampleValue(string field, int document, int line, string? firstOption) => field switch
    {
        "CardCode" => document == 1 ? "C0001" : "C0002",
        "CardName" => document == 1 ? "Công ty mẫu A" : "Công ty mẫu B",
        "DocDate" or "TaxDate" => DateTime.Today.ToString("yyyy-MM-dd"),
        "DocDueDate" => DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"),
        "NumAtCard" => document == 1 ? "HD-0001" : "HD-0002",
        "Comments" => "Ghi chú mẫu",
        "Currency" or "DocCurrency" => "VND",
        "ItemCode" => line == 1 ? "A0001" : "A0002",
        "ItemDescription" => "Mặt hàng mẫu",
        "Quantity" => line == 1 ? 10 : 2,
        "UnitPrice" or "Price" or "PriceAfterVAT" => line == 1 ? 150000 : 80000,
        "DiscountPercent" => 0,
        "AccountCode" => "511100",
        _ => firstOption,
    };
}
