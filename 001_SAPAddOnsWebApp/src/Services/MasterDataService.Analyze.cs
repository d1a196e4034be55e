/*
 * AnalyzeAsync checks an uploaded workbook against the selected company and builds the plan for
 * writing it to SAP. It parses the file, groups rows from the other sheets under main-sheet
 * objects by ImportId, maps each column to a company field, then reads series, lists, column
 * lengths and current objects over one shared SAP session. Each file object becomes a plan item
 * compared with its SAP counterpart, followed by duplicate, reference and type-specific checks.
 * Any stage that finds file errors returns the summary with a null plan, so a plan is only
 * returned when the file is structurally usable.
 */
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class MasterDataService
{
    /// <summary>Phân tích file nạp lên: cái gì đi vào SAP, tiến độ, trùng/khác/lỗi.</summary>
    internal async Task<(MasterCheckResult Summary, Plan? Plan)> AnalyzeAsync(
        MasterCheckOptions options, MasterDefinition definition, string fileName, byte[] content,
        Action<int, string> stage, CancellationToken cancellationToken = default)
    {
        var def = definition;
        // Everything below checks against the type chosen in options, even when the file was
        // downloaded for another type.
        var type = def.TypeOf(options.CardType);
        var target = Target(options);
        var noun = def.Noun;
        // The same summary object is returned on every exit path, including the early ones with a
        // null plan.
        var summary = new MasterCheckResult { FileName = fileName, Mode = options.Mode, CardType = type.Code };

        // The stage callback is called with indexes 0, 1, 2 and 3 in that order, each with a label
        // for the current step.
        stage(0, "Đọc file");
        // Structural parse errors stop the analysis before any row is read or SAP is contacted.
        var parsed = Parse(def, new MemoryStream(content));
        if (parsed.Errors.Count > 0)
        {
            summary.FileErrors.AddRange(parsed.Errors);
            return (summary, null);
        }
        var info = parsed.Info;
        // File tải cho loại khác loại đang chọn: kiểm tra và ghi theo loại đang chọn, nhãn / dropdown
        // trong file đi theo loại của file → báo để bắt được ghi nhầm loại
        if (info is not null && def.Types.Count > 1 && info.CardType.Length > 0 && info.CardType != type.Code &&
            def.Types.FirstOrDefault(t => t.Code == info.CardType) is { } named)
            summary.Notes.Insert(0,
                $"File này tải cho {named.Noun}, bạn đang chọn {type.Noun} ở bước 1. Ứng dụng kiểm tra và ghi theo {type.Noun}; nhãn cột và danh sách chọn trong file (ví dụ Group) là của {named.Noun}, nhóm sai loại sẽ báo lỗi. " +
                $"Nếu chọn nhầm loại: mở bước 1 đổi lại rồi nạp lại file.");
        // The company warning is raised only when the file records a company, and when either its
        // name or its host differs (ignoring case). Analysis still continues against the selected
        // target.
        if (info is not null && info.Company.Length > 0 &&
            (!info.Company.Equals(target.Name, StringComparison.OrdinalIgnoreCase) ||
             !info.Host.Equals(target.HOST, StringComparison.OrdinalIgnoreCase)))
            summary.Notes.Add($"File được tạo từ công ty {info.Company} ({info.Environment}); bạn đang ghi vào {target.Name} ({target.Environment}). " +
                              "Ứng dụng kiểm tra lại toàn bộ với công ty đang chọn.");
        foreach (var sheetName in parsed.Skipped)
            summary.Notes.Add(
                $"Sheet {sheetName}: màn hình này không nhập kho của {noun} (tồn tối thiểu / tối đa, khóa kho); sheet được bỏ qua, không ghi vào SAP. " +
                "Sửa các thông tin này trong SAP.");
        foreach (var s in parsed.Sheets)
            foreach (var added in s.Added)
                summary.Notes.Add(
                    $"Sheet {s.Name}: cột \"{added}\" không thuộc mẫu của ứng dụng nên không được ghi vào SAP. " +
                    "Muốn ghi cột này: thêm bằng \"Chọn cột…\" ở bước 2 rồi tải lại file.");

        var main = parsed.Main;

        var objects = new List<FileObject>();
        var byCode = new Dictionary<string, FileObject>(StringComparer.Ordinal);
        // Every main row is checked rather than stopping at the first bad one, so the user sees
        // all missing and duplicate ImportIds at once.
        foreach (var (row, values) in main.Rows)
        {
            var code = Text(values.GetValueOrDefault("ImportId"));
            if (code.Length == 0)
            {
                summary.FileErrors.Add($"Sheet {main.Name}, dòng {row}: thiếu {def.ImportIdLabel}.");
                continue;
            }
            // Mỗi đối tượng một số riêng: hai dòng cùng số thì chặn ở đây, chỉ rõ dòng nào trùng.
            if (byCode.TryGetValue(code, out var dup))
                summary.FileErrors.Add($"Sheet {main.Name}, dòng {row}: {def.ImportIdLabel} \"{code}\" bị trùng với dòng {dup.Row}. Mỗi {noun} một số riêng.");
            else
            {
                // The first row with a given ImportId owns the object. byCode compares ordinally,
                // so "A1" and "a1" are separate objects here.
                var file = new FileObject(code, row, values,
                    new Dictionary<string, List<(int Row, Dictionary<string, object?> Values)>>(StringComparer.Ordinal));
                byCode[code] = file;
                objects.Add(file);
            }
        }

        // Each non-main row is attached to the main object with the same ImportId. Rows with an
        // empty or unknown ImportId become file errors.
        foreach (var sheet in parsed.Sheets.Where(s => !s.Sheet.IsMain))
            foreach (var (row, values) in sheet.Rows)
            {
                var id = Text(values.GetValueOrDefault("ImportId"));
                if (id.Length == 0 || !byCode.TryGetValue(id, out var owner))
                    summary.FileErrors.Add($"Sheet {sheet.Name}, dòng {row}: {(id.Length == 0 ? "thiếu " + def.ImportIdLabel : $"{def.ImportIdLabel} \"{id}\" không có ở sheet {main.Name}")}.");
                else
                {
                    // Per-collection lists are created on first use and keep rows in sheet order.
                    if (!owner.Lists.TryGetValue(sheet.Sheet.Collection, out var list)) owner.Lists[sheet.Sheet.Collection] = list = [];
                    list.Add((row, values));
                }
            }

        // The "no objects" message is added only when there is no other error, so a sheet whose
        // rows all lack ImportId does not get two messages.
        if (objects.Count == 0 && summary.FileErrors.Count == 0)
            summary.FileErrors.Add($"Sheet {main.Name} chưa có {noun} nào. Điền từ dòng 3 rồi tải lên lại.");
        if (objects.Count > FileLimit)
            summary.FileErrors.Add($"File có {objects.Count:N0} {noun}, quá {FileLimit:N0} {noun} mỗi lần. Tách thành nhiều file.");
        // Any file error so far returns before a SAP session is opened.
        if (summary.FileErrors.Count > 0)
            return (summary, null);

        cancellationToken.ThrowIfCancellationRequested();
        // The stage label names only child sheets that have rows. "giá" goes first when a price
        // column exists, and the type noun is prepended before everything else.
        var touched = parsed.Sheets.Where(s => !s.Sheet.IsMain && s.Rows.Count > 0).Select(s => s.Sheet.RowWord).ToList();
        if (main.Paths.Any(ItemDefinition.IsPricePath)) touched.Insert(0, "giá");
        if (def is CostCenterDefinition) touched.AddRange(["chiều", "quy tắc phân bổ"]);
        stage(1, $"Đọc SAP: {string.Join(", ", touched.Prepend(type.Noun))}");
        // Dùng chung một kết nối cho mọi lần đọc SAP bên dưới.
        await using var session = _reads.Open(target);

        var catalog = await FieldsAsync(def, target, session, metadata: true, cancellationToken);
        summary.Notes.AddRange(catalog.Notes);

        var layout = new List<SheetLayout>();
        foreach (var s in parsed.Sheets)
        {
            var columns = new List<FileColumn>();
            // ImportId and paths starting with "__" are not SAP fields, so they get no column.
            foreach (var path in s.Paths.Where(p => p != "ImportId" && !p.StartsWith("__", StringComparison.Ordinal)))
            {
                if (catalog.Get(path) is not { } found)
                {
                    // Price-list columns get their own message because a missing price list, not a
                    // missing field, makes them unknown.
                    var gone = ItemDefinition.PriceListOf(path) is int list
                        ? $"Sheet {s.Name}: cột \"{s.Labels.GetValueOrDefault(path, path)}\" là bảng giá số {list}, công ty này không có (hoặc không đọc được bảng giá). Tải lại file ở bước 2."
                        : $"Sheet {s.Name}: cột \"{s.Labels.GetValueOrDefault(path, path)}\" ({path}) không có ở công ty này. Tải lại file mẫu ở bước 2.";
                    summary.FileErrors.Add(gone);
                    continue;
                }
                var (owner, field) = found;
                // A non-empty header text from the file wins over the catalog label for the
                // selected type.
                columns.Add(new FileColumn(path, s.Labels.GetValueOrDefault(path) is { Length: > 0 } raw ? raw : field.LabelFor(type.Code), owner, field));
            }
            layout.Add(new SheetLayout(s.Sheet, columns));
        }
        // Sheet chính trước; các sheet khác giữ thứ tự trong file.
        layout = [.. layout.OrderBy(s => s.Sheet.IsMain ? 0 : 1)];
        summary.Notes.AddRange(catalog.LinkNotesFor(layout));
        var cols = layout[0].Columns;
        var codeLabel = def.MainField(def.KeyProperty).Label;
        var hasCodes = cols.Any(c => c.Path == def.KeyProperty);
        // Every mode other than "add" needs the key column to locate the existing objects.
        if (options.Mode != "add" && !hasCodes)
            summary.FileErrors.Add($"Sheet {main.Name} không có cột {codeLabel}: cần mã để tìm {type.Noun} cần sửa. Tải file ở bước 2 (Lấy dữ liệu đang có trong SAP, hoặc file mẫu của việc này).");
        var branches = parsed.Sheets.FirstOrDefault(s => s.Sheet == BusinessPartnerDefinition.Branches);
        // BranchesAsync is queried only when the branches sheet actually has rows.
        if (branches?.Rows is { Count: > 0 } && !await BranchesAsync(session, cancellationToken, null))
            summary.FileErrors.Add("Công ty không dùng chi nhánh, nhưng sheet " + branches.Name + " có dữ liệu. Xóa các dòng của sheet này rồi tải lên lại.");
        // In add mode, each company-mandatory top-level field (key without a '.') marked true must
        // be a main-sheet column. This is checked only when the catalog knows the field.
        if (options.Mode == "add")
            foreach (var (path, _) in catalog.UserMandatory.Where(m => m.Value && !m.Key.Contains('.')))
                if (!cols.Any(c => c.Path == path) && catalog.Get(path) is { } required)
                    summary.FileErrors.Add($"Sheet {main.Name} thiếu cột \"{required.Item2.LabelFor(type.Code)}\": trường bắt buộc của công ty khi thêm mới. Thêm cột bằng \"Chọn cột…\" ở bước 2 rồi tải lại file mẫu.");
        if (summary.FileErrors.Count > 0)
            return (summary, null);

        // A negative series means codes are typed manually. Otherwise, non-edit modes re-read the
        // chosen series and take its Manual flag. If that read fails, manual stays false.
        var manual = options.Series < 0;
        if (options.Mode != "edit" && options.Series >= 0)
            try
            {
                var series = SeriesOf(await SeriesAsync(def, session, target, cancellationToken), type.Code).FirstOrDefault(s => s.Series == options.Series);
                if (series is null)
                {
                    summary.FileErrors.Add($"Series đã chọn ở bước 1 không còn dùng được (đã khóa hoặc không phải series của {type.Noun}). Mở bước 1 chọn lại.");
                    return (summary, null);
                }
                manual = series.Manual;
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Đọc lại không được là không biết series của công ty, không phải cho ghi tự do; SAP
                // tự kiểm series khi ghi.
                summary.Notes.Add($"Không đọc lại được series của công ty; SAP kiểm tra series khi ghi. {SapReadQueries.Reason(exception)}");
            }

        // Example: Mode "add" with a series whose Manual is false gives ignoreCode true. File
        // codes are then dropped, keys stays empty and nothing is matched against SAP.
        var ignoreCode = options.Mode == "add" && !manual;
        if (ignoreCode && hasCodes && main.Rows.Any(r => Text(r.Item2.GetValueOrDefault(def.KeyProperty)).Length > 0))
            summary.Notes.Add($"Sheet {main.Name}: cột {codeLabel} không dùng vì bước 1 chọn để SAP cấp mã theo series; mã ghi trong cột này được bỏ qua, SAP cấp mã khi ghi. Muốn dùng mã trong file: chọn \"Tự gõ mã trong file\" ở bước 1.");
        var notes = new List<string>();
        var lookups = layout.SelectMany(s => s.Columns).Select(c => c.Field.Lookup).OfType<string>().ToList();
        var lists = await ListsAsync(session, lookups, type, notes, cancellationToken);
        summary.Notes.AddRange(notes);
        var groups = new Dictionary<string, List<ListValue>>();
        // When the definition has several types and a Groups lookup is used, groups are read for
        // the selected type. A failure leaves the dictionary empty without a note.
        if (def.Types.Count > 1 && lookups.Contains("Groups"))
            try { groups = await ListsAsync(session, ["Groups"], def.Types.First(t => t.Code == type.Code), [], cancellationToken); }
            catch (Exception exception) when (!(exception is OperationCanceledException && cancellationToken.IsCancellationRequested)) { }
        // Keys take the form "Table.Column" and ignore case. Only lengths that parse as positive
        // integers are stored.
        var lengths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (Dictionary<string, object?> meta in (await session.ReadAsync("MdColumnLengths", SapReadArgs.List(
                            "tables", layout.Select(s => s.Sheet.Table).ToList()), cancellationToken)).Rows)
                if (int.TryParse(Convert.ToString(meta["Length"], CultureInfo.InvariantCulture), out var length) && length > 0)
                    lengths[$"{meta["TableName"]}.{meta["ColumnName"]}"] = length;
        }
        catch (Exception exception) when (!(exception is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            summary.Notes.Add("Không đọc được độ dài cột của công ty (chỉ đọc được qua kết nối DB / DI API); SAP kiểm tra độ dài khi ghi.");
        }

        // Keys are distinct ordinally, so "A1" and "a1" are both requested in the exact read.
        var keys = ignoreCode
            ? new List<string>()
            : objects.Select(o => Text(o.Values.GetValueOrDefault(def.KeyProperty))).Where(c => c.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        var current = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        var select = ServiceLayerSelect(def, layout);
        var readLists = ReadLists(layout);
        // Each chunk of at most ReadChunk codes is requested with a limit equal to its size.
        // summary.Source is overwritten per chunk, so it reflects the last read.
        foreach (var chunk in keys.Chunk(ReadChunk))
        {
            var read = await session.ReadMasterAsync(new MasterReadRequest(def.Entity, new MasterFilter { Codes = [.. chunk] },
                MasterReadFields.Full, readLists, chunk.Length, false, select), cancellationToken);
            summary.Source = SapReadService.SourceName(read.Source);
            foreach (var element in read.Objects)
                if (element.TryGetProperty(def.KeyProperty, out var code) && code.GetString() is { } key)
                    current[key] = element;
        }

        // Mã chỉ khác chữ hoa / thường với mã đã có trong SAP cũng là trùng.
        var missing = keys.Where(k => !current.ContainsKey(k)).ToList();
        // current ignores case, so missing holds codes with no exact or case-variant hit in the
        // first read.
        var onlyCase = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (missing.Count > 0)
            try
            {
                foreach (var chunk in missing.Chunk(ReadChunk))
                {
                    var read = await session.ReadMasterAsync(new MasterReadRequest(def.Entity, new MasterFilter { CodesAnyCase = [.. chunk] },
                        MasterReadFields.Full, readLists, chunk.Length * 2, false, select), cancellationToken);
                    foreach (var element in read.Objects)
                        if (element.TryGetProperty(def.KeyProperty, out var code) && code.GetString() is { } key)
                            if (current.TryAdd(key, element))
                                onlyCase.Add(key);
                }
            }
            catch (Exception exception) when (!(exception is OperationCanceledException && cancellationToken.IsCancellationRequested))
            {
                summary.Notes.Add($"Không kiểm được mã chỉ khác chữ hoa / thường với mã đã có trong SAP (cần kết nối DB hoặc DI API). {SapReadQueries.Reason(exception)}");
            }
        cancellationToken.ThrowIfCancellationRequested();
        stage(2, "So sánh với SAP");

        // The plan carries everything the later write needs, including the raw file bytes and the
        // resolved layout. ServiceLayerWrites is true for any connection method other than
        // "DI_API".
        var plan = new Plan
        {
            Def = def,
            Target = target,
            Type = type,
            Mode = options.Mode,
            Series = options.Series,
            Manual = manual,
            IgnoreCode = ignoreCode,
            ServiceLayerWrites = _storage.ResolveServiceLayer(target).ConnectionMethod != "DI_API",
            FileName = fileName,
            Content = content,
            Fields = catalog,
            Lists = lists,
            Layout = layout,
            File = parsed
        };
        // Item settings are loaded into the plan before any item is built, and BuildItem receives
        // the same plan.
        if (definition is ItemDefinition)
            await ItemSettingsAsync(plan, session, summary.Notes, cancellationToken);
        foreach (var file in objects)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // With ignoreCode the code is empty, so no SAP object and no case-only flag is passed
            // to BuildItem.
            var code = ignoreCode ? "" : Text(file.Values.GetValueOrDefault(def.KeyProperty));
            plan.Items.Add(BuildItem(file,
                code.Length > 0 && current.TryGetValue(code, out var match) ? match : null,
                code.Length > 0 && onlyCase.Contains(code),
                plan, cols, groups, lengths, main.Name));
        }

        stage(3, def is ItemDefinition ? "Kiểm tra danh mục, đơn vị tính, giao dịch kho" :
            def is CostCenterDefinition ? "Kiểm tra danh mục, độ dài, ngày hiệu lực" :
            "Kiểm tra danh mục, độ dài, UDF");
        // Duplicate codes are compared ignoring case, and the first row in each group stays clean.
        // Example: "A1" on row 3 and "a1" on row 7 puts an error on row 7 that points to row 3.
        var codeColumn = cols.FirstOrDefault(c => c.Path == def.KeyProperty);
        foreach (var dup in plan.Items.Where(i => i.Code.Length > 0)
                     .GroupBy(i => i.Code, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            foreach (var item in dup.Skip(1))
                // Cùng mã chỉ khác chữ HOA/thường cũng là trùng
                item.Issues.Add(At("error", main.Name, item.Row, codeColumn, $"mã \"{item.Code}\" trùng với dòng {dup.First().Row} của file. Mỗi {type.Noun} chỉ một dòng.", null, true));
        // These checks run over the whole plan after all items exist, since they compare items
        // against each other and against SAP.
        await CheckPartnerReferences(plan, session, cancellationToken, summary.Notes, main.Name);
        await WarnLookAlikesAsync(plan, session, main.Name, cancellationToken);
        if (definition is ItemDefinition)
            await CheckLockedFieldsAsync(plan, session, main.Name, summary.Notes, cancellationToken);
        if (definition is CostCenterDefinition)
            await CheckDistributionRulesAsync(plan, session, main.Name, summary.Notes, cancellationToken);
        foreach (var item in plan.Items)
        {
            // An item with any error becomes kind "error" whatever kind it was given, before it is
            // copied to the summary rows.
            if (item.Error) item.Kind = "error";
            summary.Rows.Add(new MasterCheckRow
            {
                ImportId = item.ImportId,
                RowNumber = item.Row,
                Code = item.Code,
                Name = item.Name,
                Kind = item.Kind,
                Scope = item.ScopeText,
                Changes = item.Changes,
                Issues = item.Issues,
                Skip = item.Skip
            });
        }
        // Each item has exactly one kind, so these five counts add up to the item count.
        summary.Add = plan.Items.Count(r => r.Kind == "add");
        summary.Edit = plan.Items.Count(r => r.Kind == "edit");
        summary.Same = plan.Items.Count(r => r.Kind == "same");
        summary.Skip = plan.Items.Count(r => r.Kind == "skip");
        summary.Errors = plan.Items.Count(r => r.Kind == "error");
        // Warnings counts non-error items with at least one warning issue, so such an item is also
        // counted under its own kind.
        summary.Warnings = plan.Items.Count(r => r.Kind != "error" && r.Issues.Any(i => i.Severity == "warning"));
        return (summary, plan);
    }
}
