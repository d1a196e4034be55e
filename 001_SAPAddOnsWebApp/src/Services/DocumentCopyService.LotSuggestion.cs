/*
 * Builds a suggested lot, serial and bin workbook from a stored check result, and separately finds
 * open drafts already copied from given source documents. BuildLotSuggestionAsync first tallies
 * into a LotUsage what the entered rows already claim. It then fills empty bin codes and adds
 * suggested rows for each line whose entered amount falls short of its need, so suggestions don't
 * count stock that rows already take. Check issues and filling notes are merged onto each row, and
 * the result is written as an xlsx named with a "_GoiY" suffix. FetchExistingCopiesAsync queries
 * open drafts in chunks of card codes and maps each source key to the DocNum values of drafts
 * whose lines reference it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentCopyService
{
    /// <summary>
    /// A source key appears in the result only if at least one open draft of the target type has a
    /// line whose BaseType is the source object type and whose BaseEntry is that key.
    /// </summary>
    private static async Task<Dictionary<int, List<string>>> FetchExistingCopiesAsync(
        Dictionary<int, JsonElement> documents, string sourceType, string targetType, ISapReads reads,
        CancellationToken cancellationToken)
    {
        var sourceObject = DocumentCopyFlows.ObjectTypes[sourceType];
        var targetDraftType = MarketingDocumentTypes.ObjectCodes[targetType];
        var targetCopies = new Dictionary<int, List<string>>();
        var cardCodes = documents.Values
            .Select(d => Text(d, "CardCode"))
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (var chunk in cardCodes.Chunk(DocumentLimit))
        {
            var result = await reads.ReadDocumentsAsync(new(
                "Drafts",
                new()
                {
                    OpenOnly = true,
                    DraftType = targetDraftType,
                    CardCodes = chunk.ToList()
                },
                SapDocumentFields.Compact,
                DraftLimit), cancellationToken);
            // BaseEntry values are made distinct per draft, so a draft with several lines from one
            // source adds its number once; the Contains check below stops repeats of the same
            // DocNum.
            foreach (var item in result.Documents)
                if (item.TryGetProperty("DocumentLines", out var children) && children.ValueKind == JsonValueKind.Array)
                    foreach (var source in children.EnumerateArray()
                                 .Where(l => l.TryGetProperty("BaseType", out var bt) && bt.GetInt32() == sourceObject)
                                 .Select(l => Int(l, "BaseEntry", 0))
                                 .Distinct())
                        if (documents.ContainsKey(source))
                        {
                            var numbers = targetCopies.TryGetValue(source, out var current)
                                ? current
                                : targetCopies[source] = [];
                            var number = Text(item, "DocNum");
                            if (!numbers.Contains(number))
                                numbers.Add(number);
                        }
        }
        return targetCopies;
    }

    public async Task<LotSuggestionFile> BuildLotSuggestionAsync(string checkId, string method, CancellationToken cancellationToken)
    {
        // A check can be used only if it is still stored, has lot data and is younger than
        // CheckLifetime.
        if (!_checks.TryGetValue(checkId, out var stored) || stored.Lots is null || DateTimeOffset.UtcNow - stored.CreatedAt > CheckLifetime)
            throw new KeyNotFoundException("Kết quả kiểm tra đã hết hạn hoặc ứng dụng đã khởi động lại. Nạp lại file ở bước 3.");
        // Any value other than exactly "FIFO", including null, falls back to FEFO.
        method = method == "FIFO" ? "FIFO" : "FEFO";
        var data = stored.Lots;
        var book = data.Book;
        var receipt = data.Receipt;
        var (stock, checkedAt, tolerated) = await SuggestionStockAsync(data, cancellationToken);
        // Rows are cloned before the steps below fill them and insert suggestions into these
        // lists.
        var lots = book.Lots.Select(Clone).ToList();
        var serials = book.Serials.Select(Clone).ToList();
        var bins = book.Bins.Select(Clone).ToList();
        // If several lines share a key, the first one is kept.
        var lines = data.Lines.GroupBy(l => l.Key).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Usage records what the entered rows already take. A batch row adds its quantity per
        // item, warehouse and batch, and also per bin when it has one. Each serial adds 1, and a
        // bin row adds its quantity per item bin. For example, batch rows A 5 and A 3, both in bin
        // B1, add 8 to the batch total and 8 to the batch-bin total.
        var usage = new LotUsage();
        foreach (var row in lots)
            if (lines.TryGetValue(row.Key, out var line) && TryQuantity(row.Text("Quantity"), out var quantity))
            {
                var batch = row.Text("BatchNumber");
                if (batch.Length > 0)
                {
                    usage.Add(LotUsage.Batch(line.Item, line.Warehouse, batch), quantity);
                    var bin = row.Text("BinCode");
                    if (bin.Length > 0)
                        usage.Add(LotUsage.BatchBin(line.Item, line.Warehouse, batch, bin), quantity);
                }
            }
        foreach (var row in serials)
            if (lines.TryGetValue(row.Key, out var line) && row.Text("SerialNumber") is var serial and [_, ..])
                usage.Add(LotUsage.Serial(line.Item, serial), 1);
        foreach (var row in bins)
            if (lines.TryGetValue(row.Key, out var line) && TryQuantity(row.Text("Quantity"), out var quantity))
            {
                var bin = row.Text("BinCode");
                if (bin.Length > 0)
                    usage.Add(LotUsage.ItemBin(line.Item, line.Warehouse, bin), quantity);
            }
        // Rows are keyed by reference because they are mutable, and two rows with equal values are
        // still different rows.
        var settled = new Dictionary<LotWorkbook.Row, HashSet<string>>(ReferenceEqualityComparer.Instance);
        var told = new Dictionary<LotWorkbook.Row, List<(string Note, string Tone)>>(ReferenceEqualityComparer.Instance);
        // Holds the first line's display text for each item, compared case-insensitively;
        // AddReplanCause uses it.
        var lineOfItem = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in data.Lines)
            lineOfItem.TryAdd(l.Item, l.Display);
        void AddSettled(LotWorkbook.Row row, params string[] keys)
        {
            if (!settled.TryGetValue(row, out var set))
                settled[row] = set = [];
            set.UnionWith(keys);
        }
        void AddNote(LotWorkbook.Row row, string tone, string note)
        {
            if (!told.TryGetValue(row, out var notes))
                told[row] = notes = [];
            notes.Add((note, tone));
        }
        void AddReplanCause(LotWorkbook.Row row, string item)
        {
            if (!told.TryGetValue(row, out var causes))
                told[row] = causes = [];
            // An empty item gives a generic message, a known item names its line, and an unknown
            // item names no line; every case uses the error tone.
            causes.Add(item == ""
                ? ("Không thể chia lại dòng này theo nguồn nhận hiện tại.", "error")
                : lineOfItem.TryGetValue(item, out var display)
                    ? ($"Không thể chia lại vì dòng {display} không còn đủ tồn ở nguồn nhận hiện tại.", "error")
                    : ("Không thể chia lại vì một dòng liên quan không còn đủ tồn ở nguồn nhận hiện tại.", "error"));
        }
        // A suggested row goes right after the last row of its line, so the rows of a line stay
        // together; a line without rows gets it at the end of the sheet.
        void AddSuggestion(List<LotWorkbook.Row> rows, LotWorkbook.Row row, string key)
        {
            var last = rows.FindLastIndex(r => String.Equals(r.Key, key, StringComparison.Ordinal));
            rows.Insert(last < 0 ? rows.Count : last + 1, row);
        }
        // Writes the notes of each row of a sheet: its check problems that the filling did not
        // settle, then the filling's own notes. Rows with an error note are marked red.
        void FinishFillRows(List<LotWorkbook.Row> rows, string sheet)
        {
            foreach (var row in rows)
            {
                var shown = new List<(string Severity, string Text)>();
                // Only rows read from the file have an ExcelRow above 0. Issues whose Kind was
                // settled for this row are hidden, because the filling replaced them.
                if (row.ExcelRow > 0 && data.RowIssues.TryGetValue(RowAt(sheet, row.ExcelRow), out var issues))
                    shown.AddRange(issues.Where(i => !settled.TryGetValue(row, out var done) || !done.Contains(i.Kind)).Select(i => (i.Severity, i.Text)));
                if (told.TryGetValue(row, out var notes)) shown.AddRange(notes.Select(n => (n.Tone, n.Note)));
                if (shown.Count == 0) continue;
                row.Problem = shown.Any(i => i.Severity == "error");
                // Notes are deduplicated as severity and text pairs, and empty texts are dropped.
                // Each text starts with an upper-case letter under the Vietnamese culture, and
                // warnings get a prefix.
                row.Note = string.Join(" ", shown.Where(i => i.Text.Length > 0).Distinct().Select(i =>
                    (i.Severity == "warning" ? "Cảnh báo: " : "") + char.ToUpper(i.Text[0], Vietnamese) + i.Text[1..]));
            }
        }
        var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // A line that is stocked but cannot receive is skipped.
        foreach (var line in data.Lines.Where(l => !l.Stocked || l.CanReceive))
        {
            // This is re-queried on each call, so rows inserted for this line earlier are
            // included.
            List<LotWorkbook.Row> managed() => (line.Manage == "Lô" ? lots : line.Manage == "Serial" ? serials : bins)
                .Where(r => String.Equals(r.Key, line.Key, StringComparison.Ordinal))
                .ToList();
            // On an issue, a batch row with a number but no quantity cannot be re-split, so it
            // gets an error cause.
            if (!receipt && line.Manage == "Lô")
                foreach (var row in managed().Where(r => r.Text("BatchNumber").Length > 0 && r.Text("Quantity").Length == 0))
                    AddReplanCause(row, line.Item);
            // A receipt row takes the receiving default bin. A serial row takes the first usable
            // bin holding that exact serial. Other rows take the first bin, ordered by code, whose
            // clamped stock passes Same against the row's quantity.
            if (line.NeedsBins)
                foreach (var row in managed().Where(r => r.Text("BinCode").Length == 0))
                {
                    var source = "";
                    if (receipt)
                        source = stock.ReceivingDefaultBin(line.Warehouse, line.Item) ?? "";
                    else if (line.Manage == "Serial")
                        source = stock.SerialBins
                            .Where(b => String.Equals(Str(b, "ItemCode"), line.Item, StringComparison.OrdinalIgnoreCase)
                                        && String.Equals(Str(b, "WarehouseCode"), line.Warehouse, StringComparison.OrdinalIgnoreCase)
                                        && String.Equals(Str(b, "SerialNumber"), row.Text("SerialNumber"), StringComparison.Ordinal))
                            .Select(b => Str(b, "BinCode"))
                            .FirstOrDefault(stock.UsableForIssue) ?? "";
                    else if (TryQuantity(row.Text("Quantity"), out var quantity))
                    {
                        var batch = row.Text("BatchNumber");
                        // Negative stock counts as 0, and sorting by code makes the choice of bin
                        // repeatable.
                        var candidates = (line.Manage == "Lô"
                                ? stock.BatchBins.Where(b => Matches(b, line.Item, line.Warehouse) && String.Equals(Str(b, "BatchNumber"), batch, StringComparison.Ordinal)).Select(b => (Str(b, "BinCode"), Math.Max(0, Num(b, "Quantity"))))
                                : stock.ItemBins.Where(b => Matches(b, line.Item, line.Warehouse)).Select(b => (Str(b, "BinCode"), Math.Max(0, Num(b, "Quantity")))))
                            .OrderBy(c => c.Item1, StringComparer.OrdinalIgnoreCase);
                        source = candidates.Where(c => Same(c.Item2, quantity)).Select(c => c.Item1).FirstOrDefault() ?? "";
                        // The row had no bin, so its quantity was not yet counted per bin;
                        // recording it here stops a later suggestion from offering the same bin
                        // stock.
                        if (source.Length > 0)
                            usage.Add(line.Manage == "Lô" ? LotUsage.BatchBin(line.Item, line.Warehouse, batch, source) : LotUsage.ItemBin(line.Item, line.Warehouse, source), quantity);
                        else
                        {
                            // Settling "bin-empty" hides the check's generic missing-bin issue,
                            // leaving this more specific note in its place.
                            AddSettled(row, "bin-empty");
                            AddNote(row, "error", $"không có vị trí nào một mình còn đủ {Format(quantity)}{(line.Manage == "Lô" ? $" của lô {batch}" : "")}: chia dòng này theo vị trí (xem sheet Tồn kho tham khảo).");
                        }
                    }
                    // If no bin is found on the receipt or serial path, the row and its check
                    // issue stay unchanged.
                    if (source.Length != 0)
                    {
                        row.Values["BinCode"] = source;
                        row.SuggestedFields.Add("BinCode");
                        AddSettled(row, "bin-empty");
                    }
                }
            // Receipts only get bins filled; no extra rows are suggested for them.
            if (receipt)
                continue;
            var used = managed();
            // For example, if a line needs 10 and its rows hold 4 and 3, the gap is 3 and
            // SuggestIssue is asked for 3. Serial lines count non-empty serials, and unparsable
            // quantities count as 0.
            var need = line.Manage == "Serial"
                ? used.Count(r => r.Text("SerialNumber").Length > 0)
                : used.Sum(r => TryQuantity(r.Text("Quantity"), out var quantity) ? quantity : 0);
            var gap = Round(line.Need - need);
            // A line that is neither batch nor serial managed and needs no bins has nothing to
            // suggest.
            if (gap <= 0 || line.Manage == "Không" && !line.NeedsBins)
                continue;
            foreach (var suggestion in SuggestIssue(stock, method, line.Item, line.Warehouse, gap, line.DocumentDate, usage))
            {
                // When the book has no source, the suggested row carries the line's warehouse
                // itself.
                var row = new LotWorkbook.Row { Suggested = true, NoSource = book.Info.NoSource, Warehouse = book.Info.NoSource ? line.Warehouse : null };
                foreach (var (key, value) in line.KeyValues)
                    if (value is not null)
                        row.Values[key] = value;
                switch (line.Manage)
                {
                    case "Lô":
                        row.Values["BatchNumber"] = suggestion.Number;
                        row.Values["Quantity"] = suggestion.Quantity;
                        if (suggestion.Bin.Length > 0) row.Values["BinCode"] = suggestion.Bin;
                        AddSuggestion(lots, row, line.Key);
                        break;
                    case "Serial":
                        row.Values["SerialNumber"] = suggestion.Number;
                        if (suggestion.Bin.Length > 0) row.Values["BinCode"] = suggestion.Bin;
                        AddSuggestion(serials, row, line.Key);
                        break;
                    default:
                        row.Values["BinCode"] = suggestion.Bin;
                        row.Values["Quantity"] = suggestion.Quantity;
                        AddSuggestion(bins, row, line.Key);
                        break;
                }
            }
        }
        // Notes are written only after all lines are processed, because every line's settlements
        // and notes must be in place first. The sheet names are used to look up each row's issues.
        FinishFillRows(lots, "Lô"); FinishFillRows(serials, "Serials"); FinishFillRows(bins, "Vị trí");
        var pairs = data.Pairs;
        var displayResult = book.Info.Copy.File.IsResult;
        // Statuses are filled only when the copied file was a result file. The stock reference
        // sheet is empty for receipts, and BinCodes lists the bins not marked Inactive "tYES",
        // sorted by code.
        var suggested = new LotWorkbook.Book { Info = book.Info with { Method = method }, Lines = book.Lines, Columns = data.Columns, Labels = data.Labels,
            Statuses = displayResult ? book.Lines.Select(l => DocumentWorkbook.Display(l.GetValueOrDefault("__Status"))).ToList() : null,
            Lots = lots, Serials = serials, Bins = bins, Stock = receipt ? new() : StockRows(stock, pairs, today), Warehouses = stock.Options(),
            BinCodes = stock.Bins.Values.Where(b => Str(b, "Inactive") != "tYES").Select(b => Str(b, "BinCode")).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList() };
        // Trailing "_GoiY" repeats are stripped so suffixes don't stack. For example,
        // "Order_GoiY_GoiY.xlsx" becomes "Order_GoiY.xlsx", and an empty stem falls back to
        // "LoSerial".
        var stem = Regex.Replace(Path.GetFileNameWithoutExtension(data.FileName), "(_GoiY)+$", "", RegexOptions.IgnoreCase);
        return new(LotWorkbook.Write(suggested), (stem.Length > 0 ? stem : "LoSerial") + "_GoiY.xlsx", checkedAt, tolerated);
    }
}
