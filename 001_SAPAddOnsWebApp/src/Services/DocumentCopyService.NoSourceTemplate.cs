/*
 * Builds the default upload template for documents created without a source document, turns mapped
 * fields into extra workbook columns and fixed-column labels, and works out what a line's unit of
 * measure is worth in inventory units. NoSourceTemplate prefers a saved template that has columns
 * and otherwise returns built-in columns, which differ between inventory and partner documents.
 * ReadUnitsAsync makes at most two reads into a LineUnits and stores a read failure in ReadError
 * instead of throwing. UnitsPer uses those LineUnits; when it cannot convert, it returns null and
 * sets a Vietnamese problem text.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>Marketing documents copied onto an SAP target.</summary>
public sealed partial class DocumentCopyService
{
    /// <summary>
    /// A saved template is used only when it has at least one column; its References are still
    /// carried into the built-in template when its column list is empty.
    /// </summary>
    private SavedDocumentTemplate NoSourceTemplate(UdfSapTargetRow target, string targetType)
    {
        DocumentTemplateColumn Column(string path, string label, string dataType) =>
            new() { Path = path, Label = label, DataType = dataType };
        var captured = _templates.GetSaved(new DocumentTemplateRequest { DocumentType = targetType, Target = target });
        if (captured is { Columns.Count: > 0 }) return captured;
        var partner = DocumentCopyFlows.Partner(targetType);
        // Inventory documents get no CardCode or NumAtCard column. The spread adds UnitPrice only
        // for InventoryGenEntries, so the result has seven columns there and six for other
        // inventory types.
        if (MarketingDocumentTypes.IsInventory(targetType))
        {
            return new SavedDocumentTemplate
            {
                Columns =
                [
                    Column("DocDate", "Ngày chứng từ", "Edm.DateTime"),
                    Column("Reference2", "Số tham chiếu", "Edm.String"),
                    Column("Comments", "Ghi chú", "Edm.String"),
                    Column("DocumentLines[0].ItemCode", "Mã hàng", "Edm.String"),
                    Column("DocumentLines[0].Quantity", "SL", "Edm.Double"),
                    .. targetType == "InventoryGenEntries"
                        ? new[] { Column("DocumentLines[0].UnitPrice", "Đơn giá", "Edm.Double") }
                        : Array.Empty<DocumentTemplateColumn>(),
                    Column("DocumentLines[0].WarehouseCode", "Kho", "Edm.String")
                ],
                References = captured?.References ?? new List<DocumentFieldReference>()
            };
        }
        // Partner documents always get eight columns; the CardCode label names the partner kind,
        // and the NumAtCard label depends on whether the target is a purchase document.
        return new SavedDocumentTemplate
        {
            Columns =
            [
                Column("CardCode", $"Mã {partner}", "Edm.String"),
                Column("DocDate", "Ngày chứng từ", "Edm.DateTime"),
                Column("NumAtCard", MarketingDocumentTypes.IsPurchase(targetType) ? "Số chứng từ nhà cung cấp" : "Số tham chiếu khách hàng", "Edm.String"),
                Column("Comments", "Ghi chú", "Edm.String"),
                Column("DocumentLines[0].ItemCode", "Mã hàng", "Edm.String"),
                Column("DocumentLines[0].Quantity", "SL", "Edm.Double"),
                Column("DocumentLines[0].UnitPrice", "Đơn giá", "Edm.Double"),
                Column("DocumentLines[0].WarehouseCode", "Kho", "Edm.String")
            ],
            References = captured?.References ?? new List<DocumentFieldReference>()
        };
    }

    /// <summary>
    /// Drops fixed columns, Lot. and Calc. paths and system fields. OrderBy on a bool puts header
    /// fields (false) before DocumentLines[0] fields (true) and keeps the input order within each
    /// group.
    /// </summary>
    private static List<LotWorkbook.ExtraColumn> NoSourceColumns(SavedDocumentTemplate template, IEnumerable<(string Target, string Line)> fields)
        => fields.Where(f => !NoSourceFixed.Contains(f.Target, StringComparer.Ordinal)
            && !f.Target.StartsWith("Lot.", StringComparison.Ordinal) && !f.Target.StartsWith("Calc.", StringComparison.Ordinal)
            && !DocumentWorkbook.IsSystemField(f.Target))
        .OrderBy(f => f.Target.StartsWith("DocumentLines[0].", StringComparison.Ordinal))
        .Select(f =>
        {
            // A field with no matching template column gets an empty data type.
            var dataType = template.Columns.FirstOrDefault(c => c.Path == f.Target)?.DataType ?? "";
            // Enum labels take precedence; reference texts are used only when EnumOptions returns
            // null.
            var options = DocumentValueMapper.EnumOptions(f.Target, dataType)?.Select(o => o.Label).ToList()
                ?? DocumentWorkbook.ReferenceTexts(template, f.Target);
            var note = f.Target == "CardCode"
                ? "Bắt buộc; điền ở dòng đầu mỗi chứng từ. Gõ mã đối tác như trong SAP."
                : DocumentWorkbook.ColumnNote(template, f.Target, dataType);
            return new LotWorkbook.ExtraColumn(f.Target, f.Line, dataType, false, note, options);
        }).ToList();

    /// <summary>
    /// Keeps only fixed columns that have a non-blank line label. For a duplicate target, the first
    /// trimmed label wins.
    /// </summary>
    private static Dictionary<string, string> NoSourceLabels(IEnumerable<(string Target, string Line)> fields)
        => fields.Where(f => NoSourceFixed.Contains(f.Target, StringComparer.Ordinal) && f.Line.Trim().Length > 0)
            .GroupBy(f => f.Target).ToDictionary(g => g.Key, g => g.First().Line.Trim(), StringComparer.Ordinal);

    private static int UoMGroup(IReadOnlyDictionary<string, object?> item)
    {
        // A group entry of zero or less becomes -1, which callers treat as "no unit group".
        var group = (int)Num(item, "UoMGroupEntry");
        return group > 0 ? group : -1;
    }

    // One read for the distinct groups among the selected items, plus one for the codes of a document's lines.
    private static async Task<LineUnits> ReadUnitsAsync(ISapReads reads, LotStock stock,
        IEnumerable<IReadOnlyDictionary<string, object?>> items, IReadOnlyCollection<string> codes,
        CancellationToken cancellationToken)
    {
        var units = new LineUnits();
        // Distinct positive groups are sent as invariant-culture strings, so the conversions read
        // is skipped when no item has a group.
        var groups = items.Select(UoMGroup).Where(g => g > 0).Distinct()
            .Select(g => g.ToString(CultureInfo.InvariantCulture)).ToList();
        // If the conversions read throws, the codes read is skipped. UnitsPer then sees ReadError
        // and reports it instead of an unknown unit.
        try
        {
            if (groups.Count > 0)
                units.Conversions.AddRange(await ReadRowsAsync(reads, stock, "UoMConversions",
                    SapReadArgs.List("groups", groups), cancellationToken));
            if (codes.Count > 0)
                foreach (var row in await ReadRowsAsync(reads, stock, "UoMCodes",
                    SapReadArgs.List("codes", codes), cancellationToken))
                    units.Codes[Str(row, "Code")] = (int)Num(row, "AbsEntry");
        }
        catch (SapReadException exception) { units.ReadError = exception.Message; }
        return units;
    }

    /// <summary>
    /// String values are trimmed. Numbers and booleans use their JSON text with quotes stripped.
    /// Null, objects and arrays give "".
    /// </summary>
    private static string NodeText(JsonNode? node)
        => node is JsonValue value
            ? value.TryGetValue<string>(out var text) ? text.Trim() : value.ToJsonString().Trim('"')
            : "";

    // Compares a line's quantity unit with the inventory unit of its item and returns what one line unit is
    // worth: 1 when the line already uses the inventory unit. Items without a unit group fall back to the
    // line's or the item's items-per-unit.
    private static double? UnitsPer(IReadOnlyDictionary<string, object?> item, string targetType, JsonObject? line,
        LineUnits? units, out string problem)
    {
        problem = "";
        var inventory = MarketingDocumentTypes.IsInventory(targetType);
        var purchase = !inventory && MarketingDocumentTypes.IsPurchase(targetType);
        // Base units short-circuit to 1 before the item's group is checked.
        if (NodeText(line?["UseBaseUnits"]) == "tYES") return 1;
        var group = UoMGroup(item);
        // Without a group, the line's own rate wins, for example "12" gives 12. Otherwise
        // inventory documents use 1, and other documents use the purchase or sales items-per-unit,
        // or 1 when that is zero or less.
        if (group < 0)
            return double.TryParse(NodeText(line?["UnitsOfMeasurment"]), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var rate) && rate > 0
                ? rate
                : inventory ? 1
                : Num(item, purchase ? "PurchaseItemsPerUnit" : "SalesItemsPerUnit") is var perUnit and > 0 ? perUnit : 1;
        var inventoryUnit = (int)Num(item, "InventoryUoMEntry");
        int selectedUnit;
        string unit;
        string code;
        // Unit choice order: a positive UoMEntry on the line, then the line's UoMCode looked up in
        // units.Codes, then the item's default unit for the document kind.
        if (int.TryParse(NodeText(line?["UoMEntry"]), NumberStyles.Integer, CultureInfo.InvariantCulture, out var lineUnit)
            && lineUnit > 0)
        {
            selectedUnit = lineUnit;
            unit = "của dòng";
        }
        else if ((code = NodeText(line?["UoMCode"])).Length > 0)
        {
            // A missing code is reported as a catalogue read failure when ReadError is set, and
            // otherwise as a unit not in SAP.
            if (units is null || !units.Codes.TryGetValue(code, out selectedUnit))
            {
                problem = units?.ReadError is { Length: > 0 } readError
                    ? $"không đọc được danh mục đơn vị tính ({readError})"
                    : $"đơn vị '{code}' không có trong SAP";
                return null;
            }
            unit = $"'{code}'";
        }
        else
        {
            var field = inventory ? "InventoryUoMEntry" : purchase ? "DefaultPurchasingUoMEntry" : "DefaultSalesUoMEntry";
            unit = inventory ? "kho" : purchase ? "mua mặc định" : "bán mặc định";
            selectedUnit = (int)Num(item, field);
            if (selectedUnit <= 0)
            {
                problem = $"mặt hàng chưa có đơn vị {unit} trong SAP";
                return null;
            }
            unit += " của mặt hàng";
        }
        // Matching the inventory unit needs no conversion table, so this returns 1 even when units
        // is null or the reads failed.
        if (inventoryUnit > 0 && selectedUnit == inventoryUnit) return 1;
        if (units is null || inventoryUnit <= 0) { problem = "chưa đọc được đơn vị tính trong kho của mặt hàng"; return null; }
        // Conversion rows may be missing or partial after a failed read, so no factor is looked
        // up.
        if (units.ReadError.Length > 0)
        {
            problem = $"không đọc được bảng quy đổi đơn vị tính ({units.ReadError})";
            return null;
        }
        // A null result from UoMFactor means the group has no conversion between the chosen unit
        // and the inventory unit.
        if (SapReadQueries.UoMFactor(units.Conversions, group, selectedUnit, inventoryUnit) is { } factor) return factor;
        problem = $"đơn vị {unit} không có quy đổi trong nhóm đơn vị tính của mặt hàng";
        return null;
    }
}
