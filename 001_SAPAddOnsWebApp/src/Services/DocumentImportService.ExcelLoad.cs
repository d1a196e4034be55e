using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentImportService
{
    /// <summary>
    /// Đọc file Excel đã điền (file mẫu tải từ ứng dụng, hoặc file kết quả của lần import trước) thành
    /// các chứng từ để xem trước và kiểm tra: mỗi Số thứ tự chứng từ một dòng payload. Cột thông tin chứng
    /// từ vào phần đầu, cột dòng hàng vào DocumentLines; giá trị chọn từ danh sách được đổi về mã SAP theo
    /// template đã lưu của công ty (khóa ghi trong dấu của file). Kết quả của lần trước (DocEntry, trạng
    /// thái...) đi theo từng chứng từ để không gửi lại chứng từ đã tạo. Chế độ JSON: cột Payload là
    /// nguyên chứng từ.
    /// </summary>
    public async Task<DocumentImportLoadResponse> LoadFromExcelAsync(IFormFile file, string dataMode, CancellationToken cancellationToken)
    {
        var response = new DocumentImportLoadResponse();
        if (file is null || file.Length == 0)
        {
            response.Message = "Chưa chọn file Excel.";
            return response;
        }
        if (!file.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            response.Message = "Chỉ nhận file Excel .xlsx.";
            return response;
        }

        using var buffer = new MemoryStream();
        await using (var upload = file.OpenReadStream())
            await upload.CopyToAsync(buffer, cancellationToken);
        buffer.Position = 0;
        XLWorkbook book;
        try { book = new XLWorkbook(buffer); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            response.Message = "Không mở được file Excel: " + ex.Message;
            return response;
        }

        using (book)
        {
            var (marker, key, info) = DocumentWorkbook.ReadMarker(book);
            if (info is null)
            {
                response.Message = "File này không phải file mẫu Import chứng từ của ứng dụng. Tải file mẫu ở bước 2 rồi điền vào file đó.";
                return response;
            }

            DocumentWorkbook.ParsedWorkbook parsed;
            try
            {
                IXLWorksheet Sheet(string name) => book.Worksheets.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"Không tìm thấy sheet \"{name}\". Tải lại file mẫu ở bước 2.");
                parsed = info.Layout == DocumentWorkbook.SingleLayout
                    ? DocumentWorkbook.ReadSingle(Sheet(DocumentWorkbook.DataSheetName))
                    : DocumentWorkbook.ReadHeaderLines(Sheet("Header"), Sheet("Lines"),
                        marker is not (DocumentWorkbook.SingleMarker or DocumentWorkbook.TwoSheetMarker));
            }
            catch (InvalidOperationException ex)
            {
                response.Message = ex.Message;
                return response;
            }

            response.Layout = info.Layout;
            response.File = info;
            response.SourceSheets = parsed.SourceSheets;
            response.Columns = parsed.SourceSheets.SelectMany(s => s.Columns).Select(c => c.Field)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var labels = parsed.SourceSheets.SelectMany(s => s.Columns)
                .GroupBy(c => c.Field, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Label, StringComparer.OrdinalIgnoreCase);

            // Template của công ty và loại chứng từ mà file được tạo theo; chưa lưu thì giá trị giữ như gõ.
            SavedDocumentTemplate? template = null;
            var saved = key.Length > 0 ? _configurations.ReadDocumentTemplate(key) : null;
            if (saved is not null)
            {
                try { template = JsonSerializer.Deserialize<SavedDocumentTemplate>(saved); }
                catch (JsonException) { template = null; }
            }
            var mapper = new DocumentValueMapper(template);
            var json = string.Equals(dataMode, "JSON", StringComparison.OrdinalIgnoreCase);

            foreach (var document in parsed.Documents)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var row = new DocumentImportPayloadRow
                {
                    RowNumber = document.FirstRow,
                    ImportId = document.ImportId,
                    Issues = document.Issues.ToList(),
                    PreviousDocEntry = document.System.GetValueOrDefault(DocumentWorkbook.DocEntryField, ""),
                    PreviousDocNum = document.System.GetValueOrDefault(DocumentWorkbook.DocNumField, ""),
                    PreviousMessage = document.System.GetValueOrDefault(DocumentWorkbook.MessageField, ""),
                    PreviousDraftEntry = document.System.GetValueOrDefault(DocumentWorkbook.DraftEntryField, ""),
                };
                row.SkipStatus = DocumentWorkbook.PreviousSkip(row.PreviousDocEntry, row.PreviousDraftEntry,
                    document.System.GetValueOrDefault(DocumentWorkbook.StatusField, ""));

                if (json)
                {
                    ReadPayload(row, DocumentWorkbook.Display(document.Header.GetValueOrDefault("Payload")).Trim());
                }
                else
                {
                    var header = new JsonObject();
                    foreach (var (field, value) in document.Header)
                        header[field] = ExcelNode(mapper.Map(field, value, labels.GetValueOrDefault(field, field), null, row.Issues));
                    var lines = new JsonArray();
                    foreach (var (excelRow, values) in document.Lines)
                    {
                        var line = new JsonObject();
                        foreach (var (field, value) in values)
                        {
                            var path = DocumentWorkbook.LinePrefix + field;
                            var label = labels.GetValueOrDefault(path, labels.GetValueOrDefault(field, field));
                            line[field] = ExcelNode(mapper.Map(path, value, label, excelRow, row.Issues));
                        }
                        if (line.Count > 0) lines.Add(line);
                    }
                    if (lines.Count > 0) header["DocumentLines"] = lines;
                    row.Payload = header.ToJsonString();
                }
                row.Error = ErrorText(row.Issues);
                response.Rows.Add(row);
            }

            response.Success = response.Rows.Count > 0;
            response.Message = response.Success
                ? $"Đã đọc {response.Rows.Count} chứng từ ({parsed.LineCount} dòng) từ file {file.FileName}."
                : "File chưa có chứng từ nào. Điền chứng từ vào file mẫu rồi nạp lại.";
            return response;
        }
    }

    /// <summary>Giá trị ô (đã đổi về mã SAP) thành giá trị JSON: chữ bỏ khoảng trắng hai đầu, số và đúng/sai giữ kiểu.</summary>
    private static JsonNode? ExcelNode(object? value) => value switch
    {
        null => null,
        DateTime date => JsonValue.Create(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
        decimal number => JsonValue.Create((double)number),
        string text => JsonValue.Create(text.Trim()),
        _ => JsonSerializer.SerializeToNode(value),
    };
}
