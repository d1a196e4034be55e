/*
 * Builds the downloadable Excel result of an import job and supplies helpers for tax groups and
 * amount rounding. CreateResultWorkbook snapshots the job's request and results under the job
 * lock. It then hands off to a workbook writer carried on the request, or to the copy-based
 * writer, or lays out the rows itself. In that last case it writes one sheet, or Header and Lines
 * sheets from Normalize, with each visible row extended by status, message and document numbers. A
 * summary sheet, a reimport guide, a marker and an arrangement step follow, and the workbook is
 * returned as bytes with a generated file name.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentImportService
{
    public (byte[] Bytes, string FileName) CreateResultWorkbook(string jobId, bool failedOnly)
    {
        // A missing job id ends the call with KeyNotFoundException; the message tells the user to
        // use a result file downloaded earlier.
        if (!_jobs.TryGetValue(jobId, out var job)) throw new KeyNotFoundException("Không tìm thấy lần import này. Có thể ứng dụng đã khởi động lại; dùng file kết quả đã tải trước đó.");
        DocumentImportExecuteRequest request; Dictionary<string, DocumentImportResultRow> results;
        // Request and results are read under job.Gate, and the results are copied into a new
        // dictionary, so the rest of the method works on that copy rather than the job's live
        // list.
        lock (job.Gate)
        {
            request = job.Request;
            // Results are keyed by ImportId with ordinal comparison, and for a duplicated id the
            // first entry wins: FAILED followed by CREATED for id "7" gives FAILED. Ids "a" and
            // "A" stay separate.
            results = job.Results.GroupBy(r => r.ImportId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => new DocumentImportResultRow { ImportId = g.Key, Status = g.First().Status, DocEntry = g.First().DocEntry, DocNum = g.First().DocNum, DraftEntry = g.First().DraftEntry, Error = g.First().Error, Detail = g.First().Detail }, StringComparer.Ordinal);
        }
        // A writer supplied on the request takes over completely and gets a callback so it can
        // still add the standard summary sheet.
        if (request.ResultWorkbook != null) return request.ResultWorkbook(results, failedOnly, book => WriteSummary(book, job, request, results, failedOnly));
        if (request.CopyFrom != null) return CreateCopyResultWorkbook(job, request, results, failedOnly, r => r.Status);
        // The template key is a JSON array of environment, host, company name and document type,
        // upper-cased with nulls turned into empty strings. The same key is written into the
        // marker later.
        var key = JsonSerializer.Serialize(new[] { request.Target?.Environment, request.Target?.HOST, request.Target?.Name, request.DocumentType }.Select(x => (x ?? "").ToUpperInvariant()));
        var savedText = _configurations.ReadDocumentTemplate(key);
        // With no saved template, saved stays null and every copied column gets an empty data
        // type.
        var saved = savedText == null ? null : JsonSerializer.Deserialize<SavedDocumentTemplate>(savedText);
        using var book = new XLWorkbook();
        var journal = MarketingDocumentTypes.IsJournal(request.DocumentType);
        var systemColumns = DocumentWorkbook.SystemColumns.Select(s => new DocumentWorkbook.SheetColumn(s.Field, s.Caption, "SYSTEM")).ToList();
        // The layout follows only the number of sheets Normalize returns: one gives SINGLE,
        // anything else HEADER_LINES.
        var sheets = Normalize(request); var layout = sheets.Count == 1 ? "SINGLE" : "HEADER_LINES";
        IXLWorksheet main;
        if (layout == "SINGLE")
        {
            var sheet = sheets[0];
            var orderedRows = sheet.Rows.Where(IsVisibleRow).ToList();
            var orderedColumns = sheet.Columns.Select(CopyColumn).ToList();
            // For journals a balance column goes after the data columns and before the result
            // columns, but only when JournalBalanceColumn returns one.
            if (journal) { var balance = DocumentWorkbook.JournalBalanceColumn(orderedColumns); if (balance != null) orderedColumns.Add(balance); }
            orderedColumns.AddRange(systemColumns);
            main = DocumentWorkbook.WriteSheet(book, "Dữ liệu", orderedColumns, true, orderedRows.Select(SheetValues).ToList(), orderedRows.Select(RowStatus).ToList(), true, DocumentWorkbook.BandTitles(request.DocumentType));
            // The extent passed is the written row count plus 200, so 50 rows give 250.
            if (journal) DocumentWorkbook.WriteJournalBalance(main, orderedColumns, orderedRows.Count + 200);
        }
        else
        {
            var headerSheet = sheets[0]; var lineSheet = sheets[1];
            var headerRows = headerSheet.Rows.Where(IsVisibleRow).ToList(); var lines = lineSheet.Rows.Where(IsVisibleRow).ToList();
            main = DocumentWorkbook.WriteSheet(book, "Header", headerSheet.Columns.Select(CopyColumn).Concat(systemColumns).ToList(), false, headerRows.Select(SheetValues).ToList(), headerRows.Select(RowStatus).ToList(), true, null);
            // The Lines sheet carries only the first system column, while the Header sheet carries
            // all of them, so results appear once per document.
            DocumentWorkbook.WriteSheet(book, "Lines", lineSheet.Columns.Select(CopyColumn).Concat([systemColumns[0]]).ToList(), false, lines.Select(SheetValues).ToList(), lines.Select(RowStatus).ToList(), true, null);
        }
        // Summary and guide sheets are added after the data sheets.
        WriteSummary(book, job, request, results, failedOnly);
        WriteReimportGuide(book, layout, request.AsDraft);

        // A row is written when its document has a result; with failedOnly, only documents that
        // failed or were never sent.
        bool IsVisibleRow(Dictionary<string, object?> row) =>
            results.TryGetValue(ImportIdText(row), out var result) && (!failedOnly || result.Status is "FAILED" or "NOT_SENT");

        // The data type comes from the saved template so dates and numbers keep their format; a
        // line column is matched with or without the "DocumentLines[0]." prefix.
        DocumentWorkbook.SheetColumn CopyColumn(DocumentGridColumn column) => new(column.Field, column.Label, column.Group,
            saved?.Columns.FirstOrDefault(c => c.Path == column.Field || c.Path == "DocumentLines[0]." + column.Field)?.DataType ?? "");

        // Rows skipped as already created keep the draft flag of the uploaded file; all other rows
        // follow the current AsDraft choice.
        string Status(DocumentImportResultRow result) =>
            DocumentWorkbook.StatusText(result.Status, result.Status == "SKIPPED_CREATED" ? request.File?.IsDraft ?? false : request.AsDraft);

        // Builds a copy of the row with the same key comparer and sets the result fields on top.
        // The indexer lookup cannot miss here because only rows that passed IsVisibleRow, which
        // requires a result, are passed in.
        IReadOnlyDictionary<string, object?> SheetValues(Dictionary<string, object?> row)
        {
            var result = results[ImportIdText(row)];
            return new Dictionary<string, object?>(row, row.Comparer)
            {
                [DocumentWorkbook.StatusField] = Status(result), [DocumentWorkbook.MessageField] = result.Error,
                [DocumentWorkbook.DocNumField] = result.DocNum, [DocumentWorkbook.DocEntryField] = result.DocEntry,
                [DocumentWorkbook.DraftEntryField] = result.DraftEntry, [DocumentWorkbook.DetailField] = result.Detail,
            };
        }

        string RowStatus(Dictionary<string, object?> row) => Status(results[ImportIdText(row)]);
        // Runs after the local functions are declared; it records layout, document type, template
        // key, the job's environment, host and company, and the draft flag.
        DocumentWorkbook.WriteMarker(book, layout, request.DocumentType, key, job.Environment, job.Host, job.Company, true, request.AsDraft);
        DocumentWorkbook.Arrange(book, main);
        using var stream = new MemoryStream(); book.SaveAs(stream);
        // The name is the document type, then ChungTuLoi for failed-only or KetQua for all, then
        // the local time as yyyyMMdd_HHmm.
        return (stream.ToArray(), $"{request.DocumentType}_{(failedOnly ? "ChungTuLoi" : "KetQua")}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx");
    }

    /// <summary>
    /// Returns the uploaded sheets unchanged when their count matches the declared layout.
    /// Otherwise it rebuilds a Header sheet and a Lines sheet from each row's JSON payload, and
    /// both are tagged with the row's ImportId.
    /// </summary>
    private static List<DocumentGridSheet> Normalize(DocumentImportExecuteRequest request)
    {
        var sheets = request.SourceSheets ?? [];
        if (request.Layout == "SINGLE" && sheets.Count == 1) return sheets;
        if (request.Layout == "HEADER_LINES" && sheets.Count == 2) return sheets;
        var header = new DocumentGridSheet { Name = "Header" };
        var lines = new DocumentGridSheet { Name = "Lines" };
        foreach (var row in request.Rows)
        {
            // Row keys compare case-insensitively, so "cardcode" and "CardCode" from a payload
            // land in one cell.
            var h = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["ImportId"] = row.ImportId };
            try
            {
                // If the payload is not valid JSON, the JsonException is swallowed and the header
                // row keeps only its ImportId.
                using var doc = JsonDocument.Parse(row.Payload);
                // Values are cloned because the JsonDocument is disposed at the end of this block.
                foreach (var p in doc.RootElement.EnumerateObject()) if (p.Name != "DocumentLines") h[p.Name] = p.Value.Clone();
                if (doc.RootElement.TryGetProperty("DocumentLines", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var item in arr.EnumerateArray())
                    {
                        var r = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["ImportId"] = row.ImportId };
                        foreach (var p in item.EnumerateObject()) r[p.Name] = p.Value.Clone();
                        lines.Rows.Add(r);
                    }
            }
            catch (JsonException) { }
            // Every request row yields exactly one header row, even when its payload failed to
            // parse.
            header.Rows.Add(h);
        }
        var list = new[] { (header, false), (lines, true) };
        foreach (var item in list)
        {
            // Columns are the distinct keys in order of first appearance across rows. ImportId
            // gets a fixed caption, and the group is chosen with the flag telling whether the
            // sheet holds lines.
            item.Item1.Columns = item.Item1.Rows.SelectMany(r => r.Keys).Distinct(StringComparer.OrdinalIgnoreCase).Select(f => new DocumentGridColumn { Field = f, Label = f == "ImportId" ? "Số thứ tự chứng từ" : f, Group = DocumentWorkbook.GroupOf(f, item.Item2) }).ToList();
        }
        // The rebuilt form always has two sheets, so it always leads to HEADER_LINES, even when no
        // payload had DocumentLines.
        return [header, lines];
    }

    /// <summary>
    /// Writes one label/value pair per row, labels in column A and values in column B. Counts come
    /// from the ImportId-deduplicated results, not from the raw job list.
    /// </summary>
    private static void WriteSummary(XLWorkbook book, ImportJob job, DocumentImportExecuteRequest request, Dictionary<string, DocumentImportResultRow> results, bool failedOnly)
    {
        var ws = book.Worksheets.Add("Tổng hợp");
        // Counts every result whose status is any of the given values, so the pending and unknown
        // rows each combine two statuses.
        int Count(params string[] statuses) => results.Values.Count(r => statuses.Contains(r.Status));
        var summaryRows = new (string Label, string Value)[]
        {
            ("Nội dung", failedOnly ? "Chỉ các chứng từ lỗi hoặc chưa import" : "Toàn bộ kết quả"),
            ("Công ty", $"{job.Company} · {job.Environment} · {job.Host}"),
            ("Loại chứng từ", MarketingDocumentTypes.Label(request.DocumentType)),
            ("Tạo dưới dạng", request.AsDraft ? "Chứng từ nháp (Draft): kiểm tra trong SAP rồi chuyển thành chứng từ chính" : "Chứng từ chính"),
            ("File nguồn", request.FileName),
            ("Thời gian import", job.StartedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss")),
            (request.AsDraft ? "Đã tạo nháp trong lần này" : "Đã tạo trong lần này", Count("CREATED").ToString()),
            ("Đã import trước đó (bỏ qua)", Count("SKIPPED_CREATED").ToString()),
            ("Chờ duyệt (SAP lưu thành nháp, chưa tạo chứng từ)", Count("PENDING_APPROVAL", "SKIPPED_PENDING").ToString()),
            ("Lỗi", Count("FAILED").ToString()),
            ("Chưa xác định", Count("UNKNOWN", "SKIPPED_UNKNOWN").ToString()),
            ("Chưa import (đã dừng)", Count("NOT_SENT").ToString()),
        };
        for (var i = 0; i < summaryRows.Length; i++)
        {
            ws.Cell(i + 1, 1).Value = summaryRows[i].Label;
            ws.Cell(i + 1, 2).Value = summaryRows[i].Value;
        }
        ws.Column(1).Style.Font.Bold = true; ws.Column(1).Width = 32; ws.Column(2).Width = 70;
    }

    /// <summary>
    /// Writes the reimport instructions as numbered lines in a single wrapped column. One line
    /// depends on the layout, and an extra line about draft numbers is appended only for draft
    /// imports.
    /// </summary>
    private static void WriteReimportGuide(XLWorkbook book, string layout, bool draft)
    {
        var ws = book.Worksheets.Add("Hướng dẫn");
        string[] lines =
        [.. new[] {
            "File này dùng lại được để import tiếp: sửa các chứng từ lỗi rồi tải file lên đúng màn hình Import chứng từ.",
            "Chứng từ có DocEntry được hiểu là đã import thành công và sẽ được bỏ qua.",
            "Chứng từ \"Chưa xác định\" cũng được bỏ qua kèm cảnh báo. Kiểm tra trong SAP: nếu chắc chắn chưa có chứng từ, xóa ô Kết quả của chứng từ đó rồi import lại.",
            "Xóa DocEntry của một chứng từ nghĩa là bạn muốn tạo lại chứng từ đó.",
            "File ghi lại công ty đã import. Nếu tải file vào công ty khác, ứng dụng sẽ cảnh báo vì DocEntry trong file thuộc công ty cũ.",
            layout == "SINGLE" ? "Nhóm cột KẾT QUẢ IMPORT ở cuối sheet do ứng dụng ghi; các cột còn lại giữ nguyên như file bạn đã tải lên." : "Các cột Kết quả, Thông báo lỗi, DocNum, DocEntry ở cuối sheet Header do ứng dụng ghi; các cột còn lại giữ nguyên như file bạn đã tải lên.",
            "Ô tiêu đề có tam giác đỏ ở góc là cột cần lưu ý cách nhập (ngày, số, danh sách chọn…): rê chuột vào ô tiêu đề để xem ghi chú."
        },
        .. (draft ? ["Lần import này tạo chứng từ nháp (Draft): DocNum / DocEntry là số của chứng từ nháp. Nạp lại file này thì các chứng từ nháp đã tạo vẫn được bỏ qua; muốn tạo chứng từ chính từ cùng dữ liệu, chuyển nháp thành chứng từ trong SAP hoặc dùng file gốc."] : Array.Empty<string>())];
        // Numbering starts at 1, so the first instruction reads "1. …".
        for (var i = 0; i < lines.Length; i++) ws.Cell(i + 1, 1).Value = $"{i + 1}. {lines[i]}";
        ws.Column(1).Width = 120; ws.Column(1).Style.Alignment.WrapText = true;
    }

    /// <summary>
    /// Folds tax code rows into one group per code, with codes compared case-insensitively and rows
    /// without a code skipped. The first row of a code sets name, category, active flag, account
    /// and group rate. Every row can then add dated rates from its own columns and from its
    /// VatGroups_Lines JSON.
    /// </summary>
    internal static Dictionary<string, TaxGroup> TaxGroups(IEnumerable<Dictionary<string, object?>> rows)
    {
        // Only the first ten characters are parsed as yyyy-MM-dd, so a timestamp with a time part
        // keeps its date. Text shorter than ten characters, or not in that form, gives null.
        static DateTime? Day(string text) => text.Length >= 10 && DateTime.TryParseExact(text[..10], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
        var groups = new Dictionary<string, TaxGroup>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            var code = ValueText(row, "Code"); if (code.Length == 0) continue;
            if (!groups.TryGetValue(code, out var group))
            {
                // The two enum names map to "I" and "O"; any other category text is kept as it is.
                var category = ValueText(row, "Category"); category = category switch { "bovcInputTax" => "I", "bovcOutputTax" => "O", _ => category };
                // A non-empty Account is preferred, and TaxAccount is read only when Account is
                // empty.
                var account = ValueText(row, "Account"); var taxAccount = account is { Length: > 0 } ? account : ValueText(row, "TaxAccount");
                // The group counts as active unless Inactive is exactly "tYES" or "Y".
                group = new(code, ValueText(row, "Name"), category, ValueText(row, "Inactive") is not ("tYES" or "Y"), taxAccount, ParseNumber(row.GetValueOrDefault("GroupRate")), []);
                groups[code] = group;
            }
            // A rate is added only when both the effective date and the rate parse; otherwise the
            // row adds no rate.
            if (Day(ValueText(row, "EffectiveFrom")) is { } day && ParseNumber(row.GetValueOrDefault("Rate")) is { } rate) group.Rates.Add((day, rate));
            var lines = ValueText(row, "VatGroups_Lines");
            // Length above two skips empty text and an empty array "[]".
            if (lines is { Length: > 2 })
            {
                try
                {
                    using var json = JsonDocument.Parse(lines);
                    // Each line entry adds a rate only when its date and Rate both read.
                    // Unparseable JSON is ignored, leaving the rates gathered so far.
                    foreach (var entry in json.RootElement.EnumerateArray())
                        if (Day(Text(entry, "Effectivefrom")) is { } day2 && entry.TryGetProperty("Rate", out var r) && Number(r) is { } valueRate)
                            group.Rates.Add((day2, valueRate));
                }
                catch (JsonException) { }
            }
        }
        return groups;
    }

    // Local currency and amount decimals of the company: the same read as ReadLocalCurrencyAsync.
    private static Task<(string Currency, int? Decimals)> CompanyBasicsAsync(UdfSapService.UdfSapCompanySession session, Dictionary<string, object?>? settings, CancellationToken cancellationToken)
        => ReadLocalCurrencyAsync(settings, session, cancellationToken);

    /// <summary>
    /// Defaults to two decimals when the company's setting is unknown, and midpoints round away
    /// from zero: with zero decimals 1.5 becomes 2 and -1.5 becomes -2.
    /// </summary>
    private static double Round(double amount, int? decimals) => Math.Round(amount, decimals ?? 2, MidpointRounding.AwayFromZero);
    private static string AccountLine(string field) => DocumentTemplateService.AccountLineLabel(field);
}
