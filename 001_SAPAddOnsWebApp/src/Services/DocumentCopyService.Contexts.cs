/*
 * Fills stock lot rows and supplies the small context objects that this service's queries and
 * lambdas use. FillFromTypedBatch takes a row where a batch number was typed. It takes as much of
 * its document line's unmet need as that batch can still supply, spreads that amount over bins,
 * and inserts extra rows when the amount is split. It also adds what it took to the shared `usage`
 * tally, so later rows see less stock. WriteNotes runs later and turns the queued and recorded
 * issues into each row's note and problem flag. The remaining classes hold captured state, and
 * some of them chain to each other, ending at LotFillContext's `stock` and `usage`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentCopyService
{
    private sealed partial class LotFillContext
    {
        internal double FilledQuantity(LotLine line)
        {
            // Sums the Quantity of every lot row with the same line key, the row being filled
            // included. A quantity that does not parse counts as 0.
            return lots.Where(r => r.Key == line.Key).Sum(r => { double quantity; return TryQuantity(r.Text("Quantity"), out quantity) ? quantity : 0; });
        }

        internal void FillFromTypedBatch(LotLine line, LotWorkbook.Row row)
        {
            string number = row.Text("BatchNumber");
            string typedBin = row.Text("BinCode");
            ClearLotSuggestion(row, "quantity-empty");
            // A batch rejected here, for stock or status reasons, gets only an error note. Nothing
            // is written to the row and nothing is added to usage.
            string blocked = IssueBatchProblem(stock, line.Item, line.Warehouse, number, lineOfItem, out string column);
            if (blocked != null)
            {
                ClearLotSuggestion(row, "batch-stock", "batch-status");
                NoteLotLine(row, "error", blocked);
                return;
            }
            // IssueBatchProblem returned null, so this First is expected to find the batch row for
            // this item, warehouse and number, with case ignored.
            Dictionary<string, object> batch = stock.Batches.First(b => Matches(b, line.Item, line.Warehouse) && Str(b, "BatchNumber").Equals(number, StringComparison.OrdinalIgnoreCase));
            // Still-unmet need for the line. For example, a need of 10 with 6 already on other
            // rows gives a want of 4.
            double want = Round(line.Need - FilledQuantity(line));
            if (want <= 0)
            {
                NoteLotLine(row, "error", $"dòng hàng đã đủ SL từ các dòng lô khác; xóa dòng này nếu không dùng lô {number}.");
                return;
            }
            // What the batch can still issue: stock less the amount committed to other documents,
            // less what earlier rows of this file already took from it.
            double left = Round(Num(batch, "Quantity") - Num(batch, "CommittedQuantity") -
                                usage[DocumentCopyService.LotUsage.Batch(line.Item, line.Warehouse, number)]);
            if (left <= 0)
            {
                NoteLotLine(row, "error", $"lô {number} không còn hàng xuất được ở kho {line.Warehouse} (đã trừ phần đang giữ cho chứng từ khác và các dòng khác của file). Chọn lô khác hoặc xóa dòng này.");
                return;
            }
            double take = Math.Min(want, left);

            // How the take spreads over bins: the first bin (by code) that holds all of it takes
            // it whole, otherwise it is split over the bins in code order; bins not usable for
            // issue are not candidates, and a typed bin is the only candidate.
            var placed = new List<(string bin, double qty)>();
            if (!line.NeedsBins)
                placed.Add(("", take));
            else
            {
                List<(string bin, double qty)> candidates = stock.BatchBins.Where(b => Matches(b, line.Item, line.Warehouse) && Str(b, "BatchNumber").Equals(number, StringComparison.OrdinalIgnoreCase)
                                  && (typedBin.Length == 0 || Str(b, "BinCode").Equals(typedBin, StringComparison.OrdinalIgnoreCase))
                                  && stock.UsableForIssue(Str(b, "BinCode")))
                    .Select(b => (Str(b, "BinCode"), Round(Num(b, "Quantity") - usage[DocumentCopyService.LotUsage.BatchBin(line.Item, line.Warehouse, number, Str(b, "BinCode"))])))
                    .Where(c => c.Item2 > 0).OrderBy(c => c.Item1, StringComparer.OrdinalIgnoreCase).ToList();
                // The 1e-6 tolerance lets a bin holding 3.9999999 count as covering a take of 4.
                // Example: the candidates are A 4, B 3, C 5 and the take is 10. No bin holds all
                // 10, so the loop places A 4, B 3 and C 3.
                int whole = candidates.FindIndex(c => c.Item2 + 1e-6 >= take);
                if (whole >= 0)
                    placed.Add((candidates[whole].Item1, take));
                else
                    foreach ((string bin, double qty) in candidates)
                    {
                        // The slice is capped by what is still unplaced. A slice of 0 or less
                        // means the take is fully placed and the loop stops.
                        double slice = Round(Math.Min(qty, take - placed.Sum(p => p.qty)));
                        if (slice <= 0) break;
                        placed.Add((bin, slice));
                    }
                if (placed.Count == 0)
                {
                    NoteLotLine(row, "error", typedBin.Length > 0 ? $"vị trí {typedBin} không còn lô {number} xuất được. Xóa ô Vị trí để ứng dụng chọn vị trí khác, hoặc chọn lô khác." : $"lô {number} không còn ở vị trí nào xuất được (vị trí bị chặn xuất hoặc đã dùng hết trong file). Chọn lô khác hoặc xóa dòng này.");
                    return;
                }
                // If the bins hold less than the batch-level amount, the take shrinks to what was
                // placed. The shortfall note further down reports this.
                take = Round(placed.Sum(p => p.qty));
            }

            // The position is taken before any insert, so the split rows land directly under the
            // original row in bin order.
            int at = lots.IndexOf(row);
            for (int i = 0; i < placed.Count; i++)
            {
                (string bin, double qty) = placed[i];
                if (i == 0)
                {
                    row.Values["Quantity"] = qty;
                    row.SuggestedFields.Add("Quantity");
                    // A bin chosen by the code is written only when the user left the bin blank. A
                    // typed bin stays as entered.
                    if (bin.Length > 0 && typedBin.Length == 0)
                    {
                        row.Values["BinCode"] = bin;
                        row.SuggestedFields.Add("BinCode");
                    }
                }
                else
                {
                    // Each split row copies the Lot.* link values from the original so it belongs
                    // to the same document line, and it is marked as suggested.
                    var extra = new LotWorkbook.Row { Suggested = true, NoSource = row.NoSource, Warehouse = row.Warehouse };
                    foreach (string key in new[] { "Lot.Doc", "Lot.Line", "Lot.Item", "Lot.Whs", "Lot.Distinct" })
                        if (row.Values.TryGetValue(key, out object? value)) extra.Values[key] = value;
                    extra.Values["BatchNumber"] = number;
                    extra.Values["Quantity"] = qty;
                    extra.Values["BinCode"] = bin;
                    lots.Insert(at + i, extra);
                }
                // Usage is recorded per slice at both the batch level and the batch-bin level.
                // Later fills and BinLeft calculations subtract these amounts.
                usage.Add(DocumentCopyService.LotUsage.Batch(line.Item, line.Warehouse, number), qty);
                if (bin.Length > 0) usage.Add(DocumentCopyService.LotUsage.BatchBin(line.Item, line.Warehouse, number, bin), qty);
            }
            ClearLotSuggestion(row, "bin-empty");
            if (placed.Count > 1)
                NoteLotLine(row, "info", $"lô {number} nằm ở {placed.Count} vị trí nên được chia thành {placed.Count} dòng (các dòng thêm ngay bên dưới, tô vàng).");
            // Uses the same 1e-6 tolerance to tell a real shortfall from rounding noise.
            if (take + 1e-6 < want)
                NoteLotLine(row, "info", $"lô {number} chỉ còn {Format(take, true)} xuất được; phần còn thiếu của dòng hàng được gợi ý lô khác (tô vàng).");
            // An expired batch is still filled because the user typed it, so this only adds a
            // warning.
            if (Expired(batch, line.DocumentDate))
                NoteLotLine(row, "warning", $"lô {number} hết hạn ngày {Str(batch, "ExpiryDate")}, trước ngày chứng từ {line.DocumentDate}; ứng dụng vẫn điền vì bạn chọn lô này.");
        }

        internal bool NeedsLots(LotLine l)
        {
            // Lines with zero or negative need, and items that are not inventory items, get no lot
            // rows.
            return l.Need > 0 && stock.Inventory(l.Item);
        }

        internal void WriteNotes(List<LotWorkbook.Row> rows, string sheet)
        {
            foreach (LotWorkbook.Row row in rows)
            {
                var shown = new List<(string Severity, string Text)>();
                // Only rows that came from the sheet (ExcelRow > 0) take recorded row issues.
                // Issue kinds marked settled for the row are dropped. Rows the code inserted show
                // only their queued notes.
                if (row.ExcelRow > 0 && data.RowIssues.TryGetValue(RowAt(sheet, row.ExcelRow), out List<RowIssue>? issues))
                    shown.AddRange(issues.Where(i => !settled.TryGetValue(row, out HashSet<string>? done) || !done.Contains(i.Kind)).Select(i => (i.Severity, i.Text)));
                if (told.TryGetValue(row, out List<(string Severity, string Text)>? notes)) shown.AddRange(notes);
                // Rows with nothing to show keep their existing Problem and Note unchanged.
                if (shown.Count == 0) continue;
                row.Problem = shown.Any(i => i.Severity == "error");
                // Repeated severity and text pairs are shown once. Warnings get a prefix, and each
                // text's first letter is uppercased using the Vietnamese culture.
                row.Note = string.Join(" ", shown.Distinct().Select(i =>
                    (i.Severity == "warning" ? "Cảnh báo: " : "") + char.ToUpper(i.Text[0], Vietnamese) + i.Text[1..]));
            }
        }
    }

    private sealed class LotLineContext
    {
        public LotLine line;
        public LotFillContext fill;
        public Func<Dictionary<string, object>, bool> matchesLine;
        public Func<Dictionary<string, object>, (string, double)> binLeft;

        internal List<LotWorkbook.Row> RowsOfLine()
        {
            // Picks the list by management kind: "Lô" uses lots, "Serial" uses serials, and
            // anything else uses bins. Only rows with this line's key are returned.
            return (line.Manage == "Lô" ? fill.lots : line.Manage == "Serial" ? fill.serials : fill.bins)
                   .Where(r => r.Key == line.Key).ToList();
        }

        internal bool MatchesLine(Dictionary<string, object> b)
        {
            return Matches(b, line.Item, line.Warehouse);
        }

        internal (string Bin, double Left) BinLeft(Dictionary<string, object> b)
        {
            // Bin stock for the line's item, less what this file already took from that item and
            // bin. Unlike the batch path, this value is not rounded.
            return (Str(b, "BinCode"), Num(b, "Quantity") - fill.usage[DocumentCopyService.LotUsage.ItemBin(line.Item, line.Warehouse, Str(b, "BinCode"))]);
        }
    }

    private sealed class SerialRowContext
    {
        public LotWorkbook.Row row;
        public LotLineContext lineContext;

        internal bool MatchesSerial(Dictionary<string, object> b)
        {
            // Serial number match ignores case. Rows with zero or negative quantity are not
            // matched.
            return Matches(b, lineContext.line.Item, lineContext.line.Warehouse) &&
                   Str(b, "SerialNumber").Equals(row.Text("SerialNumber"), StringComparison.OrdinalIgnoreCase) && Num(b, "Quantity") > 0;
        }
    }

    private sealed class SerialQuantityContext
    {
        public double quantity;
        public SerialRowContext serialContext;

        internal bool BinCovers((string bin, double left) c)
        {
            // A bin covers the quantity only when it is usable for issue and holds enough within a
            // 1e-6 tolerance.
            return serialContext.lineContext.fill.stock.UsableForIssue(c.bin) && c.left + 1e-6 >= quantity;
        }
    }

    private sealed class BatchContext
    {
        public string batch;
        public SerialQuantityContext quantityContext;

        internal bool MatchesBatch(Dictionary<string, object> b)
        {
            return Matches(b, quantityContext.serialContext.lineContext.line.Item, quantityContext.serialContext.lineContext.line.Warehouse) && Str(b, "BatchNumber").Equals(batch, StringComparison.OrdinalIgnoreCase);
        }

        internal (string Bin, double Left) BatchBinLeft(Dictionary<string, object> b)
        {
            // Same as BinLeft but at the batch-bin level, so usage is counted per batch inside
            // each bin.
            return (Str(b, "BinCode"), Num(b, "Quantity") - quantityContext.serialContext.lineContext.fill.usage[DocumentCopyService.LotUsage.BatchBin(quantityContext.serialContext.lineContext.line.Item, quantityContext.serialContext.lineContext.line.Warehouse, batch, Str(b, "BinCode"))]);
        }
    }

    private sealed class ResultContext
    {
        public Dictionary<string, DocumentImportResultRow> results;
        public bool failedOnly;
        public DocumentImportExecuteRequest request;
        public HashSet<string> keep;
        public LotWorkbook.Book source;

        internal bool IsSelected(string id)
        {
            // An id with no earlier result is never selected. When failedOnly is set, only FAILED
            // or NOT_SENT results are chosen.
            return results.TryGetValue(id, out DocumentImportResultRow? previous) &&
                   (!failedOnly || previous.Status is "FAILED" or "NOT_SENT");
        }

        internal string StatusText(DocumentImportResultRow r)
        {
            // A SKIPPED_CREATED row takes the draft flag of the stored file, or false when there
            // is none. Every other status uses the draft flag of this request.
            return DocumentWorkbook.StatusText(r.Status, r.Status == "SKIPPED_CREATED" ? request.File?.IsDraft ?? false : request.AsDraft);
        }

        internal bool IsKept(LotWorkbook.Row row)
        {
            // Document keys of a workbook with no source document are matched without regard to
            // case. Otherwise the match is exact.
            return keep!.Contains(row.Text("Lot.Doc"), source.Info.NoSource ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        }
    }

    private sealed class TemplateFieldContext
    {
        public Dictionary<string, string> labels;
        public DocumentCopyService service;
        public Dictionary<string, string> dataTypes;
        public DocumentCopyWorkbook.MarkerInfo marker;

        internal string LabelOf(string field)
        {
            return labels.GetValueOrDefault(field, field);
        }

        internal string DataTypeOf(string path)
        {
            // The three date fields are forced to Edm.DateTime only when the new-document rules
            // contain the path. Other paths take the known data type, or "" when none is known.
            return service._rules.NewDocument.ContainsKey(path) && path is "DocDate" or "TaxDate" or "DocDueDate" ? "Edm.DateTime" : dataTypes.GetValueOrDefault(path, "");
        }

        internal bool IsEditable(string f)
        {
            string g = DocumentCopyWorkbook.GroupOf(f);
            // Only header and line fields that are not locked are editable. The line quantity is
            // excluded.
            return (g == "HEADER" || g == "LINE") && !marker.Locked.Contains(f) && f != "DocumentLines[0].Quantity";
        }

        internal bool IsLockedShown(string f)
        {
            // Locked fields are shown unless they are link fields.
            return marker.Locked.Contains(f) && !DocumentCopyWorkbook.LinkFields.Contains(f);
        }
    }

    private sealed class ManagedItemContext
    {
        public string targetType;
        public LineUnits units;

        internal LotWorkbook.ManagedItem ToManagedItem(Dictionary<string, object?> m)
        {
            // "tYES" for serial management gives "Serial" and anything else gives "Lô". Units per
            // line default to 1 when UnitsPer yields null.
            return new LotWorkbook.ManagedItem(Str(m, "ItemCode"), Str(m, "ManageSerialNumbers") == "tYES" ? "Serial" : "Lô",
                UnitsPer(m, targetType, null, units, out _) ?? 1);
        }
    }

    private sealed class NoSourceFieldContext
    {
        public Dictionary<string, string> labels;
        public Dictionary<string, string> dataTypes;
        public NoSourceKeys keys;
        public Func<DocumentCopyLine, string> keyOfLine;

        internal string LabelOf(string field)
        {
            return labels.GetValueOrDefault(field, field);
        }

        internal string DataTypeOf(string field)
        {
            string? known = dataTypes.GetValueOrDefault(field);
            // A known non-empty type wins. Otherwise the three date fields are Edm.DateTime, the
            // line quantity is Edm.Double, and everything else is Edm.String.
            return known is { Length: > 0 } ? known
                : field is "DocDate" or "DocDueDate" or "TaxDate" ? "Edm.DateTime"
                : field == "DocumentLines[0].Quantity" ? "Edm.Double" : "Edm.String";
        }

        internal string KeyOf(DocumentCopyLine l)
        {
            return keys.KeyOfRow[l.ExcelRow];
        }
    }

    private sealed class CatalogContext
    {
        public DocumentCopyTemplateRequest request;
        public DocumentTemplateCatalog catalog;
        public DocumentCopyService service;
        public Func<DocumentTemplateField, bool> isMissing;

        internal bool TargetsSource(KeyValuePair<string, string[]> p)
        {
            // True when the source type appears among the values of this entry.
            return p.Value.Contains(request.SourceType);
        }

        internal bool IsMissing(DocumentTemplateField f)
        {
            // A field counts as missing when no catalog field has its path.
            return catalog.Fields.All(x => x.Path != f.Path);
        }

        internal bool IsSelectable(string p)
        {
            return catalog.Fields.Any(f => f.Path == p && f.Selectable);
        }
    }

    private sealed class LockedFieldContext
    {
        public DocumentTemplateField field;
        public CatalogContext catalogContext;

        internal bool IsLockedFor(string target)
        {
            // Checks the field path against the locked set for this source type and the given
            // target.
            return catalogContext.service.LockedFor(catalogContext.request.SourceType, target).Contains(field.Path);
        }
    }

    private sealed class ColumnContext
    {
        public List<DocumentTemplateColumn> columns;
        public Func<string, bool> isMissing;

        internal bool IsMissing(string p)
        {
            return columns.All(c => c.Path != p);
        }
    }

    private sealed class PathContext
    {
        public string path;

        internal bool HasPath(DocumentTemplateField f)
        {
            return f.Path == path;
        }
    }

    private sealed class SourceObjectContext
    {
        public int sourceObject;
        public Func<JsonElement, bool> fromSource;

        internal bool FromSource(JsonElement l)
        {
            return DocumentCopyService.Int(l, "BaseType", 0) == sourceObject;
        }
    }

    private sealed class RunningContext
    {
        public DocumentCopyService service;
        public DocumentCopyStartRequest request;
        public StoredCheck check;

        internal async Task<List<Dictionary<string, object?>>> ReadLineNumbers(IReadOnlyList<int> entries, CancellationToken cancellationToken)
        {
            // The reads session opens against the request's target, and `await using` disposes it
            // once the read finishes.
            await using ISapReads reads = service._reads.Open(request.Target);
            // Numbers go out as invariant-culture strings: the target type's object code and each
            // entry.
            SapReadResult result = await reads.ReadAsync("DocumentLineNumbers", SapReadArgs.List("types", [DocumentCopyFlows.ObjectTypes[check.TargetType].ToString(CultureInfo.InvariantCulture)])
                .With("entries", entries.Select(e => e.ToString(CultureInfo.InvariantCulture)).ToList()), cancellationToken);
            return result.Rows;
        }

        internal string RunKey(int entry)
        {
            // Run keys combine company, source type and entry. The same entry number under another
            // company or source type is a separate run.
            return $"{check.CompanyKey}|{check.SourceType}|{entry}";
        }

        internal bool IsRunning(int e)
        {
            // An entry counts as running only if a job id is registered for its key and that job
            // reports RUNNING. A job that cannot be found counts as not running.
            return service._running.TryGetValue(RunKey(e), out string? id) && service._imports.GetJob(id, false)?.Status == "RUNNING";
        }
    }

    private sealed class LineNumberContext
    {
        public IGrouping<int, (int LineNum, int Type, double Qty)> line;

        internal bool IsLine(JsonElement l)
        {
            // Lines without LineNum read as -1.
            return DocumentCopyService.Int(l, "LineNum", -1) == line.Key;
        }
    }

    private sealed class ManagedPairsContext
    {
        public IReadOnlyCollection<(string Item, string Warehouse)> pairs;
        public LotStock stock;

        internal List<string> ItemsManagedAs(string manage)
        {
            // Items are listed once, with case ignored, and only if they are inventory items
            // managed in the requested way.
            return pairs.Select(p => p.Item).Where(i => stock.Inventory(i) && stock.Manage(i) == manage).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    private sealed partial class BatchOrderContext
    {
        public bool fifo;
        public string item;
        public string warehouse;
        public string documentDate;
        public LotStock stock;
        public Func<Dictionary<string, object>, bool> firstFilter;
        public Func<Dictionary<string, object>, bool> secondFilter;
        public Func<Dictionary<string, object>, bool> thirdFilter;

        internal IEnumerable<Dictionary<string, object>> Ordered(IEnumerable<Dictionary<string, object>> rows, string number)
        {
            // With FIFO, rows that have an admission date come first, oldest date first. Otherwise
            // rows that have an expiry date come first, earliest first, with admission date as the
            // tie-break. In both orders the named number column breaks the remaining ties by
            // ordinal string order.
            return fifo
                ? rows.OrderBy(r => Str(r, "AdmissionDate").Length == 0).ThenBy(r => Str(r, "AdmissionDate"), StringComparer.Ordinal)
                    .ThenBy(r => Str(r, number), StringComparer.Ordinal)
                : rows.OrderBy(r => Str(r, "ExpiryDate").Length == 0).ThenBy(r => Str(r, "ExpiryDate"), StringComparer.Ordinal)
                    .ThenBy(r => Str(r, "AdmissionDate"), StringComparer.Ordinal).ThenBy(r => Str(r, number), StringComparer.Ordinal);
        }

        internal bool IsReleased(Dictionary<string, object> b)
        {
            // Only released batches that have not expired by the document date count.
            return Matches(b, item, warehouse) && Str(b, "Status") == "bdsStatus_Released" && !Expired(b, documentDate);
        }
    }
}
