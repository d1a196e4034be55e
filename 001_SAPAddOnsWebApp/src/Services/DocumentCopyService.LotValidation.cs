/*
 * Checks the batch, serial and bin rows an imported workbook assigns to each document line against
 * that line's quantity, the item's management type and SAP stock, then writes the accepted
 * allocations into each line's JSON payload. ValidateLots links workbook rows to document lines by
 * a "document|line" key and runs Sheet over the three sheets. It then reads per-key row lists from
 * _assigned and walks every line of the documents that are not skipped, choosing a branch by how
 * the item is managed. Issue documents are checked against stock, commitments and expiry summed
 * over the whole file. Receipts record what each bin will receive, so bin restrictions and
 * capacities are checked once after every line. Errors and warnings reach each document through an
 * IssueSink flushed per line, and the method returns a LotCheckSummary with counts.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentCopyService
{
    /// <summary>
    /// Kiểm tra dữ liệu lô / serial / vị trí của từng dòng hàng thành báo cáo: serial trùng,
    /// tồn kho, và tổng số lượng lô / serial / vị trí phải bằng số lượng cần của dòng chứng từ.
    /// </summary>
    private SAP_AddOns_WebApp.Models.LotCheckSummary ValidateLots(LotWorkbook.Book book, CheckedLines checkedLines, LotStock stock, LotCheckData data, NoSourceKeys? noSource = null)
    {
        // The call's inputs go into instance fields that later steps of this method read; every
        // call overwrites them, so they describe only the validation in progress.
        _data = data;
        _noSource = noSource;
        _stock = stock;
        _info = book.Info;
        _receipt = _info.Receipt;
        // The summary starts with the receipt flag and the stock source; Missing and the three row
        // counts are filled in below before it is returned.
        _summary = new LotCheckSummary { Receipt = _receipt, Source = _stock.Source };
        var documentCaption = LotWorkbook.DocCaption(_info.Copy.SourceType);
        // Fallback document date, in the same yyyy-MM-dd form that the expiry checks compare
        // against as text.
        var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // ToDictionary throws on a repeated Entry, so each checked document must have a distinct
        // entry.
        var byEntry = checkedLines.Documents.ToDictionary(document => document.Entry);
        // When noSource is given, the owner, document and row-key maps are its own objects, so
        // changes made here are visible through it; otherwise fresh maps are built from the
        // line-data sheet below.
        _owners = _noSource?.Owners ?? new(StringComparer.Ordinal);
        _documentsByKey = _noSource?.Documents ?? new(StringComparer.Ordinal);
        _keyOfRow = _noSource?.KeyOfRow ?? [];
        // With noSource given this loop runs over an empty collection, so the maps keep exactly
        // what the caller supplied.
        foreach (var (excelRow, leg) in _noSource is null ? book.LineData.Rows : [])
        {
            var proposedDocument = DocumentWorkbook.Display(leg.GetValueOrDefault("DocumentLines[0].LotDoc")).Trim();
            var proposedLine = DocumentWorkbook.Display(leg.GetValueOrDefault("DocumentLines[0].LotLine")).Trim();
            // Rows with no DocEntry, or with an entry that is not among the checked documents, get
            // no key; their lines later look up the key "" in _assigned.
            if (Key(leg, "DocEntry") is not { } entry || !byEntry.TryGetValue(entry, out var document))
            {
                continue;
            }
            // Example: document text "12" and line text "3" give the key "12|3"; several Excel
            // rows producing the same key are all collected under one owner list.
            var key = proposedDocument + "|" + proposedLine;
            _keyOfRow[excelRow] = key;
            if (!_owners.TryGetValue(key, out var sharingKey))
            {
                _owners[key] = sharingKey = [];
            }
            // The matching document line may be null when the document has no line from this Excel
            // row; the proposed line text is kept beside it either way.
            sharingKey.Add((document, document.Lines.FirstOrDefault(line => line.ExcelRow == excelRow), proposedLine));
            // TryAdd keeps the first document seen for a proposed document value; later rows with
            // the same value do not replace it.
            _documentsByKey.TryAdd(proposedDocument, document);
        }
        // Text that names the columns forming a row key, worded differently for imports without a
        // source document.
        _keyParts = _info.NoSource ? "Số thứ tự chứng từ, Mã hàng và Kho" : documentCaption + " và Dòng số";
        // These three collections are reset here and read after the Sheet calls, the only code in
        // between, so they hold what those calls record for the three sheets.
        _assigned = new(StringComparer.Ordinal);
        _unused = [];
        _wrongLine = [];
        Sheet(book.Lots, "Lô", "BatchNumber", r => r.Lots);
        Sheet(book.Serials, "Serials", "SerialNumber", r => r.Serials);
        Sheet(book.Bins, "Vị trí", "BinCode", r => r.Bins);
        // Only documents with more wrong-key rows than IssuesPerKind get this extra issue, and it
        // reports only the excess: if IssuesPerKind were 5, seven wrong rows would give "… và 2
        // dòng khác".
        foreach (var (document, wrong) in _wrongLine.Where(w => w.Value > IssuesPerKind))
        {
            document.Issues.Add(new DocumentIssue
            {
                Field = "Lot",
                Source = "check",
                Message = $"{(_info.NoSource ? "Chứng từ" : DocumentCopyWorkbook.Name(_info.Copy.SourceType))} {document.Label}: … và {Count(wrong - IssuesPerKind)} dòng khác ghi khóa dòng hàng không có trong file.",
            });
        }
        // Each unused (document, item, sheet) triple gives one warning with its row count; those
        // rows belong to lines not taken this time and are ignored, not rejected.
        foreach (var ((document, item, sheet), count) in _unused)
        {
            document.Issues.Add(new DocumentIssue
            {
                Severity = "warning",
                Field = "Lot",
                Source = "check",
                Message = $"{Count(count)} dòng ở sheet {sheet} thuộc {Line(item)} nhưng dòng hàng này không lấy lần này (SL lần này 0 hoặc dòng lỗi): bỏ qua các dòng đó.",
            });
        }
        // Maps each item code, ignoring case, to the description of its first line across all
        // checked documents; TryAdd keeps the first, so later lines with the same item do not
        // override it. WhyBatch passes this map on.
        _lineOfItem = new(StringComparer.OrdinalIgnoreCase);
        foreach (var document in checkedLines.Documents)
        {
            foreach (var line in document.Lines)
            {
                _lineOfItem.TryAdd(line.ItemCode, Line(document, line));
            }
        }
        // usage, reported and reused are created outside the document loop, so stock totals,
        // one-time reports and serial duplicates are tracked across every line of the file, not
        // per line.
        var usage = new LotUsage();
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var reused = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // _incoming gathers, per bin code ignoring case, what receipts put into each bin; it is
        // checked against bin limits after all lines.
        _incoming = new(StringComparer.OrdinalIgnoreCase);
        // Documents with any skip status get no lot checks, needs or payload changes; they are
        // still refreshed at the end.
        foreach (var document in checkedLines.Documents.Where(d => d.Row.SkipStatus.Length == 0))
        {
            // The date is taken from the payload only when DocDate is a JSON value readable as a
            // string; otherwise today's date is used.
            var docDate = document.Payload["DocDate"] is System.Text.Json.Nodes.JsonValue date && date.TryGetValue<string>(out var dateText) ? dateText : today;
            // Each call replaces the needs list for this import id, so needs left by an earlier
            // call for the same document are dropped.
            var needs = _data.Needs[document.Row.ImportId] = [];
            foreach (var line in document.Lines)
            {
                // A line whose Excel row has no key uses "", which finds rows in _assigned only if
                // some were recorded under the empty key.
                var key = _keyOfRow.GetValueOrDefault(line.ExcelRow, "");
                var item = line.ItemCode;
                var warehouse = line.Warehouse;
                var view = line.View;
                var where = _info.NoSource ? $"Dòng Excel {line.ExcelRow} ({item})" : $"Dòng #{line.LineNo} ({item})";
                // The sink collects this line's errors and warnings; every path below that may
                // have raised an issue ends with Flush.
                var sink = new IssueSink(document.Issues, line.LineNo, where, _data.RowIssues);
                // Set only for an issue lot row whose batch is valid but whose quantity is empty,
                // which the app can fill in; such a line counts as missing in the summary.
                var fillable = false;
                // Inherited lines skip every sheet check and add no LotLine, needs or payload;
                // only the management type and the allocation label are set, with non-inventory
                // items shown as "Không".
                if (_info.Inherited)
                {
                    if (_stock.Inventory(item))
                    {
                        view.Manage = _stock.Manage(item);
                    }
                    else
                    {
                        view.Manage = "Không";
                    }
                    view.Allocation = view.Manage == "Không" ? "Không cần lô / serial" : "Theo phiếu giao hàng";
                    continue;
                }
                // A key with no recorded rows gets an empty assignment, so the checks below see
                // zero rows on every sheet.
                var assigned = _assigned.GetValueOrDefault(key) ?? new();
                // Need is in inventory units: 2 packs of 12 units give 24, and division then
                // explains "(= 2 × 12, …)"; when units per quantity is 1 the explanation stays
                // empty.
                var need = Round(line.Quantity * line.UnitsPerQuantity);
                var division = Same(line.UnitsPerQuantity, 1) ? "" : $" (= {Format(line.Quantity, true)} × {Format(line.UnitsPerQuantity, true)}, theo đơn vị tính trong kho)";
                // On a receipt the issuable amount equals the need, so the Feasibility text and
                // the stock-based missing count below never apply; on an issue it is the stock
                // usable by the document date.
                var issuable = _receipt ? need : Issuable(_stock, item, warehouse, docDate);
                view.Need = need;
                view.HasBins = _stock.HasBins(warehouse);
                // An unknown item ends the line here with one error and adds no LotLine, needs or
                // payload.
                if (!_stock.Known(item))
                {
                    sink.Error("item", where + ": không tìm thấy mặt hàng trong SAP.");
                    sink.Flush();
                    continue;
                }
                var manage = _stock.Inventory(item) ? _stock.Manage(item) : "Không";
                var needsBins = _stock.NeedsBins(item, warehouse);
                view.Manage = manage;
                // Every known item that gets this far gets a LotLine, including non-inventory
                // items that stop just below.
                _data.Lines.Add(new LotLine(document.Row.ImportId, key, line.LineNo, item, warehouse, need, manage, needsBins, docDate, Expense(line, key), Line(document, line)));
                // Non-inventory items must have no rows on any sheet; rows found there produce a
                // single error giving their total count.
                if (!_stock.Inventory(item))
                {
                    var nonInventory = assigned.Lots.Concat(assigned.Serials).Concat(assigned.Bins).ToList();
                    if (nonInventory.Count > 0)
                    {
                        sink.Error("sheet", where + ": mặt hàng không quản lý tồn kho nên không có lô / serial / vị trí; xóa " + Count(nonInventory.Count) + " dòng của nó ở sheet Lô / Serials / Vị trí.");
                    }
                    view.Allocation = "Không quản lý tồn kho";
                    sink.Flush();
                    continue;
                }
                // These mismatch checks report rows on the wrong sheet but do not end the line;
                // the switch below still checks the sheet that fits the management type, so both
                // kinds of error can appear together.
                if (manage != "Lô" && assigned.Lots.Count > 0)
                {
                    // The hint depends on management: serial items are sent to the Serials sheet,
                    // other items to the bin sheet when their warehouse needs bins, or else told
                    // to delete the rows. FlagRows also marks each row on the lot sheet.
                    sink.Error("sheet", $"{where}: mặt hàng {(manage == "Serial" ? "quản lý theo serial" : "không quản lý theo lô")} nhưng có dòng ở sheet Lô (dòng Excel {ExcelRows(assigned.Lots)}). {(manage == "Serial" ? "Điền serial ở sheet Serials" : needsBins ? "Điền vị trí ở sheet Vị trí" : "Xóa các dòng đó")}.");
                    FlagRows(assigned.Lots, "Lô");
                }
                if (manage != "Serial" && assigned.Serials.Count > 0)
                {
                    sink.Error("sheet", $"{where}: mặt hàng {(manage == "Lô" ? "quản lý theo lô" : "không quản lý theo serial")} nhưng có dòng ở sheet Serials (dòng Excel {ExcelRows(assigned.Serials)}). {(manage == "Lô" ? "Điền lô ở sheet Lô" : needsBins ? "Điền vị trí ở sheet Vị trí" : "Xóa các dòng đó")}.");
                    FlagRows(assigned.Serials, "Serials");
                }
                // Bin-sheet rows are accepted only for items without batch or serial management in
                // a warehouse that manages bins; batch and serial items give their bin in their
                // own sheet's column. Each bad bin row is also flagged on its own.
                if (assigned.Bins.Count > 0)
                {
                    if (manage != "Không" || !needsBins)
                    {
                        sink.Error("sheet", manage == "Không"
                            ? $"{where}: kho {warehouse} không quản lý vị trí; xóa các dòng ở sheet Vị trí (dòng Excel {ExcelRows(assigned.Bins)})."
                            : $"{where}: mặt hàng theo {manage.ToLower(Vietnamese)} ghi vị trí ở cột Vị trí của sheet {(manage == "Lô" ? "Lô" : "Serials")}, không dùng sheet Vị trí (dòng Excel {ExcelRows(assigned.Bins)}).");
                        foreach (var bad in assigned.Bins)
                        {
                            Flag("Vị trí", bad, "sheet", "error"
                                , manage == "Không"
                                    ? $"kho {warehouse} không quản lý vị trí; xóa dòng này."
                                    : $"mặt hàng {item} theo {manage.ToLower(Vietnamese)}: ghi vị trí ở cột Vị trí của sheet {(manage == "Lô" ? "Lô" : "Serials")}, xóa dòng này.");
                        }
                    }
                }
                switch (manage)
                {
                    // This case uses a guard rather than a constant and matches only when manage
                    // equals "Lô"; any value other than "Lô" or "Serial" takes the default branch.
                    case var _ when manage == "Lô":
                        {
                            var usable = new List<(string Number, double Quantity, string Bin, LotWorkbook.Row Row)>();
                            // binned adds every parsed quantity, including rows rejected later for
                            // other reasons, so view.Filled and the sum check reflect what the
                            // sheet shows rather than only usable rows.
                            var binned = 0d;
                            foreach (var row in assigned.Lots)
                            {
                                var where2 = RowAt("Lô", row.ExcelRow);
                                sink.At = where2;
                                var number = row.Text("BatchNumber");
                                var rawQuantity = row.Text("Quantity");
                                var bin = row.Text("BinCode");
                                // The checks run in a fixed order and stop at the first failure:
                                // empty batch number, unreadable quantity, missing quantity on a
                                // receipt, then, for an issue with no quantity, the batch and bin
                                // checks before the row is marked fillable.
                                var parsed = TryQuantity(rawQuantity, out var quantity);
                                if (parsed)
                                {
                                    binned = Round(binned + quantity);
                                }
                                if (number.Length == 0)
                                {
                                    sink.Error("batch-empty", where2 + ": chưa có số lô. " + (_receipt ? "Điền số lô in trên hàng" : "Điền số lô sẽ xuất (xem sheet Tồn kho tham khảo)") + " rồi nạp lại.");
                                    continue;
                                }
                                if (!parsed && rawQuantity.Length > 0)
                                {
                                    sink.Error("quantity", where2 + ": SL '" + rawQuantity + "' của lô " + number + " không hợp lệ. Nhập số lớn hơn 0.");
                                    continue;
                                }
                                if (!parsed && _receipt)
                                {
                                    sink.Error("quantity", where2 + ": lô " + number + " chưa có SL. Nhập số lượng nhận của lô này.");
                                    continue;
                                }
                                // An issue row with a batch and no quantity is still an error, but
                                // when its batch can be issued and its bin passes, the line is
                                // marked fillable so the app can suggest the quantity.
                                if (!parsed)
                                {
                                    var reason = WhyBatch(number, out var kind);
                                    if (reason is not null)
                                    {
                                        sink.Error(kind, where2 + ": " + reason);
                                        continue;
                                    }
                                    if (bin.Length > 0 && !VerifyBin(bin, where2, "lô " + number))
                                    {
                                        continue;
                                    }
                                    fillable = true;
                                    sink.Error("quantity-empty", where2 + ": lô " + number + " chưa có SL. Bấm \"Điền gợi ý vào chỗ còn thiếu\" để ứng dụng điền SL" + (needsBins && bin.Length == 0 ? " và vị trí" : "") + " theo đúng lô này, hoặc tự ghi SL.");
                                    continue;
                                }
                                // A row with a parsed quantity checks only its bin here; on
                                // issues, batch availability is checked in the second pass over
                                // usable rows.
                                if (!VerifyBin(bin, where2, "lô " + number))
                                {
                                    continue;
                                }
                                usable.Add((number, quantity, bin, row));
                            }
                            // Clearing At makes the line-level errors below point at the line
                            // instead of the last lot row.
                            sink.At = null;
                            view.Filled = binned;
                            // Example: need 24 with rows of 10 and 12 gives binned 22, so the sum
                            // error names 22 and, because it is short, adds the Feasibility hint.
                            if (assigned.Lots.Count == 0)
                            {
                                sink.Error("missing", Combine($"{where}: chưa có lô nào ở sheet Lô (cần {Format(need, true)}){division}.", _receipt ? "Điền số lô và SL." : Pickable("lô"), Feasibility()));
                            }
                            else if (!Same(binned, need))
                            {
                                sink.Error("sum", Combine($"{where}: tổng SL ở sheet Lô là {Format(binned, true)}, cần đúng {Format(need, true)}{division}. Sửa SL các dòng lô hoặc thêm / bớt dòng.", binned < need ? Feasibility() : ""));
                            }
                            // Issue path: each usable batch is checked again, then its quantity is
                            // added to file-wide usage, so over-use is caught even when several
                            // lines draw from the same batch.
                            if (!_receipt)
                            {
                                foreach (var (number, quantity, bin, row) in usable)
                                {
                                    var where2 = RowAt("Lô", row.ExcelRow);
                                    sink.At = where2;
                                    var failure = WhyBatch(number, out var kind);
                                    if (failure is not null)
                                    {
                                        sink.Error(kind, where2 + ": " + failure);
                                        continue;
                                    }
                                    // First throws when no stock row matches, so this step depends
                                    // on WhyBatch having returned null for this batch and
                                    // warehouse just above.
                                    var stockBatch = _stock.Batches.First(l => IsBatch(l, number) && Equals(l, "WarehouseCode", warehouse));
                                    if (Expired(stockBatch, docDate))
                                    {
                                        sink.Warning("expired", $"{where2}: lô {number} hết hạn ngày {Str(stockBatch, "ExpiryDate")}, trước ngày chứng từ {docDate}. Ứng dụng vẫn nhập đúng lô này nếu bạn giữ nguyên.");
                                    }
                                    var batchKey = LotUsage.Batch(item, warehouse, number);
                                    usage.Add(batchKey, quantity);
                                    var inStock = Num(stockBatch, "Quantity");
                                    var committed = Num(stockBatch, "CommittedQuantity");
                                    // Example: a batch with 10 in stock and 4 committed; lines
                                    // using 7 in total get a committed warning (7 > 6), and 11 in
                                    // total get a shortage error. reported lets each kind appear
                                    // once per batch key, on the row that first crosses the limit.
                                    var sum = Round(usage[batchKey]);
                                    if (sum > inStock + 1e-6 && reported.Add("over|" + batchKey))
                                    {
                                        sink.Error("batch-short", $"{where2}: lô {number} ở kho {warehouse} còn {Format(inStock, true)}, file dùng {Format(sum, true)} (cộng mọi dòng của file). Giảm SL hoặc thêm lô khác.");
                                    }
                                    else if (committed > 0 && sum > inStock - committed + 1e-6 && reported.Add("committed|" + batchKey))
                                    {
                                        sink.Warning("committed", $"{where2}: lô {number} có {Format(committed, true)} đang được giữ cho chứng từ khác; file dùng {Format(sum, true)}/{Format(inStock, true)}. SAP có thể từ chối nếu phần đang giữ không thuộc chứng từ gốc này.");
                                    }
                                    // With bins, the batch must have a stock row at this exact
                                    // bin, and per-bin usage is summed across the file in the same
                                    // way as the batch total.
                                    if (needsBins)
                                    {
                                        var levels = _stock.BatchBins.FirstOrDefault(l => IsBatch(l, number) && Equals(l, "WarehouseCode", warehouse) && Equals(l, "BinCode", bin));
                                        if (levels is null)
                                        {
                                            sink.Error("bin-stock", $"{where2}: lô {number} không có ở vị trí {bin}. Chọn vị trí đang chứa lô này (xem sheet Tồn kho tham khảo).");
                                        }
                                        else
                                        {
                                            var binKey = LotUsage.BatchBin(item, warehouse, number, bin);
                                            usage.Add(binKey, quantity);
                                            var inBin = Num(levels, "Quantity");
                                            if (Round(usage[binKey]) > inBin + 1e-6 && reported.Add("over|" + binKey))
                                            {
                                                sink.Error("bin-short", $"{where2}: vị trí {bin} chỉ còn {Format(inBin, true)} của lô {number}, file dùng {Format(Round(usage[binKey]), true)}. Chia sang vị trí khác.");
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Receipt path: a batch number repeated within this line, ignoring
                                // case, must carry the same LotSignature on every row.
                                foreach (var group in usable.GroupBy(u => u.Number, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                                {
                                    if (group.Select(LotSignature).Distinct().Count() > 1)
                                    {
                                        sink.Error("batch-attributes", $"{where}: lô {group.Key} ghi ở nhiều dòng (Excel {string.Join(", ", group.Select(u => u.Row.ExcelRow))}) với hạn dùng / thông tin lô khác nhau. Một số lô chỉ có một bộ thông tin: ghi giống nhau.");
                                    }
                                }
                                foreach (var (number, quantity, bin, row) in usable)
                                {
                                    var where2 = RowAt("Lô", row.ExcelRow);
                                    sink.At = where2;
                                    // ExistingBatches is matched by item and batch number only,
                                    // not by warehouse.
                                    var existing = _stock.ExistingBatches.FirstOrDefault(l => IsBatch(l, number));
                                    // On a return, a batch never seen before only warns; on other
                                    // receipts an existing batch warns that the goods are added to
                                    // it. Each is reported once per item and batch across the
                                    // file.
                                    if (_info.Returned)
                                    {
                                        if (existing is null && reported.Add("new|" + item + "|" + number))
                                        {
                                            sink.Warning("batch-new", $"{where2}: lô {number} chưa từng có cho mặt hàng {item} trong SAP; hàng khách trả thường là lô đã bán. Kiểm tra lại số lô (ứng dụng vẫn nhập đúng như file).");
                                        }
                                    }
                                    else if (existing is not null && reported.Add("exists|" + item + "|" + number))
                                    {
                                        sink.Warning("batch-exists", $"{where2}: lô {number} đã có cho mặt hàng {item}{(Str(existing, "ExpiryDate").Length > 0 ? " (hạn dùng " + Str(existing, "ExpiryDate") + ")" : "")}: hàng nhập được cộng vào lô có sẵn.");
                                    }
                                    var expiry = row.Text("ExpiryDate");
                                    // Expiry is parsed with the AttributeDates formats and
                                    // compared as yyyy-MM-dd text with the document date; the
                                    // ordinal comparison follows date order only when docDate has
                                    // that same form.
                                    if (expiry is not null && expiry.Length > 0
                                        && DateTime.TryParseExact(expiry, AttributeDates, CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiryDate)
                                        && string.CompareOrdinal(expiryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), docDate) < 0)
                                    {
                                        sink.Warning("expired", $"{where2}: hạn dùng {expiryDate:yyyy-MM-dd} của lô {number} trước ngày chứng từ {docDate}.");
                                    }
                                    // Note records the row's quantity against its bin for the
                                    // restriction and capacity checks after all lines.
                                    Note(bin, quantity, number);
                                }
                            }
                            var docLines = new System.Text.Json.Nodes.JsonArray();
                            var binLines = new System.Text.Json.Nodes.JsonArray();
                            // serialBase is the index of each batch entry in BatchNumbers; bin
                            // allocations point to it through SerialAndBatchNumbersBaseLine, so it
                            // rises once per batch group, not once per bin.
                            var serialBase = 0;
                            foreach (var lot in usable.GroupBy(u => u.Number, StringComparer.OrdinalIgnoreCase))
                            {
                                var first = lot.First();
                                var batchNumber = new System.Text.Json.Nodes.JsonObject { ["BatchNumber"] = first.Number, ["Quantity"] = Round(lot.Sum(u => u.Quantity)) };
                                if (_receipt)
                                {
                                    // On receipts, the configured attribute columns are copied
                                    // from the group's first row only. A JsonNode can have just
                                    // one parent, so each value is cloned before it is attached.
                                    foreach (var (configured, value) in Attributes(first.Row, _info.LotColumns, LotWorkbook.LotOptions, $"Sheet Lô dòng {first.Row.ExcelRow}", sink).ToList())
                                    {
                                        batchNumber[configured] = value?.DeepClone();
                                    }
                                }
                                docLines.Add(batchNumber);
                                foreach (var place in lot.Where(u => u.Bin.Length > 0).GroupBy(u => u.Bin, StringComparer.OrdinalIgnoreCase))
                                {
                                    binLines.Add(new System.Text.Json.Nodes.JsonObject
                                    {
                                        ["BinAbsEntry"] = BinEntry(place.Key),
                                        ["Quantity"] = Round(place.Sum(u => u.Quantity)),
                                        ["SerialAndBatchNumbersBaseLine"] = serialBase,
                                    });
                                    // With bins, needs are recorded per bin; without them, one
                                    // need per batch with an empty bin. VerifyBin lets usable rows
                                    // have a bin exactly when needsBins is true, so only one of
                                    // these two adds needs.
                                    needs.Add(new LotNeed(manage, item, warehouse, first.Number, place.Key, Round(place.Sum(u => u.Quantity))));
                                }
                                if (!needsBins)
                                {
                                    needs.Add(new LotNeed(manage, item, warehouse, first.Number, "", Round(lot.Sum(u => u.Quantity))));
                                }
                                serialBase++;
                            }
                            sink.At = null;
                            // Payload keys are written only when there is something to send; a
                            // line with no usable rows leaves them as they were.
                            if (docLines.Count > 0)
                            {
                                line.Payload["BatchNumbers"] = docLines;
                            }
                            if (binLines.Count > 0)
                            {
                                line.Payload["DocumentLinesBinAllocations"] = binLines;
                            }
                            // Shows at most three (batch, bin) groups as "number · quantity · bin"
                            // and appends " …" when there are more.
                            view.Allocation = usable.Count == 0 ? "Chưa điền" : string.Join("; ", usable.GroupBy(u => (u.Number, u.Bin)).Take(3).Select(g => g.Key.Number + " · " + Format(g.Sum(u => u.Quantity), true) + (g.Key.Bin.Length > 0 ? " · " + g.Key.Bin : ""))) + (usable.GroupBy(u => (u.Number, u.Bin)).Count() > 3 ? " …" : "");
                            break;
                        }
                    case "Serial":
                        {
                            // status holds the stock row found on issues; receipts leave it null,
                            // so SystemSerialNumber is sent only for issued serials.
                            var serials = new List<(string Number, string Bin, LotWorkbook.Row Row, Dictionary<string, object>? Status)>();
                            view.Filled = assigned.Serials.Count;
                            // A fractional need such as 2.5 cannot be met with whole serials; the
                            // error is raised, the rows are still checked, and the count check
                            // below is skipped.
                            var whole = Same(need, Math.Round(need));
                            if (!whole)
                            {
                                sink.Error("fraction", $"{where}: số cần điền {Format(need, true)}{division} không phải số nguyên; mỗi serial là một cái. Sửa SL lần này.");
                            }
                            foreach (var row in assigned.Serials)
                            {
                                var where2 = RowAt("Serials", row.ExcelRow);
                                sink.At = where2;
                                var number = row.Text("SerialNumber");
                                var bin = row.Text("BinCode");
                                // reused spans the whole file and is keyed by item and serial
                                // ignoring case; the entry is recorded before the bin check, so a
                                // later row with the same serial is rejected even when the first
                                // one failed afterwards.
                                if (reused.TryGetValue(item + "|" + number, out var other))
                                {
                                    sink.Error("duplicate", $"{where2}: serial {number} nhập hai lần (cũng có ở {other}). Mỗi serial chỉ một dòng.");
                                    continue;
                                }
                                reused[item + "|" + number] = $"sheet Serials dòng {row.ExcelRow}";
                                if (!VerifyBin(bin, where2, "serial " + number))
                                {
                                    continue;
                                }
                                Dictionary<string, object>? status = null;
                                // Issue path: the serial must be in this warehouse, must not be
                                // locked or inaccessible and, when bins are managed, must be at
                                // the bin given in the row; commitments and expiry only warn.
                                if (!_receipt)
                                {
                                    status = _stock.Serials.FirstOrDefault(l => IsSerial(l, number) && Equals(l, "WarehouseCode", warehouse));
                                    if (status is null)
                                    {
                                        var elsewhere = _stock.Serials.FirstOrDefault(l => IsSerial(l, number));
                                        sink.Error("serial-stock", $"{where2}: serial {number} không có trong kho {warehouse}{(elsewhere is null ? " (chưa nhập hoặc đã xuất)" : " (đang ở kho " + Str(elsewhere, "WarehouseCode") + ")")}. Kiểm tra lại số serial.");
                                        continue;
                                    }
                                    var status1 = Str(status, "Status");
                                    var locked = status1 == "bdsStatus_Locked" || status1 == "bdsStatus_NotAccessible";
                                    if (locked)
                                    {
                                        sink.Error("serial-status", where2 + ": serial " + number + " đang bị khóa trong SAP, không xuất được.");
                                        continue;
                                    }
                                    if (Num(status, "CommittedQuantity") > 0)
                                    {
                                        sink.Warning("committed", where2 + ": serial " + number + " đang được giữ cho chứng từ khác. SAP có thể từ chối nếu chứng từ đang giữ không phải chứng từ gốc này.");
                                    }
                                    if (Expired(status, docDate))
                                    {
                                        sink.Warning("expired", $"{where2}: serial {number} hết hạn ngày {Str(status, "ExpiryDate")}.");
                                    }
                                    if (needsBins)
                                    {
                                        // Only the first bin row found for the serial is compared;
                                        // when there is none the result is "", which never matches
                                        // the filled bin that VerifyBin required.
                                        var actual = _stock.SerialBins.Where(b => IsSerial(b, number)).Select(b => Str(b, "BinCode")).FirstOrDefault() ?? "";
                                        if (!actual.Equals(bin, StringComparison.OrdinalIgnoreCase))
                                        {
                                            sink.Error("serial-bin", $"{where2}: serial {number} đang ở vị trí {(actual.Length > 0 ? actual : "không xác định")}, không phải {bin}. Sửa ô Vị trí.");
                                            continue;
                                        }
                                    }
                                }
                                else if (_info.Returned)
                                {
                                    // A returned serial must already exist in SAP for this item
                                    // and, when serial stock was read, must not be in any
                                    // warehouse now.
                                    if (_stock.ExistingSerials.FirstOrDefault(l => IsSerial(l, number)) is null)
                                    {
                                        sink.Error("serial-unknown", $"{where2}: serial {number} chưa có trong SAP cho mặt hàng {item}; hàng khách trả phải là serial đã bán. Kiểm tra lại số serial.");
                                        continue;
                                    }
                                    if (_stock.SerialStockKnown)
                                    {
                                        var held = _stock.Serials.FirstOrDefault(l => IsSerial(l, number));
                                        if (held is not null)
                                        {
                                            sink.Error("serial-in-stock", $"{where2}: serial {number} đang còn trong kho {Str(held, "WarehouseCode")} nên không phải hàng đã bán. Kiểm tra lại số serial.");
                                            continue;
                                        }
                                    }
                                }
                                else
                                {
                                    // On other receipts, a serial already in SAP is accepted only
                                    // on documents that re-enter stock, and only if it is not in a
                                    // warehouse now; when stock was not read it passes with a
                                    // warning. Every other case is an error.
                                    var sold = _stock.ExistingSerials.FirstOrDefault(l => IsSerial(l, number));
                                    if (sold is not null)
                                    {
                                        var held = _info.Reenters ? _stock.Serials.FirstOrDefault(l => IsSerial(l, number)) : null;
                                        if (_info.Reenters && !_stock.SerialStockKnown)
                                        {
                                            sink.Warning("serial-back", where2 + ": serial " + number + " đã có trong SAP; ứng dụng chưa đọc được serial đó có đang ở kho nào không. Đang ở kho thì SAP từ chối; không ở kho thì phiếu nhập kho này nhập lại serial đó.");
                                        }
                                        else if (_info.Reenters && held is null)
                                        {
                                            sink.Warning("serial-back", where2 + ": serial " + number + " đã có trong SAP và hiện không ở kho nào: phiếu nhập kho này nhập lại serial đó vào kho.");
                                        }
                                        else if (held is not null)
                                        {
                                            sink.Error("serial-in-stock", $"{where2}: serial {number} đang có trong kho {Str(held, "WarehouseCode")}: một serial không nhập kho hai lần. Kiểm tra lại số serial.");
                                            continue;
                                        }
                                        else
                                        {
                                            sink.Error("serial-exists", $"{where2}: serial {number} đã có trong SAP cho mặt hàng {item}{(Str(sold, "AdmissionDate").Length > 0 ? " (nhập ngày " + Str(sold, "AdmissionDate") + ")" : "")}. Mỗi serial chỉ nhập một lần: kiểm tra lại số serial.");
                                            continue;
                                        }
                                    }
                                }
                                // Each received serial counts as one unit for its bin and records
                                // no batch.
                                if (_receipt)
                                {
                                    Note(bin, 1, "");
                                }
                                serials.Add((number, bin, row, status));
                            }
                            sink.At = null;
                            // Example: need 3 with two serial rows gives "đã điền 2 serial, cần
                            // đúng 3". The count uses every row on the sheet, including rejected
                            // ones.
                            if (assigned.Serials.Count == 0)
                            {
                                sink.Error("missing", Combine($"{where}: chưa có serial nào ở sheet Serials (cần {Format(need, true)}){division}.", !_receipt ? Pickable("serial") : _info.NoSource ? "Thêm dòng ở sheet Serials: mỗi serial một dòng, ghi khóa của dòng hàng." : "Dán serial vào các dòng đã có sẵn khóa.", Feasibility()));
                            }
                            else if (whole && assigned.Serials.Count != (int)Math.Round(need))
                            {
                                sink.Error("count", $"{where}: đã điền {Count(assigned.Serials.Count)} serial, cần đúng {Format(need, true)}{division}.");
                            }
                            var docLines = new System.Text.Json.Nodes.JsonArray();
                            var binLines = new System.Text.Json.Nodes.JsonArray();
                            var serialBase = 0;
                            // Each accepted serial becomes one entry with quantity 1 and one need;
                            // its bin allocation, if any, points to its index in SerialNumbers.
                            foreach (var (number, bin, row, status) in serials)
                            {
                                var serialNumber = new System.Text.Json.Nodes.JsonObject { ["InternalSerialNumber"] = number, ["Quantity"] = 1 };
                                // Parsing uses invariant integer rules; a missing or non-numeric
                                // SystemNumber leaves the field out.
                                if (status is not null && long.TryParse(Str(status, "SystemNumber"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var system))
                                {
                                    serialNumber["SystemSerialNumber"] = system;
                                }
                                if (_receipt)
                                {
                                    foreach (var (configured, value) in Attributes(row, _info.SerialColumns, LotWorkbook.SerialOptions, $"Sheet Serials dòng {row.ExcelRow}", sink).ToList())
                                    {
                                        serialNumber[configured] = value?.DeepClone();
                                    }
                                }
                                docLines.Add(serialNumber);
                                if (bin.Length > 0)
                                {
                                    binLines.Add(new System.Text.Json.Nodes.JsonObject
                                    {
                                        ["BinAbsEntry"] = BinEntry(bin),
                                        ["Quantity"] = 1,
                                        ["SerialAndBatchNumbersBaseLine"] = serialBase,
                                    });
                                }
                                needs.Add(new LotNeed(manage, item, warehouse, number, bin, 1));
                                serialBase++;
                            }
                            sink.At = null;
                            if (docLines.Count > 0)
                            {
                                line.Payload["SerialNumbers"] = docLines;
                            }
                            if (binLines.Count > 0)
                            {
                                line.Payload["DocumentLinesBinAllocations"] = binLines;
                            }
                            // One serial shows its number; several show their count with the first
                            // and last in sheet order, followed by the bin or the number of
                            // distinct bins.
                            var bins = serials.Select(s => s.Bin).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                            view.Allocation = serials.Count == 0 ? "Chưa điền" : (serials.Count == 1 ? serials[0].Number : $"{Count(serials.Count)} serial {serials[0].Number} … {serials[^1].Number}") + (bins.Count == 1 ? " · vị trí " + bins[0] : bins.Count > 1 ? $" · {bins.Count} vị trí" : "");
                            break;
                        }
                    default:
                        {
                            // Items with neither batch nor serial management only need bin rows,
                            // and only in a warehouse that manages bins; otherwise nothing is
                            // checked and the line only gets its label.
                            if (!needsBins)
                            {
                                view.Allocation = "Không cần lô / serial";
                                // break leaves the switch, so the missing count, error flag and
                                // flush below still run.
                                break;
                            }
                            var binned = new List<(string Bin, double Quantity, LotWorkbook.Row Row)>();
                            var binTotal = 0d;
                            foreach (var row in assigned.Bins)
                            {
                                var where2 = RowAt("Vị trí", row.ExcelRow);
                                sink.At = where2;
                                var bin = row.Text("BinCode");
                                var rawQuantity = row.Text("Quantity");
                                var parsed = TryQuantity(rawQuantity, out var quantity);
                                if (parsed)
                                {
                                    binTotal = Round(binTotal + quantity);
                                }
                                // An empty or unreadable quantity rejects the row, and the message
                                // says which of the two it was.
                                if (!parsed)
                                {
                                    sink.Error("quantity", rawQuantity.Length == 0 ? where2 + ": chưa có SL. Nhập số lượng lấy ở vị trí " + bin + "." : where2 + ": SL '" + rawQuantity + "' không hợp lệ. Nhập số lớn hơn 0.");
                                    continue;
                                }
                                if (!VerifyBin(bin, where2, "dòng này"))
                                {
                                    continue;
                                }
                                // On issues, usage is added before the bin row is looked up, so a
                                // bin without the item still adds to this bin key's total.
                                if (!_receipt)
                                {
                                    // The ItemBins row is matched by bin code only.
                                    var levels = _stock.ItemBins.FirstOrDefault(l => Equals(l, "BinCode", bin));
                                    var binKey = LotUsage.ItemBin(item, warehouse, bin);
                                    usage.Add(binKey, quantity);
                                    if (levels is null)
                                    {
                                        sink.Error("bin-stock", $"{where2}: vị trí {bin} không có mặt hàng {item}. Chọn vị trí đang chứa hàng (xem sheet Tồn kho tham khảo).");
                                        continue;
                                    }
                                    if (Round(usage[binKey]) > Num(levels, "Quantity") + 1e-6 && reported.Add("over|" + binKey))
                                    {
                                        sink.Error("bin-short", $"{where2}: vị trí {bin} chỉ còn {Format(Num(levels, "Quantity"), true)}, file dùng {Format(Round(usage[binKey]), true)}. Chia sang vị trí khác.");
                                    }
                                }
                                else
                                {
                                    Note(bin, quantity, "");
                                }
                                binned.Add((bin, quantity, row));
                            }
                            sink.At = null;
                            view.Filled = binTotal;
                            if (assigned.Bins.Count == 0)
                            {
                                sink.Error("missing", Combine($"{where}: kho {warehouse} có quản lý vị trí, chưa có vị trí ở sheet Vị trí (cần {Format(need, true)}){division}.", _receipt ? "Điền vị trí nhận hàng và SL." : Pickable("vị trí"), Feasibility()));
                            }
                            else if (!Same(binTotal, need))
                            {
                                sink.Error("sum", $"{where}: tổng SL ở sheet Vị trí là {Format(binTotal, true)}, cần đúng {Format(need, true)}{division}.");
                            }
                            // Bin rows are merged per bin ignoring case; these allocations carry
                            // no base line because there are no batch or serial entries to point
                            // to.
                            var binLines = new System.Text.Json.Nodes.JsonArray();
                            foreach (var group in binned.GroupBy(b => b.Bin, StringComparer.OrdinalIgnoreCase))
                            {
                                binLines.Add(new System.Text.Json.Nodes.JsonObject
                                {
                                    ["BinAbsEntry"] = BinEntry(group.Key),
                                    ["Quantity"] = Round(group.Sum(b => b.Quantity)),
                                });
                                needs.Add(new LotNeed(manage, item, warehouse, "", group.Key, Round(group.Sum(b => b.Quantity))));
                            }
                            if (binLines.Count > 0)
                            {
                                line.Payload["DocumentLinesBinAllocations"] = binLines;
                            }
                            view.Allocation = binned.Count == 0 ? "Chưa điền" : string.Join("; ", binned.GroupBy(b => b.Bin, StringComparer.OrdinalIgnoreCase).Take(3).Select(g => "Vị trí " + g.Key + " · " + Format(g.Sum(b => b.Quantity), true)))
                                + (binned.Select(b => b.Bin).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 3 ? " …" : "");
                            break;
                        }
                }
                // A line counts as missing when the app could fill it: a fillable lot row, or on
                // an issue when the filled amount is below need and issuable stock exceeds it.
                // Example: need 10, filled 6, issuable 8 counts, issuable 6 does not. Without a
                // value in view.Filled, only fillable counts.
                if (fillable || (!_receipt && view.Filled is { } filled && filled + 1e-6 < need && issuable > filled + 1e-6))
                {
                    _summary.Missing++;
                }
                if (sink.HasErrors)
                {
                    view.Error = true;
                }
                // Runs once per line after all checks, passing on what the sink collected.
                sink.Flush();

                // Checks and notes used by the rows of this line: they read the line's item,
                // warehouse, bins and need.
                bool IsBatch(IReadOnlyDictionary<string, object?> stockRow, string batchNumber) =>
                    Equals(stockRow, "ItemCode", item) && Equals(stockRow, "BatchNumber", batchNumber);

                // These local functions are declared inside the line loop and capture this line's
                // item, warehouse, needsBins, need, issuable, sink and where, so each call uses
                // the values of the line being checked.
                bool IsSerial(IReadOnlyDictionary<string, object?> stockRow, string serialNumber) =>
                    Equals(stockRow, "ItemCode", item) && Equals(stockRow, "SerialNumber", serialNumber);

                // Why a batch cannot be issued from this line's warehouse, or null when it can.
                string? WhyBatch(string batchNumber, out string problemKind) =>
                    IssueBatchProblem(_stock, item, warehouse, batchNumber, _lineOfItem, out problemKind);

                // A bin cell must be filled exactly when the warehouse manages bins, and name a bin of
                // that warehouse that is open for this direction (and, on a receipt, takes the item).
                bool VerifyBin(string binCode, string at, string what)
                {
                    // An empty bin passes only when the warehouse has no bins, and a filled bin in
                    // such a warehouse is rejected before any lookup.
                    if (binCode.Length == 0)
                    {
                        if (!needsBins) return true;
                        sink.Error("bin-empty", $"{at}: kho {warehouse} có quản lý vị trí, chưa có vị trí cho {what}. " + (_receipt ? "Điền vị trí nhận hàng." : "Điền vị trí đang chứa hàng (xem sheet Tồn kho tham khảo)."));
                        return false;
                    }
                    if (!needsBins)
                    {
                        sink.Error("bin-unused", $"{at}: kho {warehouse} không quản lý vị trí; xóa ô Vị trí ({binCode}) của {what}.");
                        return false;
                    }
                    // The code must be in the bin list and belong to the line's warehouse; a bin
                    // of another warehouse is reported as unknown.
                    if (!_stock.Bins.TryGetValue(binCode, out var found) || !Equals(found, "Warehouse", warehouse))
                    {
                        sink.Error("bin-unknown", $"{at}: vị trí {binCode} không có trong kho {warehouse}. Chọn vị trí trong danh sách.");
                        return false;
                    }
                    // BlockedFor gets the receipt flag, and any text it returns becomes part of
                    // the message.
                    if (LotStock.BlockedFor(found, _receipt) is { } blocked)
                    {
                        sink.Error("bin-blocked", $"{at}: vị trí {binCode} {blocked}. Chọn vị trí khác.");
                        return false;
                    }
                    // Item restrictions are checked only on receipts.
                    if (_receipt && _stock.ItemRestriction(found, item) is { } restriction)
                    {
                        sink.Error("bin-item", $"{at}: vị trí {binCode} {restriction}, không nhận mặt hàng {item}. Chọn vị trí khác.");
                        return false;
                    }
                    return true;
                }

                // What a receipt puts into a bin, for the bin limit check after all lines.
                void Note(string binCode, double amount, string batchNumber)
                {
                    // Amounts without a bin add nothing, so receipts into warehouses without bins
                    // never reach the limit check.
                    if (binCode.Length == 0) return;
                    // The first line that puts goods into a bin owns its entry, so a later
                    // conflict for that bin is reported on that line's document and line number
                    // even when other lines add to it.
                    if (!_incoming.TryGetValue(binCode, out var arriving)) _incoming[binCode] = arriving = new BinIncoming(document, line.LineNo, where);
                    // Quantities from all lines add up with rounding at each step: 5 and then 3.5
                    // into bin B01 give 8.5.
                    arriving.Quantity = Round(arriving.Quantity + amount);
                    arriving.Items.Add(item);
                    arriving.Groups.Add(_stock.ItemGroup(item));
                    // Batches are keyed item|batch, so equal batch numbers of different items
                    // count as different batches.
                    if (batchNumber.Length > 0) arriving.Batches.Add(item + "|" + batchNumber);
                }

                // On an issue, whether the stock usable by the document date covers the need.
                string Feasibility() =>
                    !_receipt && issuable + 1e-6 < need
                        ? $"Tồn xuất được ở kho {warehouse} theo ngày chứng từ chỉ còn {Format(issuable, true)}, không đủ {Format(need, true)}: giảm SL lần này hoặc nhập thêm hàng."
                        : "";
            }
        }
        // The limit checks run once after every line, because one bin may receive goods from
        // several lines and documents.
        foreach (var (target, incoming) in _incoming)
        {
            // Incoming bins that are not in the bin list are skipped.
            if (stock.Bins.TryGetValue(target, out var bin))
            {
                // Current contents are matched by bin code ignoring case.
                var current = _stock.BinContents.Where(c => Str(c, "BinCode").Equals(target, StringComparison.OrdinalIgnoreCase)).ToList();
                var conflict = new List<string>();
                var single = Str(bin, "RestrictedItemType") is "briSingleItemOnly" or "briSpecificItemGroupOnly";
                // A bin with no item, group, batch or quantity restriction needs no check.
                if (!single && Str(bin, "BatchRestrictions") != "brbSingleBatch" && Num(bin, "MaximumQty") <= 0)
                {
                    continue;
                }
                // When bin contents are unknown the bin is skipped entirely rather than judged on
                // incoming goods alone.
                if (!stock.ContentsKnown)
                {
                    continue;
                }
                if (Str(bin, "RestrictedItemType") == "briSingleItemOnly")
                {
                    // Incoming and stored item codes are merged ignoring case; more than one
                    // distinct code breaks a single-item bin, and at most four are named.
                    var items = incoming.Items.Concat(current.Select(c => Str(c, "ItemCode"))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (items.Count > 1)
                    {
                        conflict.Add("chỉ chứa một mặt hàng nhưng sẽ có " + string.Join(", ", items.Take(4)));
                    }
                }
                if (Str(bin, "RestrictedItemType") == "briSpecificItemGroupOnly")
                {
                    // Groups are compared ordinally, mixing the incoming values from ItemGroup
                    // with the stored ItemsGroupCode text.
                    var groups = incoming.Groups.Concat(current.Select(c => Str(c, "ItemsGroupCode"))).Distinct(StringComparer.Ordinal).ToList();
                    if (groups.Count > 1)
                    {
                        conflict.Add("chỉ chứa một nhóm hàng nhưng sẽ có hàng của nhiều nhóm");
                    }
                }
                if (Str(bin, "BatchRestrictions") == "brbSingleBatch")
                {
                    // Batches come from the incoming item|batch keys plus the bin's batch contents
                    // built the same way; the message shows only the batch part of at most four.
                    var batches = incoming.Batches.Concat(_stock.BinBatchContents.Where(c => Str(c, "BinCode").Equals(target, StringComparison.OrdinalIgnoreCase)).Select(c => Str(c, "ItemCode") + "|" + Str(c, "BatchNumber"))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (batches.Count > 1)
                    {
                        conflict.Add("chỉ chứa một lô nhưng sẽ có " + string.Join(", ", batches.Take(4).Select(b => b.Split('|')[1])));
                    }
                }
                var capacity = Num(bin, "MaximumQty");
                var stored = current.Sum(c => Num(c, "Quantity"));
                // Example: capacity 100 with 80 stored and 25 incoming goes 5 over and adds a
                // conflict; a capacity of 0 or less means no limit.
                var over = capacity > 0 && stored + incoming.Quantity > capacity + 1e-6;
                if (over)
                {
                    conflict.Add($"tối đa {Format(capacity, true)}, đang có {Format(stored, true)}, file nhận thêm {Format(incoming.Quantity, true)}");
                }
                // All conflicts for a bin go into one issue on the line that first noted it; " cho
                // phần vượt" is added only when capacity is the only conflict.
                if (conflict.Count > 0)
                {
                    incoming.Document.Issues.Add(new DocumentIssue
                    {
                        Field = "Lot",
                        Line = incoming.Line,
                        Source = "check",
                        Message = $"{incoming.Where}: vị trí {target} {string.Join("; ", conflict)}. Chọn vị trí khác" + (over && conflict.Count == 1 ? " cho phần vượt" : "") + ".",
                    });
                }
            }
        }
        // Every checked document is refreshed after all issues were added, skipped ones included.
        foreach (var document in checkedLines.Documents)
        {
            document.Refresh();
        }
        // Lot and bin rows count when any column other than the Lot.Doc and Lot.Line key columns
        // has text, so rows with only a key are left out; serial rows count only with a serial
        // number.
        _summary.LotRows = book.Lots.Count(r => r.Values.Keys.Any(k => k is not ("Lot.Doc" or "Lot.Line") && r.Text(k).Length > 0));
        _summary.SerialRows = book.Serials.Count(r => r.Text("SerialNumber").Length > 0);
        _summary.BinRows = book.Bins.Count(r => r.Values.Keys.Any(k => k is not ("Lot.Doc" or "Lot.Line") && r.Text(k).Length > 0));
        // Lists at most five Excel row numbers, then "…": rows 3 to 9 give "3, 4, 5, 6, 7…".
        string ExcelRows(List<LotWorkbook.Row> list) => string.Join(", ", list.Take(5).Select(r => r.ExcelRow)) + (list.Count > 5 ? "…" : "");
        return _summary;
    }
}
