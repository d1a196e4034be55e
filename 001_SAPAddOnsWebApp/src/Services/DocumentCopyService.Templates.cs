/*
 * Builds, validates and stores the column templates used to export source documents for copying,
 * with one template per company target and source document type. LoadTemplateCatalogAsync puts the
 * fixed link and quantity fields ahead of the fields loaded through _templates and rewrites each
 * loaded field's note from the copy rules. SaveTemplateAsync checks the chosen columns against a
 * freshly built catalog, inserts any missing required fixed columns and saves the result as JSON
 * under TemplateKey. ExportTemplate returns the saved template, or a default column set when none
 * with columns is stored. All three read the same static field tables.
 */
using System.Globalization;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentCopyService
{
    /// <summary>
    /// A null naming policy serializes properties under their declared names.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadOptions = new() { PropertyNamingPolicy = null };
    private static readonly string[] DateFormats = ["yyyy-MM-dd", "yyyyMMdd"];
    private static readonly TimeSpan CheckLifetime = TimeSpan.FromHours(4);
    private static readonly TimeSpan LotCheckLifetime = TimeSpan.FromHours(4);
    private static readonly CultureInfo Vietnamese = CultureInfo.GetCultureInfo("vi-VN");
    private static readonly string[] AttributeDates = ["yyyy-MM-dd", "yyyyMMdd"];

    /// <summary>
    /// Loaded fields with these paths count as locked for every flow in LoadTemplateCatalogAsync.
    /// </summary>
    private static readonly string[] NoSourceFixed =
        ["ImportId", "DocumentLines[0].ItemCode", "DocumentLines[0].WarehouseCode", "DocumentLines[0].Quantity", "Lot.Distinct"];

    /// <summary>
    /// These entries always head the catalog. The five marked Required (all but DocNum) are forced
    /// into every template SaveTemplateAsync stores.
    /// </summary>
    private static readonly DocumentTemplateField[] FixedFields =
    [
        new DocumentTemplateField
        {
            Path = "ObjType", Label = "ObjType", Scope = "Header", Section = "Liên kết chứng từ gốc",
            DataType = "Edm.Int32", Selectable = true, Required = true,
            Note = "Loại chứng từ nguồn; ứng dụng dùng để điền BaseType. Luôn có, không sửa.",
        },
        new DocumentTemplateField
        {
            Path = "DocEntry", Label = "DocEntry", Scope = "Header", Section = "Liên kết chứng từ gốc",
            DataType = "Edm.Int32", Selectable = true, Required = true,
            Note = "Khóa chứng từ nguồn; ứng dụng dùng để điền BaseEntry. Luôn có, không sửa.",
        },
        new DocumentTemplateField
        {
            Path = "DocumentLines[0].LineNum", Label = "LineNum", Scope = "Lines", Section = "Liên kết chứng từ gốc",
            DataType = "Edm.Int32", Selectable = true, Required = true,
            Note = "Khóa dòng của chứng từ nguồn; ứng dụng dùng để điền BaseLine. Luôn có, không sửa.",
        },
        new DocumentTemplateField
        {
            Path = "DocNum", Label = "Số chứng từ gốc", Scope = "Header", Section = "Đối tác",
            DataType = "Edm.String", Selectable = true,
            Note = "Số chứng từ nguồn kèm tên series, để người dùng nhận ra chứng từ.",
        },
        new DocumentTemplateField
        {
            Path = "DocumentLines[0].RemainingOpenQuantity", Label = "SL còn lại", Scope = "Lines", Section = "Số lượng và giá",
            DataType = "Edm.Double", Selectable = true, Required = true,
            Note = "Số lượng còn mở của dòng nguồn lúc xuất file; chỉ xem.",
        },
        new DocumentTemplateField
        {
            Path = "DocumentLines[0].Quantity", Label = "SL lần này", Scope = "Lines", Section = "Số lượng và giá",
            DataType = "Edm.Double", Selectable = true, Required = true,
            Note = "Số lượng lấy lần này; điền sẵn bằng SL còn lại. Nhập 0 hoặc xóa dòng nếu không lấy.",
        },
    ];

    /// <summary>
    /// Used as the preset list and as the fallback export layout. Each path must exist in
    /// FixedFields or in ExportTemplate's labels map, otherwise that lookup throws.
    /// </summary>
    private static readonly string[] DefaultColumns =
    [
        "DocNum", "CardCode", "CardName", "DocDate", "NumAtCard", "Comments",
        "DocumentLines[0].ItemCode", "DocumentLines[0].ItemDescription",
        "DocumentLines[0].RemainingOpenQuantity", "DocumentLines[0].Quantity", "DocumentLines[0].WarehouseCode",
    ];

    /// <summary>
    /// Serializes the five parts, upper-cased with null read as "", as a JSON array, so matching
    /// ignores case. For example, Environment "prod", HOST null, Name "Demo" and source "17" give
    /// ["PROD","","DEMO","COPY_EXPORT","17"].
    /// </summary>
    private static string TemplateKey(UdfSapTargetRow target, string sourceType) =>
        JsonSerializer.Serialize(new[] { target.Environment, target.HOST, target.Name, "COPY_EXPORT", sourceType }.Select(x => (x ?? "").ToUpperInvariant()));

    /// <summary>
    /// Returns null when nothing is stored. It reads with default serializer options, which match
    /// how SaveTemplateAsync writes.
    /// </summary>
    private SavedDocumentTemplate? SavedTemplate(UdfSapTargetRow target, string sourceType)
    {
        var json = _configurations.ReadDocumentTemplate(TemplateKey(target, sourceType));
        return json is null ? null : JsonSerializer.Deserialize<SavedDocumentTemplate>(json);
    }

    /// <summary>
    /// The source type must be a known object type and must also be a source in at least one copy
    /// flow. LoadTemplateCatalogAsync relies on this to get a non-empty target list.
    /// </summary>
    private static void Validate(DocumentCopyTemplateRequest request)
    {
        if (request.Target is null || string.IsNullOrWhiteSpace(request.Target.Name))
            throw new ArgumentException("Chọn công ty trước.");
        if (!DocumentCopyFlows.ObjectTypes.ContainsKey(request.SourceType) ||
            !DocumentCopyFlows.Targets.Values.Any(s => s.Contains(request.SourceType)))
            throw new ArgumentException("Loại chứng từ gốc không hợp lệ.");
    }

    public async Task<DocumentTemplateCatalog> LoadTemplateCatalogAsync(DocumentCopyTemplateRequest request, CancellationToken cancellationToken)
    {
        Validate(request);
        var loaded = await _templates.GetCatalogAsync(new DocumentTemplateRequest
            { DocumentType = request.SourceType, Target = request.Target }, cancellationToken);
        var catalog = new DocumentTemplateCatalog
        {
            Saved = SavedTemplate(request.Target, request.SourceType),
            Warnings = loaded.Warnings,
        };
        // Fixed fields come first; a loaded field with the same path is left out, so each path
        // stands once (SaveTemplateAsync's dictionary is keyed by path). Loaded fields are
        // always added with Required = false.
        catalog.Fields.AddRange(FixedFields);
        // These are the keys of every flow that can be built from this source type.
        var targets = DocumentCopyFlows.Targets
            .Where(f => f.Value.Contains(request.SourceType)).Select(f => f.Key).ToList();
        foreach (var field in loaded.Fields.Where(f => f.Scope is "Header" or "Lines" && FixedFields.All(x => x.Path != f.Path)))
        {
            // A field is locked when its path is in NoSourceFixed or equals the base-document
            // rule's path. Because targets is non-empty, a path outside both ends up with the
            // NewDocument note, or else keeps its loaded note.
            var locked = targets.Where(t => NoSourceFixed.Contains(field.Path) || field.Path == _rules.BaseDocument.Path).ToList();
            var note = locked.Count == targets.Count ? "🔒 Lấy từ chứng từ nguồn, không sửa được khi tạo chứng từ dựa trên chứng từ này."
                : locked.Count > 0 ? $"🔒 Không sửa được khi tạo {string.Join(", ", locked.Select(DocumentCopyWorkbook.Lower))}; sửa được ở các luồng khác."
                : _rules.NewDocument.ContainsKey(field.Path) ? "Của chứng từ mới: điền sẵn giá trị cho chứng từ mới và gửi đúng như trong file." : field.Note;
            catalog.Fields.Add(new DocumentTemplateField
            {
                Path = field.Path, Label = field.Label, Scope = field.Scope, Section = field.Section,
                DataType = field.DataType, Selectable = field.Selectable, Required = false, Note = note,
            });
        }
        // Distinct keeps the first occurrence, giving 13 paths: ObjType, DocEntry, LineNum,
        // RemainingOpenQuantity and Quantity, then DocNum, CardCode, CardName, NumAtCard,
        // Comments, ItemCode, ItemDescription and WarehouseCode, with DocDate dropped.
        catalog.Preset = FixedFields.Where(f => f.Required).Select(f => f.Path)
            .Concat(DefaultColumns).Distinct().Where(path => path != "DocDate").ToList();
        return catalog;
    }

    public async Task<SavedDocumentTemplate> SaveTemplateAsync(DocumentCopyTemplateRequest request, CancellationToken cancellationToken)
    {
        Validate(request);
        if (request.Columns is null || request.Columns.Count is < 1 or > 250) throw new ArgumentException("Chọn 1–250 cột.");
        // Null entries and duplicate paths are rejected. Paths are compared ordinally, so
        // differently cased paths are not duplicates here, but they must still match a catalog
        // path exactly.
        if (request.Columns.Any(c => c is null) || request.Columns.Select(c => c.Path).Distinct(StringComparer.Ordinal).Count() != request.Columns.Count)
            throw new ArgumentException("Danh sách cột không hợp lệ hoặc bị trùng.");
        // The catalog is rebuilt so that only paths selectable right now are accepted.
        var catalog = await LoadTemplateCatalogAsync(request, cancellationToken);
        var fields = catalog.Fields.Where(f => f.Selectable).ToDictionary(f => f.Path, StringComparer.Ordinal);
        if (request.Columns.FirstOrDefault(c => !fields.ContainsKey(c.Path)) is { } invalid)
            throw new ArgumentException($"Cột '{invalid.Path}' không dùng được cho chứng từ gốc này.");
        // The data type always comes from the catalog. A blank label falls back to the catalog
        // label, and any other label is trimmed and cut to 256 characters.
        var columns = request.Columns.Select(c => new DocumentTemplateColumn
        {
            Path = c.Path, DataType = fields[c.Path].DataType,
            Label = string.IsNullOrWhiteSpace(c.Label) ? fields[c.Path].Label : c.Label.Trim()[..Math.Min(c.Label.Trim().Length, 256)],
        }).ToList();
        // Walking the required fields in reverse and inserting each at 0 keeps them in FixedFields
        // order at the front. For example, choosing ItemCode and Quantity yields ObjType,
        // DocEntry, LineNum, RemainingOpenQuantity, ItemCode, Quantity.
        foreach (var required in FixedFields.Where(f => f.Required).Reverse())
            if (columns.All(c => c.Path != required.Path)) columns.Insert(0, new DocumentTemplateColumn { Path = required.Path, Label = required.Label, DataType = required.DataType });
        // References from any earlier save are kept, so saving columns does not clear them.
        // Without an earlier save they start empty.
        var template = new SavedDocumentTemplate { Columns = columns, References = SavedTemplate(request.Target, request.SourceType)?.References ?? [] };
        _configurations.SaveDocumentTemplate(TemplateKey(request.Target, request.SourceType), JsonSerializer.Serialize(template));
        return template;
    }

    private SavedDocumentTemplate ExportTemplate(UdfSapTargetRow target, string sourceType)
    {
        var saved = SavedTemplate(target, sourceType);
        // A saved template with at least one column always wins over the default.
        if (saved is { Columns.Count: > 0 }) return saved;
        var partner = DocumentCopyFlows.Partner(sourceType);
        // Labels for the default paths that FixedFields lacks. The partner word depends on the
        // flow, and the reference label depends on purchase versus sales.
        var labels = new Dictionary<string, (string, string)>(StringComparer.Ordinal)
        {
            ["CardCode"] = ($"Mã {partner}", "Edm.String"), ["CardName"] = ($"Tên {partner}", "Edm.String"),
            ["DocDate"] = ("Ngày chứng từ", "Edm.DateTime"),
            ["NumAtCard"] = (MarketingDocumentTypes.IsPurchase(sourceType) ? "Vendor Ref. No." : "Customer Ref. No.", "Edm.String"),
            ["Comments"] = ("Ghi chú", "Edm.String"), ["DocumentLines[0].ItemCode"] = ("Mã hàng", "Edm.String"),
            ["DocumentLines[0].ItemDescription"] = ("Tên hàng", "Edm.String"),
            ["DocumentLines[0].WarehouseCode"] = ("Kho", "Edm.String"),
        };
        // This picks DocEntry and DocNum. The default export has 12 columns and leaves out ObjType
        // and LineNum.
        var columns = FixedFields.Where(f => f.Scope == "Header" && f.Path != "ObjType").Select(f =>
            new DocumentTemplateColumn { Path = f.Path, Label = f.Label, DataType = f.DataType }).ToList();
        foreach (var path in DefaultColumns.Where(path => columns.All(c => c.Path != path)))
        {
            var field = FixedFields.FirstOrDefault(f => f.Path == path);
            columns.Add(field is null
                ? new DocumentTemplateColumn { Path = path, Label = labels[path].Item1, DataType = labels[path].Item2 }
                : new DocumentTemplateColumn { Path = path, Label = field.Label, DataType = field.DataType });
        }
        // References from a saved template are kept even when its column list was empty.
        return new SavedDocumentTemplate { Columns = columns, References = saved?.References ?? [] };
    }

    private sealed partial record SourceRow(int ExcelRow, Dictionary<string, object?> Values);
}
