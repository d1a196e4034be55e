/*
 * Builds Excel workbooks for SAP master-data import, reads filled workbooks back into parsed rows,
 * and starts, polls and stops background jobs that write a checked plan into SAP. WriteBook writes
 * a data sheet for each layout entry, then optional examples, a guide, a reference list and a very
 * hidden marker sheet. Parse reads that marker first to reject files made for another entity, then
 * maps header row 1 to field paths and reads data from row 3 down. StartJob takes the plan stored
 * under a check id in _checks, registers a WriteJob in _jobs while holding a lock on the plan, and
 * runs WriteAsync on the thread pool. GetJob and StopJob find jobs by id.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Nhập dữ liệu danh mục SAP từ file Excel.
/// </summary>
public sealed partial class MasterDataService
{
    // ---------------------------------------------------------------
    //  Ghi file mẫu
    // ---------------------------------------------------------------

    private static byte[] WriteBook(List<SheetLayout> layout,
        Dictionary<MasterSheet, List<Dictionary<string, object?>>> rows, FieldSet fields,
        Dictionary<string, List<ListValue>> lists, FileInfo info,
        MasterType type, List<string> notes, string mode, bool manual,
        Dictionary<MasterSheet, List<string>>? statuses,
        bool system = false,
        Dictionary<MasterSheet, List<Dictionary<string, object?>>>? examples = null)
    {
        // d is the master definition. It decides the ImportId column, the key column and the
        // wording of every note.
        var d = fields.Def;
        using var book = new XLWorkbook();
        IXLWorksheet? first = null;
        foreach (var (sheet, columns) in layout)
        {
            // The ImportId column comes first, and only when the definition uses import ids. The
            // main sheet's note asks for a new number per record. Child sheets are told to repeat
            // the main sheet's number.
            var cols = new List<DocumentWorkbook.SheetColumn>();
            if (d.HasImportId)
                cols.Add(new DocumentWorkbook.SheetColumn("ImportId", d.ImportIdLabel, "LINK",
                    "Edm.String", sheet.IsMain
                        ? $"Mỗi dòng là một {d.Noun}, mỗi {d.Noun} một số riêng (1, 2, 3…). " +
                            $"Các sheet khác dùng lại số này để nối dòng với {d.Noun}. Số này không gửi vào SAP."
                        : $"Điền đúng {d.ImportIdLabel} ở sheet {d.Main.Name} mà dòng này thuộc về. " +
                            $"Mỗi dòng là một {sheet.RowWord}."));
            foreach (var column in columns)
            {
                var names = ListTexts(column, fields, lists);
                // A column gets a dropdown only when ListTexts returns at least one entry. AddList
                // stores the entries in the workbook and returns their offsets. A null offsets
                // value means the column has no dropdown.
                var offsets = names is { Count: > 0 } ? DocumentWorkbook.AddList(book, column.Path, names) : null;
                // The key column on the main sheet is locked. Its note depends on mode: "add" asks
                // for a new unique code, and any other mode says the code finds the record and
                // cannot be changed.
                bool span = column.Field.Property == d.KeyProperty && sheet.IsMain;
                string? note;
                // The first matching case wins: key column, then a field with its own meaning,
                // then dropdown, then the NoDropdown list, then date, then number. Other columns
                // get no note.
                if (span)
                    note = mode == "add"
                        ? "Mã " + d.Noun + " mới, tự đặt (không trùng mã đã có trong SAP)."
                        : $"Mã {d.Noun} trong SAP. Dùng để tìm {d.Noun} cần sửa; không sửa được mã.";
                else if (column.Field.Row != null)
                    note = column.Field.Meaning;
                else if (offsets != null)
                    note = column.Field.Kind is MasterKind.YesNo or MasterKind.Enum
                        ? "Chọn từ danh sách: " + string.Join(" / ", names!) + "."
                        : DocumentWorkbook.ListNote(names![0].Split(" – ")[0]);
                else if (fields.NoDropdown.Contains(column.Path))
                    note = "Gõ mã. Bảng liên kết có nhiều mã nên ô không có danh sách chọn; tra mã ở sheet Danh mục.";
                else if (column.Field.Kind == MasterKind.Date)
                    note = "Gõ dạng năm-tháng-ngày, ví dụ 2026-10-13, hoặc nhập ngày như bình thường trên Excel. Nhập xong ô phải hiện 2026-10-13; nếu hiện 13/10/2026 thì gõ lại.";
                else if (column.Field.Kind is MasterKind.Number or MasterKind.Integer)
                    note = "Chỉ nhập số, không kèm đơn vị hay ký hiệu (đ, VND, %). Nhập đúng thì số nằm sát bên phải ô.";
                else note = null;
                // Columns on the main sheet are tagged HEADER and columns on other sheets LINE.
                // Only the main-sheet key column is locked.
                cols.Add(new DocumentWorkbook.SheetColumn(column.Path, column.Label,
                    sheet.IsMain ? "HEADER" : "LINE", DataType(column.Field), note,
                    offsets, Locked: span));
            }
            // System columns are added only to the main sheet, and only when system is true.
            if (system && sheet.IsMain)
                cols.AddRange(SystemColumns.Select(s => new DocumentWorkbook.SheetColumn(s.Field, s.Label, "SYSTEM", "Edm.String", null)));
            // A sheet with no rows gets an empty list, so a template still gets its headers.
            var sheetRows = rows.GetValueOrDefault(sheet) ?? [];
            // Only the main sheet passes its first column path and Frozen(d, columns). Other
            // sheets pass null and 1.
            var created = DocumentWorkbook.WriteSheet(book, sheet.Name, cols, false,
                sheetRows.Select(r => (IReadOnlyDictionary<string, object?>)r).ToList(),
                statuses?.GetValueOrDefault(sheet), true, null, null,
                sheet.IsMain ? columns.FirstOrDefault()?.Path : null,
                sheet.IsMain ? Frozen(d, columns) : 1);
            // Keeps the first data sheet created, which Arrange receives later.
            first ??= created;
        }
        if (examples != null) WriteExamples(book, d, layout, examples, type);
        WriteGuide(book, d, info, type, mode, manual, notes);
        WriteReferences(book, layout, fields, lists);
        // The marker sheet's row 1 holds Marker and then eight FileInfo values. Parse rebuilds
        // FileInfo from cells 2 to 9 by position, so adding or reordering a value here must be
        // matched there.
        var marker = book.Worksheets.Add(MarkerSheet);
        var values = new[] { Marker, info.Entity, info.CardType, info.Kind,
            info.Environment, info.Host, info.Company, info.Mode, info.Series };
        for (var i = 0; i < values.Length; i++) marker.Cell(1, i + 1).Value = values[i];
        // A very hidden sheet cannot be unhidden from Excel's own sheet menu.
        marker.Visibility = XLWorksheetVisibility.VeryHidden;
        DocumentWorkbook.Arrange(book, first);
        // The workbook is saved to memory and returned as bytes, so no file is written to disk.
        using var stream = new MemoryStream();
        book.SaveAs(stream);
        return stream.ToArray();
    }

    private static void WriteGuide(XLWorkbook book, MasterDefinition definition, FileInfo info,
        MasterType type, string mode, bool manual, List<string> notes)
    {
        var ws = book.Worksheets.Add(GuideSheet);
        // For business partners the role shows the type name; for other definitions it shows the
        // noun. Both add the type's SAP value in brackets.
        var role = definition is BusinessPartnerDefinition ? type.Name + $" ({type.Sap})" : $"{definition.Noun} ({type.Sap})";
        List<string> lines =
        [
            $"File {(info.Kind == "EXPORT" ? "dữ liệu đang có trong SAP" : info.Kind == "UNDO" ? "hoàn tác" : info.Kind == "RESULT" ? "kết quả" : "mẫu")} của {role} · công ty {info.Company} ({info.Environment}).",
            "",
        ];
        // The last argument is true only for TEMPLATE files.
        lines.AddRange(definition.GuideLines(type, mode, manual, info.Kind == "TEMPLATE"));
        lines.AddRange(
        [
            "",
            "Danh sách chọn",
            "• Cột có danh sách (bấm vào ô sẽ thấy mũi tên): mỗi mục ghi \"mã – tên\". Chọn trong danh sách, hoặc chỉ gõ mã (mã tài khoản, mã kho, số chi nhánh…); ứng dụng tự nhận. Excel Microsoft 365 lọc danh sách khi bạn gõ vài chữ của mã hoặc tên; bản Excel cũ hơn không lọc được, hãy tra mã ở sheet Danh mục (bấm nút lọc ở hàng đầu rồi gõ chữ cần tìm). Danh sách mở ra rộng bằng cột: kéo rộng cột nếu muốn đọc đủ tên. Ô tô màu cam: giá trị không có trong danh sách, kiểm tra lại.",
            "• Ô tiêu đề có tam giác đỏ ở góc là cột cần lưu ý cách nhập (ngày, số, danh sách chọn…): rê chuột vào ô tiêu đề để xem ghi chú.",
            "• Sheet Danh mục: toàn bộ mã của các danh sách để tra cứu.",
        ]);
        // The "notes made while creating the file" section appears only when there are notes.
        if (notes.Count > 0)
        {
            lines.Add("");
            lines.Add("Lưu ý khi tạo file");
            lines.AddRange(notes.Select(n => "• " + n));
        }
        // A line is bolded only when it exactly equals one of these headings (ordinal comparison).
        var bold = new HashSet<string>(StringComparer.Ordinal)
            { "Cách điền", "Khi sửa " + definition.Noun + " đã có", "Danh sách chọn", "Lưu ý khi tạo file" };
        // Collapses runs of blank lines. A blank line is kept only at index 0 or when the line
        // before it is non-empty. For example, ["A","","","B"] becomes ["A","","B"]. The lambda
        // reads the old list, because ToList runs before the assignment.
        lines = lines.Where((l, i) => l.Length > 0 || i == 0 || lines[i - 1].Length > 0).ToList();
        for (var i = 0; i < lines.Count; i++)
        {
            ws.Cell(i + 1, 1).Value = lines[i];
            if (i == 0 || bold.Contains(lines[i])) ws.Cell(i + 1, 1).Style.Font.Bold = true;
        }
        ws.Column(1).Width = 140;
        ws.Column(1).Style.Alignment.WrapText = true;
    }

    private static void WriteReferences(XLWorkbook book, List<SheetLayout> layout,
        FieldSet fields, Dictionary<string, List<ListValue>> lists)
    {
        var ws = book.Worksheets.Add(ReferenceSheet);
        // Seven columns. FinishReferenceSheet formats the fourth column (code) as text.
        string[] headings = ["Sheet", "Cột", "Chọn trong file", "Mã", "Tên", "Thuộc", "Ngừng dùng"];
        for (var i = 0; i < headings.Length; i++) ws.Cell(1, i + 1).Value = headings[i];
        var n = 2;
        foreach (var (sheet, columns) in layout)
            foreach (var column in columns.Where(c => c.Field.Kind is MasterKind.Lookup or MasterKind.IntegerLookup))
            {
                var values = ValuesOf(column.Field, column.Path, fields, lists);
                // A null value list means the column has no known values, so it is skipped.
                if (values == null) continue;
                foreach (var value in values)
                {
                    string[] cells = [sheet.Name, column.Label, ListText(value), value.Id, value.Name,
                        value.Context, value.Inactive ? "Yes" : ""];
                    for (var i = 0; i < cells.Length; i++)
                        ws.Cell(n, i + 1).Value = cells[i][..Math.Min(cells[i].Length, 32_767)];
                    n++;
                }
            }
        // n ends as the next free row. It stays 2 when no values were written.
        FinishReferenceSheet(ws, n, headings.Length, "Các cột của file không có danh mục cần tra cứu.");
    }

    /// <summary>Closes a reference sheet whose rows end before row <paramref name="n"/>: placeholder, formats, filter.</summary>
    internal static void FinishReferenceSheet(IXLWorksheet ws, int n, int columns, string empty)
    {
        // n == 2 means no data rows were written, so the placeholder text fills row 2.
        if (n == 2) ws.Cell(2, 1).Value = empty;
        // The "@" text format keeps codes such as "001" as typed instead of turning them into
        // numbers.
        ws.Column(4).Style.NumberFormat.Format = "@";
        ws.Row(1).Style.Font.Bold = true;
        ws.SheetView.FreezeRows(1);
        ws.Columns().Width = 24;
        ws.Column(3).Width = 45;
        ws.Column(5).Width = 45;
        // The filter range covers at least rows 1 to 2, so an empty sheet still gets a filter on
        // its header and placeholder.
        ws.Range(1, 1, Math.Max(2, n - 1), columns).SetAutoFilter();
    }

    internal static ParsedFile Parse(MasterDefinition definition, Stream stream)
    {
        var result = new ParsedFile();
        XLWorkbook book;
        // An unreadable stream does not throw. The result carries a single error instead.
        try { book = new XLWorkbook(stream); }
        catch (Exception)
        {
            result.Errors.Add("Không đọc được file. Lưu file dạng Excel (.xlsx) rồi tải lên lại.");
            return result;
        }
        using (book)
        {
            var marker = book.Worksheets.FirstOrDefault(s => s.Name == MarkerSheet);
            // A file without the marker is still parsed. Info then keeps its default value.
            if (marker != null && marker.Cell(1, 1).GetString() == Marker)
            {
                result.Info = new FileInfo(MarkerText(2, marker), MarkerText(3, marker), MarkerText(4, marker), MarkerText(5, marker), MarkerText(6, marker), MarkerText(7, marker), MarkerText(8, marker), MarkerText(9, marker));
                // An empty Entity skips the check. A mismatch stops parsing, and the message names
                // the right screen when another definition owns the entity.
                if (result.Info.Entity.Length > 0 && result.Info.Entity != definition.Entity)
                {
                    var other = MasterDefinition.All.FirstOrDefault(d => d.Entity == result.Info.Entity);
                    result.Errors.Add(other == null
                        ? "File này không phải file " + definition.Noun + " của ứng dụng. Tải file mẫu ở bước 2."
                        : $"File này là file {other.Noun}, không phải file {definition.Noun}. " +
                            $"Nạp ở màn hình Import {other.Noun}, hoặc tải file {definition.Noun} ở bước 2.");
                    return result;
                }
            }
            foreach (var worksheet in book.Worksheets)
            {
                var name = worksheet.Name;
                // Guide, reference, example, marker and list sheets are never read as data.
                if (name is MarkerSheet or GuideSheet or ReferenceSheet or ExampleSheet or "__Lists") continue;
                // Headers come from row 1, trimmed. Empty headers stay as "" so that list index
                // c-1 still matches column c.
                var width = worksheet.Row(1).LastCellUsed()?.Address.ColumnNumber ?? 0;
                var headers = Enumerable.Range(1, width)
                    .Select(c => worksheet.Cell(1, c).GetString().Trim()).ToList();
                // A sheet without the identifying column (ImportId, or otherwise the key or name
                // property) is ignored silently instead of being reported.
                if (definition.HasImportId ? !headers.Contains("ImportId")
                    : !headers.Contains(definition.KeyProperty) && !headers.Contains(definition.NameProperty)) continue;
                // The root is the text before the first dot, or "" for undotted paths. ImportId
                // and "__" columns are left out. For example, "Lines.ItemCode" and "Lines.Qty"
                // give ["Lines"]; "CardCode" gives [""].
                var roots = headers.Where(h => h.Length > 0 && h != "ImportId"
                    && !h.StartsWith("__", StringComparison.Ordinal)).Select(h => h.Contains('.') ? h[..h.IndexOf('.')] : "")
                    .Distinct().ToList();
                // A sheet whose single root is a removed list is not imported. It is reported in
                // Skipped only if some row from 3 down has content.
                if (roots.Count == 1 && definition.RemovedLists.ContainsKey(roots[0]))
                {
                    var lastRow = worksheet.LastRowUsed()?.RowNumber() ?? 0;
                    if (Enumerable.Range(3, Math.Max(0, lastRow - 3 + 1)).Any(r => !worksheet.Row(r).IsEmpty()))
                        result.Skipped.Add(worksheet.Name);
                    continue;
                }
                MasterSheet? sheet;
                // Mixing roots, or a root with no sheet that belongs in the file, rejects the
                // whole sheet.
                if (roots.Count != 1 || (sheet = definition.SheetOf(roots[0])) is not { InFile: true })
                {
                    result.Errors.Add($"Sheet {worksheet.Name}: cột không đúng mẫu {definition.Noun} của ứng dụng. Tải lại file mẫu ở bước 2.");
                    continue;
                }
                // Two sheets with the same root are an error. The second one is not read.
                if (result.Sheets.Any(s => s.Sheet == sheet))
                {
                    result.Errors.Add("File có hai sheet " + sheet.Name + ". Giữ một sheet rồi tải lên lại.");
                    continue;
                }
                // When the main sheet lacks the key header, the first column whose row-1 header is
                // blank and whose row-2 title is in CodeTitles (case-insensitive) gets the key
                // path. headers is padded with "" up to that column. For example,
                // ["ImportId","","CardName"] with a matching title in column 2 becomes
                // ["ImportId", KeyProperty, "CardName"].
                if (sheet.IsMain && !headers.Contains(definition.KeyProperty))
                {
                    for (int w = worksheet.Row(2).LastCellUsed()?.Address.ColumnNumber ?? 0, t = 1; t <= w; t++)
                        if ((t > headers.Count || headers[t - 1].Length == 0)
                            && definition.CodeTitles.Contains(worksheet.Cell(2, t).GetString().Trim(),
                                StringComparer.OrdinalIgnoreCase))
                        { while (headers.Count < t) headers.Add(""); headers[t - 1] = definition.KeyProperty; break; }
                }
                // A repeated non-empty header rejects the sheet, because both columns would write
                // to one row key.
                var dup = headers.Where(h => h.Length > 0).GroupBy(h => h).FirstOrDefault(g => g.Count() > 1);
                if (dup != null) { result.Errors.Add($"Sheet {worksheet.Name}: cột '{dup.Key}' xuất hiện hai lần. Tải lại file mẫu ở bước 2."); continue; }
                var parsed = new ParsedSheet(sheet, worksheet.Name);
                // Paths keep column order. Labels are the row-2 titles of those columns.
                for (int c = 1; c <= headers.Count; c++)
                    if (headers[c - 1].Length > 0)
                    {
                        parsed.Paths.Add(headers[c - 1]);
                        parsed.Labels[headers[c - 1]] = worksheet.Cell(2, c).GetString().Trim();
                    }
                var last = worksheet.LastRowUsed()?.RowNumber() ?? 0;
                // Row 1 holds paths and row 2 holds labels, so data starts at row 3.
                for (var r = 3; r <= last; r++)
                {
                    var row = new Dictionary<string, object?>(StringComparer.Ordinal);
                    for (var c = 1; c <= headers.Count; c++)
                    {
                        if (headers[c - 1].Length == 0) continue;
                        var cell = worksheet.Cell(r, c);
                        // CellValue, không dùng .GetString(): cột ngày có thể là Date hoặc Text
                        if (!cell.IsEmpty()
                            && Convert.ToString(DocumentWorkbook.CellValue(cell), CultureInfo.InvariantCulture) is { } text
                            && !string.IsNullOrWhiteSpace(text))
                            row[headers[c - 1]] = DocumentWorkbook.CellValue(cell);
                    }
                    // A row is kept only if it has a value outside "__" columns, so blank rows are
                    // dropped.
                    if (row.Keys.Any(k => !k.StartsWith("__", StringComparison.Ordinal)))
                    {
                        // Without import ids, the worksheet row number becomes the ImportId, so
                        // each row stands alone.
                        if (!definition.HasImportId) row["ImportId"] = r.ToString(CultureInfo.InvariantCulture);
                        parsed.Rows.Add((r, row));
                    }
                }
                // Row-2 titles in columns with no path header are listed in Added, but only when
                // that column holds data from row 3 down.
                var total = worksheet.Row(2).LastCellUsed()?.Address.ColumnNumber ?? 0;
                for (int c = 1; c <= total; c++)
                {
                    if (c <= headers.Count && headers[c - 1].Length > 0) continue;
                    var title = worksheet.Cell(2, c).GetString().Trim();
                    if (title.Length > 0 && Enumerable.Range(3, Math.Max(0, last - 3 + 1))
                        .Any(r => !worksheet.Cell(r, c).IsEmpty()))
                        parsed.Added.Add(title);
                }
                result.Sheets.Add(parsed);
            }
        }
        // The "main sheet missing" error is added only when no other error already explains the
        // failure.
        if (result.Errors.Count == 0 && result.Main == null)
            result.Errors.Add("Không tìm thấy sheet " + definition.Main.Name + " của file mẫu. Tải file mẫu ở bước 2, điền rồi tải lên lại.");
        return result;
    }

    // ---------------------------------------------------------------
    //  Ghi vào SAP
    // ---------------------------------------------------------------

    public MasterJobResponse StartJob(MasterJobStartRequest request)
    {
        // Old jobs are cleaned up before the check lookup.
        CleanupJobs();
        // The check must still exist and carry a plan.
        if (!_checks.TryGetValue(request.CheckId, out var run) || run.Plan == null)
            throw new ArgumentException("Kết quả kiểm tra đã hết hạn. Tải file lên lại ở bước 3.");
        var plan = run.Plan;
        // A single item with an error blocks the whole write. At least one add or edit is also
        // required.
        if (plan.Items.Any(i => i.Error))
            throw new ArgumentException("File còn lỗi. Sửa file, tải lên lại và kiểm tra trước khi ghi.");
        if (!plan.Items.Any(i => i.Kind is "add" or "edit"))
            throw new ArgumentException("Không có " + plan.Def.Noun + " nào cần ghi: tất cả không đổi hoặc đã ghi ở lần trước.");
        WriteJob job;
        // The lock on the plan stops two calls for the same check from creating two jobs. A
        // running job is returned as is; a finished one is refused.
        lock (plan)
        {
            var existing = _jobs.Values.FirstOrDefault(j => ReferenceEquals(j.Plan, plan));
            if (existing != null)
            {
                if (existing.Status == "RUNNING") return ToResponse(existing, false);
                throw new ArgumentException("Kết quả kiểm tra này đã được ghi. Tải file lên lại để kiểm tra với dữ liệu SAP hiện tại (" + plan.Def.Noun + " đã ghi sẽ được bỏ qua).");
            }
            // Every plan item gets a job row. Only add and edit rows start as PENDING. Others have
            // a blank status and a message explaining why they are not written.
            job = new WriteJob
            {
                Plan = plan,
                Rows = plan.Items.Select(i => (i, new MasterJobRow
                {
                    ImportId = i.ImportId, RowNumber = i.Row, Kind = i.Kind, Code = i.Code, Name = i.Name,
                    Scope = i.ScopeText,
                    Status = i.Kind is "add" or "edit" ? "PENDING" : "",
                    Message = i.Kind == "same" ? "Không đổi so với SAP: không ghi." : i.Skip,
                })).ToList(),
            };
            // The job is registered before the task starts, so GetJob can find it at once.
            _jobs[job.Id] = job;
        }
        // The activity is started here and disposed inside the task after WriteAsync ends. The
        // request returns without waiting for the write.
        var writing = SapWriteActivity.Begin("Import " + job.Plan.Def.Noun);
        _ = Task.Run(async () => { using var _ = writing; await WriteAsync(job); });
        return ToResponse(job, false);
    }

    public MasterJobResponse? GetJob(string id, bool full)
    {
        // An unknown id returns null. full is passed straight to ToResponse.
        if (!_jobs.TryGetValue(id, out var job)) return null;
        return ToResponse(job, full);
    }

    public MasterJobResponse? StopJob(string id)
    {
        // An unknown id returns null.
        if (!_jobs.TryGetValue(id, out var job)) return null;
        // The stop flag and message are set only while the job is RUNNING, under the job's Gate
        // lock. A response is returned in every case.
        lock (job.Gate)
            if (job.Status == "RUNNING")
            {
                job.StopRequested = true;
                job.Message = "Sẽ dừng sau " + job.Plan.Def.Noun + " đang ghi.";
            }
        return ToResponse(job, false);
    }
}
