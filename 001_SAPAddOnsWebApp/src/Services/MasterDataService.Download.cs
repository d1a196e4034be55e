using System.Buffers;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;
using ClosedXML.Excel;

namespace SAP_AddOns_WebApp.Services;

using SAP_AddOns_WebApp.Models;

/// <summary>
/// Dữ liệu danh mục — tải xuống Excel và nạp lại.
/// </summary>
public sealed partial class MasterDataService
{
    /// <summary>
    /// Bố cục của MỘT LẦN tải — từng sheet cùng danh sách cột, lấy theo mẫu đã lưu hoặc preset.
    /// </summary>
    internal static List<SheetLayout> Layout(MasterDataService.FieldSet fields, IReadOnlyList<DocumentTemplateColumn> template, MasterType type, bool withCode, IEnumerable<string>? lists = null, bool branches = true, PriceColumns? prices = null)
    {
        MasterDefinition definition = fields.Def;
        prices ??= PriceColumns.None;
        Dictionary<MasterSheet, List<FileColumn>> byRow = definition.FileSheets.ToDictionary(s => s, _ => new List<FileColumn>());
        List<FileColumn> main = byRow[definition.Main];
        // Mã (CardCode/ItemCode) luôn đứng đầu sheet chính — đó là cột quyết định dòng mới hay dòng sửa.
        if (withCode)
        {
            if (fields.Get(definition.KeyProperty) is var (sheet, field))
                main.Add(new FileColumn(definition.KeyProperty, field.LabelFor(type.Code), sheet, field));
        }
        // Chỉ xuất giá: từ mẫu chỉ giữ cột tên, còn lại là các cột giá thêm ở dưới.
        IEnumerable<DocumentTemplateColumn> kept = prices.Only
            ? template.Where(c => c.Path == definition.NameProperty).DefaultIfEmpty(new DocumentTemplateColumn { Path = definition.NameProperty })
            : template;
        foreach (DocumentTemplateColumn column in kept)
        {
            if (fields.Get(column.Path) is not var (sheet, field)) continue;
            // Skips duplicates of a path already placed on the sheet. It also skips price paths,
            // which come only from the chosen price lists below, and unoffered fields, so a stale
            // saved template cannot bring them back.
            if (byRow[sheet].Any(c => c.Path == column.Path) || ItemDefinition.IsPricePath(column.Path) || fields.Unoffered.Contains(column.Path)) continue;
            // Guards against a template that lists the key property: the key column is placed only
            // by the withCode branch, or left out on purpose when withCode is false.
            if (sheet.IsMain && field.Property == definition.KeyProperty) continue; // đã có cột mã
            // Nhãn do thợ đặt thì giữ; còn trống hoặc vẫn là nhãn mặc định của ô thì lấy nhãn theo loại thẻ.
            IEnumerable<string?> defaults = [field.Label, field.LabelVendor, field.LabelLead];
            // Ordinal comparison means a label that differs from a default only by case counts as
            // a custom label and is kept.
            string label = column.Label.Length > 0 && !defaults.Contains(column.Label, StringComparer.Ordinal)
                ? column.Label
                : field.LabelFor(type.Code);
            byRow[sheet].Add(new FileColumn(column.Path, label, sheet, field));
        }
        // Cột giá chèn trước Active — mỗi bảng giá: giá rồi đến loại tiền kề nhau.
        List<FileColumn> pricesOnly = [.. prices.Lists.SelectMany(n => new[] { $"ItemPrice:{n}", prices.Currency ? $"ItemPriceCurrency:{n}" : "" })
            .Where(p => p.Length > 0).Select(p => fields.Get(p) is var (s, f)
                ? new FileColumn(p, f.Label, s, f) : null).OfType<FileColumn>()];
        int activeIndex = main.FindIndex(c => c.Path == "Active");
        // When there is no Active column, the price columns are appended at the end. For lists [1,
        // 2] with currency on, the order is ItemPrice:1, ItemPriceCurrency:1, ItemPrice:2,
        // ItemPriceCurrency:2, inserted as one block.
        main.InsertRange(activeIndex < 0 ? main.Count : activeIndex, pricesOnly);
        // Sheet danh sách không được chọn thì bỏ; được chọn mà chưa có cột thì lấy cột preset và cột khoá.
        // Nilai <c>null</c> nghĩa là KHÔNG giới hạn.
        if (lists != null || prices.Only)
        {
            // In the prices-only export every list sheet is cleared, because the empty keep set
            // matches no collection. When lists is null and prices.Only is false, this whole block
            // is skipped and every list sheet stays as the template left it.
            HashSet<string> keep = prices.Only ? [] : lists!.ToHashSet(StringComparer.Ordinal);
            foreach (MasterSheet sheet in definition.FileLists)
            {
                if (!keep.Contains(sheet.Collection))
                {
                    byRow[sheet].Clear();
                }
                else if (byRow[sheet].Count == 0)
                {
                    foreach (MasterField field in sheet.Fields.Where(f => f.Preset || sheet.KeyProperties.Contains(f.Property)))
                    {
                        if (fields.Get(sheet.Path(field)) is var (_, f)) byRow[sheet].Add(new FileColumn(sheet.Path(field), field.LabelFor(type.Code), sheet, f));
                    }
                }
            }
        }
        // "Lưu thêm nhánh" tắt thì bỏ hết cột của sheet nhánh.
        if (!branches && byRow.ContainsKey(BusinessPartnerDefinition.Branches))
        {
            byRow[BusinessPartnerDefinition.Branches].Clear();
        }
        foreach (MasterSheet sheet in definition.FileLists)
        {
            // Cột dẫn của từng sheet danh sách đứng đầu, theo thứ tự LeadProperties.
            byRow[sheet] = [.. byRow[sheet].OrderBy(c => Array.IndexOf(definition.LeadProperties(sheet), c.Field.Property) is var index && index >= 0 ? index : 99)];
        }
        // The main sheet is always returned, even with no columns. Other sheets appear only when
        // they still have columns, in FileSheets order.
        return definition.FileSheets.Where(s => s.IsMain || byRow[s].Count > 0).Select(s => new SheetLayout(s, byRow[s])).ToList();
    }

    /// <summary>Mẫu lưu lại NẾU có; không có mới trả preset.</summary>
    private List<DocumentTemplateColumn> TemplateOrPreset(UdfSapTargetRow target, MasterDataService.FieldSet fields, bool branches) =>
        GetSaved(fields.Def, target) ?? [.. Preset(fields, branches).Select(p => new DocumentTemplateColumn { Path = p, Label = fields.ByPath[p].Field.Label })];

    /// <summary>
    /// File mẫu cần cột mã, trừ khi chỉ thêm mới với mã tự sinh.
    /// </summary>
    private static bool NeedsCode(string mode, bool manual) => mode != "add" || manual;

    /// <summary>Đếm danh mục + số dòng của từng danh sách.</summary>
    public async Task<MasterCountResponse> CountAsync(MasterDefinition definition, MasterDownloadRequest request, CancellationToken cancellationToken)
    {
        UdfSapTargetRow target = Target(request);
        MasterType type = definition.TypeOf(request.CardType);
        ISapReads reads = _reads.Open(target);
        try
        {
            MasterFilter filter = ExportFilter(definition, request, type);
            // The count reads keys only, with the same 20,000 cap used for the download. When
            // Count is above the cap, TooMany is set and the per-list counts are skipped.
            MasterReadResult counted = await reads.ReadMasterAsync(new MasterReadRequest(definition.Entity, filter, MasterReadFields.Keys, [], ExportLimit, true), cancellationToken);
            MasterCountResponse response = new() { Count = counted.Count, TooMany = counted.Count > ExportLimit, Limit = ExportLimit, Source = SapReadService.SourceName(counted.Source) };
            // Xuất theo giá không có danh sách nên không đếm danh sách nào.
            List<string> lists = request.Columns == "prices" ? [] : [.. request.Lists.Where(l => definition.SheetOf(l) is { IsMain: false })];
            if (counted.Count > 0 && !response.TooMany && lists.Count > 0
                && await reads.CountMasterListsAsync(new MasterReadRequest(definition.Entity, filter, MasterReadFields.Keys, lists, ExportLimit, false), cancellationToken) is { } counts)
            {
                // A list missing from the returned counts is shown as 0 rather than being left
                // out.
                response.Lists = [.. lists.Select(l => new MasterListCount { Id = l, Count = counts!.GetValueOrDefault(l) })];
            }
            return response;
        }
        finally { await reads.DisposeAsync(); }
    }

    /// <summary>Bộ lọc xuất — dùng chung cho Đếm và Tải để hai bên không trôi khác nhau.</summary>
    private static MasterFilter ExportFilter(MasterDefinition definition, MasterDownloadRequest request, MasterType type)
    {
        MasterExportFilter request2 = request.Filter;
        // Codes are trimmed, emptied ones dropped and duplicates removed before the 5,000 limit is
        // checked. A request with 6,000 entries that collapse to 4,000 distinct codes therefore
        // passes.
        List<string> codes = [.. request2.Codes.Select(c => c.Trim()).Where(c => c.Length > 0).Distinct(StringComparer.Ordinal)];
        if (codes.Count > 5_000) throw new ArgumentException("Danh sách mã tối đa 5.000 mã mỗi lần.");
        return new MasterFilter
        {
            CardType = definition.TypeColumn.Length > 0 ? type.Code : "",
            Groups = request2.Groups,
            CodeFrom = request2.CodeFrom.Trim(), CodeTo = request2.CodeTo.Trim(), Codes = codes,
            NameContains = request2.NameContains.Trim(),
            ActiveOnly = request2.ActiveOnly,
            ManageBy = definition is ItemDefinition ? request2.ManageBy : "",
            SkipSystem = true
        };
    }

    /// <summary>Nội dung file đã giữ theo mã xem trước, hoặc null khi không còn giữ.</summary>
    public MasterPreview? GetPreview(string id) => _previews.TryGetValue(id, out (MasterPreview Preview, DateTimeOffset) hit) ? hit.Preview : null;

    /// <summary>Giữ nội dung file xem trước — chỉ giữ 20 file mới nhất.</summary>
    private string KeepPreview(MasterPreview preview)
    {
        // Keeps at most 19 of the existing previews, newest first by KeptAt, so adding the new one
        // gives 20 in total. Removal runs before the insert so the new entry can never be evicted
        // here.
        foreach (KeyValuePair<string, (MasterPreview Preview, DateTimeOffset KeptAt)> old in _previews.OrderByDescending(p => p.Value.KeptAt).Skip(19).ToArray())
            _previews.TryRemove(old.Key, out _);
        string id = Guid.NewGuid().ToString("N");
        _previews[id] = (preview, DateTimeOffset.UtcNow);
        return id;
    }

    /// <summary>Tạo file mẫu hoặc file xuất của danh mục và giữ bản xem trước.</summary>
    public async Task<Download> DownloadAsync(MasterDefinition definition, MasterDownloadRequest request, CancellationToken cancellationToken)
    {
        UdfSapTargetRow target = Target(request);
        MasterType type = definition.TypeOf(request.CardType);
        if (!MasterModes.IsValid(request.Mode))
        {
            throw new ArgumentException("Chọn việc cần làm ở bước 1.");
        }
        ISapReads reads = _reads.Open(target);
        try
        {
            List<string> notes = [];
            MasterDataService.FieldSet fields = await FieldsAsync(definition, target, reads, true, cancellationToken);
            notes.AddRange(fields.Notes);
            bool branches = await BranchesAsync(reads, cancellationToken);
            bool export = request.Source == "export";
            // Manual numbering matters only for templates. An export always carries the code
            // column, so the series lookup is skipped for exports.
            bool manual = !export && await IsManualAsync(definition, reads, target, type, request.Series, cancellationToken);
            // Chỉ giữ các bảng giá có trong danh mục.
            HashSet<int> numbers = [.. fields.PriceLists.Select(l => l.Number)];
            // Requested price lists not in the catalogue are dropped, as are repeats. Prices-only
            // is never applied in add mode, since new records need their full columns.
            PriceColumns prices = definition is ItemDefinition
                ? new PriceColumns(request.PriceLists.Where(numbers.Contains).Distinct().ToList(), request.PriceCurrency,
                    request.Columns == "prices" && request.Mode != "add")
                : PriceColumns.None;
            List<SheetLayout> layout = Layout(fields, TemplateOrPreset(target, fields, branches), type,
                export || NeedsCode(request.Mode, manual), export ? request.Lists : null, branches, prices);
            notes.AddRange(fields.LinkNotesFor(layout));
            Dictionary<string, List<ListValue>> lists = await ListsAsync(reads, layout.SelectMany(s => s.Columns).Select(c => c.Field.Lookup).OfType<string>(), type, notes, cancellationToken);
            Dictionary<MasterSheet, List<Dictionary<string, object?>>> rows = [];
            if (export)
            {
                MasterFilter filter = ExportFilter(definition, request, type);
                MasterReadResult collected = await reads.ReadMasterAsync(new MasterReadRequest(definition.Entity, filter, MasterReadFields.Full,
                    ReadLists(layout), ExportLimit, false, ServiceLayerSelect(definition, layout)), cancellationToken);
                // This check runs before the empty check, so an over-limit filter reports "too
                // many" rather than "none".
                if (collected.TooMany)
                {
                    throw new ArgumentException($"Có hơn {ExportLimit:N0} {type.Noun} khớp điều kiện lọc. Lọc thêm (nhóm, khoảng mã…) rồi tải lại.");
                }
                if (collected.Objects.Count == 0)
                {
                    throw new ArgumentException("Không có " + type.Noun + " nào khớp điều kiện lọc.");
                }
                rows = ExportRows(collected.Objects, layout, fields, lists);
            }
            MasterDataService.FileInfo info = new(definition.Entity, type.Code, export ? "EXPORT" : "TEMPLATE",
                target.Environment, target.HOST, target.Name, request.Mode, request.Series.ToString(CultureInfo.InvariantCulture));
            // Example rows go only into templates. Exports carry real rows instead, and templates
            // keep rows empty.
            Dictionary<MasterSheet, List<Dictionary<string, object?>>>? examples = export ? null : ExampleRows(layout, fields, lists, type);
            byte[] bytes = WriteBook(layout, rows, fields, lists, info, type, notes, request.Mode, manual, null, false, examples);
            string name = definition.FileName(type, export ? "EXPORT" : "TEMPLATE", target.Name, DateTime.Now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture));
            // The preview is built from the same layout, rows and examples as the workbook, so the
            // kept preview matches the downloaded file.
            string preview = KeepPreview(Preview(name, layout, rows, examples, fields, lists, type));
            return new Download(bytes, name, preview);
        }
        finally { await reads.DisposeAsync(); }
    }

    /// <summary>Danh sách cần đọc: các sheet phụ trong bố cục cộng danh sách mà cột của sheet chính chạm tới.</summary>
    internal static List<string> ReadLists(IEnumerable<SheetLayout> layout) =>
        [.. layout.Where(s => !s.Sheet.IsMain).Select(s => s.Sheet.Collection)
            .Concat(layout.Where(s => s.Sheet.IsMain).SelectMany(s => s.Columns).Select(c => c.Field.Row?.Collection).OfType<string>())
            .Distinct(StringComparer.Ordinal)];

    /// <summary>Dòng mẫu của từng sheet, theo các tình huống mà định nghĩa danh mục đưa ra.</summary>
    private static Dictionary<MasterSheet, List<Dictionary<string, object?>>> ExampleRows(List<SheetLayout> layout, MasterDataService.FieldSet fields, Dictionary<string, List<ListValue>> lists, MasterType type)
    {
        MasterDefinition definition = fields.Def;
        Dictionary<MasterSheet, List<Dictionary<string, object?>>> rows = [];
        foreach ((MasterSheet sheet, List<FileColumn> columns) in layout)
        {
            List<Dictionary<string, object?>> examples = rows[sheet] = [];
            IEnumerable<(int Number, string? Kind)> scenarios = definition.ExampleRowsOf(sheet);
            foreach ((int number, string? kind) in scenarios)
            {
                // The example code is derived only when the layout has a column at
                // BusinessPartnerDefinition.KeyProperty. Otherwise code stays null for every
                // example value.
                string? code = columns.FirstOrDefault(c => c.Path == definition.KeyProperty) is { } key
                    ? Convert.ToString(definition.ExampleValue(key.Sheet, key.Field.Property, number, kind ?? "", type), CultureInfo.InvariantCulture) : null;
                // ImportId is the scenario number, so the example rows on different sheets of one
                // scenario share the same ImportId.
                Dictionary<string, object?> row = new(StringComparer.Ordinal) { ["ImportId"] = number.ToString(CultureInfo.InvariantCulture) };
                foreach (FileColumn column in columns)
                {
                    row[column.Path] = ExampleValue(column, number, code, kind, fields, lists, type);
                }
                examples.Add(row);
            }
        }
        return rows;
    }

    /// <summary>Giá trị hiển thị: ngày theo dd/MM/yyyy, còn lại như <see cref="DocumentWorkbook.Display"/>.</summary>
    private static string Shown(object? value) => value is DateTime day ? day.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : DocumentWorkbook.Display(value);
}
