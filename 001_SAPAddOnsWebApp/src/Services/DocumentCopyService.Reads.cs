using System.Globalization;
using System.Text.Json;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Đọc giá trị từ chứng từ SAP (JSON), danh sách chứng từ còn mở và dòng lô / serial / vị trí dựng sẵn
/// cho file tải về.
/// </summary>
public sealed partial class DocumentCopyService
{
    /// <summary>
    /// Text of a property: strings trimmed, other values as their raw JSON text (the number 5 gives
    /// "5"); a missing or null property, or an element that is not an object, gives "".
    /// </summary>
    internal static string Text(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)
            || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return "";
        return value.ValueKind == JsonValueKind.String ? (value.GetString() ?? "").Trim() : value.ToString();
    }

    /// <summary>
    /// Whole number of a property, from a JSON number or from digits in a string; anything else
    /// gives the fallback.
    /// </summary>
    internal static int Int(JsonElement element, string name, int fallback = 0)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return fallback;
        if (value.ValueKind == JsonValueKind.Number)
            return value.TryGetInt32(out var number) ? number : value.TryGetDouble(out var real) && real is >= int.MinValue and <= int.MaxValue ? (int)real : fallback;
        return value.ValueKind == JsonValueKind.String
               && int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Number of a property, from a JSON number or from a string in the invariant culture ("1.5");
    /// missing, null or non-numeric values give null.
    /// </summary>
    internal static double? Number(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return null;
        return value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? number
                : null;
    }

    /// <summary>Quantity still open on a source line; a line without the value counts as nothing open.</summary>
    internal static double OpenQuantity(JsonElement line) => Number(line, "RemainingOpenQuantity") ?? 0;

    /// <summary>
    /// Lines of a source document that can still be copied: open status (or none given) and
    /// something left open.
    /// </summary>
    private static IEnumerable<JsonElement> OpenLines(JsonElement document) =>
        document.ValueKind == JsonValueKind.Object && document.TryGetProperty("DocumentLines", out var lines) && lines.ValueKind == JsonValueKind.Array
            ? lines.EnumerateArray().Where(l => Text(l, "LineStatus") is "" or "bost_Open" && OpenQuantity(l) > 1e-9)
            : [];

    /// <summary>
    /// A date as yyyy-MM-dd: "2026-10-13T00:00:00Z" gives "2026-10-13"; text that is no date is
    /// returned as it is.
    /// </summary>
    private static string DateText(string raw)
    {
        if (raw.Length >= 10 && DateTime.TryParseExact(raw[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            return raw[..10];
        return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : raw;
    }

    /// <summary>Số chứng từ kèm tên series: "1234 · HN2026", hoặc "1234" khi không có series.</summary>
    private static string DocLabel(int docNum, string seriesName) =>
        docNum.ToString(CultureInfo.InvariantCulture) + (seriesName.Length > 0 ? " · " + seriesName : "");

    /// <summary>
    /// The document key written to the lot file (Số chứng từ): the number alone, or, when several
    /// chosen documents share the number (other series), the number with its series.
    /// </summary>
    private static string DocumentKey(JsonElement document, IReadOnlyDictionary<int, List<JsonElement>> byNumber)
    {
        var number = Int(document, "DocNum", 0);
        if (!byNumber.TryGetValue(number, out var same) || same.Count <= 1) return number.ToString(CultureInfo.InvariantCulture);
        var series = Text(document, "SeriesName");
        return DocLabel(number, series.Length > 0 ? series : "DocEntry " + Int(document, "DocEntry", 0).ToString(CultureInfo.InvariantCulture));
    }

    private static string NothingToDownload(DocumentCopyFilter filter) =>
        $"Không còn {DocumentCopyWorkbook.Lower(filter.SourceType)} nào còn mở theo bộ lọc này (hoặc các chứng từ đã chọn đã được xử lý hết). Bấm Tìm lại để xem danh sách mới.";

    /// <summary>The list of open source documents found by a filter, as the copy screens show it.</summary>
    private static DocumentCopyOpenResponse OpenResponse(DocumentCopyFilter filter, Query query, OpenData data)
    {
        var response = new DocumentCopyOpenResponse { TooMany = data.TooMany, Limit = DocumentLimit, ServiceDocuments = data.ServiceDocuments };
        foreach (var document in data.Documents)
        {
            var lines = OpenLines(document).ToList();
            response.Documents.Add(new DocumentCopyOpenDocument
            {
                DocEntry = Int(document, "DocEntry", 0),
                DocNum = Int(document, "DocNum", 0),
                SeriesName = data.SeriesNames.GetValueOrDefault(Int(document, "Series", 0)) ?? Text(document, "SeriesName"),
                DocDate = DateText(Text(document, "DocDate")),
                CardCode = Text(document, "CardCode"),
                CardName = Text(document, "CardName"),
                Currency = Text(document, "DocCurrency"),
                OpenLines = lines.Count,
                OpenValue = Math.Round(lines.Sum(l => OpenQuantity(l) * (Number(l, "Price") ?? 0)), 6),
            });
        }
        response.LineCount = response.Documents.Sum(d => d.OpenLines);
        response.Success = response.Documents.Count > 0;
        var kind = DocumentCopyWorkbook.Lower(filter.SourceType);
        var range = query.Numbers.Count > 0 ? "với các số chứng từ đã nhập" : $"từ {query.From:dd/MM/yyyy} đến {query.To:dd/MM/yyyy}";
        response.Message = response.Success
            ? $"Tìm thấy {Count(response.Documents.Count)} {kind} còn mở ({Count(response.LineCount)} dòng)."
            : $"Không có {kind} nào còn mở {range} theo bộ lọc này. Thử nới khoảng ngày hoặc bỏ bớt điều kiện lọc.";
        if (data.TooMany)
            response.Message += $" Có hơn {DocumentLimit} chứng từ theo bộ lọc này, danh sách chỉ hiện {DocumentLimit} chứng từ đầu: thu hẹp bộ lọc.";
        if (data.ServiceDocuments > 0)
            response.Message += $" Bỏ qua {Count(data.ServiceDocuments)} chứng từ dịch vụ (không có mặt hàng).";
        return response;
    }

    /// <summary>A column of the lot file as a template column, so the source value can be prefilled into it.</summary>
    private static DocumentTemplateColumn ToTemplateColumn(LotWorkbook.ExtraColumn column, SavedDocumentTemplate template) =>
        template.Columns.FirstOrDefault(c => c.Path == column.Field)
        ?? new DocumentTemplateColumn { Path = column.Field, Label = column.Label, DataType = column.DataType };

    /// <summary>
    /// A row of the lot / serial / bin sheets for stock taken in under new numbers, keyed to its
    /// line; the receiving default bin, when one is given, is marked as filled in by the app.
    /// </summary>
    private static LotWorkbook.Row ReceivingRow(IEnumerable<(string Field, object? Value)> values, string key, long lineNo, string? into)
    {
        var row = IssueRow(values, key, lineNo);
        if (into is { Length: > 0 }) row.SuggestedFields.Add(LotWorkbook.BinField);
        return row;
    }

    /// <summary>A row of the lot / serial / bin sheets keyed to its line (Số chứng từ, Dòng số); empty values are left out.</summary>
    private static LotWorkbook.Row IssueRow(IEnumerable<(string Field, object? Value)> values, string key, long lineNo)
    {
        var row = new LotWorkbook.Row();
        row.Values[LotWorkbook.RowDoc] = key;
        row.Values[LotWorkbook.RowLine] = lineNo;
        foreach (var (field, value) in values)
            if (value is not null && DocumentWorkbook.Display(value).Length > 0)
                row.Values[field] = value;
        return row;
    }

    /// <summary>Items among those read that are stock items managed as given ("Lô", "Serial" or "Không").</summary>
    private static List<string> ItemsManagedBy(LotStock stock, string manage) =>
        stock.Items.Keys.Where(i => stock.Inventory(i) && stock.Manage(i) == manage).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// A bin whose limits depend on what it already holds: one item, one item group, one batch, or
    /// a maximum quantity.
    /// </summary>
    private static bool IsRestrictedBin(LotStock stock, string bin) =>
        stock.Bins.TryGetValue(bin, out var row)
        && (Str(row, "RestrictedItemType") is "briSingleItemOnly" or "briSpecificItemGroupOnly"
            || Str(row, "BatchRestrictions") == "brbSingleBatch" || Num(row, "MaximumQty") > 0);

    /// <summary>
    /// State of a batch or serial for the stock sheet: locked, not accessible, expired by the
    /// document date, held for other documents, or usable.
    /// </summary>
    private static string ExpiryCondition(IReadOnlyDictionary<string, object?> row, double committed, bool serial, LotStock stock, string documentDate)
    {
        var status = Str(row, "Status");
        if (status == "bdsStatus_Locked") return "Bị khóa";
        if (status == "bdsStatus_NotAccessible") return "Không truy cập được";
        if (Expired(row, documentDate)) return "Hết hạn " + Str(row, "ExpiryDate");
        if (committed > 0)
            return serial ? "Đang giữ cho chứng từ khác" : "Dùng được · đang giữ " + Format(committed, true);
        return "Dùng được";
    }

    /// <summary>" · vị trí …" when the bin may not be issued from; "" otherwise.</summary>
    private static string QualityPart(string bin, LotStock stock) =>
        stock.Bins.TryGetValue(bin, out var row) && LotStock.BlockedFor(row, false) is { } reason ? " · vị trí " + reason : "";

    /// <summary>"hóa đơn từ đơn hàng", or "phiếu xuất kho không có chứng từ gốc" when there is no source.</summary>
    private static string SourceKindName(string sourceType, string targetType) =>
        DocumentCopyWorkbook.Lower(targetType) + (sourceType.Length == 0 ? " không có chứng từ gốc" : " từ " + DocumentCopyWorkbook.Lower(sourceType));

    /// <summary>Value a result column (__DocEntry, __Status …) of an earlier run holds on the document's rows: the first non-empty one.</summary>
    private static string PreviousValue(string field, ref List<(int Number, Dictionary<string, object> Fields)> rows) =>
        rows.Select(r => Cell(r.Fields, field)).FirstOrDefault(v => v.Length > 0) ?? "";

    /// <summary>Trimmed text of one cell of a sheet row.</summary>
    private static string Cell(IReadOnlyDictionary<string, object> values, string field) => Str(values, field);

    private static DocumentImportJobResponse Reject(string message) => new() { Status = "REJECTED", Message = message };
}
