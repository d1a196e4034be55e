using System.Data;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Extensions.Options;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentCopyService
{
    private const int LotRunLimit = 5;

    private void AttachLots(DocumentImportExecuteRequest execute, StoredCheck check, LotCheckData data, UdfSapTargetRow target)
    {
        execute.BeforeSend = (row, cancellationToken) => VerifyLotsAsync(data, target, row.ImportId, cancellationToken);
        execute.ResultWorkbook = (results, failedOnly, summary) => LotResultWorkbook(data, execute, results, failedOnly, summary);
    }

    // Finds a lot / serial / bin that is no longer the one Lúc tạo read, on the exact line about to be
    // sent — rather than failing the line afterwards with "Quantity 0". The whole document is checked and
    // every problem is returned at once, because the document is rejected entire: fixing one line only to
    // be stopped by the rest is the loop this replaces.
    private async Task<string> VerifyLotsAsync(LotCheckData data, UdfSapTargetRow target, string importId, CancellationToken cancellationToken)
    {
        // A document with no lot, serial or bin needs is sent without a second reading, and a null
        // result lets the send go ahead.
        if (!data.Needs.TryGetValue(importId, out var needs) || needs.Count == 0) return null;
        // A second reading of this document's stock, through the target it is sent to. The item and
        // warehouse records are carried over from the check; everything else is read anew.
        var stock = new LotStock();
        // Only item and warehouse records are copied into the new reading; bins, batches and
        // serials start empty so that nothing stale from the check can satisfy a need.
        foreach (var (item, record) in data.Stock.Items) stock.Items[item] = record;
        foreach (var (code, warehouse) in data.Stock.Warehouses) stock.Warehouses[code] = warehouse;

        var pairs = needs.Select(n => (n.Item, n.Warehouse)).Distinct().ToList();
        var problems = new List<string>();
        await using var reads = _reads.Open(target);

        // Only the warehouses this document names, and only those that use bins, are asked.
        var binWarehouses = pairs.Select(p => p.Warehouse).Where(stock.HasBins).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (binWarehouses.Count > 0)
            foreach (var rows in await ReadRowsAsync(reads, stock, "Bins", SapReadArgs.List("warehouses", binWarehouses), cancellationToken))
                stock.AddBin(rows);

        foreach (var bin in needs.Where(n => n.Bin.Length > 0).Select(n => n.Bin).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A bin missing from the fresh reading is reported and skipped, since its block state
            // cannot be read.
            if (!stock.Bins.TryGetValue(bin, out var found)) { problems.Add($"vị trí {bin} không còn trong SAP"); continue; }
            var blocked = LotStock.BlockedFor(found, data.Receipt);
            if (blocked != null) problems.Add($"vị trí {bin} {blocked}");
        }

        if (data.Receipt)
        {
            // A serial left the warehouse by the import of another document after this one was checked:
            // it is back in stock now, so without this the line would create a second serial with the same number.
            var serials = needs.Where(n => n.Manage == "Serial").ToList();

            // Serial stock is only asked for when the check stored it; if that read fails, no
            // serial problem is reported rather than stopping the whole document.
            if (data.Book.Info.Returned || data.Book.Info.Reenters)
            {
                // One read for every serial in the document, across all of the document's warehouses.
                var inStockRows = new List<Dictionary<string, object>>();
                // The read covers all of the stock's warehouses, not just this document's, because
                // a serial can be back in any of them.
                if (serials.Count > 0 && data.Stock.SerialStockKnown)
                {
                    try
                    {
                        inStockRows = await ReadRowsAsync(reads, stock, "SerialStock", SapReadArgs.List(
                            "items", serials.Select(n => n.Item).Distinct(StringComparer.OrdinalIgnoreCase)).With(
                            "warehouses", stock.Warehouses.Keys.ToList()), cancellationToken);
                    }
                    catch (SapReadException)
                    {
                        // A failed serial read is treated as no rows, so the remaining checks
                        // still run and report.
                        inStockRows = [];
                    }
                }

                foreach (var inStock in inStockRows)
                {
                    // Only rows still holding stock count, so a serial that came in and left again
                    // is not reported.
                    if (Num(inStock, "Quantity") > 0 && serials.Any(n =>
                        n.Item.Equals(Str(inStock, "ItemCode"), StringComparison.OrdinalIgnoreCase)
                        && n.Number.Equals(Str(inStock, "SerialNumber"), StringComparison.OrdinalIgnoreCase)))
                        problems.Add($"serial {Str(inStock, "SerialNumber")} của mặt hàng {Str(inStock, "ItemCode")} vừa được nhập lại vào kho {Str(inStock, "WarehouseCode")} bởi chứng từ khác");
                }
            }
            else if (serials.Count > 0)
            {
                // SerialStock only lists serials still in stock, so every existing serial of the items is
                // read here, under any status.
                foreach (var existing in await ReadRowsAsync(reads, stock, "ExistingSerials", SapReadArgs.List(
                    "items", serials.Select(n => n.Item).Distinct(StringComparer.OrdinalIgnoreCase)).With(
                    "numbers", serials.Select(n => n.Number).Distinct(StringComparer.Ordinal).ToList()), cancellationToken))
                {
                    // The read returns serials of the named items and numbers, but each row is
                    // matched again as a pair, so an item's serial is not flagged by another
                    // item's number.
                    if (serials.Any(n => n.Item.Equals(Str(existing, "ItemCode"), StringComparison.OrdinalIgnoreCase)
                                         && n.Number.Equals(Str(existing, "SerialNumber"), StringComparison.OrdinalIgnoreCase)))
                        problems.Add($"serial {Str(existing, "SerialNumber")} của mặt hàng {Str(existing, "ItemCode")} vừa được nhập bởi chứng từ khác");
                }
            }
        }
        else
        {
            // Issue stock is loaded only for the item and warehouse pairs this document needs.
            await LoadIssueStockAsync(reads, stock, pairs, cancellationToken);

            // The same batch in the same warehouse can be needed by several lines, so the lines are summed
            // before they are compared with the stock: checked one by one, each could fit while the batch
            // has room for only one. Warehouse first, then bin, so the message names the row the line is
            // filed under.

            foreach (var group in needs.Where(n => n.Manage == "Lô")
                .GroupBy(n => (n.Item, n.Warehouse, n.Number.ToUpperInvariant())))
            {
                // The group key holds the batch number upper-cased, so the stock is matched
                // against the first line's own spelling, ignoring case; lines spelled "ab1" and
                // "AB1" are summed into one group.
                var available = stock.Batches.Where(b => Matches(b, group.Key.Item, group.Key.Warehouse) && Str(b, "BatchNumber").Equals(group.First().Number, StringComparison.OrdinalIgnoreCase)).Sum(b => Num(b, "Quantity"));
                var needed = Round(group.Sum(n => n.Quantity));
                // Stock and need are both rounded decimals, so the 1e-6 margin keeps a need equal
                // to the stock from failing on float noise: need 3.0 against stock 2.9999999 still
                // passes.
                if (needed > available + 1e-6) problems.Add($"lô {group.First().Number} ở kho {group.Key.Warehouse} chỉ còn {Format(available, true)} (cần {Format(needed, true)})");
                foreach (var place in group.Where(n => n.Bin.Length > 0).GroupBy(n => n.Bin, StringComparer.OrdinalIgnoreCase))
                {
                    // Bin stock is summed for the same batch within each bin, so two lines taking
                    // 2 and 3 from bin A need 5 there, even if the warehouse total has room.
                    var left = stock.BatchBins.Where(b => Matches(b, group.Key.Item, group.Key.Warehouse) && Str(b, "BatchNumber").Equals(group.First().Number, StringComparison.OrdinalIgnoreCase) && Str(b, "BinCode").Equals(place.Key, StringComparison.OrdinalIgnoreCase)).Sum(b => Num(b, "Quantity"));
                    if (Round(place.Sum(n => n.Quantity)) > left + 1e-6) problems.Add($"lô {group.First().Number} ở vị trí {place.Key} chỉ còn {Format(left, true)} (cần {Format(Round(place.Sum(n => n.Quantity)), true)})");
                }
            }
            foreach (var need in needs.Where(n => n.Manage == "Serial"))
            {
                // A serial must still hold stock in the line's warehouse, and, when the line names
                // a bin, in that bin too; the bin is only checked once the warehouse passes, so
                // each serial gives at most one message.
                if (!stock.Serials.Any(s => Matches(s, need.Item, need.Warehouse) && Str(s, "SerialNumber").Equals(need.Number, StringComparison.OrdinalIgnoreCase) && Num(s, "Quantity") > 0)) problems.Add($"serial {need.Number} không còn trong kho {need.Warehouse}");
                else if (need.Bin.Length > 0 && !stock.SerialBins.Any(b => Matches(b, need.Item, need.Warehouse) && Str(b, "SerialNumber").Equals(need.Number, StringComparison.OrdinalIgnoreCase) && Str(b, "BinCode").Equals(need.Bin, StringComparison.OrdinalIgnoreCase) && Num(b, "Quantity") > 0)) problems.Add($"serial {need.Number} không còn ở vị trí {need.Bin}");
            }
            // Items managed by neither batch nor serial are grouped by bin, so lines sharing a bin
            // are summed against that bin's stock.
            foreach (var group in needs.Where(n => n.Manage == "Không")
                .GroupBy(n => (n.Item, n.Warehouse, n.Bin.ToUpperInvariant())))
            {
                var available = stock.ItemBins.Where(b => Matches(b, group.Key.Item, group.Key.Warehouse) && Str(b, "BinCode").Equals(group.First().Bin, StringComparison.OrdinalIgnoreCase)).Sum(b => Num(b, "Quantity"));
                var needed = Round(group.Sum(n => n.Quantity));
                if (needed > available + 1e-6) problems.Add($"vị trí {group.First().Bin} chỉ còn {Format(available, true)} của {group.Key.Item} (cần {Format(needed, true)})");
            }
        }

        // At most five problems are named and the rest counted: with 8 problems the message lists
        // 5 and adds "và 3 chỗ khác".
        return problems.Count == 0 ? null : "Lúc tạo, " + string.Join("; ", problems.Take(LotRunLimit)) + (problems.Count > LotRunLimit ? $" và {problems.Count - LotRunLimit} chỗ khác" : "") + ". Ứng dụng không tự chọn lô / serial / vị trí khác nên chưa tạo chứng từ này: sửa file rồi nạp lại.";
    }

    // Starts a copy job with the lot check.
    public Task<DocumentImportJobResponse> StartLotsAsync(DocumentCopyStartRequest request, CancellationToken cancellationToken)
        => StartAsync(request, true, cancellationToken);

    // A suggestion row's values, outside the workbook, so a choice changes the model and nothing else.
    private static LotWorkbook.Row Clone(LotWorkbook.Row row) => new()
    {
        ExcelRow = row.ExcelRow,
        Values = new Dictionary<string, object>(row.Values, StringComparer.Ordinal),
        Suggested = row.Suggested, NoSource = row.NoSource, Warehouse = row.Warehouse,
    };

    // The stock this sheet's suggestions are sent against: read anew when the target is known, otherwise
    // (or when the reading fails) the stock stored with the check.
    private async Task<(LotStock Stock, DateTimeOffset At, bool Fresh)> SuggestionStockAsync(LotCheckData data, CancellationToken cancellationToken)
    {
        // Without a known target there is nothing to read against, so the stored stock is used and
        // marked as not fresh.
        if (data.Target == null) return (data.Stock, data.StockReadAt, false);
        try
        {
            var stock = new LotStock();
            var pairs = data.Pairs;
            await using (var reads = _reads.Open(data.Target))
            {
                await LoadMasterAsync(reads, stock, pairs, true, cancellationToken);
                if (!data.Receipt)
                    await LoadIssueStockAsync(reads, stock, pairs, cancellationToken);
            }

            // Returns only after both reads complete, so a half-read stock is never used.
            return (stock, DateTimeOffset.Now, true);
        }
        catch (Exception ex) when (ex is SapReadException or HttpRequestException or InvalidOperationException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Read, HTTP and timeout failures fall back to the stored stock; a cancellation the
            // caller asked for still propagates.
            return (data.Stock, data.StockReadAt, false);
        }
    }

    // The download of the document's lines with their results, with the document's source marker (or none)
    // in the file name.
    private static (byte[] Content, string FileName) LotResultWorkbook(LotCheckData data, DocumentImportExecuteRequest request, Dictionary<string, DocumentImportResultRow> results, bool failedOnly, Action<XLWorkbook>? summary)
    {
        var lines = new List<Dictionary<string, object>>();
        var statuses = new List<string>();
        var keep = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in data.Book.Lines)
        {
            // Lines are keyed by ImportId when the document has no source, otherwise by DocEntry,
            // matching how the results are keyed; lines with no result are left out.
            var key = data.Book.Info.NoSource ? DocumentWorkbook.Display(line.GetValueOrDefault("ImportId")).Trim() : DocumentWorkbook.Display(line.GetValueOrDefault("DocEntry")).Trim();
            if (!results.TryGetValue(key, out var result)) continue;
            lines.Add(new Dictionary<string, object>(line, StringComparer.Ordinal)
            {
                ["__Status"] = new ResultContext { request = request }.StatusText(result), ["__Message"] = result.Error,
                ["__DocNum"] = result.DocNum, ["__DocEntry"] = result.DocEntry, ["__DraftEntry"] = result.DraftEntry, ["__Detail"] = result.Detail,
            });
            statuses.Add(new ResultContext { request = request }.StatusText(result));
            // The keep set uses the same key the lot, serial and bin rows carry in __DocEntry, so
            // their rows follow their lines.
            keep.Add(data.Book.Info.NoSource ? key : DocumentWorkbook.Display(line.GetValueOrDefault("DocumentLines[0].LotDoc")).Trim());
        }

        var type = data.Book.Info.Copy;
        var file = new DocumentFileInfo
        {
            Layout = type.File.Layout, DocumentType = type.File.DocumentType, Environment = type.File.Environment, Host = type.File.Host,
            Company = type.File.Company, IsResult = true, IsDraft = request.AsDraft,
        };
        var book = new LotWorkbook.Book
        {
            Info = data.Book.Info with { Copy = type with { File = file } },
            Lines = lines,
            Statuses = statuses,
            Columns = data.Columns,
            Labels = data.Labels,
            // Only the rows of the lines written, so failure-only holds them back together with their lines.
            Lots = data.Book.Lots.Where(row => keep.Contains(DocumentWorkbook.Display(row.Values.GetValueOrDefault("__DocEntry")))).ToList(),
            Serials = data.Book.Serials.Where(row => keep.Contains(DocumentWorkbook.Display(row.Values.GetValueOrDefault("__DocEntry")))).ToList(),
            Bins = data.Book.Bins.Where(row => keep.Contains(DocumentWorkbook.Display(row.Values.GetValueOrDefault("__DocEntry")))).ToList(),
            Warehouses = data.Stock.Options(),
        };
        // Inactive bins are left out of the offered bin codes, which are sorted ignoring case.
        book.BinCodes = [.. data.Stock.Bins.Values.Where(b => Str(b, "Inactive") != "tYES").Select(b => Str(b, "BinCode")).OrderBy(c => c, StringComparer.OrdinalIgnoreCase)];
        // A document with no source type is marked "KhongGoc" in the file name.
        var marker = type.SourceType.Length == 0 ? "KhongGoc" : "Tu_" + type.SourceType;
        var content = LotWorkbook.Write(book, summary);
        return (content, $"{request.DocumentType}_{marker}_LoSerial_{(failedOnly ? "ChungTuLoi" : "KetQua")}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx");
    }
}
