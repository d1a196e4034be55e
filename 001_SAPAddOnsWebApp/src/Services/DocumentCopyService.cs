/*
 * Checks an uploaded Excel workbook, previously downloaded from this screen, before any documents
 * are copied from source documents into target documents. CheckAsync first confirms the chosen
 * company and flow. It then reads the workbook's marker to confirm the file belongs to the same
 * document types and company. Finally it reads the "Dữ liệu" sheet, picks a template and checks
 * the rows through a read session opened on the target company. Problems with the file are
 * returned in the response's Message, not thrown.
 */
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentCopyService
{
    private const int KeptChecks = 50;
    private const int DraftLimit = 100000;
    public const int DocumentLimit = 500;
    private const int NumberLimit = 200;
    private const int PartnerLimit = 5000;
    private const int KeptLotChecks = 20;
    private const int IssuesPerKind = 10;
    private const int FileIssuesShown = 20;
    private const string LinkSection = "Liên kết chứng từ gốc";

    private readonly DbConfigurationService _configurations;
    private readonly DocumentTemplateService _templates;
    private readonly DocumentImportService _imports;
    private readonly Microsoft.AspNetCore.DataProtection.IDataProtector _signer;
    private readonly CopyRules _rules;
    private readonly SapReadService _reads;

    public async Task<DocumentCopyCheckResponse> CheckAsync(IFormFile file,
        DocumentCopyFilter flow, CancellationToken cancellationToken)
    {
        // Only a missing company or a disallowed source/target pair throws, since these are
        // selection errors from step 1 rather than faults in the file.
        if (flow.Target is null) throw new ArgumentException("Chọn công ty trước.");
        if (!DocumentCopyFlows.IsAllowed(flow.SourceType, flow.TargetType))
            throw new ArgumentException("Luồng chứng từ không hợp lệ. Chọn lại loại chứng từ ở bước 1.");

        var response = new DocumentCopyCheckResponse
        {
            SourceType = flow.SourceType,
            TargetType = flow.TargetType,
        };
        var target = flow.Target;

        await using var input = file.OpenReadStream();
        using var book = new XLWorkbook(input);
        var marker = DocumentCopyWorkbook.ReadMarker(book);
        // Without a marker the message picks the most likely cause: an older download with no link
        // column, a file from the plain import screen (recognised by its "__Template" sheet), or a
        // file made by hand.
        if (marker is null)
        {
            response.Message =
                DocumentCopyWorkbook.IsOldMarker(book) ? "File này tải từ phiên bản trước của màn hình, chưa có cột liên kết. Tải file mới ở bước 2 rồi sửa lại." :
                book.Worksheets.Any(s => s.Name == "__Template") ? "Đây là file của màn Import chứng từ (không có chứng từ gốc). Ở màn này, tải file ở bước 2 rồi nạp lại file đó." :
                "File này không phải file tải từ màn Import theo chứng từ gốc. Ứng dụng không nhận file tự tạo: tải file ở bước 2, sửa rồi nạp lại.";
            return response;
        }
        response.File = marker.File;
        response.DownloadedAt = marker.DownloadedAt;

        // The document types are compared before the company, so a file for the wrong flow gets
        // the flow message even if it also came from another company.
        if (marker.SourceType != flow.SourceType || marker.TargetType != flow.TargetType)
        {
            response.Message = $"File này dùng để tạo {DocumentCopyWorkbook.Lower(marker.TargetType)} từ {DocumentCopyWorkbook.Lower(marker.SourceType)}; bạn đang chọn tạo {DocumentCopyWorkbook.Lower(flow.TargetType)} từ {DocumentCopyWorkbook.Lower(flow.SourceType)}. Chọn lại ở bước 1 cho khớp file, hoặc tải file mới ở bước 2.";
            return response;
        }
        // The key derived from the selected company must match the one stored at download, so a
        // file cannot be checked against a different company's data.
        if (marker.Key != DocumentCopyWorkbook.CompanyKey(target))
        {
            response.Message = $"File này được tải từ công ty {marker.File.Company} ({marker.File.Environment}, {marker.File.Host}); bạn đang chọn {target.Name} ({target.Environment}, {target.HOST}). Chọn đúng công ty, hoặc tải file mới cho công ty đang chọn.";
            return response;
        }
        var data = book.Worksheets.FirstOrDefault(s => s.Name == "Dữ liệu");
        if (data is null)
        {
            response.Message = "Không tìm thấy sheet \"Dữ liệu\". Tải lại file ở bước 2.";
            return response;
        }

        var read = DocumentCopyWorkbook.ReadData(data);
        // A template saved for this company and source type is preferred, and ExportTemplate is
        // used only when SavedTemplate returns null.
        var template = SavedTemplate(target, flow.SourceType) ?? ExportTemplate(target, flow.SourceType);
        CheckedLines? checkedLines;
        // The read session is disposed as soon as the lines are checked, before the summary is
        // built.
        await using (var reads = _reads.Open(target))
        {
            checkedLines = await CheckLinesAsync(response, marker, read, flow, template,
                false, reads, cancellationToken);
        }
        // A null result ends the check and returns the response as CheckLinesAsync left it.
        if (checkedLines is null) return response;

        Summarize(response, checkedLines.Documents.Count, read.Rows.Count, checkedLines.Warnings, "");
        // Reached only after every earlier check passed.
        Store(response, marker, target, null, null);
        return response;
    }
}
