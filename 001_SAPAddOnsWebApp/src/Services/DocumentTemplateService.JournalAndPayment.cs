/*
 * Builds the journal-entry and payment parts of the Excel import templates: numbered guide sheets,
 * field label lookups, cost-center column adjustments driven by the company's Dimensions,
 * cash-flow field descriptors, and sample rows for the example sheet. ReadDimensionsAsync queries
 * the company session, and its result, which may be null, is passed to ApplyDimensions to rename,
 * annotate or disable the five cost-center line fields in a catalog. Sample rows are returned as
 * dictionaries keyed by column field, with ImportId grouping rows into documents. Values the
 * samples leave null are never stored, so those cells stay blank.
 */
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentTemplateService
{
    /// <summary>
    /// Writes the instruction sheet. When single is true it uses the one-sheet layout (11 points:
    /// data from row 4, rows grouped by document number). Otherwise it uses the Header/Lines
    /// two-sheet layout (7 points).
    /// </summary>
    private static void WriteGuide(XLWorkbook book, bool single)
    {
        var sheet = book.Worksheets.Add("Hướng dẫn");
        string[] guide = single ? new[]
        {
            "Điền dữ liệu ở sheet \"Dữ liệu\", bắt đầu từ dòng 4. Mỗi dòng Excel là một dòng hàng.",
            "Cột \"Số thứ tự chứng từ\" (màu xám): các dòng có cùng số được gom thành một chứng từ. Có thể dùng số chứng từ của hệ thống khác, ví dụ HD-0001. Các dòng của một chứng từ không cần nằm liền nhau.",
            "Nhóm THÔNG TIN CHỨNG TỪ (màu xanh dương): chỉ cần điền ở dòng đầu tiên của mỗi chứng từ. Các dòng sau để trống hoặc điền giống hệt; nếu điền khác nhau, ứng dụng báo lỗi và không tự chọn giá trị nào.",
            "Nhóm THÔNG TIN DÒNG HÀNG (màu xanh lá): mỗi dòng một mặt hàng hoặc dịch vụ.",
            "Cột có danh sách (bấm vào ô sẽ thấy mũi tên): mỗi mục ghi \"mã – tên\". Chọn trong danh sách, hoặc chỉ gõ mã (mã tài khoản, mã kho, số chi nhánh…); ứng dụng tự nhận. Excel Microsoft 365 lọc danh sách khi bạn gõ vài chữ của mã hoặc tên; bản Excel cũ hơn không lọc được, hãy tra mã ở sheet ReferenceValues (bấm nút lọc ở hàng đầu rồi gõ chữ cần tìm). Danh sách mở ra rộng bằng cột: kéo rộng cột nếu muốn đọc đủ tên. Ô tô màu cam: giá trị không có trong danh sách, kiểm tra lại.",
            "Ô tiêu đề có tam giác đỏ ở góc là cột cần lưu ý cách nhập (ngày, số, danh sách chọn…): rê chuột vào ô tiêu đề để xem ghi chú.",
            "Trên SAP của bạn tên ô khác tên cột ở đây? Bật View → System Information trong SAP, rê chuột vào ô đó để xem tên bảng và field (ví dụ OINV · NumAtCard), rồi tìm tên đó ở cột \"System Information\" của sheet FieldGuide.",
            "Ba hàng đầu đã khóa. Bạn vẫn chèn, xóa, sắp xếp, lọc các dòng dữ liệu bình thường.",
            "Xem sheet \"Ví dụ\" để biết cách điền. Để trống ô nào thì ứng dụng không gửi giá trị đó.",
            "Sau khi import, tải file kết quả: file đó dùng lại được. Chứng từ có DocEntry được bỏ qua; chứng từ \"Chưa xác định\" được bỏ qua kèm cảnh báo; xóa DocEntry nghĩa là muốn tạo lại chứng từ đó.",
            "SAP vẫn kiểm tra dữ liệu master, kỳ kế toán, thuế, quyền, số lô / serial và quy tắc riêng của công ty."
        } : [
            "Sheet Header: mỗi dòng là một chứng từ, bắt đầu từ dòng 3. Cột \"Số thứ tự chứng từ\" bắt buộc và không được trùng.",
            "Sheet Lines: mỗi dòng là một dòng hàng; điền \"Số thứ tự chứng từ\" trùng với sheet Header. Mỗi chứng từ cần ít nhất một dòng hàng.",
            "Cột có danh sách (bấm vào ô sẽ thấy mũi tên): mỗi mục ghi \"mã – tên\". Chọn trong danh sách, hoặc chỉ gõ mã (mã tài khoản, mã kho, số chi nhánh…); ứng dụng tự nhận. Excel Microsoft 365 lọc danh sách khi bạn gõ vài chữ của mã hoặc tên; bản Excel cũ hơn không lọc được, hãy tra mã ở sheet ReferenceValues (bấm nút lọc ở hàng đầu rồi gõ chữ cần tìm). Danh sách mở ra rộng bằng cột: kéo rộng cột nếu muốn đọc đủ tên. Ô tô màu cam: giá trị không có trong danh sách, kiểm tra lại.",
            "Ô tiêu đề có tam giác đỏ ở góc là cột cần lưu ý cách nhập (ngày, số, danh sách chọn…): rê chuột vào ô tiêu đề để xem ghi chú.",
            "Hai hàng đầu đã khóa. Bạn vẫn chèn, xóa, sắp xếp, lọc các dòng dữ liệu bình thường. Để trống ô nào thì ứng dụng không gửi giá trị đó.",
            "Sau khi import, tải file kết quả: file đó dùng lại được. Chứng từ có DocEntry được bỏ qua; chứng từ \"Chưa xác định\" được bỏ qua kèm cảnh báo; xóa DocEntry nghĩa là muốn tạo lại chứng từ đó.",
            "SAP vẫn kiểm tra dữ liệu master, kỳ kế toán, thuế, quyền, số lô / serial và quy tắc riêng của công ty."
        ];
        // Each point goes down column A, one per row, prefixed with its 1-based number; for
        // example guide[0] becomes cell A1 "1. …".
        for (var i = 0; i < guide.Length; i++)
            sheet.Cell(i + 1, 1).Value = $"{i + 1}. {guide[i]}";
        // A wide column with wrapped text keeps each long paragraph inside its own cell so it does
        // not spill across neighbouring columns.
        sheet.Column(1).Width = 120;
        sheet.Column(1).Style.Alignment.WrapText = true;
    }

    /// <summary>
    /// Chooses the line-label or header-label table according to IsLinePath, then looks up
    /// FieldOf(path) in it. An unknown field falls back to FieldOf(path) itself, so a label is
    /// always returned.
    /// </summary>
    internal static string JournalLabel(string path) =>
        (IsLinePath(path) ? JournalLineLabels : JournalHeaderLabels).GetValueOrDefault(FieldOf(path), FieldOf(path));

    /// <summary>
    /// Returns null when the request fails, an empty map when the body has no "value" array, and
    /// otherwise active/inactive info for dimension codes 1–5.
    /// </summary>
    private static async Task<Dictionary<int, JournalDimension>?> ReadDimensionsAsync(
        UdfSapService.UdfSapCompanySession session, CancellationToken cancellationToken)
    {
        var response = await session.SendRequestAsync("Dimensions?$select=DimensionCode,DimensionName,IsActive", HttpMethod.Get, "", cancellationToken);
        // An unreadable list gives null: the cost-center columns keep their generic names.
        if (!response.Success) return null;
        // A successful response whose body is not valid JSON makes Parse throw; that case does not
        // turn into null.
        using var document = JsonDocument.Parse(response.ResponseBody);
        var result = new Dictionary<int, JournalDimension>();
        // An empty map is not the same as null: ApplyDimensions treats every dimension as missing
        // and disables all five cost-center columns.
        if (!document.RootElement.TryGetProperty("value", out var rows) || rows.ValueKind != JsonValueKind.Array) return result;
        foreach (var row in rows.EnumerateArray())
        {
            // Only a JSON number that fits an Int32 gives a code. Anything else becomes 0 and is
            // dropped by the range check below.
            var code = row.TryGetProperty("DimensionCode", out var number) && number.ValueKind == JsonValueKind.Number
                && number.TryGetInt32(out var parsed) ? parsed : 0;
            // Only codes 1–5 are kept, matching the five cost-center fields that ApplyDimensions
            // maps by position (index + 1). If a code repeats, the later row overwrites the
            // earlier one.
            if (code is < 1 or > 5) continue;
            // A dimension counts as active only when IsActive is "tYES" (BoYesNoEnum). Any other
            // value or a missing property means inactive.
            result[code] = new JournalDimension(code,
                row.TryGetProperty("DimensionName", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString()?.Trim() ?? "" : "",
                row.TryGetProperty("IsActive", out var active) && active.ValueKind == JsonValueKind.String && active.GetString() == "tYES");
        }
        return result;
    }

    /// <summary>
    /// Uses CostingFields as the field list, so CostingFields[0] pairs with dimension 1 and
    /// CostingFields[4] with dimension 5.
    /// </summary>
    private static void ApplyDimensions(DocumentTemplateCatalog catalog, Dictionary<int, JournalDimension>? dimensions) =>
        ApplyDimensions(catalog, dimensions, CostingFields);

    /// <summary>
    /// Adjusts the catalog's line-level cost-center fields in place. A null map adds a warning and
    /// leaves the fields unchanged. Otherwise each field is either disabled with a note or renamed
    /// after its dimension.
    /// </summary>
    private static void ApplyDimensions(
        DocumentTemplateCatalog catalog, Dictionary<int, JournalDimension>? dimensions, string[] fields)
    {
        if (dimensions is null)
        {
            catalog.Warnings.Add(
                "Không đọc được danh sách chiều cost center (Dimensions) của công ty: cột cost center mang tên chung Distr. Rule 1–5.");
            return;
        }
        for (var index = 0; index < fields.Length; index++)
        {
            // Fields are matched by their first-line path, for example "DocumentLines[0]." +
            // fields[2]. A field missing from the catalog is skipped.
            var field = catalog.Fields.FirstOrDefault(candidate => candidate.Path == "DocumentLines[0]." + fields[index]);
            if (field is null) continue;
            // A dimension that is absent or not active makes the column unselectable. For example,
            // if only dimensions 1 and 2 are active, fields[2..4] are all disabled.
            if (!dimensions.TryGetValue(index + 1, out var dimension) || !dimension.Active)
            {
                field.Selectable = false;
                field.Note = $"Chiều {index + 1} chưa bật trong công ty (Dimensions); không dùng được.";
            }
            else
            {
                // A blank dimension name keeps the existing label, but the note is still written,
                // with empty parentheses.
                if (dimension.Name.Length > 0) field.Label = dimension.Name;
                field.Note = $"Cost center / quy tắc phân bổ của chiều {index + 1} ({dimension.Name}) cho dòng.";
            }
        }
    }

    /// <summary>
    /// Describes the line-level cash-flow item column as an Int32 field. Its label and section come
    /// from the journal line tables, and Note becomes "" when no meaning is found.
    /// </summary>
    private static DocumentTemplateField JournalCashFlowFieldInfo() => new()
    {
        Path = "DocumentLines[0].CashFlowLineItemID",
        Label = JournalLineLabels["CashFlowLineItemID"],
        Scope = "Lines",
        DataType = "Edm.Int32",
        Selectable = true,
        Section = JournalLineSections["CashFlowLineItemID"],
        Note = Meaning("JournalEntries", "DocumentLines[0].CashFlowLineItemID") ?? "",
        SystemName = SystemName("JournalEntries", "DocumentLines[0].CashFlowLineItemID")
    };

    /// <summary>
    /// Produces four sample rows forming two balanced entries, BT-0001 and BT-0002, each with equal
    /// debit and credit amounts.
    /// </summary>
    private static List<IReadOnlyDictionary<string, object?>> JournalSampleRows(
        List<DocumentWorkbook.SheetColumn> columns,
        Dictionary<string, (IXLRange Range, string? First)> lists)
    {
        // Account codes come from the used cells of the G/L account list range. When that list is
        // absent, the account list is empty.
        List<string> accounts = lists.TryGetValue(JournalCodeField, out var codes)
            ? codes.Range.CellsUsed().Select(c => c.GetString()).ToList() : [];
        // The index is clamped to the last available account. With one account, Account(1) returns
        // accounts[0], so both BT-0001 lines use the same account. With no accounts, it returns
        // "".
        string Account(int index) => accounts.Count == 0 ? "" : accounts[Math.Min(index, accounts.Count - 1)];
        // The sample cash-flow item is the first entry of its list, or null when that list is
        // absent.
        string? cashFlow = lists.TryGetValue("DocumentLines[0].CashFlowLineItemID", out var flowList) ? flowList.First : null;
        // BT-0001 debits the second account and credits the first; BT-0002
        // debits the first account and credits a business partner code.
        (string Reference, bool Debit, string? Code, double? Amount, double? Credit, string Memo, bool Line)[] lines =
        [
            ("BT-0001", true, Account(1), 1_500_000, null, "Tiền vào ngân hàng", true),
            ("BT-0001", false, Account(0), null, 1_500_000, "Tiền mặt ra", true),
            ("BT-0002", true, Account(0), 2_000_000, null, "Thu tiền mặt", true),
            ("BT-0002", false, "C0001", null, 2_000_000, "Dòng đối tác: mã khách hàng", false)
        ];
        var rows = new List<IReadOnlyDictionary<string, object?>>();
        foreach (var line in lines)
        {
            // ImportId is the entry reference, so each pair of rows shares an id and groups into
            // one journal entry.
            var row = new Dictionary<string, object?>(StringComparer.Ordinal) { ["ImportId"] = line.Reference };
            // Only HEADER and LINE columns are filled; columns in other groups stay empty in the
            // samples.
            foreach (var column in columns.Where(column => column.Group is "HEADER" or "LINE"))
            {
                // Header columns are written only on debit rows, which here are the first row of
                // each entry. This matches the guide's rule that entry-level data goes on the
                // entry's first line.
                if (column.Group == "HEADER" && !line.Debit) continue;
                // Dates are set only on header columns, as yyyy-MM-dd. ShortName is left out when
                // the code is empty. The cash-flow item is set only on rows whose Line flag is
                // true, so the business-partner row has none. Any other LINE column ending in
                // BPLID takes the first value of its list, and every remaining field is null.
                var value = FieldOf(column.Field) switch
                {
                    "ReferenceDate" or "TaxDate" when column.Group == "HEADER" => (object?)DateTime.Today.ToString("yyyy-MM-dd"),
                    "Memo" => line.Reference == "BT-0001" ? "Nộp tiền mặt vào ngân hàng" : "Khách hàng trả tiền mặt",
                    "Reference" => line.Reference,
                    "ShortName" => line.Code is { Length: > 0 } code ? code : null,
                    "Debit" => line.Amount,
                    "Credit" => line.Credit,
                    "LineMemo" => line.Memo,
                    "CashFlowLineItemID" => line.Line ? cashFlow : null,
                    _ => column.Group == "LINE" && column.Field.EndsWith("BPLID", StringComparison.Ordinal)
                        && lists.TryGetValue(column.Field, out var branches) ? branches.First : null
                };
                // Null values are not stored, so those cells stay blank, consistent with the
                // guide's rule that blank cells are not sent.
                if (value is not null) row[column.Field] = value;
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Writes the journal-entry instruction sheet, 15 numbered points, using the same layout as
    /// WriteGuide. It uses the same sheet name as WriteGuide, so a workbook receives one or the
    /// other.
    /// </summary>
    private static void WriteJournalGuide(XLWorkbook book)
    {
        var sheet = book.Worksheets.Add("Hướng dẫn");
        string[] guide = [
            "Điền dữ liệu ở sheet \"Dữ liệu\", bắt đầu từ dòng 4. Mỗi dòng Excel là một dòng bút toán; các dòng có cùng \"Số thứ tự chứng từ\" thành một bút toán (ít nhất 2 dòng).",
            "Nhóm THÔNG TIN BÚT TOÁN (màu xanh dương): chỉ cần điền ở dòng đầu của mỗi bút toán. Các dòng sau để trống hoặc điền giống hệt.",
            "G/L Acct/BP Code: chọn tài khoản chi tiết trong danh sách, hoặc gõ mã khách hàng / nhà cung cấp cho dòng công nợ (như cửa sổ Journal Entry của SAP). Control Acct chỉ điền khi dòng đối tác ghi vào tài khoản công nợ khác mặc định.",
            "Mỗi dòng chỉ ghi một bên: Debit hoặc Credit. Tổng Debit phải bằng tổng Credit của từng bút toán: cột \"Lệch Nợ – Có\" (Excel tự tính) phải bằng 0, khác 0 thì tô đỏ.",
            "Dòng ngoại tệ: điền Debit (FC) hoặc Credit (FC) kèm Currency. Có thể để trống Debit / Credit: SAP quy đổi theo tỷ giá ngày hạch toán; ứng dụng kiểm tra đã có tỷ giá chưa.",
            "Công ty bắt buộc gán dòng tiền: dòng vào tài khoản liên quan dòng tiền (tiền mặt, ngân hàng…) cần cột Primary Form Item.",
            "Thuế: chọn Automatic Tax = Yes để SAP tự thêm dòng thuế cho các dòng có Tax Group (khi đó Nợ = Có tính cả tiền thuế; cột \"Lệch Nợ – Có\" ghi \"kiểm ở bước 3\"). Chọn No hoặc để trống: tự ghi dòng thuế vào tài khoản thuế, điền Tax Group và Base Amount (số tiền gốc tính thuế) ở dòng thuế đó.",
            "Tên cột là tên SAP hiển thị trên cửa sổ Journal Entry; cột của dòng trùng tên với phần đầu thì có chữ \"Row - \". Cột cost center mang tên chiều của công ty. Sheet FieldGuide ghi ý nghĩa từng cột.",
            "Trên SAP của bạn tên ô khác tên cột ở đây? Bật View → System Information trong SAP, rê chuột vào ô đó để xem tên bảng và field (ví dụ JDT1 · ShortName), rồi tìm tên đó ở cột \"System Information\" của sheet FieldGuide.",
            "Cột có danh sách (bấm vào ô sẽ thấy mũi tên): mỗi mục ghi \"mã – tên\". Chọn trong danh sách, hoặc chỉ gõ mã (mã tài khoản, mã kho, số chi nhánh…); ứng dụng tự nhận. Excel Microsoft 365 lọc danh sách khi bạn gõ vài chữ của mã hoặc tên; bản Excel cũ hơn không lọc được, hãy tra mã ở sheet ReferenceValues (bấm nút lọc ở hàng đầu rồi gõ chữ cần tìm). Danh sách mở ra rộng bằng cột: kéo rộng cột nếu muốn đọc đủ tên. Ô tô màu cam: giá trị không có trong danh sách, kiểm tra lại.",
            "Ô tiêu đề có tam giác đỏ ở góc là cột cần lưu ý cách nhập (ngày, số, danh sách chọn…): rê chuột vào ô tiêu đề để xem ghi chú.",
            "Ba hàng đầu đã khóa. Bạn vẫn chèn, xóa, sắp xếp, lọc các dòng dữ liệu bình thường. Xem sheet \"Ví dụ\" để biết cách điền; để trống ô nào thì ứng dụng không gửi giá trị đó.",
            "Bước 4 có thể chọn \"Lưu vào Journal Voucher\": mỗi bút toán thành một voucher chưa ghi sổ; kiểm tra rồi ghi sổ trong SAP (Financials → Journal Vouchers).",
            "Sau khi tạo, tải file kết quả: file đó dùng lại được. Bút toán có DocEntry được bỏ qua; bút toán \"Chưa xác định\" được bỏ qua kèm cảnh báo. Tạo nhầm thì đảo bút toán (Reverse) trong SAP; ứng dụng không tự hủy.",
            "SAP vẫn kiểm tra kỳ kế toán, tỷ giá, tài khoản, chi nhánh, cost center, dòng tiền, quyền và quy tắc riêng của công ty."];
        // Numbering and column layout match WriteGuide: point i is placed in row i + 1 of column
        // A.
        for (var i = 0; i < guide.Length; i++)
            sheet.Cell(i + 1, 1).Value = $"{i + 1}. {guide[i]}";
        sheet.Column(1).Width = 120;
        sheet.Column(1).Style.Alignment.WrapText = true;
    }

    /// <summary>
    /// Unknown fields fall back to the field name itself.
    /// </summary>
    internal static string AccountLineLabel(string field) => AccountLineLabels.GetValueOrDefault(field, field);

    /// <summary>
    /// Describes the header-level cash-flow item for payments. Meaning and system name are looked
    /// up per documentType, so incoming and outgoing payments can get different notes.
    /// </summary>
    private static DocumentTemplateField PaymentCashFlowFieldInfo(string documentType) => new()
    {
        Path = "CashFlowLineItemID",
        Label = PaymentLabels["CashFlowLineItemID"],
        Scope = "Header",
        DataType = "Edm.Int32",
        Selectable = true,
        Section = PaymentSections["CashFlowLineItemID"],
        Note = Meaning(documentType, "CashFlowLineItemID") ?? "",
        SystemName = SystemName(documentType, "CashFlowLineItemID")
    };

    /// <summary>
    /// For a document type that is not incoming, PayToCode is labelled "Pay To" regardless of the
    /// label table. Every other field uses the table, falling back to the field name.
    /// </summary>
    internal static string PaymentLabel(string field, string documentType) =>
        field == "PayToCode" && !MarketingDocumentTypes.IsIncoming(documentType) ? "Pay To" : PaymentLabels.GetValueOrDefault(field, field);

    /// <summary>
    /// Produces three sample payments against the given document type, each row being its own
    /// document.
    /// </summary>
    private static List<IReadOnlyDictionary<string, object?>> PaymentSampleRows(
        List<DocumentWorkbook.SheetColumn> columns,
        Dictionary<string, (IXLRange Range, string? First)> lists,
        string documentType)
    {
        // Incoming payments use the PT and C prefixes; outgoing ones use PC and V.
        var incoming = MarketingDocumentTypes.IsIncoming(documentType);
        // Three examples: cash only, transfer only, and both a cash portion
        // and a bank transfer portion.
        var rows = new List<IReadOnlyDictionary<string, object?>>();
        // Index 1 is cash only (cash = index != 2), index 2 is transfer only (transfer = index !=
        // 1), and index 3 has both. letter maps indexes 1–3 to A–C.
        foreach (var index in new[] { 1, 2, 3 })
        {
            var cash = index != 2;
            var transfer = index != 1;
            var letter = (char)('A' + index - 1);
            // For example, index 2 on an incoming type gives ImportId "PT-0002" and card code
            // "C0002".
            var row = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["ImportId"] = $"{(incoming ? "PT" : "PC")}-000{index}"
            };
            // LINK columns are never filled in the samples.
            foreach (var column in columns.Where(column => column.Group != "LINK"))
            {
                // Account columns use the first list value, or "1111"/"1121" when absent.
                // GetValueOrDefault on a missing key yields a default tuple whose First is null,
                // so the fallback applies. Row 3 splits 2,000,000 cash plus 8,000,000 transfer,
                // 10,000,000 in total. Any other Transfer*, Cash*, PayToBank* or BankChargeAmount
                // column stays empty, while other listed columns take their first list value.
                object? value = column.Field switch
                {
                    "CardCode" => $"{(incoming ? "C" : "V")}000{index}",
                    "CardName" => incoming ? $"Công ty mẫu {letter}" : $"Nhà cung cấp mẫu {letter}",
                    "DocDate" or "TaxDate" => DateTime.Today.ToString("yyyy-MM-dd"),
                    "TransferDate" => transfer ? DateTime.Today.ToString("yyyy-MM-dd") : null,
                    "CounterReference" => $"{(incoming ? "PT" : "PC")}-000{index}",
                    "Remarks" => index switch
                    {
                        1 => incoming ? "Thu tiền mặt khách hàng ứng trước" : "Chi tiền mặt tạm ứng cho nhà cung cấp",
                        2 => incoming ? "Khách hàng chuyển khoản trả trước" : "Chuyển khoản trả trước nhà cung cấp",
                        _ => incoming
                            ? "Khách hàng trả một phần tiền mặt, một phần chuyển khoản"
                            : "Trả nhà cung cấp một phần tiền mặt, một phần chuyển khoản"
                    },
                    "CashAccount" => cash ? lists.GetValueOrDefault(column.Field).First ?? "1111" : null,
                    "CashSum" => index switch { 1 => 5_000_000, 3 => 2_000_000, _ => null },
                    "TransferAccount" => transfer ? lists.GetValueOrDefault(column.Field).First ?? "1121" : null,
                    "TransferSum" => index switch { 2 => 12_500_000, 3 => 8_000_000, _ => null },
                    "TransferReference" => transfer ? $"UNC-000{index}" : null,
                    "DocCurrency" => "VND",
                    _ => column.Field.StartsWith("Transfer", StringComparison.Ordinal)
                        || column.Field.StartsWith("Cash", StringComparison.Ordinal)
                        || column.Field == "BankChargeAmount"
                        || column.Field.StartsWith("PayToBank", StringComparison.Ordinal) ? null
                        : lists.TryGetValue(column.Field, out var values) ? values.First : null
                };
                // As in the journal samples, null values are omitted so the cell stays blank.
                if (value is not null) row[column.Field] = value;
            }
            rows.Add(row);
        }
        return rows;
    }
}
