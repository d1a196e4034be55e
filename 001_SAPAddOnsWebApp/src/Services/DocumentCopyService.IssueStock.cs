/*
 * Builds the columns of a copy-document workbook, prefills cells from a source SAP document, and
 * plans which batches, serials and bins a stock issue draws from. SheetColumns and Prefill shape
 * the sheet. LoadMasterAsync and LoadIssueStockAsync fill a shared LotStock with item, warehouse,
 * bin and stock rows read through ISapReads. IssueBatchProblem, Issuable and SuggestIssue then
 * answer questions from that LotStock. SuggestIssue records each allocation in a LotUsage, so
 * calls for successive lines that share one usage do not hand out the same quantity twice. Rows
 * are string-keyed dictionaries read through Str and Num, which turn missing values into "" and 0.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentCopyService
{
    /// <summary>
    /// Returns one sheet column per template column in the given order, then an "Orig." column for
    /// each column LotWorkbook.KeepsOriginal selects, then a final Key.Signature column; the extra
    /// columns all sit in the "KEY" group.
    /// </summary>
    List<DocumentWorkbook.SheetColumn> SheetColumns(XLWorkbook book, List<DocumentTemplateColumn> columns,
        SavedDocumentTemplate template, DocumentCopyWorkbook.MarkerInfo info)
    {
        var list = new List<DocumentWorkbook.SheetColumn>();
        foreach (var c in columns)
        {
            var locked = info.Locked.Contains(c.Path);
            // The note is chosen in a fixed order: a copy-specific note from
            // DocumentCopyWorkbook.Note wins; otherwise locked columns get none; otherwise a
            // new-document rule picks NewDocumentNote; otherwise the template's own column note is
            // used.
            var note = DocumentCopyWorkbook.Note(c.Path, info.SourceType, info.TargetType)
                       ?? (locked ? null : _rules.NewDocument.ContainsKey(c.Path)
                           ? NewDocumentNote(c.Path, c.DataType)
                           : DocumentWorkbook.ColumnNote(template, c.Path, c.DataType));
            // Locked columns get no dropdown list, so the user is offered no values for them.
            var drop = locked ? null : DocumentWorkbook.TemplateList(book, c.Path, c.DataType, template);
            list.Add(new DocumentWorkbook.SheetColumn(c.Path, c.Label, DocumentCopyWorkbook.GroupOf(c.Path),
                c.DataType, note, drop, c.Path == "DocumentLines[0].Quantity", locked));
        }
        foreach (var c in columns.Where(c => LotWorkbook.KeepsOriginal(c.Path, info)))
            list.Add(new DocumentWorkbook.SheetColumn("Orig." + c.Path,
                "Giá trị gốc " + c.Label, "KEY", c.DataType));
        list.Add(new DocumentWorkbook.SheetColumn("Key.Signature",
            "Chữ ký", "KEY", ""));
        return list;
    }

    string NewDocumentNote(string path, string dataType)
    {
        // A rule value of "empty" selects the text saying SAP fills the field itself; any other
        // rule value selects the text saying the value is sent as written in the file.
        var number = _rules.NewDocument.GetValueOrDefault(path) == "empty";
        var note = number ? "Của chứng từ mới; để trống thì SAP tự điền theo thiết lập."
            : "Của chứng từ mới; điền sẵn và gửi đúng như trong file.";
        // Date-typed fields also get a hint to enter dates as year-month-day.
        if (!dataType.StartsWith("Edm.Date", StringComparison.Ordinal)) return note;
        return note + " Gõ dạng năm-tháng-ngày, ví dụ 2026-10-13, hoặc nhập ngày như bình thường trên Excel. Nhập xong ô phải hiện 2026-10-13; nếu hiện 13/10/2026 thì gõ lại.";
    }

    /// <summary>
    /// Works out the starting cell value for one column from the source document header or one of
    /// its lines. Special paths are handled first. Otherwise the JSON property is looked up and,
    /// when present and scalar, turned into a number, a date text, an enum label, a reference text
    /// or the raw string, in that order. Returns null to leave the cell blank.
    /// </summary>
    object? Prefill(DocumentTemplateColumn column, JsonElement document, JsonElement line,
        SavedDocumentTemplate template, string sourceType, Dictionary<int, string> seriesNames, DateTime downloadedAt)
    {
        var path = column.Path;
        switch (path)
        {
            case "DocNum":
                // The series name falls back to "" when the document's Series has no entry in
                // seriesNames.
                return DocLabel(Int(document, "DocNum"), seriesNames.GetValueOrDefault(Int(document, "Series"), ""));
            case "DocumentLines[0].RemainingOpenQuantity":
            // Both quantity columns start from the line's open quantity, so the sheet proposes
            // copying whatever is still open.
            case "DocumentLines[0].Quantity":
                return OpenQuantity(line);
            default:
                // New-document rules override the source value: "today" gives the download date as
                // yyyy-MM-dd, "basedOn" gives a reference text built from the source type and
                // DocNum, and any other rule gives null. Paths with no rule fall through to the
                // lookup below.
                if (_rules.NewDocument.TryGetValue(column.Path, out var rule))
                    return rule switch
                    {
                        "today" => downloadedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        "basedOn" => $"Dựa trên {DocumentCopyWorkbook.Name(sourceType)} {Int(document, "DocNum")}",
                        _ => null
                    };
                break;
        }

        // A path such as "DocumentLines[0].ItemCode" is read as ItemCode on the line element;
        // every other path is read from the document header.
        var inLine = column.Path.StartsWith("DocumentLines[0].", StringComparison.Ordinal);
        var name = inLine ? column.Path["DocumentLines[0].".Length..] : column.Path;
        var holder = inLine ? line : document;
        // Null, missing, array and object values give a blank cell.
        if (!holder.TryGetProperty(name, out var value) || value.ValueKind is JsonValueKind.Null
                or JsonValueKind.Undefined or JsonValueKind.Array or JsonValueKind.Object) return null;
        if (value.ValueKind == JsonValueKind.Number) return value.GetDouble();
        // Strings are used as they are; other kinds, such as booleans, use their JSON text.
        var raw = value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ToString();
        if (raw.Length == 0) return null;
        if (column.DataType.StartsWith("Edm.Date", StringComparison.Ordinal)) return DateText(raw);
        var options = DocumentValueMapper.EnumOptions(column.Path, column.DataType);
        if (options != null)
        {
            // Enum values match by exact, case-sensitive comparison.
            var option = options.FirstOrDefault(o => o.Value == raw);
            if (option != null) return option.Label;
        }

        var stored = template.References.FirstOrDefault(r => r.Path == column.Path);
        // Reference ids match ignoring case, and only within the template's stored references for
        // this exact path.
        var reference = stored?.Values.FirstOrDefault(v => v.Id.Equals(raw, StringComparison.OrdinalIgnoreCase));
        if (reference != null) return DocumentValueMapper.ReferenceText(reference);

        return raw;
    }

    /// <summary>
    /// Gives the trimmed invariant-culture text of a row value, or "" when the key is missing or
    /// the value is null.
    /// </summary>
    static string Str(IReadOnlyDictionary<string, object> row, string key) =>
        row.TryGetValue(key, out var value) && value != null
            ? (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim()
            : "";

    static double Num(IReadOnlyDictionary<string, object> row, string key) =>
        row.TryGetValue(key, out var value) && value != null
            ? value switch
            {
                double d => d,
                decimal d => (double)d,
                long l => l,
                int i => i,
                short s => s,
                float f => f,
                string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0,
                _ => Convert.ToDouble(value, CultureInfo.InvariantCulture)
            }
            : 0;

    /// <summary>
    /// Rounding to six decimals keeps repeated subtractions from leaving tiny remainders; for
    /// example, 0.3 minus 0.1 minus 0.2 becomes 0 instead of a tiny negative.
    /// </summary>
    static double Round(double value) => Math.Round(value, 6);

    /// <summary>
    /// Treats two quantities as equal when they differ by less than 0.000001.
    /// </summary>
    static bool Same(double a, double b) => Math.Abs(a - b) < 0.000001;

    static async Task<List<Dictionary<string, object>>> ReadRowsAsync(ISapReads reads, LotStock stock, string query,
        SapReadArgs args, CancellationToken cancellationToken)
    {
        var result = await reads.ReadAsync(query, args, cancellationToken);
        // Only the first read that runs against a stock sets its source name; later reads leave it
        // unchanged.
        if (stock.Source.Length == 0) stock.Source = SapReadService.SourceName(result.Source);
        return result.Rows;
    }

    static async Task LoadMasterAsync(ISapReads reads, LotStock stock, IReadOnlyCollection<(string Item, string Warehouse)> pairs,
        bool bins, CancellationToken cancellationToken)
    {
        // Item codes are de-duplicated ignoring case, and empty codes are dropped.
        var items = pairs.Select(p => p.Item).Where(i => i.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var row in await ReadRowsAsync(reads, stock, "Items", SapReadArgs.List("items", items), cancellationToken))
            stock.Items[Str(row, "ItemCode")] = row;
        // The warehouse list is read only while the stock has none, so repeated calls on the same
        // LotStock reuse it.
        if (stock.Warehouses.Count == 0)
            foreach (var row in await ReadRowsAsync(reads, stock, "AllWarehouses", new SapReadArgs(), cancellationToken))
                stock.Warehouses[Str(row, "WarehouseCode")] = row;
        if (!bins) return;
        // Bin rows are read only when bins are requested, and only for warehouses that
        // stock.HasBins accepts; this runs after the warehouse rows are loaded.
        var warehouses = pairs.Select(p => p.Warehouse).Where(stock.HasBins).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (warehouses.Count == 0) return;
        foreach (var row in await ReadRowsAsync(reads, stock, "Bins", SapReadArgs.List("warehouses", warehouses), cancellationToken))
            stock.AddBin(row);
    }

    static async Task LoadIssueStockAsync(ISapReads reads, LotStock stock, IReadOnlyCollection<(string Item, string Warehouse)> pairs,
        CancellationToken cancellationToken)
    {
        var warehouses = pairs.Select(p => p.Warehouse).Where(w => w.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var binWarehouses = warehouses.Where(stock.HasBins).ToList();
        // Items are split by stock.Manage into three groups; an item whose value is none of the
        // three ends up in no list.
        var batchItems = Manage("Lô");
        var serialItems = Manage("Serial");
        var plainItems = Manage("Không");
        // Batch and serial stock is read for every warehouse in the pairs, even when a group is
        // empty.
        stock.Batches = await ReadRowsAsync(reads, stock, "BatchStock", Args(batchItems), cancellationToken);
        stock.Serials = await ReadRowsAsync(reads, stock, "SerialStock", Args(serialItems), cancellationToken);
        // The three bin-level reads run only when at least one warehouse has bins, and they are
        // limited to those warehouses.
        if (binWarehouses.Count == 0) return;
        stock.BatchBins = await ReadRowsAsync(reads, stock, "BatchBinStock", Args(batchItems, binWarehouses), cancellationToken);
        stock.SerialBins = await ReadRowsAsync(reads, stock, "SerialBinStock", Args(serialItems, binWarehouses), cancellationToken);
        stock.ItemBins = await ReadRowsAsync(reads, stock, "ItemBinStock", Args(plainItems, binWarehouses), cancellationToken);
        return;

        List<string> Manage(string manage) => pairs.Select(p => p.Item).Where(i => i.Length > 0 && stock.Manage(i) == manage)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Builds read arguments for the given items. Warehouses default to all warehouses in the
        // pairs, and the statuses are SapCatalog.TransactionableBatchStatuses.
        SapReadArgs Args(List<string> items, IEnumerable<string>? used = null) => SapReadArgs.List("items", items).With(
            "warehouses", (used ?? warehouses).ToList()).With("statuses", SapCatalog.TransactionableBatchStatuses.ToList());
    }

    static string StockUnreadable(string what, SapReadException error, string? alternative = null)
    {
        const string recovery = "ở Setting → Kết nối công ty SAP, bấm Sửa trên kết nối của công ty này, chọn Máy chủ database dùng để đọc (tài khoản chỉ đọc; cách đọc nhanh nhất), hoặc dùng DI API";
        // The error detail has trailing whitespace and periods removed, so the message ends with
        // exactly one period. The alternative text is added only when one is given.
        return $"{what}: ứng dụng chưa đọc được tồn kho theo lô / serial / vị trí từ SAP. Cách khắc phục: {recovery}." +
               (alternative == null ? "" : " " + alternative) + $" Chi tiết: {error.Message.TrimEnd().TrimEnd('.')}.";
    }

    /// <summary>
    /// Returns a message when a batch cannot be issued, or null when it can. kind tells the caller
    /// whether the cause is missing stock or the batch status. Quantity is not checked here.
    /// </summary>
    static string? IssueBatchProblem(LotStock stock, string item, string warehouse, string number,
        IReadOnlyDictionary<string, string> lineOfItem, out string kind)
    {
        kind = "batch-stock";
        var batch = stock.Batches.FirstOrDefault(b => Matches(b, item, warehouse)
                                                      && Str(b, "BatchNumber").Equals(number, StringComparison.OrdinalIgnoreCase));
        if (batch == null)
        {
            // When the batch is missing for this item and warehouse, a row with the same number
            // and positive quantity anywhere else picks the hint. If another item owns it, the
            // line holding that item is named when lineOfItem has it. If the same item holds it,
            // the other warehouse is named.
            var elsewhere = stock.Batches.FirstOrDefault(b => Str(b, "BatchNumber").Equals(number, StringComparison.OrdinalIgnoreCase)
                                                               && Num(b, "Quantity") > 0);
            var owner = elsewhere == null ? "" : Str(elsewhere, "ItemCode");
            return $"lô {number} không có trong kho {warehouse} (mặt hàng {item}). " +
                   (elsewhere == null ? "Chọn lô khác ở sheet Tồn kho tham khảo." :
                       !owner.Equals(item, StringComparison.OrdinalIgnoreCase) ? "Đây là lô của mặt hàng " + owner +
                           (lineOfItem.TryGetValue(owner, out var ln) ? " (dòng hàng " + ln + ")" : "") +
                           ": có thể bạn ghi nhầm khóa dòng hàng. Sửa Số chứng từ / Dòng số cho đúng dòng hàng của lô này, hoặc chọn lô khác." :
                           "Lô này đang ở kho " + Str(elsewhere, "WarehouseCode") + ": đổi kho của dòng hàng, hoặc chọn lô khác.");
        }

        var status = Str(batch, "Status");
        // Any other status, including an empty one, passes this check.
        if (status is "bdsStatus_Locked" or "bdsStatus_NotAccessible")
        {
            kind = "batch-status";
            return $"lô {number} đang {(Str(batch, "Status") == "bdsStatus_Locked" ? "bị khóa" : "không truy cập được")} trong SAP, không xuất được. Chọn lô khác.";
        }

        return null;
    }

    /// <summary>
    /// Compares dates as strings with an ordinal comparison, so both must use the same sortable
    /// form. For example, "2026-10-12" is before "2026-10-13" and counts as expired. A row with no
    /// expiry never expires.
    /// </summary>
    static bool Expired(IReadOnlyDictionary<string, object> row, string documentDate)
    {
        var expiry = Str(row, "ExpiryDate");
        return expiry.Length > 0 && string.CompareOrdinal(expiry, documentDate) < 0;
    }

    /// <summary>
    /// Gives the quantity that could be issued, ignoring LotUsage. For batches it uses released,
    /// unexpired rows, each adding at least 0: a row with quantity 10 and committed 12 adds 0, not
    /// -2. For serials it counts free, unexpired serials. For other items it sums item-bin rows in
    /// bins usable for issue.
    /// </summary>
    static double Issuable(LotStock stock, string item, string warehouse, string documentDate)
    {
        return stock.Manage(item) switch
        {
            "Lô" => stock.Batches.Where(b => Matches(b, item, warehouse) && Str(b, "Status") == "bdsStatus_Released" && !Expired(b, documentDate))
                .Sum(b => Math.Max(0, Num(b, "Quantity") - Num(b, "CommittedQuantity"))),
            "Serial" => stock.Serials.Count(s => Matches(s, item, warehouse) && Num(s, "Quantity") > 0 && Num(s, "CommittedQuantity") <= 0
                            && Str(s, "Status") is "" or "bdsStatus_Released" && !Expired(s, documentDate)),
            _ => stock.ItemBins.Where(b => Matches(b, item, warehouse) && stock.UsableForIssue(Str(b, "BinCode"))).Sum(b => Num(b, "Quantity"))
        };
    }

    static bool Matches(IReadOnlyDictionary<string, object> row, string item, string warehouse) =>
        Str(row, "ItemCode").Equals(item, StringComparison.OrdinalIgnoreCase) &&
        Str(row, "WarehouseCode").Equals(warehouse, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits need across stock greedily in the order set by method. Each part taken is written
    /// into usage, so the quantity a later call sees as free drops by what earlier calls took. The
    /// suggestions can add up to less than need when stock runs out.
    /// </summary>
    internal static List<Suggestion> SuggestIssue(LotStock stock, string method, string item, string warehouse, double need,
        string documentDate, LotUsage usage)
    {
        var suggestions = new List<Suggestion>();
        var remaining = Round(need);
        // A need of zero or less, or an item that stock.Inventory rejects, gives no suggestions.
        if (remaining <= 0 || !stock.Inventory(item)) return suggestions;
        var useBins = stock.HasBins(warehouse);
        var fifo = method == "FIFO";
        switch (stock.Manage(item))
        {
            case "Lô":
            {
                foreach (var row in Ordered(stock.Batches.Where(b => Matches(b, item, warehouse) && Str(b, "Status") == "bdsStatus_Released" && !Expired(b, documentDate)), "BatchNumber"))
                {
                    var batch = Str(row, "BatchNumber");
                    // Free quantity is on hand minus committed minus what this usage already took
                    // from the batch.
                    var available = Round(Num(row, "Quantity") - Num(row, "CommittedQuantity") - usage[LotUsage.Batch(item, warehouse, batch)]);
                    if (available <= 0) continue;
                    if (!useBins)
                    {
                        var take = Math.Min(remaining, available);
                        suggestions.Add(new Suggestion(batch, "", take));
                        usage.Add(LotUsage.Batch(item, warehouse, batch), take);
                        remaining = Round(remaining - take);
                    }
                    else
                        foreach (var rows in stock.BatchBins.Where(b => Matches(b, item, warehouse) && Str(b, "BatchNumber").Equals(batch, StringComparison.OrdinalIgnoreCase) && stock.UsableForIssue(Str(b, "BinCode")))
                                     .OrderBy(b => Str(b, "BinCode"), StringComparer.OrdinalIgnoreCase))
                        {
                            var bin = Str(rows, "BinCode");
                            var binAvailable = Round(Num(rows, "Quantity") - usage[LotUsage.BatchBin(item, warehouse, batch, bin)]);
                            // The take is capped by the need, the batch's free quantity and the
                            // bin's free quantity. For example, with a need of 15, a batch free of
                            // 10, and bins B1 holding 6 and B2 holding 8, it takes 6 from B1 and 4
                            // from B2, then moves on to the next batch with 5 still needed.
                            var take = Math.Min(remaining, Math.Min(available, binAvailable));
                            if (take <= 0) continue;
                            suggestions.Add(new Suggestion(batch, bin, take));
                            usage.Add(LotUsage.Batch(item, warehouse, batch), take);
                            usage.Add(LotUsage.BatchBin(item, warehouse, batch, bin), take);
                            remaining = Round(remaining - take);
                            available = Round(available - take);
                            if (remaining <= 0 || available <= 0) break;
                        }

                    if (remaining <= 0) break;
                }

                break;
            }
            case "Serial":
            {
                // A need that is not a whole number within 0.000001 gets no serial suggestions;
                // for example, 2.5 gives none.
                if (!Same(remaining, Math.Round(remaining))) break;
                var needed = (int)Math.Round(remaining);
                foreach (var serial in Ordered(stock.Serials.Where(s => Matches(s, item, warehouse)
                                      && Num(s, "Quantity") > 0 && Num(s, "CommittedQuantity") <= 0
                                      && Str(s, "Status") is "" or "bdsStatus_Released"
                                      && !Expired(s, documentDate)), "SerialNumber"))
                {
                    if (needed == 0) break;
                    var number = Str(serial, "SerialNumber");
                    // Serial usage is keyed by item and serial number only, so a serial taken for
                    // any warehouse is never offered again.
                    if (usage[LotUsage.Serial(item, number)] > 0) continue;
                    var bin = "";
                    if (useBins)
                    {
                        // In bin warehouses, only the first bin row found for the serial counts. A
                        // serial with no bin row, or whose bin is not usable for issue, is
                        // skipped.
                        bin = stock.SerialBins.Where(b => Matches(b, item, warehouse) && Str(b, "SerialNumber").Equals(number, StringComparison.OrdinalIgnoreCase))
                            .Select(b => Str(b, "BinCode")).FirstOrDefault() ?? "";
                        if (bin.Length == 0 || !stock.UsableForIssue(bin)) continue;
                    }

                    suggestions.Add(new Suggestion(number, bin, 1));
                    usage.Add(LotUsage.Serial(item, number), 1);
                    needed -= 1;
                }

                break;
            }
            default:
            {
                // Items that are neither batch- nor serial-managed get suggestions only in bin
                // warehouses.
                if (!useBins) break;
                foreach (var row in stock.ItemBins.Where(b => Matches(b, item, warehouse) && stock.UsableForIssue(Str(b, "BinCode")))
                             .OrderBy(b => Str(b, "BinCode"), StringComparer.OrdinalIgnoreCase))
                {
                    var bin = Str(row, "BinCode");
                    var available = Round(Num(row, "Quantity") - usage[LotUsage.ItemBin(item, warehouse, bin)]);
                    var take = Math.Min(remaining, available);
                    if (take <= 0) continue;
                    suggestions.Add(new Suggestion("", bin, take));
                    usage.Add(LotUsage.ItemBin(item, warehouse, bin), take);
                    remaining = Round(remaining - take);
                    if (remaining <= 0) break;
                }

                break;
            }
        }

        return suggestions;

        // For FIFO, rows with an empty key are dropped and rows are ordered by admission date,
        // with empty dates last. Any other method keeps all rows and orders them by expiry date,
        // empty dates last, then by admission date. In both cases the key itself, ignoring case,
        // breaks the remaining ties.
        List<Dictionary<string, object>> Ordered(IEnumerable<Dictionary<string, object>> rows, string key) =>
            (fifo
                ? rows.Where(r => Str(r, key).Length > 0).OrderBy(r => Str(r, "AdmissionDate").Length == 0).ThenBy(r => Str(r, "AdmissionDate"), StringComparer.Ordinal)
                : rows.OrderBy(r => Str(r, "ExpiryDate").Length == 0).ThenBy(r => Str(r, "ExpiryDate"), StringComparer.Ordinal).ThenBy(r => Str(r, "AdmissionDate"), StringComparer.Ordinal))
            .ThenBy(r => Str(r, key), StringComparer.OrdinalIgnoreCase).ToList();
    }
}
