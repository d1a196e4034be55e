/*
 * Prepares lot, serial and bin data for document-copy flows that issue or receive stock, and
 * shapes the workbook columns and texts around it. RequireLotFlow guards both public methods.
 * LotReadinessAsync test-reads only the queries the chosen flow needs and turns any failures into
 * one readiness level and message. FindLotOpenAsync opens the selected source documents in one
 * read session and adds a per-document summary of batch, serial and bin management. StockRows,
 * LotTemplateColumns, TemplateLabels and Delivered produce workbook rows, extra columns, header
 * labels and delivered-lot text.
 */
using System.Globalization;
using System.Text.Json;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Copies SAP documents across companies: reads source documents through the app's own
/// SAP connections and prepares lot / serial data for the downloaded Excel workbook.
/// </summary>
public sealed partial class DocumentCopyService
{
    // Candidate stock rows (batch / serial / bin) for each item and warehouse pair.
    private static List<LotWorkbook.StockRow> StockRows(
        LotStock stock, IEnumerable<(string Item, string Warehouse)> pairs, string documentDate)
    {
        var rows = new List<LotWorkbook.StockRow>();
        // Distinct compares case-sensitively, so pairs that differ only in case stay as separate
        // groups. The sort ignores case, so rows come out grouped by item and then by warehouse.
        foreach (var (item, warehouse) in pairs.Distinct().OrderBy(p => p.Item, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Warehouse, StringComparer.OrdinalIgnoreCase))
        {
            string name = stock.ItemName(item);
            bool useBins = stock.HasBins(warehouse);
            // Any management value other than "Lô" or "Serial" falls to default, which yields rows
            // only for warehouses that use bins.
            switch (stock.Manage(item))
            {
                case "Lô":
                    // Sorting on "ExpiryDate is empty" puts dated batches first (false sorts
                    // before true). Dated batches then follow the expiry string and the batch
                    // number.
                    foreach (var batch in stock.Batches.Where(b => Matches(b, item, warehouse)).OrderBy(b => Str(b, "ExpiryDate").Length == 0).ThenBy(b => Str(b, "ExpiryDate")).ThenBy(b => Str(b, "BatchNumber")))
                    {
                        string number = Str(batch, "BatchNumber");
                        // The batch's committed quantity is repeated on every bin row of that
                        // batch, not split across bins.
                        double needed = Num(batch, "CommittedQuantity");
                        var bins = useBins ? stock.BatchBins.Where(b => Matches(b, item, warehouse) && Str(b, "BatchNumber") == number).ToList() : [];
                        // A batch with no matching bin record still gets one row, with an empty
                        // bin code and the batch total. Otherwise it gets one row per bin, each
                        // with that bin's quantity and quality suffix.
                        if (bins.Count == 0)
                            rows.Add(new LotWorkbook.StockRow(item, name, warehouse, number, "", Num(batch, "Quantity"), needed, Str(batch, "ExpiryDate"), Str(batch, "AdmissionDate"), ExpiryCondition(batch, needed, false, stock, documentDate)));
                        foreach (var bin in bins.OrderBy(p => Str(p, "BinCode")))
                            rows.Add(new LotWorkbook.StockRow(item, name, warehouse, number, Str(bin, "BinCode"), Num(bin, "Quantity"), needed, Str(batch, "ExpiryDate"), Str(batch, "AdmissionDate"), ExpiryCondition(batch, needed, false, stock, documentDate) + QualityPart(Str(bin, "BinCode"), stock)));
                    }
                    break;
                case "Serial":
                    foreach (var serial in stock.Serials.Where(s => Matches(s, item, warehouse)).OrderBy(s => Str(s, "SerialNumber")))
                    {
                        string number = Str(serial, "SerialNumber");
                        double needed = Num(serial, "CommittedQuantity");
                        // A serial takes the first matching bin record, or an empty bin if none
                        // matches. In that case no quality suffix is added.
                        string bin = useBins ? (stock.SerialBins.Where(b => Matches(b, item, warehouse) && Str(b, "SerialNumber") == number).Select(b => Str(b, "BinCode")).FirstOrDefault() ?? "") : "";
                        rows.Add(new LotWorkbook.StockRow(item, name, warehouse, number, bin, Num(serial, "Quantity"), needed, Str(serial, "ExpiryDate"), Str(serial, "AdmissionDate"), ExpiryCondition(serial, needed, true, stock, documentDate) + (bin.Length > 0 ? QualityPart(bin, stock) : "")));
                    }
                    break;
                default:
                    // Items with neither batch nor serial management carry no number, dates or
                    // committed quantity, and are always marked "Dùng được" plus the bin's quality
                    // text.
                    if (useBins)
                        foreach (var bin in stock.ItemBins.Where(b => Matches(b, item, warehouse)).OrderBy(p => Str(p, "BinCode")))
                            rows.Add(new LotWorkbook.StockRow(item, name, warehouse, "", Str(bin, "BinCode"), Num(bin, "Quantity"), 0, "", "", "Dùng được" + QualityPart(Str(bin, "BinCode"), stock)));
                    break;
            }
        }
        return rows;
    }

    // Workbook columns besides the fixed lot fields and the Lot.* fields: header fields first,
    // then line fields, each with its note and reference list unless the column is locked.
    private List<LotWorkbook.ExtraColumn> LotTemplateColumns(
        SavedDocumentTemplate template,
        DocumentCopyWorkbook.MarkerInfo info,
        IEnumerable<(string Field, string Value)> fields)
    {
        var result = new List<LotWorkbook.ExtraColumn>();
        // OrderBy on a bool puts header fields (false) before DocumentLines[0].* fields (true).
        // Because the sort is stable, each group keeps its incoming order.
        foreach (var field in fields.Where(f => !LotWorkbook.FixedFields.Contains(f.Field) && !f.Field.StartsWith("Lot.", StringComparison.Ordinal)).OrderBy(f => f.Field.StartsWith("DocumentLines[0].", StringComparison.Ordinal)))
        {
            // The type comes from the first template column with exactly this path, and stays
            // empty when none exists.
            string dataType = template.Columns.FirstOrDefault(c => c.Path == field.Field)?.DataType ?? "";
            // TaxDate and DocDueDate are treated as dates even when the template gives no type.
            if (dataType.Length == 0 && (field.Field == "TaxDate" || field.Field == "DocDueDate")) dataType = "Edm.DateTime";
            bool locked = info.Locked.Contains(field.Field);
            // A copy-workbook note wins in every case. Otherwise a locked column has no note, a
            // field with a new-document rule gets that rule's note, and anything else gets the
            // template's column note.
            string? note = DocumentCopyWorkbook.Note(field.Field, info.SourceType, info.TargetType)
                ?? (locked ? null : _rules.NewDocument.ContainsKey(field.Field) ? NewDocumentNote(field.Field, dataType)
                : DocumentWorkbook.ColumnNote(template, field.Field, dataType));
            // Locked columns get no reference list. Enum fields list their option labels, and
            // other fields fall back to the template's reference texts.
            var references = locked ? null
                : DocumentValueMapper.EnumOptions(field.Field, dataType) is { } enums ? enums.Select(o => o.Label).ToList()
                : DocumentWorkbook.ReferenceTexts(template, field.Field);
            result.Add(new LotWorkbook.ExtraColumn(field.Field, field.Value, dataType, locked, note, references));
        }
        return result;
    }

    /// <summary>
    /// Maps each fixed field to its trimmed template label, skipping blank labels and link fields.
    /// When several columns share a path, the first one's label is used.
    /// </summary>
    private static Dictionary<string, string> TemplateLabels(SavedDocumentTemplate template) =>
        template.Columns
            .Where(c => LotWorkbook.FixedFields.Contains(c.Path) && c.Label.Trim().Length > 0 && !DocumentCopyWorkbook.LinkFields.Contains(c.Path))
            .GroupBy(c => c.Path).ToDictionary(g => g.Key, g => g.First().Label.Trim(), StringComparer.Ordinal);

    /// <summary>
    /// Builds the delivered batch/serial text for one line, such as "L1 · 1.234,5; S1, S2".
    /// </summary>
    private static string Delivered(JsonElement line, IReadOnlyList<Dictionary<string, object?>>? logged)
    {
        var vi = CultureInfo.GetCultureInfo("vi-VN");
        List<(string Number, double Quantity)> batches, serials;
        // Logged rows take priority whenever any exist. Their quantities are made positive, and
        // each serial counts as 1.
        if (logged is not null && logged.Count > 0)
        {
            batches = logged.Where(r => Str(r, "BatchNumber").Length > 0).Select(r => (Str(r, "BatchNumber"), Math.Abs(Num(r, "Quantity")))).ToList();
            serials = logged.Where(r => Str(r, "SerialNumber").Length > 0).Select(r => (Str(r, "SerialNumber"), 1.0)).ToList();
        }
        else
        {
            // Falls back to the line's own arrays. A missing or non-array property gives an empty
            // list, and a missing batch quantity counts as 0.
            batches = line.TryGetProperty("BatchNumbers", out var bs) && bs.ValueKind == JsonValueKind.Array
                ? bs.EnumerateArray().Select(b => (Number: Text(b, "BatchNumber"), Quantity: Number(b, "Quantity") ?? 0)).ToList() : [];
            serials = line.TryGetProperty("SerialNumbers", out var ss) && ss.ValueKind == JsonValueKind.Array
                ? ss.EnumerateArray().Select(s => (Number: Text(s, "InternalSerialNumber"), Quantity: 1.0)).ToList() : [];
        }
        // The vi-VN culture groups with "." and uses "," for decimals, so 1234.5 becomes
        // "1.234,5". Entries with an empty batch number are dropped.
        var parts = batches.Where(b => b.Number.Length > 0).Select(b => $"{b.Number} · {b.Quantity.ToString("#,##0.######", vi)}").ToList();
        var serialNumbers = serials.Select(s => s.Number).Where(n => n.Length > 0).ToList();
        // Up to three serials are listed in full. Five serials A..E become "5 serial: A … E".
        if (serialNumbers.Count > 0)
            parts.Add(serialNumbers.Count <= 3 ? string.Join(", ", serialNumbers) : $"{serialNumbers.Count} serial: {serialNumbers[0]} … {serialNumbers[^1]}");
        // With no usable batch or serial at all, the fixed fallback text is returned.
        return parts.Count > 0 ? string.Join("; ", parts) : "Theo phiếu giao hàng";
    }

    private static void RequireLotFlow(DocumentCopyFilter filter)
    {
        // Normalising a null source to "" lets callers use SourceType.Length afterwards without a
        // null check.
        filter.SourceType ??= "";
        if (!DocumentCopyFlows.IsLotScreenFlow(filter.SourceType, filter.TargetType))
            throw new ArgumentException("Màn này tạo chứng từ có xuất / nhập kho theo lô / serial. Chọn lại loại chứng từ ở bước 1.");
    }

    /// <summary>Read-only probe of the document-copy data path: stock reads for issues, serial reads for returns, line numbers for delivery quantities.</summary>
    public async Task<LotReadiness> LotReadinessAsync(DocumentCopyFilter filter, CancellationToken cancellationToken)
    {
        RequireLotFlow(filter);
        var connection = filter.Target ?? throw new ArgumentException("Chọn công ty ở bước 1.");
        string source = filter.SourceType, type = filter.TargetType;
        // In flows that inherit lots from the source, nothing is issued from stock. Issue
        // therefore means neither inheriting nor receiving.
        bool inherited = DocumentCopyFlows.InheritsLots(source, type);
        bool issue = !inherited && !DocumentCopyFlows.Receives(source, type);
        bool serialBack = DocumentCopyFlows.ReceivesSold(source, type) || DocumentCopyFlows.ReentersNumbers(source, type);
        var keys = new List<string>();
        if (issue) keys.AddRange(["BatchStock", "SerialStock", "BatchBinStock", "SerialBinStock", "ItemBinStock"]);
        if (serialBack) keys.Add("SerialStock");
        // Line numbers are probed for inherited flows and for flows with no source document. The
        // two cases use them for different purposes (see the notes below).
        if (inherited || source.Length == 0) keys.Add("DocumentLineNumbers");

        var failed = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keys are de-duplicated because SerialStock can be added by both the issue and the
        // serial-back branch. Only SapReadException is recorded per key; any other exception ends
        // the probe.
        await using (var reads = _reads.Open(connection))
            foreach (string key in keys.Distinct())
            {
                try { await reads.ReadAsync(key, SapReadQueries.Probe(SapReadQueries.Get(key)), cancellationToken); }
                catch (SapReadException ex) { failed[key] = ex.Message; }
            }

        var readiness = new LotReadiness();
        // With no failed read, the new default readiness is returned unchanged and without a
        // message.
        if (failed.Count == 0) return readiness;
        var notes = new List<string>();

        // For issue flows, failure of any *Stock read blocks checking. The message says "xuất kho"
        // only for a goods issue with no source document.
        if (issue && failed.Keys.Any(k => k.EndsWith("Stock", StringComparison.Ordinal)))
        {
            readiness.Level = "error";
            readiness.CanCheck = false;
            notes.Add("Công ty này chưa đọc được tồn kho theo lô / serial / vị trí (Service Layer của SAP không cho đọc), " +
                "nên ứng dụng không kiểm tra và gợi ý được lô / serial khi " + (source.Length == 0 && type == "InventoryGenExits" ? "xuất kho" : "xuất hàng") + ". " +
                "Cách khắc phục: ở Setting → Kết nối công ty SAP, bấm Sửa trên kết nối của công ty này, chọn Máy chủ database dùng để đọc (tài khoản chỉ đọc), hoặc dùng DI API.");
        }
        else if (serialBack && failed.ContainsKey("SerialStock"))
        {
            readiness.Level = "warning";
            notes.Add("Công ty này chưa đọc được serial nào đang ở trong kho: ứng dụng không kiểm tra trước được serial của hàng trả / nhập lại có đang ở kho không; SAP kiểm tra khi tạo. " +
                "Cách khắc phục: ở Setting → Kết nối công ty SAP, bấm Sửa trên kết nối của công ty này, chọn Máy chủ database dùng để đọc (tài khoản chỉ đọc), hoặc dùng DI API.");
        }
        // Skipped once the stock error has set CanCheck to false. The level is raised from "ok" to
        // "warning" but never lowered from "error".
        if (failed.ContainsKey("DocumentLineNumbers") && readiness.CanCheck)
        {
            if (readiness.Level == "ok") readiness.Level = "warning";
            notes.Add(inherited
                ? "Chưa đọc được lô / serial của phiếu giao hàng: file chỉ ghi \"Theo phiếu giao hàng\". Hóa đơn vẫn tạo được; SAP lấy đúng lô / serial đã giao."
                : "Nếu mất kết nối lúc tạo, ứng dụng không đối chiếu được chứng từ đã tạo hay chưa (báo \"Chưa xác định\" để bạn kiểm tra trong SAP) vì chưa đọc được lô / serial của chứng từ.");
        }
        // All notes are joined into one message, separated by spaces.
        readiness.Message = string.Join(" ", notes);
        return readiness;
    }

    /// <summary>Bước "Mở chứng từ đã chọn": mở các chứng từ gốc đã chọn (cùng một kết nối) và ghi cách quản lý lô / serial / vị trí của từng chứng từ.</summary>
    public async Task<DocumentCopyOpenResponse> FindLotOpenAsync(DocumentCopyFilter filter, CancellationToken cancellationToken)
    {
        RequireLotFlow(filter);
        // Flows with no source document have nothing to open, so this step is refused.
        if (filter.SourceType.Length == 0)
            throw new ArgumentException("Không có chứng từ gốc: tải file mẫu ở bước 2, không cần tìm chứng từ.");
        var query = ParseFilter(filter);
        await using var reads = _reads.Open(filter.Target!);
        var data = await OpenDocumentsAsync(reads, filter, query, [], SapDocumentFields.Compact, null, cancellationToken);
        var response = OpenResponse(filter, query, data);
        // If the open step itself failed, its response is returned without the lot summary.
        if (!response.Success) return response;
        try
        {
            // Item and warehouse pairs from every opened document are gathered, so master data is
            // loaded once for all of them.
            var itemPairs = data.Documents.SelectMany(OpenLines).Select(l => (Item: Text(l, "ItemCode"), Warehouse: Text(l, "WarehouseCode"))).Distinct().ToList();
            var stock = new LotStock();
            await LoadMasterAsync(reads, stock, itemPairs, false, cancellationToken);
            // Source documents are keyed by DocEntry, so each response document can find its own
            // lines.
            var documents = data.Documents.ToDictionary(d => Int(d, "DocEntry", 0));
            foreach (var document in response.Documents)
            {
                var rows = OpenLines(documents[document.DocEntry]).ToList();
                var manages = new List<string>();
                // Only inventory items count toward the "Lô" and "Serial" flags.
                if (rows.Any(l => stock.Inventory(Text(l, "ItemCode")) && stock.Manage(Text(l, "ItemCode")) == "Lô")) manages.Add("Lô");
                if (rows.Any(l => stock.Inventory(Text(l, "ItemCode")) && stock.Manage(Text(l, "ItemCode")) == "Serial")) manages.Add("Serial");
                // Bins are listed only when lots are not inherited, since the inherited lots
                // already fix the stock.
                if (!DocumentCopyFlows.InheritsLots(filter.SourceType, filter.TargetType) && rows.Any(l => stock.NeedsBins(Text(l, "ItemCode"), Text(l, "WarehouseCode")))) manages.Add("Vị trí");
                document.Manages = string.Join(", ", manages);
            }
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is softened here. The documents still return
            // successfully, with a note that the workbook can still be downloaded.
            response.Message += $" Chưa đọc được cách quản lý lô / serial của mặt hàng ({ex.Message}); vẫn tải file được.";
        }
        return response;
    }

    /// <summary>
    /// Builds a key from environment, host and company name, upper-cased with nulls as "", and
    /// serialised as a JSON array ending in "LOT_COLUMNS". Connections that differ only in letter
    /// case therefore share one key.
    /// </summary>
    private static string LotColumnsKey(UdfSapTargetRow target) =>
        JsonSerializer.Serialize(new[] { target.Environment, target.HOST, target.Name, "LOT_COLUMNS" }.Select(x => (x ?? "").ToUpperInvariant()));
}
