/*
 * Builds one SAP creation payload per import id from a line sheet that has no source documents,
 * checks each line locally, then sends every payload to the import validator in one call and
 * merges its findings back onto the Excel rows. Data flows from the sheet rows, through item and
 * unit reads cached in the shared LotStock, into per-document header and line JSON, and ends as
 * CheckedDocument records. The NoSourceKeys object is filled along the way with each row's lot
 * key, its raw key values, the documents by import id and, last, the owners of each key.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

// Reads the line sheet when no source documents are given. Rows that share an import id become one
// document. Each line is checked, and the payload that would create the document is recorded and
// validated against SAP.
public sealed partial class DocumentCopyService
{
    /// <summary>
    /// Returns (null, keys) with response.Message set when the sheet cannot be used; otherwise the
    /// checked documents with SAP warnings, plus the keys that tie later lot, serial and bin rows
    /// to these lines.
    /// </summary>
    private async Task<(CheckedLines?, NoSourceKeys)> NoSourceLinesAsync(
        DocumentCopyCheckResponse response, LotWorkbook.Book book, DocumentCopyFilter flow,
        SavedDocumentTemplate template, LotStock stock, ISapReads reads, CancellationToken cancellationToken)
    {
        var keys = new NoSourceKeys();
        var read = book.LineData;
        response.SourceSheets = [read.Sheet];
        var labels = read.Sheet.Columns.ToDictionary(c => c.Field, c => c.Label, StringComparer.Ordinal);
        // Several template columns can share a path; the first column's data type is used for that
        // path.
        var dataTypes = template.Columns.GroupBy(c => c.Path)
            .ToDictionary(g => g.Key, g => g.First().DataType, StringComparer.Ordinal);
        var mapper = new DocumentValueMapper(template);
        // A row counts only if some non-system field has a non-empty cell, so rows holding only
        // system values such as previous results are dropped.
        var withData = read.Rows.Select(r => (Number: r.Row, Fields: r.Values)).Where(r => r.Fields.Keys.Any(k => !DocumentWorkbook.IsSystemField(k) && Cell(r.Fields, k).Length > 0)).ToList();
        // Rows without an import id are checked before the empty-sheet case; the message lists at
        // most IssuesPerKind row numbers and adds an ellipsis when there are more.
        var stray = withData.Where(r => Cell(r.Fields, "ImportId").Length == 0).Select(r => r.Number).ToList();
        if (stray.Count > 0)
        {
            response.Message = $"""
                Sheet Dòng hàng, dòng Excel {string.Join(", ", stray.Take(IssuesPerKind))}{(stray.Count > IssuesPerKind ? "…" : "")} chưa có Số thứ tự chứng từ. Điền số chứng từ cho các dòng này (các dòng cùng số là một chứng từ) rồi nạp lại.
                """;
            return (null, keys);
        }
        if (withData.Count == 0)
        {
            response.Message = "Sheet Dòng hàng chưa có dòng nào. Điền các dòng hàng rồi nạp lại.";
            return (null, keys);
        }
        // Item codes are deduplicated ignoring case and read in one call; each result is stored in
        // stock.Items under the ItemCode that SAP returns.
        var itemCodes = withData.Select(r => Cell(r.Fields, "DocumentLines[0].ItemCode")).Where(i => i.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (itemCodes.Count > 0)
        {
            var rows = await ReadRowsAsync(reads, stock, "Items", SapReadArgs.List("items", itemCodes), cancellationToken);
            foreach (var item in rows) stock.Items[Str(item, "ItemCode")] = item;
        }
        var uomCodes = withData.Select(r => Cell(r.Fields, "DocumentLines[0].UoMCode")).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Units are read for every item now held in stock, not only the items on this sheet.
        var units = await ReadUnitsAsync(reads, stock, stock.Items.Values, uomCodes, cancellationToken);
        var warnings = new List<string>();
        var documents = new List<CheckedDocument>();
        // Import ids are grouped with ordinal comparison, so "A1" and "a1" become two documents.
        foreach (var group in withData.GroupBy(r => Cell(r.Fields, "ImportId"), StringComparer.Ordinal))
        {
            var rows = group.ToList();
            var issues = new List<DocumentIssue>();
            var payloadRow = new DocumentImportPayloadRow { RowNumber = rows[0].Number, ImportId = group.Key };
            // PreviousValue receives rows by reference and may replace the list, so these calls
            // run before the header and lines are built from it.
            payloadRow.PreviousDocEntry = PreviousValue("__DocEntry", ref rows);
            payloadRow.PreviousDocNum = PreviousValue("__DocNum", ref rows);
            payloadRow.PreviousMessage = PreviousValue("__Message", ref rows);
            payloadRow.PreviousDraftEntry = PreviousValue("__DraftEntry", ref rows);
            payloadRow.SkipStatus = DocumentWorkbook.PreviousSkip(payloadRow.PreviousDocEntry, payloadRow.PreviousDraftEntry, PreviousValue("__Status", ref rows));
            var header = new JsonObject();
            var display = new DocumentCopyDocument { Key = group.Key };
            // Header columns, in the sheet's own order, each taken from the first row of the group that fills it.
            foreach (var field in read.Sheet.Columns.Select(c => c.Field)
                         .Where(f => !f.StartsWith("DocumentLines[0].", StringComparison.Ordinal)
                                     && !f.StartsWith("Lot.", StringComparison.Ordinal)
                                     && !f.StartsWith("Calc.", StringComparison.Ordinal)
                                     && !DocumentWorkbook.IsSystemField(f) && f != "ImportId"))
            {
                // The first filled row's value wins; each later row with a different value adds
                // one issue. If rows 5 and 7 give CardCode C1 and C2, C1 is used and row 7 is
                // reported.
                var filled = rows.Where(r => Cell(r.Fields, field).Length > 0).ToList();
                if (filled.Count == 0) continue;
                foreach (var row in filled.Skip(1).Where(r => !Cell(r.Fields, field).Equals(Cell(filled[0].Fields, field), StringComparison.Ordinal)))
                    issues.Add(new DocumentIssue { Field = field, Message = $"Dòng Excel {row.Number}: {Label(field)} ({Cell(row.Fields, field)}) khác dòng {filled[0].Number} ({Cell(filled[0].Fields, field)}) của cùng chứng từ {group.Key}. Để trống các dòng sau hoặc điền giống hệt." });
                var value = filled[0].Fields[field];
                display.NewHeader[field] = DocumentWorkbook.Display(value);
                var node = ConvertValue(field, value, DataType(field), Label(field), null, mapper, issues);
                if (node != null)
                {
                    if (field == "CardCode" && node is JsonValue text && text.TryGetValue<string>(out var literal))
                    {
                        // A picked value like "Name – C001" keeps only the text after the last " –
                        // ", giving "C001"; a separator at position 0 leaves the value unchanged.
                        var cut = literal.LastIndexOf(" – ", StringComparison.Ordinal);
                        if (cut > 0) node = literal[(cut + " – ".Length)..].Trim();
                    }
                    header[field] = node;
                }
            }
            // These display fields are filled only when the converted node is a string; otherwise
            // they stay empty.
            display.CardCode = header["CardCode"] is JsonValue code && code.TryGetValue<string>(out var cardCode) ? cardCode : "";
            display.DocDate = header["DocDate"] is JsonValue date && date.TryGetValue<string>(out var docDate) ? docDate : "";
            var lines = new JsonArray();
            var containers = new List<CheckedLine>();
            var lineNo = 0;
            foreach (var row in rows)
            {
                var itemCode = Cell(row.Fields, "DocumentLines[0].ItemCode");
                var directCode = Cell(row.Fields, "DocumentLines[0].WarehouseCode");
                var directValue = Cell(row.Fields, "DocumentLines[0].Quantity");
                var lineFields = row.Fields.Keys
                    .Where(k => k.StartsWith("DocumentLines[0].", StringComparison.Ordinal) && Cell(row.Fields, k).Length > 0).ToList();
                // Rows that fill only header columns add no line to the document.
                if (lineFields.Count == 0) continue;
                lineNo++;
                var prefix = $"Dòng Excel {row.Number}{(itemCode.Length > 0 ? $" ({itemCode})" : "")}";
                // An unknown warehouse resolves to an empty string; the typed code is then used
                // for display and for the lot key, while KeyValues always keeps the typed code.
                var warehouse = stock.WarehouseCodeOf(directCode);
                var distinct = Cell(row.Fields, "Lot.Distinct");
                var view = new DocumentCopyLine { LineNo = row.Number, ExcelRow = row.Number, ItemCode = itemCode, ItemName = stock.ItemName(itemCode), Warehouse = warehouse.Length > 0 ? warehouse : directCode };
                display.Lines.Add(view);
                var noSourceKey = LotWorkbook.NoSourceKey(group.Key, itemCode, warehouse.Length > 0 ? warehouse : directCode, distinct);
                keys.KeyOfRow[row.Number] = noSourceKey;
                keys.KeyValues[row.Number] = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["Lot.Doc"] = group.Key, ["Lot.Item"] = itemCode, ["Lot.Whs"] = directCode,
                    ["Lot.Distinct"] = distinct.Length > 0 ? distinct : null,
                };
                // Marks where this row's issues start, so the checks below look only at issues
                // added for this row.
                var before = issues.Count;
                if (itemCode.Length == 0) issues.Add(new DocumentIssue { Field = "ItemCode", Line = row.Number, Message = $"{prefix}: chưa có mã hàng." });
                if (directCode.Length == 0) issues.Add(new DocumentIssue { Field = "WarehouseCode", Line = row.Number, Message = $"{prefix}: chưa chọn kho. Chọn kho trong danh sách." });
                else if (warehouse.Length == 0) issues.Add(new DocumentIssue { Field = "WarehouseCode", Line = row.Number, Message = $"{prefix}: kho '{directCode}' không có trong công ty. Chọn kho trong danh sách." });
                var intended = 0d;
                // NumberStyles.Float with the invariant culture accepts "1.5" but rejects "1,5";
                // zero and negative amounts are also rejected, leaving Quantity unset on the view.
                if (directValue.Length == 0 || !double.TryParse(directValue, NumberStyles.Float, CultureInfo.InvariantCulture, out intended) || intended <= 0)
                    issues.Add(new DocumentIssue { Field = "Quantity", Line = row.Number, Message = $"{prefix}: SL '{directValue}' không hợp lệ. Nhập số lớn hơn 0." });
                else view.Quantity = intended;
                var line = new JsonObject();
                foreach (var field in lineFields)
                {
                    // Warehouse and quantity go into the line only when they resolved or parsed;
                    // every other line field is converted and written without its
                    // "DocumentLines[0]." prefix, so "DocumentLines[0].UoMCode" becomes "UoMCode".
                    if (field == "DocumentLines[0].WarehouseCode")
                    {
                        if (warehouse.Length > 0) line["WarehouseCode"] = warehouse;
                    }
                    else if (field == "DocumentLines[0].Quantity")
                    {
                        if (view.Quantity is { } systemSl) line["Quantity"] = systemSl;
                    }
                    else
                    {
                        var node = ConvertValue(field, row.Fields[field], DataType(field), Label(field), row.Number, mapper, issues);
                        if (node != null) line[field["DocumentLines[0].".Length..]] = node;
                    }
                }
                // Issues raised by ConvertValue without a line number are given this row's number.
                foreach (var issue in issues.Skip(before).Where(i => i.Line is null)) issue.Line = row.Number;
                if (issues.Skip(before).Any(i => i.Severity == "error"))
                {
                    view.Error = true;
                    // A failing line is still added to the payload, which keeps payload lines and
                    // display lines at the same positions; the validator's line indexes rely on
                    // that alignment. It gets no container, though.
                    lines.Add(line);
                    continue;
                }
                lines.Add(line);
                // Without a cached item the conversion stays 1; when UnitsPer finds no factor, the
                // line is marked failing and gets no container.
                var conversion = 1d;
                if (stock.Items.TryGetValue(itemCode, out var item))
                {
                    if (UnitsPer(item, flow.TargetType, line, units, out var perName) is { } per) conversion = per;
                    else
                    {
                        issues.Add(new DocumentIssue { Field = "UoMEntry", Line = row.Number, Message = $"{prefix}: lô / serial / vị trí ghi theo đơn vị tính trong kho, nhưng ứng dụng không quy đổi được SL của dòng: {perName}. Chọn đơn vị tính có trong nhóm đơn vị tính của mặt hàng, hoặc kiểm tra nhóm đó trong SAP." });
                        view.Error = true;
                        continue;
                    }
                }
                containers.Add(new CheckedLine(row.Number, row.Number, -1, itemCode, warehouse, intended, conversion, line, view));
            }
            header["DocumentLines"] = lines;
            // Serialized once all lines are in, so the payload holds failing lines and also lines
            // flagged later as duplicates.
            payloadRow.Payload = header.ToJsonString(PayloadOptions);
            // The document number counts from 1 in sheet group order.
            var checkedDocument = new CheckedDocument(documents.Count + 1, group.Key, payloadRow, display, header, containers, issues);
            documents.Add(checkedDocument);
            response.Documents.Add(display);
            response.Rows.Add(payloadRow);
            keys.Documents.TryAdd(group.Key, checkedDocument);
            // Lines of one document that share a lot key are all marked failing, reported once at
            // the first row, and removed from the containers so that no lot rows can attach to
            // them.
            foreach (var same in display.Lines.GroupBy(NoSourceLineKey).Where(g => g.Count() > 1))
            {
                var referenced = string.Join(", ", same.Select(l => l.ExcelRow));
                foreach (var line in same) line.Error = true;
                issues.Add(new DocumentIssue { Field = "Lot.Distinct", Line = same.First().ExcelRow, Message = $"Dòng Excel {referenced}: cùng chứng từ {group.Key}, mặt hàng {same.First().ItemCode}, kho {same.First().Warehouse}. Điền cột Phân biệt dòng (ví dụ 1, 2 hoặc KM) cho các dòng này, và ghi giống ở các dòng lô / serial / vị trí của chúng." });
                containers.RemoveAll(l => same.Any(v => v.ExcelRow == l.ExcelRow));
            }
        }
        // All documents are validated in one request, and the result rows are matched to documents
        // by position.
        var checkedDocuments = await _imports.ValidateAsync(new DocumentImportValidateRequest
        {
            DocumentType = flow.TargetType, Target = flow.Target,
            Rows = documents.Select(d => d.Row).ToList(),
        }, cancellationToken);
        if (checkedDocuments.SapWarning.Length > 0) warnings.Add(checkedDocuments.SapWarning);
        var cardNames = checkedDocuments.Lookups.GetValueOrDefault("CardCode");
        for (var i = 0; i < documents.Count; i++)
        {
            var document = documents[i];
            // The validator's CardCode lookup supplies the display name when it knows the code.
            if (cardNames != null && cardNames.TryGetValue(document.Display.CardCode, out var name)) document.Display.CardName = name;
            var view = document.Display.Lines;
            foreach (var check in checkedDocuments.Rows[i].Issues.Where(x => x.Source == "check"))
            {
                // A check's line is its position among the document's lines, which differs from
                // the sheet's row number; it is put back to the Excel row as the rest of the
                // workbook reports it.
                if (check.Line is { } lineIndex && lineIndex >= 1 && lineIndex <= view.Count)
                {
                    var failing = view[lineIndex - 1];
                    // A check on a line that already failed locally is dropped, not added to the
                    // document's issues.
                    if (failing.Error) continue;
                    check.Line = failing.ExcelRow;
                    // The check words its lines "Dòng hàng N:"; the message names the Excel row instead.
                    check.Message = check.Message.Replace($"Dòng hàng {lineIndex}:", $"Dòng Excel {failing.ExcelRow} ({failing.ItemCode}):", StringComparison.Ordinal);
                    // An error from the validator removes the line's container, so no lot rows
                    // attach to it; warnings keep it.
                    if (check.Severity == "error")
                    {
                        failing.Error = true;
                        document.Lines.RemoveAll(l => l.ExcelRow == failing.ExcelRow);
                    }
                }
                // Checks with no line number, or with an index outside the document's lines, are
                // added unchanged.
                document.Issues.Add(check);
            }
            Finish(document.Row, document.Issues);
            foreach (var line in document.Display.Lines)
            {
                var key = keys.KeyOfRow[line.ExcelRow];
                // Each lot key collects its owners: the document, the line's container (null when
                // the line failed) and the Excel row as invariant text.
                if (!keys.Owners.TryGetValue(key, out var owners)) keys.Owners[key] = owners = [];
                owners.Add((document, document.Lines.FirstOrDefault(l => l.ExcelRow == line.ExcelRow), line.ExcelRow.ToString(CultureInfo.InvariantCulture)));
            }
        }
        return (new CheckedLines(documents, warnings), keys);

        // Falls back to the field name when the sheet has no label for it.
        string Label(string field) => labels.GetValueOrDefault(field, field);

        // Returns null when no template column has this path.
        string? DataType(string field) => dataTypes.GetValueOrDefault(field);

        // Lines are grouped by the lot key already recorded for their Excel row, so this lookup
        // needs KeyOfRow to be filled first.
        string NoSourceLineKey(DocumentCopyLine line) => keys.KeyOfRow[line.ExcelRow];
    }
}
