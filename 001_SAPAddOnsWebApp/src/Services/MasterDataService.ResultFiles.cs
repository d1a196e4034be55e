/*
 * Builds downloadable Excel workbooks from a stored check run or write job: an annotated check
 * file, a result file and an undo file. CheckFile reopens the uploaded bytes, removes notes and
 * the changes sheet left by an earlier check, writes status and message columns on the main sheet,
 * and colours and annotates the cells that have issues. ResultFile copies the job rows under the
 * job's lock and rebuilds the workbook through FileWithResults. Both then pass through
 * AddChangesSheet, which appends a before/after sheet. UndoFile keeps only edited rows whose
 * status is UPDATED and writes their pre-edit values as an edit-mode workbook.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class MasterDataService
{
    private static readonly TimeSpan CheckLifetime = TimeSpan.FromHours(12);

    /// <summary>
    /// Any status not listed, including an empty one, falls back on the row kind: "same" gives
    /// TextSame, "skip" gives "Bỏ qua", and anything else gives an empty string, which
    /// FileWithResults reads as "keep the cell's existing value".
    /// </summary>
    private static string StatusText(string status, string kind) => status switch
    {
        "CREATED" => TextCreated,
        "UPDATED" => TextUpdated,
        "FAILED" => TextFailed,
        "UNKNOWN" => TextUnknown,
        "CONFLICT" => TextConflict,
        "NOT_SENT" => TextNotSent,
        _ => kind == "same" ? TextSame : kind == "skip" ? "Bỏ qua" : ""
    };
    private static readonly Regex EmailPattern = new(@"^[^@\s;,]+@[^@\s;,]+\.[^@\s;,]+$", RegexOptions.CultureInvariant);
    /// <summary>Số có dấu phân nhóm: chấp MỌI nhóm (hàng nghìn 1.250 lẫn hàng triệu 1.250.000).</summary>
    private static readonly Regex GroupedNumber = new(@"^\d{1,3}([.,]\d{3})+$", RegexOptions.CultureInvariant);
    private static readonly CultureInfo Vietnamese = CultureInfo.GetCultureInfo("vi-VN");
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };

    private static readonly TimeSpan MetadataLifetime = TimeSpan.FromMinutes(30);
    private static readonly ConcurrentDictionary<string, (Dictionary<string, HashSet<string>> Codes, DateTimeOffset At)> MetadataCache = new(StringComparer.Ordinal);

    private static readonly (string Field, string Label)[] SystemColumns =
        [(StatusField, "Kết quả"), (MessageField, "Thông báo"), (CodeField, "Code SAP")];

    /// <summary>File lúc kiểm tra: ô vi phạm đổi nền, thêm phần chú thích vào đúng ô đó (App xem, vẫn nạp lại được).</summary>
    public (byte[] Content, string FileName)? CheckFile(string checkId)
    {
        // Returns null both for an unknown id and for a run that has no plan.
        if (!_checks.TryGetValue(checkId, out var run) || run.Plan is not { } plan) return null;

        // Each item gets a stand-alone MasterJobRow with an empty code and its issues joined as
        // "Field: message; Field: message". This gives AddChangesSheet the same row shape that
        // ResultFile passes it.
        var rows = plan.Items.Select(x => (
            Source: x,
            Master: new MasterJobRow
            {
                Code = "",
                Message = string.Join("; ", x.Issues.Select(i => i.Field + ": " + i.Message))
            })).ToList();
        using var workbook = new XLWorkbook(new MemoryStream(plan.Content));
        // Comments starting with CheckNote were written by an earlier CheckFile pass. Clearing
        // them and their fill first keeps a re-checked file from stacking old notes. ToList takes
        // the matches before any cell is changed.
        foreach (var sheet in workbook.Worksheets)
            foreach (var cell in sheet.CellsUsed(XLCellsUsedOptions.Comments).Where(x => x.GetComment().Text.StartsWith(CheckNote, StringComparison.Ordinal)).ToList())
            {
                cell.Clear(XLClearOptions.Comments);
                cell.Style.Fill.BackgroundColor = XLColor.NoColor;
            }
        // AddChangesSheet adds a sheet named ChangesSheet, so the copy from a previous check is
        // removed first to avoid a name clash.
        workbook.Worksheets.FirstOrDefault(x => x.Name == ChangesSheet)?.Delete();
        var main = workbook.Worksheet(plan.File.Main.Name);
        var statusCol = EnsureColumn(StatusField, "Kết quả", 14, main);
        var messageCol = EnsureColumn(MessageField, "Thông báo", 70, main);
        // Records every cell already painted as an error. A later warning for the same sheet, row
        // and column then leaves the error fill in place.
        var marked = new HashSet<(string Sheet, int Row, int Column)>();
        foreach (var (item, row) in rows)
        {
            var status = main.Cell(item.Row, statusCol);
            // Any kind other than add, edit, same or skip is shown as TextFailed.
            status.Value = item.Kind switch { "add" => "Thêm mới", "edit" => "Sửa", "same" => TextSame, "skip" => "Bỏ qua", _ => TextFailed };
            // Fill precedence: an item marked Error gets ErrorFill, otherwise any issue gives
            // WarningFill, otherwise DoneFill.
            status.Style.Fill.BackgroundColor = XLColor.FromHtml(item.Error ? ErrorFill
                : item.Issues.Count > 0 ? WarningFill : DoneFill);
            main.Cell(item.Row, messageCol).Value = row.Message;
            main.Cell(item.Row, messageCol).Style.Alignment.WrapText = true;

            // Only issues with a positive row can be placed on a cell. Issues with a null or zero
            // row appear only in the message column.
            foreach (var issue in item.Issues.Where(x => x.Row is > 0))
            {
                var target = workbook.Worksheets.FirstOrDefault(x => x.Name == issue.Sheet);
                if (target == null) continue;
                // The cell falls back from the issue's field column to the ImportId column and
                // then to column 1.
                var col = FindColumn(target, issue.Field) ?? FindColumn(target, "ImportId") ?? 1;
                var cell = target.Cell(issue.Row!.Value, col);
                var error = issue.Severity == "error";
                // Trace for one cell: warning then error paints WarningFill and then ErrorFill,
                // marking it; error then warning paints ErrorFill, marks it, and the warning's
                // repaint is skipped.
                if (error || !marked.Contains((target.Name, cell.Address.RowNumber, col)))
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml(error ? ErrorFill : WarningFill);
                if (error) marked.Add((target.Name, cell.Address.RowNumber, col));
                var note = cell.HasComment ? cell.GetComment() : cell.CreateComment();
                // An empty note starts with the CheckNote prefix so the next check can recognise
                // and clear it. Later issues on the same cell go on new lines of that note.
                if (note.Text.Length == 0) note.AddText(CheckNote); else note.AddNewLine();
                note.AddText((error ? "Lỗi: " : "Cảnh báo: ") + issue.Message);
            }
        }
        // The annotated workbook is saved to bytes because AddChangesSheet reopens its input.
        // Passing true makes the changes sheet show "Sẽ thêm" or "Sẽ sửa" instead of a write
        // outcome.
        using var individualBuffer = new MemoryStream();
        workbook.SaveAs(individualBuffer);
        return (
            AddChangesSheet(individualBuffer.ToArray(), rows, plan, true),
            plan.Def.FileName(plan.Type, "CHECK", plan.Target.Name, DateTime.Now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture)));
    }

    private static readonly System.TimeSpan JobLifetime = System.TimeSpan.FromHours(12);

    /// <summary>File kết quả từ trạng thái lần ghi.</summary>
    public (byte[] Content, string FileName)? ResultFile(string jobId)
    {
        if (!_jobs.TryGetValue(jobId, out var job)) return null;
        var plan = job.Plan;
        List<(PlanItem Source, MasterJobRow Master)> rows;
        // Rows are copied under job.Gate so concurrent updates to the job's rows cannot change
        // them while the file is built. The new MasterJobRow objects are detached from the live
        // ones.
        lock (job.Gate) rows = job.Rows.Select(r => (r.Item1, new MasterJobRow { Status = r.Item2.Status, Message = r.Item2.Message, Code = r.Item2.Code })).ToList();
        return (AddChangesSheet(FileWithResults(plan, rows, null, "RESULT"), rows, plan), plan.Def.FileName(plan.Type, "RESULT", plan.Target.Name, System.DateTime.Now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture)));
    }

    /// <summary>Ghi lại file gốc với kết quả từng dòng.</summary>
    private static byte[] FileWithResults(Plan plan, List<(PlanItem Source, MasterJobRow Master)> rows, Func<PlanItem, string>? statusOf, string kind)
    {
        // ToDictionary throws if two plan items share an ImportId.
        var byImportId = rows.ToDictionary(r => r.Item1.ImportId, StringComparer.Ordinal);
        var lists = new Dictionary<MasterSheet, List<Dictionary<string, object?>>>();
        var statuses = new Dictionary<MasterSheet, List<string?>>();
        foreach (var sheet in plan.File.Sheets)
        {
            var listRows = lists[sheet.Sheet] = [];
            var rowStatuses = statuses[sheet.Sheet] = [];
            foreach (var (_, row) in sheet.Rows)
            {
                // Keys starting with "__" are dropped from the output row.
                var output = row.Where(p => !p.Key.StartsWith("__", StringComparison.Ordinal)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                // A row whose ImportId matches no item gets the default tuple with a null Master.
                // It keeps its values and gets an empty status.
                var item = byImportId.GetValueOrDefault(Text(row.GetValueOrDefault("ImportId")));
                var status = item.Master == null ? "" : statusOf != null ? statusOf(item.Source) : StatusText(item.Master.Status, item.Source.Kind);
                if (sheet.Sheet.IsMain && item.Master != null)
                {
                    // An empty status or empty returned code keeps the value already in the
                    // uploaded row.
                    output[StatusField] = status.Length > 0 ? status : Text(row.GetValueOrDefault(StatusField));
                    output[MessageField] = item.Master.Message;
                    output[CodeField] = item.Master.Code.Length > 0 ? item.Master.Code : Text(row.GetValueOrDefault(CodeField));
                }
                listRows.Add(output);
                // Per-row status collapses to four values: created and updated both become "Đã
                // tạo", failed and conflict become TextFailed, unknown stays TextUnknown, and
                // everything else becomes null.
                rowStatuses.Add(status is TextCreated or TextUpdated ? "Đã tạo" : status is TextFailed or TextConflict ? TextFailed : status == TextUnknown ? TextUnknown : null);
            }
        }
        var info = new FileInfo(plan.Def.Entity, plan.Type.Code, kind, plan.Target.Environment, plan.Target.HOST, plan.Target.Name, plan.Mode, plan.Series.ToString(CultureInfo.InvariantCulture));
        return WriteBook(plan.Layout, lists, plan.Fields, plan.Lists, info, plan.Type, [], plan.Mode, plan.Manual, statuses, true, null);
    }

    /// <summary>Sheet "Thay đổi": cặp trước - sau từng ô và kết quả từng dòng.</summary>
    private static byte[] AddChangesSheet(byte[] content, List<(PlanItem Source, MasterJobRow Master)> rows, Plan plan, bool all = false)
    {
        using var workbook = new XLWorkbook(new MemoryStream(content));
        var sheet = workbook.Worksheets.Add(ChangesSheet);
        var def = plan.Def;
        string[] headers = [def.ImportIdLabel, def.MainField(def.KeyProperty).Label, def.MainField(def.NameProperty).Label,
            "Kết quả", "Sheet", "Dòng của danh sách", "Cột", "Trước", "Sau"];
        for (var i = 0; i < headers.Length; i++) sheet.Cell(1, i + 1).Value = headers[i];
        var number = 2;
        // Only add and edit rows are listed; same and skip rows never appear.
        foreach (var (item, row) in rows.Where(x => x.Source.Kind is "edit" or "add"))
        {
            // An added item takes one row. Its code prefers the code returned by the write over
            // the planned one. The last column summarises the added values, e.g. one change
            // (Column "Kho", After "01") gives Noun + " mới, kèm Kho 01".
            if (item.Kind == "add")
            {
                var added = item.Changes.Select(c => c.Column.Length > 0 ? c.Column + " " + c.After : c.After).ToList();
                string[] values = [item.ImportId,
                    row.Code.Length > 0 ? row.Code : item.Code,
                    item.Name,
                    all ? "Sẽ thêm" : StatusText(row.Status, item.Kind), plan.File.Main.Name, "", "", "",
                    plan.Type.Noun + " mới" + (added.Count > 0 ? ", kèm " + string.Join(", ", added) : "")];
                for (var i = 0; i < values.Length; i++)
                    sheet.Cell(number, i + 1).Value = values[i];
                number++;
            }
            else
            {
                // An edited item takes one row per changed cell, so an edit with no changes adds
                // nothing.
                foreach (var change in item.Changes)
                {
                    string[] values = [item.ImportId, item.Code, item.Name,
                        all ? "Sẽ sửa" : StatusText(row.Status, item.Kind), change.Sheet, change.Row, change.Column, change.Before, change.After];
                    for (var i = 0; i < values.Length; i++)
                        sheet.Cell(number, i + 1).Value = values[i];
                    number++;
                }
            }
        }
        // If number is still 2, no row was written, and a placeholder line fills row 2.
        if (number == 2) sheet.Cell(2, 1).Value = "Không có " + def.Noun + " nào được thêm hoặc sửa.";
        sheet.Row(1).Style.Font.Bold = true;
        sheet.SheetView.FreezeRows(1);
        sheet.Columns().Width = 22;
        // Columns 8 and 9 hold the Before and After values.
        sheet.Column(8).Width = 40;
        sheet.Column(9).Width = 40;
        // Math.Max keeps the filter range at least two rows, so the header and the placeholder row
        // are both covered.
        sheet.Range(1, 1, Math.Max(2, number - 1), headers.Length).SetAutoFilter();
        // Sets the sheet's position to the count of visible sheets, the new sheet included.
        sheet.Position = workbook.Worksheets.Count(s => s.Visibility == XLWorksheetVisibility.Visible);
        using var result = new MemoryStream();
        workbook.SaveAs(result);
        return result.ToArray();
    }

    /// <summary>File trả các ô đã sửa thành công về giá trị trước khi sửa.</summary>
    public (byte[] Content, string FileName)? UndoFile(string jobId)
    {
        if (!_jobs.TryGetValue(jobId, out var job)) return null;
        var plan = job.Plan;
        List<PlanItem> items;
        // Only edits with status UPDATED are reverted. Added records and edits that failed or were
        // not sent are left out.
        lock (job.Gate) items = job.Rows.Where(r => r.Item1.Kind == "edit" && r.Item2.Status == "UPDATED").Select(r => r.Item1).ToList();
        if (items.Count == 0) return null;

        // Every layout sheet gets a list, even an empty one, so WriteBook receives each sheet.
        var lists = plan.Layout.ToDictionary(s => s.Sheet, _ => new List<Dictionary<string, object?>>());
        foreach (var item in items)
        {
            // The old values come from UndoMain. ImportId and the key property are set after them
            // and override any copies, so reloading the file targets the same record.
            var mainRow = new Dictionary<string, object?>(item.UndoMain, StringComparer.Ordinal)
            {
                ["ImportId"] = item.ImportId,
                [plan.Def.KeyProperty] = item.Code
            };
            lists[plan.Def.Main].Add(mainRow);
            // Rows for an entity with no sheet in the layout are dropped.
            foreach (var (entity, undoRows) in item.UndoLists)
                if (plan.Def.SheetOf(entity) is { } sheet && lists.TryGetValue(sheet, out var target))
                    target.AddRange(undoRows);
        }
        var info = new FileInfo(plan.Def.Entity, plan.Type.Code, "UNDO", plan.Target.Environment, plan.Target.HOST, plan.Target.Name, "edit", "-1");
        List<string> notes =
        [
            plan.Def switch
            {
                ItemDefinition => "Nạp file này ở việc \"Sửa mặt hàng đã có\" để trả các ô đã sửa về giá trị cũ (giá trước khi sửa, tồn tối thiểu / tối đa…). Kho vừa thêm cho mặt hàng không gỡ được bằng file: sửa trong SAP nếu cần.",
                CostCenterDefinition => "Nạp file này ở việc \"Sửa cost center đã có\" để trả các ô đã sửa về giá trị cũ. Cost center vừa thêm không xóa được bằng file: đặt Active = No, hoặc xóa trong SAP nếu chưa dùng.",
                _ => "Nạp file này ở việc \"Sửa đối tác đã có\" để trả các ô đã sửa về giá trị cũ. Địa chỉ, người liên hệ… vừa thêm không gỡ được bằng file: xóa trong SAP nếu cần."
            }
        ];
        // UndoGaps counts the cells whose old value the file cannot write back. Summed over all
        // items, a nonzero total adds the second note.
        var gaps = items.Sum(i => i.UndoGaps);
        if (gaps > 0)
            notes.Add($"{gaps} ô trước khi sửa đang trống ở cột ngày, số, Yes / No, danh mục số, hoặc là mặc định chưa đặt: file để trống các ô đó (không trả về trống được bằng file). Sửa trong SAP nếu cần.");
        return (WriteBook(plan.Layout, lists, plan.Fields, plan.Lists, info, plan.Type, notes, "edit", true, null, false, null),
            plan.Def.FileName(plan.Type, "UNDO", plan.Target.Name, DateTime.Now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture)));
    }
}
