using System.Globalization;
using System.Text.Json;
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Màn "Import theo chứng từ gốc": danh sách chọn (đối tác, nhân viên bán hàng, chi nhánh), tìm chứng từ
/// gốc còn mở và tải file Excel các dòng còn mở để nạp lại ở bước 3 (CheckAsync).
/// </summary>
public sealed partial class DocumentCopyService
{
    /// <summary>
    /// Options of the filter: partners that have open source documents, sales employees and
    /// branches. A list that cannot be read stays empty with a warning.
    /// </summary>
    public async Task<DocumentCopyOptionsResponse> LoadOptionsAsync(DocumentCopyFilter filter, CancellationToken cancellationToken)
    {
        var target = filter.Target ?? throw new ArgumentException("Chọn công ty trước.");
        var response = new DocumentCopyOptionsResponse();
        var warnings = new List<string>();
        await using var reads = _reads.Open(target);
        if (DocumentCopyFlows.ObjectTypes.ContainsKey(filter.SourceType))
        {
            try
            {
                var partners = await reads.ReadDocumentsAsync(new SapDocumentRequest(filter.SourceType,
                    new SapDocumentFilter { OpenOnly = true }, SapDocumentFields.Partners, PartnerLimit), cancellationToken);
                response.Customers = partners.Documents
                    .Select(p => new DocumentCopyOption { Code = Text(p, "CardCode"), Name = DocumentCopyWorkbook.SingleLine(Text(p, "CardName")) })
                    .Where(p => p.Code.Length > 0)
                    .GroupBy(p => p.Code, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
                    .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                if (partners.TooMany)
                    warnings.Add($"Có hơn {PartnerLimit} {DocumentCopyFlows.Partner(filter.SourceType)} có {DocumentCopyWorkbook.Lower(filter.SourceType)} còn mở; danh sách chỉ hiện {PartnerLimit} đầu, gõ mã để lọc.");
            }
            catch (SapReadException exception)
            {
                warnings.Add($"Chưa đọc được danh sách {DocumentCopyFlows.Partner(filter.SourceType)}: {exception.Message}");
            }
        }
        response.SalesPersons = await OptionsAsync("SalesPersons", "SalesEmployeeCode", "SalesEmployeeName", "nhân viên bán hàng");
        response.Branches = await OptionsAsync("Branches", "BPLID", "BPLName", "chi nhánh");
        response.Warning = string.Join(" ", warnings);
        return response;

        async Task<List<DocumentCopyOption>> OptionsAsync(string query, string code, string name, string what)
        {
            try
            {
                var rows = (await reads.ReadAsync(query, new SapReadArgs(), cancellationToken)).Rows;
                return rows.Select(r => new DocumentCopyOption { Code = Str(r, code), Name = Str(r, name) })
                    .Where(o => o.Code.Length > 0).GroupBy(o => o.Code).Select(g => g.First())
                    .OrderBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            }
            catch (SapReadException exception)
            {
                warnings.Add($"Chưa đọc được danh sách {what}: {exception.Message}");
                return [];
            }
        }
    }

    /// <summary>Bước "Tìm chứng từ": các chứng từ gốc còn mở theo bộ lọc, chưa tính lô / serial.</summary>
    public async Task<DocumentCopyOpenResponse> FindOpenAsync(DocumentCopyFilter filter, CancellationToken cancellationToken)
    {
        var query = ParseFilter(filter);
        await using var reads = _reads.Open(filter.Target!);
        var data = await OpenDocumentsAsync(reads, filter, query, [], SapDocumentFields.Compact, null, cancellationToken);
        return OpenResponse(filter, query, data);
    }

    /// <summary>
    /// Tải file các dòng còn mở của chứng từ gốc đã chọn: mỗi dòng một dòng còn mở, cột theo mẫu xuất
    /// của loại chứng từ gốc (cột liên kết và số lượng luôn có), giá trị gốc giữ ở cột Orig. và mỗi dòng
    /// được ký để phát hiện chỉnh sửa khi nạp lại.
    /// </summary>
    public async Task<(byte[] Content, string FileName)> DownloadAsync(DocumentCopyFilter filter, CancellationToken cancellationToken)
    {
        var query = ParseFilter(filter);
        // An explicitly empty selection is rejected, while a null list takes every document the
        // filter finds.
        if (filter.DocEntries is { Count: 0 })
            throw new ArgumentException("Chưa chọn chứng từ nào để xuất. Tick các chứng từ cần lấy trong danh sách rồi tải lại.");
        var target = filter.Target!;
        var template = ExportTemplate(target, filter.SourceType);
        template.References = await _templates.ReadReferencesAsync(target, filter.SourceType, template, cancellationToken);
        // The refreshed references are stored only when a template was saved before.
        if (SavedTemplate(target, filter.SourceType) is not null)
            _configurations.SaveDocumentTemplate(TemplateKey(target, filter.SourceType), JsonSerializer.Serialize(template));

        var loadedAt = DateTime.Now;
        OpenData data;
        await using (var reads = _reads.Open(target))
        {
            data = await OpenDocumentsAsync(reads, filter, query, filter.DocEntries ?? [], SapDocumentFields.Full, template, cancellationToken);
        }
        if (data.TooMany)
            throw new ArgumentException($"Có hơn {DocumentLimit} chứng từ còn mở theo bộ lọc này. Thu hẹp bộ lọc rồi tải lại.");
        if (data.Documents.Count == 0)
            throw new ArgumentException(NothingToDownload(filter));

        // The link and quantity columns are put back in front when the template leaves them out,
        // in their fixed order, as SaveTemplateAsync does.
        var columns = template.Columns.ToList();
        foreach (var required in FixedFields.Where(f => f.Required).Reverse())
            if (columns.All(c => c.Path != required.Path))
                columns.Insert(0, new DocumentTemplateColumn { Path = required.Path, Label = required.Label, DataType = required.DataType });
        var marker = new DocumentCopyWorkbook.MarkerInfo(filter.SourceType, filter.TargetType, DocumentCopyWorkbook.CompanyKey(target),
            new DocumentFileInfo { Layout = DocumentCopyWorkbook.Layout, DocumentType = filter.TargetType, Environment = target.Environment, Host = target.HOST, Company = target.Name },
            loadedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            [.. LockedFor(filter.SourceType, filter.TargetType).OrderBy(f => f, StringComparer.Ordinal)],
            [.. columns.Select(c => c.Path).Where(_rules.NewDocument.ContainsKey)]);

        var kind = DocumentCopyFlows.ObjectTypes[filter.SourceType];
        var rows = new List<IReadOnlyDictionary<string, object>>();
        foreach (var document in data.Documents)
        {
            var first = true;
            foreach (var line in OpenLines(document).OrderBy(l => Int(l, "VisualOrder", Int(l, "LineNum", 0))))
            {
                var values = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    [DocumentCopyWorkbook.ObjTypeField] = kind,
                    [DocumentCopyWorkbook.DocEntryField] = Int(document, "DocEntry", 0),
                    [DocumentCopyWorkbook.LineNumField] = Int(line, "LineNum", 0),
                };
                foreach (var column in columns.Where(c => !DocumentCopyWorkbook.LinkFields.Contains(c.Path)))
                {
                    // Header values go on the first line of each document only, where the file
                    // tells the user to edit them.
                    if (!first && DocumentCopyWorkbook.GroupOf(column.Path) != "LINE") continue;
                    if (Prefill(column, document, line, template, filter.SourceType, data.SeriesNames, loadedAt) is { } value)
                        values[column.Path] = value;
                }
                foreach (var (field, value) in values.ToList())
                    if (LotWorkbook.KeepsOriginal(field, marker))
                        values[DocumentCopyWorkbook.OriginalPrefix + field] = value;
                // Signed last, over the link cells and every Orig. copy.
                values[DocumentCopyWorkbook.SignatureField] = DocumentCopyWorkbook.Sign(_signer, DocumentCopyWorkbook.Canonical(marker, values));
                rows.Add(values);
                first = false;
            }
        }

        using var book = new XLWorkbook();
        var sheet = DocumentCopyWorkbook.WriteData(book, SheetColumns(book, columns, template, marker), rows, filter.SourceType, filter.TargetType);
        DocumentCopyWorkbook.WriteGuide(book, filter.SourceType, filter.TargetType, target.Name, target.Environment, false, false);
        DocumentCopyWorkbook.WriteMarker(book, marker);
        DocumentWorkbook.Arrange(book, sheet);
        using var stream = new MemoryStream();
        book.SaveAs(stream);
        return (stream.ToArray(), $"{filter.TargetType}_Tu_{filter.SourceType}_{loadedAt:yyyyMMdd_HHmm}.xlsx");
    }
}
