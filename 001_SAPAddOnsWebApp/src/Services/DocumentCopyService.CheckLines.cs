/*
 * Checks an uploaded Excel sheet of lines copied from SAP source documents before anything is sent
 * to SAP, and builds one target-document JSON payload for each source DocEntry. The whole file is
 * rejected up front if any row lacks DocEntry or LineNum. Rows are then grouped by DocEntry, and
 * the source documents, item batch/serial settings and existing drafts are read from SAP once for
 * the whole file. For each group the code verifies row signatures, flags edits to copy-only
 * columns, and skips documents that are missing, already handled or closed. It then assembles
 * header and line payloads linked to the source lines through BaseType, BaseEntry and BaseLine.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using SapExcel = DocumentFormat.OpenXml.Office2013.Excel;
using OpenXmlSpreadsheet = DocumentFormat.OpenXml.Spreadsheet;
using SAP_AddOns_WebApp.Models;
using static SAP_AddOns_WebApp.Services.DocumentWorkbook;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentCopyService
{
    /// <summary>
    /// Returns null only when the file as a whole is unusable, with response.Message explaining
    /// why. Otherwise it appends one entry to response.Documents and one to response.Rows for each
    /// DocEntry, in step, and returns every checked document together with the file-level warnings.
    /// A failed read of the source documents throws instead.
    /// </summary>
    internal async Task<CheckedLines?> CheckLinesAsync(
            DocumentCopyCheckResponse response,
            DocumentCopyWorkbook.MarkerInfo marker,
            DocumentCopyWorkbook.ReadResult read,
            DocumentCopyFilter flow,
            SavedDocumentTemplate template,
            bool lots,
            ISapReads reads,
            CancellationToken cancellationToken)
    {
        response.SourceSheets = new(1) { read.Sheet };
        // Keys are sheet field names, so a duplicate field throws here. The dictionary also tells
        // which "Orig." shadow columns exist when copiedFields is built.
        var labels = read.Sheet.Columns.ToDictionary(c => c.Field, c => c.Label, StringComparer.Ordinal);

        // Ghép chứng từ gốc rồi kiểm tra cả file một lần——dòng thiếu liên kết hoặc bị sửa
        // phải hiện ra trước khi gửi SAP, không để lộ sau khi đã tạo ở SAP.
        var unlinked = read.Rows
            .Where(r => Key(r.Values, "DocEntry") == null || Key(r.Values, "DocumentLines[0].LineNum") == null)
            .Select(r => r.Row)
            .ToList();
        // Only the first IssuesPerKind Excel row numbers are listed, followed by "…" when there
        // are more. The lots flag changes only the wording of the message.
        if (unlinked.Count > 0)
        {
            response.Message = lots
                ? $"Sheet Dòng hàng, dòng Excel {string.Join(", ", unlinked.Take(IssuesPerKind))}" +
                  $"{(unlinked.Count > IssuesPerKind ? "…" : "")} không phải dòng của chứng từ gốc " +
                  "(dòng chèn thêm hoặc chép từ file khác). Xóa các dòng này hoặc tải lại file ở bước 2."
                : $"Dòng Excel {string.Join(", ", unlinked.Take(IssuesPerKind))}" +
                  $"{(unlinked.Count > IssuesPerKind ? "…" : "")} không có liên kết tới chứng từ gốc " +
                  "(dòng chèn thêm, chép từ file khác hoặc xóa mất ObjType / DocEntry / LineNum). " +
                  "Xóa các dòng này hoặc tải lại file ở bước 2.";
            return null;
        }

        // The null-forgiving DocEntry is safe because every row without a DocEntry already
        // returned above. Groups keep the order in which each DocEntry first appears in the file.
        var groups = read.Rows
            .GroupBy(r => Key(r.Values, "DocEntry")!.Value)
            .Select(g => (DocEntry: g.Key, Rows: g.Select(r => new SourceRow(r.Row, r.Values)).ToList()))
            .ToList();
        // Every remaining row has a DocEntry, so this is reached only when the sheet has no rows
        // at all.
        if (groups.Count == 0)
        {
            response.Message =
                "File chưa có dòng nào. " +
                "Tải file ở bước 2, giữ các dòng cần lấy rồi nạp lại.";
            return null;
        }

        var warnings = new List<string>();
        var checkedDocuments = new List<CheckedDocument>();

        // --- Tra SAP một lần: chứng từ gốc cả file, mặt hàng quản lý theo lô / serial, chứng từ nháp ---
        var items = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        // Starts empty so that a failed draft lookup simply leaves no known drafts.
        Dictionary<int, List<string>> drafts = new();
        Dictionary<int, JsonElement> documents;
        try
        {
            // Unlike the item and draft lookups below, a failure here aborts the whole check,
            // because nothing can be validated without the source documents.
            documents = await SourceDocumentsAsync(reads, flow.SourceType, groups.Select(g => g.DocEntry).ToList(), SapDocumentFields.Full, template, cancellationToken);
        }
        catch (SapReadException exception)
        {
            throw new InvalidOperationException(exception.Message, exception);
        }

        // Batch/serial settings are fetched only on the non-lot screen and for flows that move
        // stock; otherwise items stays empty and the batch/serial block further down never fires.
        if (!lots && DocumentCopyFlows.MovesStock(flow.SourceType, flow.TargetType))
        {
            // Item codes come from the SAP source lines rather than from the file. They are
            // de-duplicated case-insensitively to match the comparer of the items dictionary.
            var codes = documents.Values
                .SelectMany(d => d.TryGetProperty("DocumentLines", out var ls) && ls.ValueKind == JsonValueKind.Array
                    ? ls.EnumerateArray() : Enumerable.Empty<JsonElement>())
                .Select(l => Text(l, "ItemCode"))
                .Where(c => c.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            try
            {
                // A later row with the same ItemCode overwrites an earlier one.
                foreach (var row in (await reads.ReadAsync("Items", SapReadArgs.List("items", codes),
                             cancellationToken)).Rows)
                    items[Str(row, "ItemCode")] = JsonSerializer.SerializeToElement(row);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The failure is only recorded as a file-level warning; cancellation is excluded
                // from the catch and still propagates.
                warnings.Add("Chưa kiểm tra được mặt hàng quản lý theo lô / serial: " +
                    $"{exception.Message} SAP vẫn kiểm tra khi tạo.");
            }
        }

        try
        {
            // Maps a source DocEntry to the drafts already created from it; each document shows
            // these, and they trigger the draft notice at the end of the loop.
            drafts = await FetchExistingCopiesAsync(documents, flow.SourceType, flow.TargetType, reads, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            warnings.Add("Chưa kiểm tra được chứng từ nháp đã có cho các chứng từ gốc: " + exception.Message);
        }

        var mapper = new DocumentValueMapper(template);
        var dataTypes = template.Columns.ToDictionary(c => c.Path, c => c.DataType, StringComparer.Ordinal);
        // A sheet field listed in neither editableFields nor copiedFields is neither checked nor
        // sent.
        var fields = read.Sheet.Columns.Select(c => c.Field).ToList();
        // Cột có trong mẫu chứng từ thì sửa được; cột còn lại lấy nguyên từ chứng từ nguồn.
        var editableFields = fields.Where(f => dataTypes.ContainsKey(f)).ToList();
        var copiedFields = fields.Where(f => !dataTypes.ContainsKey(f) && labels.ContainsKey("Orig." + f)).ToList();
        var kind = DocumentCopyFlows.ObjectTypes[flow.SourceType];
        var allowOverQuantity = Flow(flow.SourceType, flow.TargetType).AllowOverQuantity;

        static string Cell(SourceRow row, string field) => Str(row.Values, field);

        foreach (var (docEntry, group) in groups)
        {
            // Returns the first non-empty value of the field across the group's rows, in file
            // order, or "" when every row is blank.
            string FirstCell(string field) => group.Select(r => Cell(r, field)).FirstOrDefault(v => v.Length > 0) ?? "";

            var issues = new List<DocumentIssue>();
            // The invariant-culture DocEntry text serves both as the document key and as the
            // import row's ImportId, which ties the two together.
            var row = new DocumentCopyDocument { Key = docEntry.ToString(System.Globalization.CultureInfo.InvariantCulture) };
            // The import row is reported at the group's topmost Excel row.
            var importRow = new DocumentImportPayloadRow
            {
                RowNumber = group.Min(r => r.ExcelRow),
                ImportId = row.Key,
            };
            response.Documents.Add(row);
            response.Rows.Add(importRow);
            var checkedLines = new List<CheckedLine>();
            // The label falls back from DocNum to LotDoc and then to "DocEntry n". Later steps
            // split it. For "1050 · Primary", the missing-document path parses DocNum 1050 from
            // the text before the first space, and SeriesName becomes "Primary".
            var sourceLabel = FirstCell("DocNum") is { Length: > 0 } docNumText
                ? docNumText
                : FirstCell("DocumentLines[0].LotDoc") is { Length: > 0 } lotText
                    ? lotText
                    : $"DocEntry {docEntry}";

            // Verify row signatures (one canonical per row, marker from the file).
            foreach (var sr in group)
            {
                // The canonical text combines the file marker with the row's values, so editing a
                // link cell or a hidden cell breaks the signature. A row that fails the signature
                // check is not also checked for ObjType. Both checks only add issues; processing
                // continues.
                if (!DocumentCopyWorkbook.Verify(_signer, DocumentCopyWorkbook.Canonical(marker, sr.Values), Cell(sr, "Key.Signature")))
                    issues.Add(new DocumentIssue { Field = "Link", Message = $"Dòng Excel {sr.ExcelRow}: cột liên kết (ObjType / DocEntry / LineNum) hoặc dữ liệu ẩn của dòng đã bị sửa, không khớp chữ ký của file. Hoàn tác thay đổi hoặc tải lại file ở bước 2." });
                else if (Key(sr.Values, "ObjType") is not { } objType || objType != kind)
                    issues.Add(new DocumentIssue { Field = "Link", Message = $"Dòng Excel {sr.ExcelRow}: ObjType không phải {DocumentCopyWorkbook.Lower(flow.SourceType)}." });
            }

            foreach (var field in copiedFields)
            {
                var referenceValue = group
                    .Select(r => r.Values.GetValueOrDefault("Orig." + field))
                    .FirstOrDefault(v => v != null);
                foreach (var sr in group)
                {
                    var value = Cell(sr, field);
                    // A row compares against its own Orig. cell, or against "" for a line field
                    // with none. A header field without a per-row Orig. cell is instead compared
                    // with the group's first non-null Orig. value.
                    var hasOriginal = sr.Values.ContainsKey("Orig." + field) || DocumentCopyWorkbook.GroupOf(field) == "LINE";
                    var original = hasOriginal ? Display(sr.Values.GetValueOrDefault("Orig." + field)).Trim() : "";
                    if (value == original || !hasOriginal && value == Display(referenceValue).Trim())
                        continue;
                    issues.Add(new DocumentIssue { Field = field,
                        Message = $"Dòng Excel {sr.ExcelRow}, cột {labels.GetValueOrDefault(field, field)}: " +
                                  $"thông tin lấy từ chứng từ nguồn, không thể thay đổi khi tạo " +
                                  $"chứng từ dựa trên chứng từ này (giá trị gốc: {(original.Length > 0 ? original : Display(referenceValue))}). " +
                                  "Hoàn tác thay đổi rồi nạp lại." });
                }
            }

            // The "__" columns carry the outcome of an earlier import of this file. They are
            // copied onto the import row and also decide whether the document is skipped.
            var priorDocEntry = FirstCell("__DocEntry");
            var priorStatus = FirstCell("__Status");
            var priorDraft = FirstCell("__DraftEntry");
            importRow.PreviousDocEntry = priorDocEntry;
            importRow.PreviousDraftEntry = priorDraft;
            importRow.PreviousDocNum = FirstCell("__DocNum");
            importRow.PreviousMessage = FirstCell("__Message");

            // When the source document is gone, a label of "DocEntry 123" fails the integer parse
            // and gives DocNum 0. The checked document then carries an empty payload object.
            if (!documents.TryGetValue(docEntry, out var sourceDoc))
            {
                response.Documents[^1].DocNum = int.TryParse(sourceLabel.Split(' ')[0], out var numHeader) ? numHeader : 0;
                Skip(importRow, issues, priorDocEntry, priorDraft, priorStatus,
                    $"Không tìm thấy {DocumentCopyWorkbook.Lower(flow.SourceType)} {sourceLabel} trong SAP (có thể đã bị xóa hoặc hủy): bỏ qua.");
                Finish(importRow, issues);
                checkedDocuments.Add(new(docEntry, sourceLabel, importRow, response.Documents[^1], new JsonObject(), checkedLines, issues));
                continue;
            }

            response.Documents[^1].DocNum = Int(sourceDoc, "DocNum", 0);
            response.Documents[^1].DocDate = DateText(Text(sourceDoc, "DocDate"));
            response.Documents[^1].CardCode = Text(sourceDoc, "CardCode");
            response.Documents[^1].CardName = Text(sourceDoc, "CardName");
            response.Documents[^1].SeriesName = sourceLabel.Contains(" · ", StringComparison.Ordinal)
                ? sourceLabel[(sourceLabel.IndexOf(" · ", StringComparison.Ordinal) + 3)..] : "";
            // Defaults to an empty list, so the draft notice only appears when
            // FetchExistingCopiesAsync found drafts.
            response.Documents[^1].ExistingDrafts = drafts.GetValueOrDefault(docEntry) ?? new List<string>();

            var kindName = DocumentCopyWorkbook.Name(flow.SourceType);
            var label = kindName + " " + DocLabel(response.Documents[^1].DocNum, response.Documents[^1].SeriesName);
            // A non-empty result means an earlier import already handled this document. No payload
            // is built, but the lines are still filled in for display.
            var skip = DocumentWorkbook.PreviousSkip(priorDocEntry, priorDraft, priorStatus);
            if (skip is { Length: > 0 })
            {
                importRow.SkipStatus = skip;
                FillLines(row, group, sourceDoc, Cell);
                Finish(importRow, issues);
                checkedDocuments.Add(new(docEntry, sourceLabel, importRow, response.Documents[^1], new JsonObject(), checkedLines, issues));
                continue;
            }

            // A document counts as closed when its status is set to anything other than bost_Open,
            // or when it is cancelled. An empty status with Cancelled not tYES carries on. Skip
            // gets blank prior values because no earlier import is involved here.
            if (Text(sourceDoc, "DocumentStatus") is { Length: > 0 } documentStatus &&
                documentStatus != "bost_Open"
                || Text(sourceDoc, "Cancelled") == "tYES")
            {
                Skip(importRow, issues, "", "", "",
                    $"{label} đã đóng trong SAP sau khi tải file: bỏ qua.");
                FillLines(row, group, sourceDoc, Cell);
                Finish(importRow, issues);
                checkedDocuments.Add(new(docEntry, sourceLabel, importRow, response.Documents[^1], new JsonObject(), checkedLines, issues));
                continue;
            }

            // Warn if source doc changed in SAP after the file was generated (compare shared header fields).
            foreach (var field in copiedFields.Where(f => DocumentCopyWorkbook.GroupOf(f) == "HEADER" && f != "DocNum"))
            {
                // Compares the group's first non-null Orig. value with SAP, ignoring a blank on
                // either side. A difference is only a warning, since the new document follows SAP.
                var fileValue = Display(group.Select(r => r.Values.GetValueOrDefault("Orig." + field)).FirstOrDefault(v => v != null)).Trim();
                var sapValue = Text(sourceDoc, field);
                if (fileValue.Length == 0 || sapValue.Length == 0 || SameValue(fileValue, sapValue, field, template))
                    continue;
                issues.Add(new DocumentIssue
                {
                    Severity = "warning",
                    Field = field,
                    Message = $"{label}: {labels.GetValueOrDefault(field, field)} trong SAP đã đổi từ lúc tải file ({fileValue} → {sapValue}). Chứng từ mới theo giá trị trong SAP.",
                });
            }

            // Target header: CardCode plus the editable header fields of the file.
            var newHeader = new JsonObject { ["CardCode"] = Text(sourceDoc, "CardCode") };
            foreach (var field in editableFields.Where(f => DocumentCopyWorkbook.GroupOf(f) == "HEADER"))
            {
                // Giá trị phải giống trên các dòng cùng chứng từ.
                var present = group
                    .Select(r => new { Row = r, Value = r.Values.GetValueOrDefault(field) })
                    .Where(x => DocumentWorkbook.Display(x.Value).Trim().Length > 0)
                    .ToList();
                // Each non-empty value is compared with the first non-empty one, so blank later
                // rows are allowed. For example, rows 5 "A", 6 "" and 7 "B" report only row 7.
                foreach (var conflict in present.Skip(1).Where(x => DocumentWorkbook.Display(x.Value).Trim() != DocumentWorkbook.Display(present[0].Value).Trim()))
                    issues.Add(new DocumentIssue { Field = field, Message = $"Dòng Excel {conflict.Row.ExcelRow}: {labels.GetValueOrDefault(field, field)} ({DocumentWorkbook.Display(conflict.Value)}) khác dòng {present[0].Row.ExcelRow} ({DocumentWorkbook.Display(present[0].Value)}) của cùng {DocumentCopyWorkbook.Lower(flow.SourceType)} {sourceLabel}. Để trống các dòng sau hoặc điền giống hệt." });

                var referenceValue = group
                    .Select(r => r.Values.GetValueOrDefault("Orig." + field))
                    .FirstOrDefault(v => v != null);
                // The display header shows the file value when one exists, else the original
                // value.
                var chosen = present.Count > 0 ? present[0].Value : null;
                if (chosen != null)
                    row.NewHeader[field] = DocumentWorkbook.Display(chosen);
                else if (referenceValue != null)
                    row.NewHeader[field] = DocumentWorkbook.Display(referenceValue);

                if (ShouldSend(chosen, referenceValue, !marker.NewDocument.Contains(field, StringComparer.Ordinal)))
                {
                    // ConvertValue records its own issues. A null result leaves the field out of
                    // the payload.
                    var converted = ConvertValue(field, chosen!, dataTypes.GetValueOrDefault(field, ""), labels.GetValueOrDefault(field, field), null, mapper, issues);
                    if (converted is not null)
                        newHeader[field] = converted;
                }
            }

            var newLines = new JsonArray();

            // Falls back to an empty list when SAP returns no DocumentLines array, so every row
            // then takes the "line no longer in SAP" path.
            var newDocumentLines = sourceDoc.TryGetProperty("DocumentLines", out var sourceLines) && sourceLines.ValueKind == JsonValueKind.Array
                ? sourceLines.EnumerateArray().ToList() : new List<JsonElement>();
            // Maps a LineNum to the first Excel row that used it, to catch the same source line
            // appearing twice.
            var seenBaseLines = new Dictionary<int, int>();
            // Rows are walked in Excel order, so the upper row of a duplicate pair is kept and the
            // lower one is rejected.
            foreach (var sr in group.OrderBy(r => r.ExcelRow))
            {
                var baseLine = Key(sr.Values, "DocumentLines[0].LineNum")!.Value;
                // With no match, FirstOrDefault yields a default JsonElement whose ValueKind is
                // Undefined, hence the Object checks that follow. LineNo is 1-based: VisualOrder 0
                // becomes line #1, and LineNum + 1 is used when VisualOrder is absent.
                var sourceLine = newDocumentLines.FirstOrDefault(l => Int(l, "LineNum", -1) == baseLine);
                var visualOrder = sourceLine.ValueKind == JsonValueKind.Object
                    ? Int(sourceLine, "VisualOrder", baseLine) + 1 : baseLine + 1;
                // Item code and name fall back to the file cells when the line is gone from SAP,
                // while the file's warehouse cell wins over SAP. OpenAtDownload stays null when
                // the Orig. remaining-open cell is missing or not a number.
                var result = new DocumentCopyLine
                {
                    BaseLine = baseLine, LineNo = visualOrder, ExcelRow = sr.ExcelRow,
                    ItemCode = sourceLine.ValueKind == JsonValueKind.Object ? Text(sourceLine, "ItemCode") : Cell(sr, "DocumentLines[0].ItemCode"),
                    ItemName = sourceLine.ValueKind == JsonValueKind.Object ? Text(sourceLine, "ItemDescription") : Cell(sr, "DocumentLines[0].ItemDescription"),
                    Warehouse = (Cell(sr, "DocumentLines[0].WarehouseCode") is { Length: > 0 } fileWarehouse ? fileWarehouse : sourceLine.ValueKind == JsonValueKind.Object ? Text(sourceLine, "WarehouseCode") : ""),
                    OpenAtDownload = double.TryParse(Display(sr.Values.GetValueOrDefault("Orig.DocumentLines[0].RemainingOpenQuantity")), NumberStyles.Float, CultureInfo.InvariantCulture, out var openAtStart) ? openAtStart : null,
                };

                // Added before any check, so every row, including rejected ones, appears in the
                // document's line list.
                row.Lines.Add(result);
                var lineLabel = $"Dòng #{visualOrder} ({result.ItemCode})";
                if (seenBaseLines.TryGetValue(baseLine, out var firstSeenRow))
                {
                    result.Error = true;
                    issues.Add(new DocumentIssue { Field = "Quantity", Line = visualOrder, Message = $"{lineLabel} xuất hiện hai lần (dòng Excel {firstSeenRow} và {sr.ExcelRow}). Giữ một dòng và gộp số lượng vào dòng đó." });
                    continue;
                }
                seenBaseLines[baseLine] = sr.ExcelRow;

                if (sourceLine.ValueKind != JsonValueKind.Object)
                {
                    issues.Add(new DocumentIssue { Severity = "warning", Field = "Quantity", Line = visualOrder, Message = $"Dòng Excel {sr.ExcelRow}: dòng #{visualOrder} không còn trong {label} trên SAP: bỏ qua dòng này." });
                    continue;
                }
                // A line whose status is set to something other than open counts as having nothing
                // open.
                result.OpenNow = Text(sourceLine, "LineStatus") is "" or "bost_Open" ? OpenQuantity(sourceLine) : 0;
                var qtyStr = Cell(sr, "DocumentLines[0].Quantity");
                // A blank quantity skips the line silently, while text that does not parse or is
                // negative is an error. Zero is stored on the line and excluded from the payload
                // without any issue.
                if (qtyStr.Length == 0 || !double.TryParse(qtyStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var qty) || qty < 0)
                {
                    if (qtyStr.Length is not 0)
                    {
                        result.Error = true;
                        issues.Add(new DocumentIssue { Field = "Quantity", Line = visualOrder, Message = $"{lineLabel}: SL lần này '{qtyStr}' không hợp lệ. Nhập số từ 0 đến SL còn lại; không lấy dòng này thì nhập 0." });
                    }
                    continue;
                }
                result.Quantity = qty;
                if (qty == 0)
                    continue;
                if (result.OpenNow <= 0)
                {
                    issues.Add(new DocumentIssue { Severity = "warning", Field = "Quantity", Line = visualOrder, Message = $"{lineLabel} đã được xử lý hết trong SAP sau khi tải file: bỏ qua dòng này." });
                    // Reset to 0 so the displayed line shows nothing taken.
                    result.Quantity = 0;
                    continue;
                }
                // Explains a drop in the open quantity since download, with a 1e-9 tolerance. For
                // example, open 10 at download and 6 now gives the text "… đã có chứng từ khác
                // dùng 4".
                var moved = result.OpenAtDownload is { } atStart && Math.Abs(atStart - result.OpenNow.Value) > 1e-9 ? $" Lúc tải file còn {Format(atStart)}, nay còn {Format(result.OpenNow.Value)} vì đã có chứng từ khác dùng {Format(atStart - result.OpenNow.Value)}." : "";
                // The same tolerance lets float noise pass: open 5 and a quantity of 5.0000000001
                // is accepted. Flows that allow over-quantity get a warning and still build the
                // line; other flows mark an error and drop it.
                if (qty > result.OpenNow.Value + 1e-9)
                {
                    result.Error = !allowOverQuantity;
                    issues.Add(new DocumentIssue { Severity = allowOverQuantity ? "warning" : "error", Field = "Quantity", Line = visualOrder, Message = $"{lineLabel}: SL lần này {Format(qty)} vượt SL còn lại {Format(result.OpenNow.Value)}.{moved} {(allowOverQuantity ? "SAP cho phép vượt ở luồng này; kiểm tra lại số lượng." : "Sửa SL lần này rồi nạp lại.")}" });
                    if (!allowOverQuantity)
                        continue;
                }
                else if (moved.Length > 0 && priorDocEntry.Length == 0)
                {
                    // Given only when there is no earlier import result, because re-importing the
                    // same file could otherwise create the document twice.
                    issues.Add(new DocumentIssue { Severity = "warning", Field = "Quantity", Line = visualOrder, Message = $"{lineLabel}: lúc tải file còn {Format(result.OpenAtDownload!.Value)}, nay còn {Format(result.OpenNow.Value)} (đã có chứng từ khác dùng {Format(result.OpenAtDownload!.Value - result.OpenNow.Value)}). Nếu bạn đã import file này trước đó, dùng file kết quả để không tạo trùng." });
                }
                // Quản lý theo lô / serial: bắt buộc chọn số định danh ở SAP, nhập ở đây chưa đủ.
                if (!lots && items.TryGetValue(result.ItemCode, out var item) && Text(item, "InventoryItem") != "tNO"
                    && (Text(item, "ManageBatchNumbers") == "tYES" || Text(item, "ManageSerialNumbers") == "tYES"))
                {
                    // Items exempted by InventoryItem tNO never reach this check. When both flags
                    // are set, the wording uses serial. The line is marked as an error and left
                    // out of the payload.
                    var batchish = Text(item, "ManageSerialNumbers") == "tYES" ? "serial" : "lô";
                    var how = DocumentCopyFlows.EntersNewNumbers(flow.SourceType, flow.TargetType)
                        ? $"cần nhập số {batchish} khi nhận hàng"
                        : $"cần chọn {batchish}";
                    result.Error = true;
                    issues.Add(new DocumentIssue { Field = "Quantity", Line = visualOrder, Message = $"{lineLabel}: mặt hàng quản lý theo {batchish}, {how} nên chưa tạo được ở màn này. Nhập SL lần này = 0 cho dòng này.{(DocumentCopyFlows.IsLotFlow(flow.SourceType, flow.TargetType) ? " Tạo dòng này ở màn \"Import MKT Doc theo lô / serial\" (điền lô / serial trong file)." : "")}" });
                    continue;
                }

                // The BaseType, BaseEntry and BaseLine triple links the new line to the source
                // line, so only the quantity and the edited fields need to be sent.
                var newLine = new JsonObject
                {
                    ["BaseType"] = kind,
                    ["BaseEntry"] = Int(sourceDoc, "DocEntry", 0),
                    ["BaseLine"] = Int(sourceLine, "LineNum", 0),
                    ["Quantity"] = qty,
                };

                foreach (var field in editableFields.Where(f => DocumentCopyWorkbook.GroupOf(f) == "LINE"))
                {
                    var value = sr.Values.GetValueOrDefault(field);
                    if (!ShouldSend(value, sr.Values.GetValueOrDefault("Orig." + field), !marker.NewDocument.Contains(field, StringComparer.Ordinal)))
                        continue;
                    var converted = ConvertValue(field, value!, dataTypes.GetValueOrDefault(field, ""), labels.GetValueOrDefault(field, field), visualOrder, mapper, issues);
                    if (converted is not null)
                        newLine[field["DocumentLines[0].".Length..]] = converted;
                }
                newLines.Add(newLine);

                var warehouseValue = newLine["WarehouseCode"] as JsonValue;
                // Uses the payload warehouse only when an edited non-empty string was sent;
                // otherwise it uses the source line's warehouse.
                var warehouse = warehouseValue != null && warehouseValue.TryGetValue<string>(out var warehouseText) && warehouseText.Length > 0
                    ? warehouseText : Text(sourceLine, "WarehouseCode");
                var uomRate = Number(sourceLine, "UnitsOfMeasurment");
                // The scale falls back to 1 when UnitsOfMeasurment is missing, zero or negative.
                var uomScale = uomRate is > 0 ? uomRate.Value : 1.0;
                checkedLines.Add(new(sr.ExcelRow, visualOrder, baseLine, result.ItemCode, warehouse, qty, uomScale, newLine, result));
            }

            newHeader["DocumentLines"] = newLines;
            // The payload is serialized even when it has no lines or the document has errors.
            importRow.Payload = newHeader.ToJsonString(PayloadOptions);
            if (newLines.Count == 0)
            {
                // SKIPPED_EMPTY is set only when no errors were found, so a document whose lines
                // all failed keeps its errors rather than being marked as skipped.
                if (!issues.Any(i => i.Severity == "error"))
                {
                    importRow.SkipStatus = "SKIPPED_EMPTY";
                    issues.Add(new DocumentIssue { Severity = "info", Message = $"Không lấy dòng nào của {label} (SL lần này trống hoặc bằng 0): bỏ qua." });
                }
            }
            // The draft notice is given only to documents that will actually be sent.
            if (row.ExistingDrafts.Count > 0 && importRow.SkipStatus.Length == 0)
                issues.Add(new DocumentIssue
                {
                    Severity = "info",
                    Field = "Draft",
                    Message = $"{label} đã có chứng từ nháp số {string.Join(", ", row.ExistingDrafts)} cho các dòng này. " +
                              "Nếu tạo nháp, kiểm tra nháp cũ trong SAP (mục Drafts) trước để không thành hai bản.",
                });
            Finish(importRow, issues);
            checkedDocuments.Add(new(docEntry, sourceLabel, importRow, response.Documents[^1], newHeader, checkedLines, issues));
        }

        // Warnings hold file-level lookup failures; issues specific to each document stay on its
        // CheckedDocument.
        return new(checkedDocuments, warnings);
    }
}
