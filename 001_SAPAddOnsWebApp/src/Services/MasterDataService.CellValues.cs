using System.Globalization;
using System.Text.Json.Nodes;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class MasterDataService
{
    /// <summary>Giá trị SAP của cột Active suy ra từ Valid / Frozen.</summary>
    private const string YnTrue = "tYES";
    private const string YnNo = "tNO";

    /// <summary>
    /// Giá trị trong file đã đúng như SAP đang giữ, nên không cần ghi. Xóa (#XOA) khớp với ô trống;
    /// số, số nguyên và ngày so theo giá trị, còn lại so nguyên chữ. Cột xóa về một giá trị cố định
    /// (giá xóa về 0) coi ô trống như giá trị đó.
    /// </summary>
    internal static bool Same(string? before, string? after, bool clear, MasterField field)
    {
        if (field.ClearTo is { } clearTo)
        {
            before = string.IsNullOrEmpty(before) ? clearTo : before;
            after = clear || string.IsNullOrEmpty(after) ? clearTo : after;
            clear = false;
        }
        if (clear || after is null) return string.IsNullOrEmpty(before);
        if (string.IsNullOrEmpty(before)) return after.Length == 0;
        switch (field.Kind)
        {
            case MasterKind.Number:
                if (double.TryParse(before, NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
                    && double.TryParse(after, NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
                    return Math.Abs(a - b) <= 1e-9 * Math.Max(1, Math.Abs(a));
                break;
            case MasterKind.Integer or MasterKind.IntegerLookup:
                if (long.TryParse(before, NumberStyles.Integer, CultureInfo.InvariantCulture, out var x)
                    && long.TryParse(after, NumberStyles.Integer, CultureInfo.InvariantCulture, out var y))
                    return x == y;
                break;
            case MasterKind.Date:
                // SAP có thể trả kèm giờ; chỉ phần ngày (yyyy-MM-dd) được so.
                return string.Equals(before[..Math.Min(10, before.Length)], after[..Math.Min(10, after.Length)], StringComparison.Ordinal);
        }
        return string.Equals(before, after, StringComparison.Ordinal);
    }

    /// <summary>Khóa của một dòng danh sách khớp với khóa trong file: theo giá trị, không phân biệt chữ hoa / thường.</summary>
    internal static bool SameKey(string? sap, string key, MasterField field) =>
        Same(sap, key, false, field) || string.Equals(sap, key, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ô của file hoàn tác trả về giá trị SAP trước khi sửa. Trước đó trống: chỉ cột xóa được bằng
    /// #XOA mới trả về trống được; cột khác để trống ô và đếm vào UndoGaps.
    /// </summary>
    private static object? UndoValue(string? before, FileColumn column, Plan plan, PlanItem item)
    {
        var field = column.Field;
        if (string.IsNullOrEmpty(before))
        {
            if (field.ClearTo is not null || field.ClearsDate && plan.ServiceLayerWrites
                || field.Clearable && field.Kind is MasterKind.Text or MasterKind.Lookup)
                return MasterDefinition.ClearMarker;
            item.UndoGaps++;
            return null;
        }
        return CellOf(before, column, plan);
    }

    /// <summary>Giá trị để hiện trong danh sách thay đổi (trước → sau) và thông báo.</summary>
    private static string Shown(string? value, bool clear, FileColumn column, Plan plan) =>
        clear || string.IsNullOrEmpty(value) ? "(trống)" : Shown(CellOf(value, column, plan));

    /// <summary>
    /// Giá trị SAP (dạng Service Layer) đổi sang ô của file như khi xuất: Yes / No, "mã – tên" của
    /// danh sách chọn, ngày, số.
    /// </summary>
    private static object? CellOf(string value, FileColumn column, Plan plan)
    {
        var field = column.Field;
        switch (field.Kind)
        {
            case MasterKind.YesNo:
                return value == "tYES" ? "Yes" : value == "tNO" ? "No" : value;
            case MasterKind.Enum:
                return field.Options?.FirstOrDefault(o => o.Value == value) is { } option ? MasterDefinition.OptionText(option) : value;
            case MasterKind.Date:
                return DateTime.TryParseExact(value[..Math.Min(10, value.Length)], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date) ? date : value;
            case MasterKind.Number:
                return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : value;
            case MasterKind.Integer:
                return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer) ? integer : value;
            case MasterKind.Lookup or MasterKind.IntegerLookup:
                return ValuesOf(field, column.Path, plan.Fields, plan.Lists)?
                    .FirstOrDefault(v => v.Id.Equals(value, StringComparison.OrdinalIgnoreCase)) is { } found ? ListText(found) : value;
            default:
                return value;
        }
    }

    /// <summary>
    /// Kiểm tra một ô giá trước khi đưa vào bảng giá của mặt hàng: giá âm là lỗi (bỏ ô này); nhiều số
    /// lẻ hơn số lẻ đơn giá của công ty, hoặc bảng giá đang ngừng dùng, là cảnh báo.
    /// </summary>
    private static bool CheckPrice(Plan plan, PlanItem item, string mainSheet, int row, MasterPriceList priceList,
        Mapped mapped, FileColumn column, bool adding)
    {
        if (!double.TryParse(mapped.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var price)) return true;
        if (price < 0)
        {
            item.Issues.Add(At("error", mainSheet, row, column, "giá không được âm."));
            return false;
        }
        if (plan.PriceDecimals is int decimals && decimals >= 0 && Math.Round(price, decimals) != price)
            item.Issues.Add(At("warning", mainSheet, row, column,
                $"giá {mapped.Value} có nhiều hơn {decimals} số lẻ (số lẻ của đơn giá trong SAP); SAP làm tròn khi ghi."));
        if (!priceList.Active)
            item.Issues.Add(At("warning", mainSheet, row, column,
                $"bảng giá {ItemDefinition.PriceListTitle(priceList, plan.PriceLists)} đang ngừng dùng trong SAP; giá vẫn được ghi" +
                (adding ? " cho mặt hàng mới." : ".")));
        return true;
    }

    /// <summary>
    /// Ghi giá trị vào dòng của bảng liên kết (ví dụ ItemPrices có PriceList = 2) trong payload; dòng
    /// chưa có thì thêm.
    /// </summary>
    private static void SetRow(JsonObject payload, MasterRowRef rowRef, JsonNode? value)
    {
        if (payload[rowRef.Collection] is not JsonArray rows)
        {
            rows = new JsonArray();
            payload[rowRef.Collection] = rows;
        }
        var row = rows.OfType<JsonObject>().FirstOrDefault(r =>
            r[rowRef.KeyProperty] is JsonValue key && key.TryGetValue<long>(out var number) && number == rowRef.Key);
        if (row is null)
        {
            row = new JsonObject { [rowRef.KeyProperty] = (long)rowRef.Key };
            rows.Add(row);
        }
        row[rowRef.Property] = value;
    }

    /// <summary>
    /// Các series của loại dữ liệu chủ (NNM1) cùng series mặc định theo loại phụ (ONNM).
    /// </summary>
    private static async Task<List<SeriesRow>> SeriesAsync(MasterDefinition definition, ISapReads reads,
        UdfSapTargetRow target, CancellationToken cancellationToken)
    {
        var args = SapReadArgs.List("objects", [definition.ObjectCode]);
        var defaults = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var row in (await reads.ReadAsync("MdSeriesDefaults", args, cancellationToken)).Rows)
            defaults.TryAdd(RowValue(row, "DocSubType"), RowNumber(row, "Series"));
        var scope = new SeriesScope { defaultBySubType = defaults };
        return (await reads.ReadAsync("MdSeries", args, cancellationToken)).Rows.Select(r => scope.ToSeries(r)).ToList();
    }

    /// <summary>
    /// Giá trị ví dụ của một ô: cột mã lấy mã ví dụ của dòng, các cột khác theo định nghĩa dữ liệu chủ
    /// (cột định nghĩa không cho ví dụ thì để trống).
    /// </summary>
    private static object? ExampleValue(FileColumn column, int number, string? code, string? kind, FieldSet fields,
        Dictionary<string, List<ListValue>> lists, MasterType type)
    {
        var definition = fields.Def;
        if (code is not null && column.Sheet.IsMain && column.Field.Property == definition.KeyProperty) return code;
        return definition.ExampleValue(column.Sheet, column.Field.Property, number, kind ?? "", type);
    }

    /// <summary>Một khối của sheet Ví dụ cho bản xem trước: hàng tiêu đề rồi các dòng ví dụ, như trong file.</summary>
    private static List<List<string>> ExamplePreview(MasterDefinition definition, List<FileColumn> columns,
        List<Dictionary<string, object?>> rows)
    {
        List<List<string>> entries =
            [[.. (definition.HasImportId ? new[] { definition.ImportIdLabel } : Array.Empty<string>()), .. columns.Select(c => c.Label)]];
        foreach (var values in rows)
            entries.Add([
                .. (definition.HasImportId
                    ? new[] { Convert.ToString(values.GetValueOrDefault("ImportId"), CultureInfo.InvariantCulture) ?? "" }
                    : Array.Empty<string>()),
                .. columns.Select(c => Shown(values.GetValueOrDefault(c.Path))),
            ]);
        return entries;
    }

    /// <summary>Cột của bản xem trước; List khi ô có danh sách chọn như trong file.</summary>
    private static List<MasterPreviewColumn> PreviewColumns(List<FileColumn> columns, FieldSet fields,
        Dictionary<string, List<ListValue>> lists) =>
        [.. columns.Select(c => new MasterPreviewColumn { Label = c.Label, List = ListTexts(c, fields, lists) is { Count: > 0 } })];
}
