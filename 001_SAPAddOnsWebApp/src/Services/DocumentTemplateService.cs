/*
 * Builds the help material for a saved Excel import template and turns template column paths into
 * SAP table.column names and Vietnamese explanations. A download first re-reads reference data
 * from SAP into the saved template and stores it, then builds the workbook from that refreshed
 * template. Column paths starting with "DocumentLines[0]." are line fields and all others are
 * header fields. The document type decides which column map and which meaning map each lookup
 * uses.
 */
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;
using System.Text.Json;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentTemplateService
{
    private const string Sdk = "https://help.sap.com/doc/089315d8d0f8475a9fc84fb919b501a3/10.0/en-US/SDKHelp/";
    /// <summary>
    /// The current and legacy marker strings are kept as separate public constants so the two
    /// workbook formats can be told apart.
    /// </summary>
    public const string WorkbookMarker = "SAPADDONS_MARKETING_TEMPLATE_V2";
    public const string LegacyWorkbookMarker = "SAPADDONS_MARKETING_TEMPLATE_V1";

    private readonly DbConfigurationService _storage;
    private readonly UdfSapService _sap;
    private readonly List<FieldRule> _rules;
    private readonly SapReadService _reads;

    public const string JournalCashFlowField = "CashFlowLineItemID";
    public const string JournalCodeField = "DocumentLines[0].ShortName";

    public const string PaymentCashFlowField = "CashFlowLineItemID";
    /// <summary>
    /// Tells users to pick an account as "code – name" or type only the code, and to type the
    /// partner code on receivable or payable lines, because control accounts are left out of the
    /// list.
    /// </summary>
    internal const string JournalCodeNote = "Chọn tài khoản chi tiết trong danh sách (\"mã – tên\") hoặc chỉ gõ mã tài khoản. Dòng công nợ thì gõ mã khách hàng / nhà cung cấp: tài khoản công nợ (Control Account) không có trong danh sách vì SAP chỉ cho ghi qua đối tác.";

    /// <summary>
    /// Writes one header row, then one row per known value of each template column, or a single row
    /// when no values are known. A field with three documented values therefore repeats its group,
    /// label and meaning on three rows.
    /// </summary>
    private static void WriteFieldGuide(XLWorkbook book, SavedDocumentTemplate saved, bool single, string documentType)
    {
        var sheet = book.Worksheets.Add("FieldGuide");
        string[] headers =
        [
            single ? "Nhóm" : "Sheet",
            "Tên cột",
            "Field SAP",
            "System Information (bảng.field)",
            "Ý nghĩa",
            "Chọn trong file",
            "Giá trị SAP",
            "Ý nghĩa giá trị",
            "Lưu ý",
            "Tài liệu SAP"
        ];
        for (var i = 0; i < headers.Length; i++) sheet.Cell(1, i + 1).Value = headers[i];
        var row = 2;
        foreach (var column in saved.Columns)
        {
            // Keeps the last dotted segment, so "DocumentLines[0].ItemCode" becomes "ItemCode".
            var field = column.Path.Split('.').Last();
            var line = column.Path.StartsWith("DocumentLines[0].", StringComparison.Ordinal);
            // In single-sheet mode the group is a Vietnamese caption chosen by line or header and
            // by document type; otherwise it is just "Lines" or "Header".
            var group = single ? (line ? MarketingDocumentTypes.IsAccountPayment(documentType) ? "Thông tin dòng tài khoản" : MarketingDocumentTypes.IsJournal(documentType) ? "Thông tin dòng bút toán" : "Thông tin dòng hàng" : MarketingDocumentTypes.IsPayment(documentType) ? "Thông tin phiếu" : MarketingDocumentTypes.IsJournal(documentType) ? "Thông tin bút toán" : "Thông tin chứng từ") : line ? "Lines" : "Header";
            var standardHelp = StandardFieldHelp.GetValueOrDefault(field);
            // Fallback chain: standard help first, then the type-specific meaning, then generic
            // UDF text for "U_" fields, else an empty string.
            var meaning = standardHelp?.Meaning ?? Meaning(documentType, column.Path)
                ?? (field.StartsWith("U_", StringComparison.Ordinal) ? "Trường tùy chỉnh (UDF) của công ty." : "");
            var options = DocumentValueMapper.EnumOptions(column.Path, column.DataType);
            // The empty pair keeps columns without documented values in the guide as one row.
            var valueRows = standardHelp is { Values.Length: > 0 } ? standardHelp.Values : new[] { ("", "") };
            foreach (var value in valueRows)
            {
                // The choice label comes from the option whose value equals this row's SAP value,
                // or is empty when none matches.
                var label = options?.FirstOrDefault(o => o.Value == value.Item1)?.Label ?? "";
                string[] values = [group, column.Label, field, SystemName(documentType, column.Path), meaning, label, value.Item1, value.Item2, standardHelp?.Note ?? "", standardHelp?.Source ?? ""];
                for (var i = 0; i < values.Length; i++) sheet.Cell(row, i + 1).Value = values[i];
                row++;
            }
        }
        // When the template has no columns, row 2 gets a placeholder so the sheet is not left
        // blank.
        if (row == 2) sheet.Cell(2, 1).Value = "Mẫu chưa có cột nào.";
        sheet.Row(1).Style.Font.Bold = true;
        sheet.SheetView.FreezeRows(1);
        sheet.Columns().Width = 22;
        sheet.Column(4).Width = 26;
        sheet.Column(5).Width = 55;
        sheet.Column(8).Width = 45;
        sheet.Column(9).Width = 60;
        sheet.Column(10).Width = 45;
        sheet.Columns().Style.Alignment.WrapText = true;
        // Math.Max keeps the filter range at least two rows tall, which covers the placeholder row
        // when nothing else was written.
        sheet.Range(1, 1, Math.Max(2, row - 1), headers.Length).SetAutoFilter();
    }


    private static bool IsLinePath(string path) => path.StartsWith("DocumentLines[0].", StringComparison.Ordinal);
    /// <summary>
    /// 17 is the length of "DocumentLines[0].", so "DocumentLines[0].Quantity" yields "Quantity".
    /// </summary>
    private static string FieldOf(string path) => IsLinePath(path) ? path[17..] : path;

    public static string SystemName(string documentType, string path)
    {
        // An unknown document type yields an empty name, not an exception.
        if (!Tables.TryGetValue(documentType, out var headerTable)) return "";
        var field = FieldOf(path);
        var table = IsLinePath(path) ? LineTable(documentType) : headerTable;
        // UDFs skip the column maps because their SAP column has the same name as the field.
        if (field.StartsWith("U_", StringComparison.Ordinal)) return $"{table}.{field}";
        if ((MarketingDocumentTypes.IsJournal(documentType) || MarketingDocumentTypes.IsPayment(documentType)) && field == "CashFlowLineItemID") return "OCFT.CFWId";
        // The account-payment line check comes first so it takes precedence over the general
        // payment map.
        var columns = MarketingDocumentTypes.IsAccountPayment(documentType) && IsLinePath(path)
            ? AccountPaymentLineColumns
            : MarketingDocumentTypes.IsPayment(documentType)
                ? PaymentColumns
                : MarketingDocumentTypes.IsJournal(documentType)
                    ? (IsLinePath(path) ? JournalLineColumns : JournalHeaderColumns)
                    : (IsLinePath(path) ? LineColumns : HeaderColumns);
        // Fields missing from the chosen map give an empty string.
        return columns.TryGetValue(field, out var column) ? $"{table}.{column}" : "";
    }

    /// <summary>Map cột của bảng header → header field path.</summary>
    public static string? HeaderFieldOfColumn(string headerTable, string column)
    {
        // Incoming and outgoing payment tables share one map, and any unrecognized table falls
        // back to the generic header map.
        var map = headerTable switch { "ORCT" or "OVPM" => PaymentColumns, "OJDT" => JournalHeaderColumns, _ => HeaderColumns };
        // With no match, FirstOrDefault returns a default pair whose Key is null, so the caller
        // gets null.
        return map.FirstOrDefault(x => x.Value.Equals(column, StringComparison.OrdinalIgnoreCase)).Key;
    }

    public static string Meaning(string documentType, string path)
    {
        var field = FieldOf(path);
        // Account-payment headers get hand-written text for a few fields before the table lookup.
        if (MarketingDocumentTypes.IsAccountPayment(documentType) && !IsLinePath(path) && field == "CardName")
            return "Tên người nộp / người nhận tiền, chữ tự do (phiếu theo tài khoản không có mã đối tác).";
        if (MarketingDocumentTypes.IsAccountPayment(documentType)
            && !IsLinePath(path)
            && field is "CashSum" or "TransferSum")
            return "Phần " + (field == "CashSum" ? "tiền mặt" : "chuyển khoản")
                + " của phiếu, chỉ cần khi phiếu vừa tiền mặt vừa chuyển khoản:"
                + " ghi số tiền của một hình thức, phần còn lại ứng dụng tính"
                + " (tiền phiếu = tổng Net Amount cộng thuế). Phiếu một hình thức thì để trống.";
        // Picks the same map family as SystemName and returns null when the field has no entry.
        return (MarketingDocumentTypes.IsAccountPayment(documentType) && IsLinePath(path) ? AccountPaymentLineMeanings
                : MarketingDocumentTypes.IsPayment(documentType) ? PaymentMeanings
                : MarketingDocumentTypes.IsJournal(documentType) ? (IsLinePath(path) ? JournalLineMeanings : JournalHeaderMeanings)
                : (IsLinePath(path) ? LineMeanings : HeaderMeanings))
            .GetValueOrDefault(field);
    }

    public async Task<byte[]> DownloadAsync(DocumentTemplateRequest request, CancellationToken cancellationToken)
    {
        // A missing saved template stops the download with a message asking the user to create
        // one.
        var saved = await RefreshReferencesAsync(request, cancellationToken) ?? throw new KeyNotFoundException("Chưa có template đã lưu cho công ty và loại chứng từ này. Bấm \"Tạo / sửa template\" để chọn cột.");
        return BuildDownload(request, saved);
    }

    /// <summary>Đọc dữ liệu tham chiếu mới nhất từ SAP và lưu lại vào template đã lưu.</summary>
    public async Task<SavedDocumentTemplate?> RefreshReferencesAsync(DocumentTemplateRequest request, CancellationToken cancellationToken)
    {
        var saved = GetSaved(request);
        if (saved is null) return null;
        // References are replaced and persisted before the template is returned, so the stored
        // copy matches what the download uses.
        saved.References = await ReadReferencesAsync(request.Target, request.DocumentType, saved, cancellationToken);
        _storage.SaveDocumentTemplate(Key(request), JsonSerializer.Serialize(saved));
        return saved;
    }
}
