/*
 * Builds an Excel workbook for copying open source documents into a target document type, with
 * rows for lots, serials and bins. DownloadCopyAsync reads documents, lines, master data and stock
 * inside one read session, then builds one signed row per open line after the session closes. Two
 * flags from DocumentCopyFlows choose the flow. With inherited lots it reads source line-number
 * rows and adds no lot rows. With new numbers it adds receiving rows. Otherwise it asks
 * SuggestIssue for picks, using the logistics method and one LotUsage shared across all lines.
 */
using System.Globalization;
using System.Text.Json;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentCopyService
{
    public async Task<(byte[] Content, string FileName)> DownloadCopyAsync(DocumentCopyFilter filter, CancellationToken cancellationToken)
    {
        RequireLotFlow(filter);
        // An empty source type is handled entirely by LotFileNoSourceAsync, and everything below
        // assumes a source type is set.
        if (filter.SourceType.Length == 0)
            return await LotFileNoSourceAsync(filter, cancellationToken);
        bool inheritsName = DocumentCopyFlows.InheritsLots(filter.SourceType, filter.TargetType);

        var query = ParseFilter(filter);
        if (filter.DocEntries is { Count: 0 })
            throw new ArgumentException("Chưa chọn chứng từ nào để xuất. Tick các chứng từ cần lấy trong danh sách rồi tải lại.");
        UdfSapTargetRow company = filter.Target!;
        bool newNames = DocumentCopyFlows.EntersNewNumbers(filter.SourceType, filter.TargetType);
        // Inherited or newly numbered flows get an empty method. Otherwise "FIFO" and "NONE" are
        // kept and any other value becomes "FEFO", so "LIFO" or null yields "FEFO".
        string logistics = newNames || inheritsName ? "" : filter.LotMethod is "FIFO" or "NONE" ? filter.LotMethod : "FEFO";
        var lotColumns = LotColumns(company);

        SavedDocumentTemplate template = ExportTemplate(company, filter.SourceType);
        // References are re-read on every download, but the template is written back only when one
        // was already saved for this company and source type.
        template.References = await _templates.ReadReferencesAsync(company, filter.SourceType, template, cancellationToken);
        if (SavedTemplate(company, filter.SourceType) is not null)
            _configurations.SaveDocumentTemplate(TemplateKey(company, filter.SourceType), JsonSerializer.Serialize(template));

        // One timestamp feeds the header DocDate, the stock date, the marker's DownloadedAt and
        // the file name, so all of them agree.
        var loadedAt = DateTime.Now;
        string loadedOn = loadedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var master = new LotStock();
        string stockNote = "";
        // Keyed by (DocEntry, LineNum) of the source line. It is filled only when lots are
        // inherited and stays empty if that read fails.
        var origin = new Dictionary<(int Doc, int Line), List<Dictionary<string, object?>>>();
        OpenData data;
        List<JsonElement> documents;
        List<(JsonElement Doc, JsonElement Line)> lines;
        List<(string Item, string Warehouse)> pairs;
        // Every database read happens inside this block. The session is disposed before the
        // workbook is built.
        await using (var reads = _reads.Open(company))
        {
            data = await OpenDocumentsAsync(reads, filter, query, filter.DocEntries ?? [], SapDocumentFields.Full, template, cancellationToken);
            if (data.TooMany)
                throw new ArgumentException($"Có hơn {DocumentLimit} chứng từ còn mở theo bộ lọc này. Thu hẹp bộ lọc rồi tải lại.");
            if (data.Documents.Count == 0)
                throw new ArgumentException(NothingToDownload(filter));

            documents = data.Documents;
            lines = documents.SelectMany(d => OpenLines(d).OrderBy(l => Int(l, "VisualOrder", Int(l, "LineNum", 0))).Select(l => (Doc: d, Line: l))).ToList();
            // Blank item codes are dropped and duplicates removed, so each item and warehouse pair
            // is loaded once.
            pairs = lines.Select(x => (Text(x.Line, "ItemCode"), Text(x.Line, "WarehouseCode")))
                .Where(p => p.Item1.Length > 0).Distinct().ToList();
            await LoadMasterAsync(reads, master, pairs, !inheritsName, cancellationToken);

            if (inheritsName)
            {
                // DocEntry values are formatted with the invariant culture, matching the numeric
                // type code beside them.
                List<string> linesOf = documents.Select(d => Int(d, "DocEntry", 0).ToString(CultureInfo.InvariantCulture)).ToList();
                List<string> types = new() { DocumentCopyFlows.ObjectTypes[filter.SourceType].ToString(CultureInfo.InvariantCulture) };
                try
                {
                    var rows = (await reads.ReadAsync("DocumentLineNumbers", SapReadArgs.List("types", types).With("entries", linesOf), cancellationToken)).Rows;
                    foreach (var ln in rows)
                    {
                        var key = ((int)Num(ln, "DocEntry"), (int)Num(ln, "LineNum"));
                        if (!origin.TryGetValue(key, out var binsOf)) origin[key] = binsOf = [];
                        binsOf.Add(ln);
                    }
                }
                catch (SapReadException)
                {
                }
            }

            // Issue stock is needed only when lots are picked from stock. With "NONE" a failure is
            // kept as a note, the download continues and the stock sheet is skipped; any other
            // method rethrows with a hint.
            if (!newNames && !inheritsName)
            {
                try
                {
                    await LoadIssueStockAsync(reads, master, pairs, cancellationToken);
                }
                catch (SapReadException fault) when (logistics == "NONE")
                {
                    stockNote = fault.Message;
                }
                catch (SapReadException fault)
                {
                    throw new SapReadException(StockUnreadable("Chưa gợi ý được lô / serial", fault, "Hoặc chọn \"Để trống, tôi tự điền\" để tải file không có gợi ý."));
                }
            }
        }

        // Documents grouped by DocNum, passed to DocumentKey to build each line's document key.
        var byNumber = documents.GroupBy(d => Int(d, "DocNum", 0)).ToDictionary(g => g.Key, g => g.ToList());
        // Merged, deduplicated and sorted ordinally so the marker's locked list has a stable
        // order.
        List<string> locked = [.. LockedFor(filter.SourceType, filter.TargetType).Concat(LotWorkbook.LockedFields).Distinct(StringComparer.Ordinal).OrderBy(f => f, StringComparer.Ordinal)];
        var document = new DocumentCopyWorkbook.MarkerInfo(
            filter.SourceType, filter.TargetType, LotWorkbook.FileKey(company),
            new() { Layout = "COPY", DocumentType = filter.TargetType, Environment = company.Environment, Host = company.HOST, Company = company.Name },
            DownloadedAt: loadedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            Locked: locked, NewDocument: ["DocDate", .. (from c in template.Columns select c.Path).Where(p => p != "DocDate" && _rules.NewDocument.ContainsKey(p) && !LotWorkbook.FixedFields.Contains(p))]);

        // True when any line has a positive unit factor other than 1, for example 12.
        bool foreign = lines.Any(x => Number(x.Line, "UnitsOfMeasurment") is > 0 and var u && !Same(u, 1));
        var info = new LotWorkbook.Info(document, logistics, lotColumns.Lot, lotColumns.Serial, foreign);

        var columns = LotTemplateColumns(template, document, template.Columns.Select(c => (Path: c.Path, Label: c.Label)));
        // Bins whose Inactive is "tYES" are excluded. The rest are sorted case-insensitively.
        var book = new LotWorkbook.Book { Info = info, Warehouses = master.Options(), Columns = columns, Labels = TemplateLabels(template), BinCodes = master.Bins.Values.Where(b => Str(b, "Inactive") != "tYES").Select(b => Str(b, "BinCode")).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList() };
        var spare = columns.Select(c => ToTemplateColumn(c, template)).ToList();
        var usage = new LotUsage();
        int objectType = DocumentCopyFlows.ObjectTypes[filter.SourceType];
        string? lastDocument = null;

        foreach ((JsonElement doc, JsonElement line) in lines)
        {
            string key = DocumentKey(doc, byNumber);
            int docEntry = Int(doc, "DocEntry", 0);
            string item = Text(line, "ItemCode"), warehouse = Text(line, "WarehouseCode");
            double open = OpenQuantity(line);
            // A missing or non-positive factor counts as 1.
            double factor = Number(line, "UnitsOfMeasurment") is > 0 and var f ? f : 1;
            // Line numbers are one-based for display, so VisualOrder 0 becomes 1.
            long lineNo = Int(line, "VisualOrder", Int(line, "LineNum", 0)) + 1;

            string manage = master.Inventory(item) ? master.Manage(item) : "Không";

            var fill = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["ObjType"] = objectType,
                ["DocEntry"] = docEntry,
                ["DocumentLines[0].LineNum"] = Int(line, "LineNum", 0),
                ["DocumentLines[0].LotDoc"] = key,
                ["DocumentLines[0].LotLine"] = lineNo,
                ["DocumentLines[0].LotPartner"] = $"{Text(doc, "CardCode")} – {Text(doc, "CardName")}",
                ["DocumentLines[0].ItemCode"] = item,
                ["DocumentLines[0].ItemDescription"] = Text(line, "ItemDescription"),
                ["DocumentLines[0].RemainingOpenQuantity"] = open,
                ["DocumentLines[0].WarehouseCode"] = master.WarehouseText(warehouse),
                ["DocumentLines[0].Quantity"] = open,
                ["Calc.Manage"] = manage,
                ["Calc.Factor"] = factor
            };
            if (inheritsName)
                fill["Calc.Inherited"] = manage == "Không" ? "Không cần" : Delivered(line, origin.GetValueOrDefault((docEntry, Int(line, "LineNum", 0))));

            // Only the first line of each document gets DocDate and header columns. Later lines
            // fill only "DocumentLines[0]." paths.
            bool newHeader = lastDocument != key;
            if (newHeader)
                fill["DocDate"] = loadedOn;
            lastDocument = key;
            foreach (DocumentTemplateColumn entry in spare)
            {
                if (!entry.Path.StartsWith("DocumentLines[0].", StringComparison.Ordinal) && !newHeader) continue;
                object? value = Prefill(entry, doc, line, template, filter.SourceType, data.SeriesNames, loadedAt);
                if (value is not null) fill[entry.Path] = value;
            }

            // Iterates a snapshot because the loop adds "Orig." keys to fill.
            foreach ((var p, object? original) in fill.ToList())
                if (original is not null && LotWorkbook.KeepsOriginal(p, document))
                    fill[$"Orig.{p}"] = original;

            // The signature covers every value in fill at this point, including the "Orig."
            // copies, so it is added last.
            fill["Key.Signature"] = DocumentCopyWorkbook.Sign(_signer, DocumentCopyWorkbook.Canonical(document, fill));
            book.Lines.Add(fill);

            // Inherited flows add only the line row, with no lot, serial or bin rows.
            if (inheritsName) continue;

            // Quantity in inventory units, for example 5 open times factor 12 gives 60.
            double take = Round(open * factor);
            bool binned = master.NeedsBins(item, warehouse);

            if (!master.Inventory(item) || take <= 0) continue;
            // Batch items get one row with the full quantity. Serials get one row per piece only
            // when take is whole, so 3 gives 3 rows and 2.5 gives none. Unmanaged items get a row
            // only in bin warehouses.
            if (newNames)
            {
                string? into = binned ? master.ReceivingDefaultBin(warehouse, item) : null;
                if (manage == "Lô")
                    book.Lots.Add(ReceivingRow([("Quantity", take), ("BinCode", into)], key, lineNo, into));
                else if (manage == "Serial" && Same(take, Math.Round(take)))
                    for (int piece = 0; piece < (int)Math.Round(take); piece++)
                        book.Serials.Add(ReceivingRow([("BinCode", into)], key, lineNo, into));
                else if (manage == "Không" && binned)
                    book.Bins.Add(ReceivingRow([("BinCode", into), ("Quantity", take)], key, lineNo, into));
                continue;
            }

            // With "NONE" the line row stays but no picks are suggested.
            if (logistics == "NONE") continue;
            foreach (Suggestion pick in SuggestIssue(master, logistics, item, warehouse, take, loadedOn, usage))
            {
                // Any manage value other than "Lô" or "Serial" becomes a bin row with a quantity.
                LotWorkbook.Row row = manage switch
                {
                    "Lô" => IssueRow([("BatchNumber", pick.Number), ("Quantity", pick.Quantity), ("BinCode", pick.Bin)], key, lineNo),
                    "Serial" => IssueRow([("SerialNumber", pick.Number), ("BinCode", pick.Bin)], key, lineNo),
                    _ => IssueRow([("BinCode", pick.Bin), ("Quantity", pick.Quantity)], key, lineNo)
                };
                row.Suggested = true;
                (manage == "Lô" ? book.Lots : manage == "Serial" ? book.Serials : book.Bins).Add(row);
            }
        }

        // The stock sheet is added only in the issue flow and only when the stock read succeeded.
        if (!newNames && !inheritsName && stockNote.Length == 0)
            book.Stock.AddRange(StockRows(master, pairs, loadedOn));
        // The name joins target and source types with the download time formatted as
        // yyyyMMdd_HHmm.
        return (LotWorkbook.Write(book), $"{filter.TargetType}_Tu_{filter.SourceType}_LoSerial_{loadedAt:yyyyMMdd_HHmm}.xlsx");
    }
}
