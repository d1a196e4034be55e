/*
 * Starts a bulk copy of SAP documents once a stored check result has been validated again.
 * StartAsync looks up the check by id and rejects it if it is stale, belongs to the other screen
 * or company, or still has errors. Starts are then serialized through the _starting semaphore.
 * Without source documents the rows go straight to the import job runner. Otherwise every
 * referenced source document is re-read through SourceDocumentsAsync, and the start is refused if
 * a document has closed or a line no longer has enough open quantity. Started job ids are stored
 * in _running, so a later start on the same sources is refused while that job still reports
 * RUNNING.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>Copy nhiều chứng từ SAP hàng loạt: kiểm tra giới hạn trên SAP ở từng dòng rồi mới tạo chứng từ.</summary>
public sealed partial class DocumentCopyService
{
    /// <summary>
    /// Reads matching documents in one request capped at DocumentLimit. Service-type documents are
    /// counted and then dropped, as are documents for which OpenLines yields nothing, so the list
    /// holds only item documents with something left to copy.
    /// </summary>
    private static async Task<OpenData> OpenDocumentsAsync(ISapReads reads, DocumentCopyFilter filter, Query query, IReadOnlyCollection<int> entries, SapDocumentFields fields, SavedDocumentTemplate? template, CancellationToken cancellationToken)
    {
        // Template column paths are passed only when a template is given; otherwise the column
        // list is null.
        var result = await reads.ReadDocumentsAsync(new SapDocumentRequest(filter.SourceType, OpenFilter(query, entries), fields, DocumentLimit, template?.Columns.Select(c => c.Path).ToList()), cancellationToken);
        var documents = result.Documents;
        var services = documents.Count(d => Text(d, "DocType") == "dDocument_Service");
        return new OpenData(documents.Where(d => Text(d, "DocType") != "dDocument_Service" && OpenLines(d).Any()).ToList(), services, result.TooMany, result.SeriesNames);
    }

    /// <summary>
    /// Deduplicates the entries and reads them in chunks of DocumentLimit; with a limit of 20, 45
    /// distinct entries take reads of 20, 20 and 5. Results are keyed by DocEntry, so an entry SAP
    /// does not return is simply absent from the dictionary.
    /// </summary>
    private static async Task<Dictionary<int, JsonElement>> SourceDocumentsAsync(ISapReads reads, string sourceType, List<int> entries, SapDocumentFields fields, SavedDocumentTemplate? template, CancellationToken cancellationToken)
    {
        var documents = new Dictionary<int, JsonElement>();
        foreach (var chunk in entries.Distinct().Chunk(DocumentLimit))
        {
            var result = await reads.ReadDocumentsAsync(new SapDocumentRequest(sourceType, new SapDocumentFilter { DocEntries = chunk.ToList() }, fields, chunk.Length, template?.Columns.Select(c => c.Path).ToList()), cancellationToken);
            foreach (var document in result.Documents)
                documents[Int(document, "DocEntry", 0)] = document;
        }
        return documents;
    }

    /// <summary>
    /// Returns a rejection response rather than throwing for the first failed precondition, and no
    /// job starts on any rejection path.
    /// </summary>
    public async Task<DocumentImportJobResponse> StartAsync(DocumentCopyStartRequest request, bool lots, CancellationToken cancellationToken)
    {
        if (request.Target is null)
            return Reject("Chọn công ty trước khi tạo.");
        // A null CheckId looks up the empty key. A check older than CheckLifetime is treated the
        // same as one lost when the application restarts.
        if (!_checks.TryGetValue(request.CheckId ?? "", out var check) || DateTimeOffset.UtcNow - check.CreatedAt > CheckLifetime)
            return Reject("Kết quả kiểm tra đã hết hạn hoặc ứng dụng đã khởi động lại. Bấm \"Kiểm tra lại\" rồi tạo.");
        // The lots flag must match whether the check carried lot data, so each screen only creates
        // from its own check results.
        if (lots != (check.Lots != null))
            return Reject(lots
                ? "Kết quả kiểm tra này không phải của màn Import MKT Doc theo lô / serial. Nạp lại file ở bước 3."
                : "Kết quả kiểm tra này thuộc màn Import MKT Doc theo lô / serial; tạo chứng từ ở màn đó.");
        var lotData = check.Lots;
        if (lotData != null && lotData.FileIssueCount > 0)
            return Reject($"Còn {lotData.FileIssueCount} dòng ở sheet Lô / Serials / Vị trí không thuộc dòng hàng nào. Sửa file và kiểm tra lại trước khi tạo.");
        if (check.CompanyKey != DocumentCopyWorkbook.CompanyKey(request.Target))
            return Reject("Công ty đang chọn khác công ty của lần kiểm tra. Chọn lại công ty hoặc kiểm tra lại file.");

        var rows = check.Response.Rows;
        // Rows with a non-empty SkipStatus are not created, so only errors on rows that would
        // actually be created block the start.
        if (rows.Any(r => r.SkipStatus.Length == 0 && r.Issues.Any(i => i.Severity == "error")))
            return Reject("Dữ liệu còn lỗi. Sửa file và kiểm tra lại trước khi tạo.");
        if (rows.All(r => r.SkipStatus.Length > 0))
            return Reject("Không còn chứng từ nào cần tạo.");

        // Hai lần bấm tạo cùng lúc đi lần lượt: lần sau chỉ xét chứng từ gốc đang chạy khi lần trước đã ghi khóa của nó.
        await _starting.WaitAsync(cancellationToken);
        try
        {
            // Files without source documents skip the SAP re-read. Duplicate starts are guarded
            // per check id instead of per source entry, and the job reconciles created documents
            // by line numbers through ReadNumbers.
            if (check.Lots?.Book.Info.NoSource ?? false)
            {
                var runningKey = string.Concat(check.CompanyKey, "|NOSOURCE|", check.Id);
                // A stored job id blocks only while that job still reports RUNNING; a finished or
                // unknown job lets the start go ahead.
                if (_running.TryGetValue(runningKey, out var runningJob) && _imports.GetJob(runningJob, false)?.Status == "RUNNING")
                    return Reject("Lần tạo trước của file này vẫn đang chạy. Chờ lần đó xong; muốn tạo lại các chứng từ lỗi thì dùng file kết quả.");
                var noSource = new DocumentImportExecuteRequest
                {
                    DocumentType = check.TargetType,
                    Target = request.Target,
                    Rows = rows,
                    SourceSheets = check.Response.SourceSheets,
                    File = check.Response.File,
                    FileName = request.FileName,
                    AsDraft = request.AsDraft,
                    Layout = "COPY",
                    ReconcileByNumbers = true,
                    ReadNumbers = (numbers, token) => new RunningContext { service = this, request = request, check = check }.ReadLineNumbers(numbers, token),
                };
                AttachLots(noSource, check, check.Lots, request.Target);
                var started = _imports.StartJob(noSource);
                // A REJECTED start records nothing, so it never blocks a later attempt.
                if (started.Status != "REJECTED")
                    _running[runningKey] = started.JobId;
                return started;
            }

            // Builds one tuple per payload line of each row to be created. A missing BaseEntry,
            // BaseLine or Quantity becomes 0.
            var quantities = new List<(int Entry, int Line, double Quantity)>();
            foreach (var row in rows.Where(r => r.SkipStatus.Length == 0))
            {
                // Each parsed payload is disposed after its row, so only the extracted numbers are
                // kept.
                using var payload = JsonDocument.Parse(row.Payload);
                foreach (var line in payload.RootElement.GetProperty("DocumentLines").EnumerateArray())
                    quantities.Add((Int(line, "BaseEntry", 0), Int(line, "BaseLine", 0), Number(line, "Quantity") ?? 0d));
            }

            // Lần tạo trước còn chạy trên cùng chứng từ gốc thì từ chối lần mới, tránh tạo trùng.
            var entries = quantities.Select(q => q.Entry).Distinct().ToList();
            // Refuses the start if any source entry is still held by a running job, which keeps
            // two jobs from drawing on the same open quantities.
            var busy = entries.Where(IsRunning).ToList();
            if (busy.Count > 0)
                return Reject($"Đang có lần tạo khác chạy trên {busy.Count} chứng từ gốc của file này. Chờ lần đó xong, rồi bấm \"Kiểm tra lại\" trước khi tạo.");

            Dictionary<int, JsonElement> sources;
            try
            {
                // The reader is opened for the target company and disposed once the read finishes.
                // Read failures become a rejection, but cancellation propagates.
                await using var reads = _reads.Open(request.Target);
                sources = await SourceDocumentsAsync(reads, check.SourceType, entries, SapDocumentFields.Compact, null, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return Reject(string.Concat("Không đọc lại được chứng từ gốc từ SAP nên chưa tạo chứng từ nào: ", ex.Message));
            }

            var changes = new List<string>();
            var allowOver = Flow(check.SourceType, check.TargetType).AllowOverQuantity;
            foreach (var document in quantities.GroupBy(q => q.Entry))
            {
                var name = DocumentCopyWorkbook.Name(check.SourceType);
                var found = sources.TryGetValue(document.Key, out var source);
                // A source missing from SAP's answer counts as closed. A present source counts as
                // closed only when DocumentStatus is non-empty and differs from bost_Open, so an
                // empty status is treated as open.
                if (!found || Text(source, "DocumentStatus") is { Length: > 0 } status && status != "bost_Open")
                {
                    changes.Add(string.Concat(name, " ", found ? Text(source, "DocNum") : document.Key.ToString(CultureInfo.InvariantCulture), " đã đóng"));
                    continue;
                }

                var lines = source.TryGetProperty("DocumentLines", out var documentLines) && documentLines.ValueKind == JsonValueKind.Array
                    ? documentLines.EnumerateArray().ToList()
                    : new List<JsonElement>();
                // Quantities are summed per source line, because several rows may draw from the
                // same line.
                foreach (var line in document.GroupBy(q => q.Line))
                {
                    // If no line matches, sourceLine stays a default JsonElement whose ValueKind
                    // is Undefined, so hasLine is false and remaining is 0.
                    var sourceLine = lines.FirstOrDefault(l => Int(l, "LineNum", -1) == line.Key);
                    var hasLine = sourceLine.ValueKind == JsonValueKind.Object;
                    var open = hasLine && Text(sourceLine, "LineStatus") is "" or "bost_Open";
                    var remaining = open ? OpenQuantity(sourceLine) : 0d;
                    var wanted = line.Sum(q => q.Quantity);
                    // For example, remaining 10 with rows wanting 6 and 5 gives wanted 11, which
                    // exceeds 10 plus the 1e-09 tolerance and is reported unless over-quantity is
                    // allowed. A line with nothing remaining is reported even when over-quantity
                    // is allowed.
                    if (remaining <= 0d || !allowOver && wanted > remaining + 1e-09)
                        changes.Add($"{name} {Text(source, "DocNum")} dòng #{(hasLine ? Int(sourceLine, "VisualOrder", line.Key) + 1 : line.Key + 1)} nay còn {Format(remaining)}");
                }
            }
            // Only the first five changes are listed, with an ellipsis appended when there are
            // more.
            if (changes.Count > 0)
                return Reject(string.Concat("Từ lúc kiểm tra, SAP đã thay đổi nên chưa tạo chứng từ nào: ", string.Join("; ", changes.Take(5)), changes.Count > 5 ? "…" : "", ". Bấm \"Kiểm tra lại\" để đọc số mới rồi sửa file nếu cần."));

            // The copy context carries the check's marker data (download time, locked fields and
            // new-document fields) along with the export template of the target company.
            var execute = new DocumentImportExecuteRequest
            {
                DocumentType = check.TargetType,
                Target = request.Target,
                Rows = rows,
                SourceSheets = check.Response.SourceSheets,
                File = check.Response.File,
                FileName = request.FileName,
                AsDraft = request.AsDraft,
                Layout = "COPY",
                CopyFrom = new DocumentCopyContext
                {
                    SourceType = check.SourceType,
                    DownloadedAt = check.Marker.DownloadedAt,
                    LockedFields = check.Marker.Locked.ToList(),
                    NewDocumentFields = check.Marker.NewDocument.ToList(),
                    AllowOverQuantity = allowOver,
                    Template = request.Target is not null ? ExportTemplate(request.Target, check.SourceType) : null,
                },
            };
            if (check.Lots != null)
                AttachLots(execute, check, check.Lots, request.Target);
            var response = _imports.StartJob(execute);
            if (response.Status != "REJECTED")
            {
                // Every source entry of this start is keyed to the same job id, replacing any
                // earlier entry for it.
                foreach (var entry in entries)
                    _running[RunningKey(entry)] = response.JobId;
            }
            return response;
        }
        finally
        {
            // Released on every exit, including rejections and exceptions inside the try, so one
            // failure never stalls later starts.
            _starting.Release();
        }

        // Keys combine company, source type and entry, so the same entry number in another company
        // or source type does not collide.
        string RunningKey(int entry) =>
            string.Concat(check.CompanyKey, "|", check.SourceType, "|", entry.ToString(CultureInfo.InvariantCulture));

        bool IsRunning(int entry) =>
            _running.TryGetValue(RunningKey(entry), out var job) && _imports.GetJob(job, false)?.Status == "RUNNING";
    }
}
