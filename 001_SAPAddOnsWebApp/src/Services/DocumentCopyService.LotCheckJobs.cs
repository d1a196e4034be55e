/*
 * Checks an uploaded lot / serial / bin workbook against the chosen company's SAP data as a
 * background job, and keeps each company's choice of lot and serial columns. StartLotCheck prunes
 * old jobs, registers a new one and runs RunLotCheckAsync on the thread pool; callers then poll
 * GetLotCheck or stop the run with CancelLotCheck. The run and the pollers share the job's Status,
 * and every read or write of it goes through the job's Gate. RunLotCheckAsync reads the workbook
 * and checks that it belongs to the chosen flow and company. It then reads warehouses, lines,
 * master data and stock from SAP, validates the lots and stores the result.
 */
using System.Text.Json;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Kiểm tra file lô / serial / vị trí với chứng từ gốc và tồn kho SAP; lưu cột lô / serial đã chọn theo công ty.
/// </summary>
public sealed partial class DocumentCopyService
{
    /// <summary>
    /// Saved fields are kept only if they are still among the offered options, so a saved lot list
    /// ["A","X"] where X is no longer offered comes back as ["A"]. With nothing saved, lot falls
    /// back to the default columns and serial to an empty list. A saved empty list stays empty.
    /// </summary>
    public LotColumnsRequest LotColumns(UdfSapTargetRow target)
    {
        if (target is null || string.IsNullOrWhiteSpace(target.Name)) throw new ArgumentException("Chọn công ty trước.");
        var saved = _configurations.ReadDocumentTemplate(LotColumnsKey(target));
        var chosen = saved is not null ? JsonSerializer.Deserialize<LotColumnsRequest>(saved) : null;
        return new LotColumnsRequest
        {
            Lot = (chosen?.Lot.Where(f => LotWorkbook.LotOptions.Any(o => o.Field == f)).ToList()) ?? [.. LotWorkbook.DefaultLotColumns],
            Serial = chosen?.Serial.Where(f => LotWorkbook.SerialOptions.Any(o => o.Field == f)).ToList() ?? []
        };
    }

    /// <summary>
    /// Unlike LotColumns, any unknown field is rejected rather than dropped. The kept lists follow
    /// the order of the option lists, not the order of the request.
    /// </summary>
    public LotColumnsRequest SaveLotColumns(LotColumnsRequest request)
    {
        if (request.Target is null || string.IsNullOrWhiteSpace(request.Target.Name)) throw new ArgumentException("Chọn công ty trước.");
        if (request.Lot.Any(f => LotWorkbook.LotOptions.All(o => o.Field != f)) || request.Serial.Any(f => LotWorkbook.SerialOptions.All(o => o.Field != f)))
        {
            throw new ArgumentException("Có cột lô / serial không hợp lệ. Tải lại trang rồi chọn lại.");
        }
        var kept = new LotColumnsRequest
        {
            Lot = LotWorkbook.LotOptions.Select(o => o.Field).Where(request.Lot.Contains).ToList(),
            Serial = LotWorkbook.SerialOptions.Select(o => o.Field).Where(request.Serial.Contains).ToList()
        };
        // The same key as LotColumns is used, so the next read for this company returns what is
        // saved here.
        _configurations.SaveDocumentTemplate(LotColumnsKey(request.Target), JsonSerializer.Serialize(new { lot = kept.Lot, serial = kept.Serial }));
        return kept;
    }

    private static string RowAt(string sheet, int excelRow) => $"Sheet {sheet} dòng {excelRow}";

    /// <summary>
    /// Kiểm tra chạy nền: khởi job, trả trạng thái để poll tiến độ.
    /// </summary>
    public LotCheckStatus StartLotCheck(byte[] content, string fileName, DocumentCopyFilter flow)
    {
        if (flow.Target is null) throw new ArgumentException("Chọn công ty trước.");
        RequireLotFlow(flow);
        // The candidate list is built with ToList before removing, so the map is not changed while
        // it is enumerated. It holds finished jobs older than LotCheckLifetime plus every job
        // beyond the 20 most recently started, whatever their status.
        foreach (LotCheckJob done in _lotChecks.Values.Where(j => j.FinishedAt is { } finished && DateTimeOffset.UtcNow - finished > LotCheckLifetime)
            .Concat(_lotChecks.Values.OrderByDescending(j => j.Status.StartedAt).Skip(20)).ToList())
        {
            _lotChecks.TryRemove(done.Id, out _);
        }
        // Format "N" gives the GUID as 32 hex digits without hyphens.
        var job = new LotCheckJob { Id = Guid.NewGuid().ToString("N"), Flow = flow, Content = content, FileName = fileName };
        job.Status.CheckId = job.Id;
        job.Status.FileName = fileName;
        job.Status.StartedAt = DateTimeOffset.UtcNow;
        // Four labels: the run moves through indices 0–2 with Step, and Finish jumps to the last
        // one on DONE.
        job.Status.Stages = ["Đọc file", "Đọc chứng từ gốc và tồn kho từ SAP", "Kiểm tra liên kết, số lượng, tồn", "Xong"];
        job.Status.StageText = job.Status.Stages[0];
        // The job is registered before the run starts, so a poll made right after this returns
        // already finds it. The run is not awaited; its own catch blocks turn every error into a
        // final status.
        _lotChecks[job.Id] = job;
        _ = Task.Run(() => RunLotCheckAsync(job));
        // A snapshot is returned rather than job.Status, so the caller never holds the object the
        // run keeps writing.
        return Snapshot(job);
    }

    /// <summary>
    /// Returns null for an unknown id and also for a job already pruned by a later StartLotCheck.
    /// </summary>
    public LotCheckStatus? GetLotCheck(string id) => _lotChecks.TryGetValue(id, out LotCheckJob? job) ? Snapshot(job) : null;

    public LotCheckStatus? CancelLotCheck(string id)
    {
        if (!_lotChecks.TryGetValue(id, out LotCheckJob? job)) return null;
        lock (job.Gate)
        {
            // Only a RUNNING job is cancelled; for a finished job this returns its final state
            // unchanged. The run notices the cancellation at ThrowIfCancellationRequested or in
            // the awaited SAP calls that take the token.
            if (job.Status.Status == "RUNNING") job.Cancel.Cancel();
        }
        return Snapshot(job);
    }

    private static LotCheckStatus Snapshot(LotCheckJob job)
    {
        // Copying under the gate gives a consistent view. Stages is copied into a new list, so
        // later Step edits do not change a snapshot already handed out.
        lock (job.Gate)
        {
            return new LotCheckStatus
            {
                CheckId = job.Status.CheckId,
                Status = job.Status.Status,
                Stage = job.Status.Stage,
                StageText = job.Status.StageText,
                Stages = [.. job.Status.Stages],
                Message = job.Status.Message,
                FileName = job.Status.FileName,
                StartedAt = job.Status.StartedAt,
                Result = job.Status.Result
            };
        }
    }

    private static string Count(int value) => value.ToString("N0", Vietnamese);

    /// <summary>
    /// Both branches print at most six decimals and drop trailing zeros; for example 2.0 prints as
    /// "2" and 1234.5 ungrouped as "1234.5".
    /// </summary>
    private static string Format(double value, bool group) =>
        group ? value.ToString("#,##0.######", Vietnamese) : value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    private async Task RunLotCheckAsync(LotCheckJob job)
    {
        CancellationToken token = job.Cancel.Token;
        DocumentCopyFilter flow = job.Flow;
        UdfSapTargetRow? target = flow.Target;
        var response = new DocumentCopyCheckResponse { SourceType = flow.SourceType, TargetType = flow.TargetType };
        try
        {
            // The stream wraps the uploaded bytes read-only.
            LotWorkbook.ReadOutcome outcome = LotWorkbook.Read(new MemoryStream(job.Content, false));
            token.ThrowIfCancellationRequested();
            LotWorkbook.Book? book = outcome.Book;
            // A file that cannot be read ends as DONE with the reader's message, not FAILED, so
            // the user sees it as a check result.
            if (book is null)
            {
                response.Message = outcome.Problem!;
                Finish("DONE", response.Message, response);
                return;
            }
            DocumentCopyWorkbook.MarkerInfo copy = book.Info.Copy;
            response.File = copy.File;
            response.DownloadedAt = copy.DownloadedAt;
            // A file made for another source/target pair is refused before anything is read from
            // SAP.
            if (copy.SourceType != flow.SourceType || copy.TargetType != flow.TargetType)
            {
                response.Message = $"File này dùng để tạo {SourceKindName(copy.SourceType, copy.TargetType)}; bạn đang chọn tạo {SourceKindName(flow.SourceType, flow.TargetType)}. Chọn lại ở bước 1 cho khớp file, hoặc tải file mới ở bước 2.";
                Finish("DONE", response.Message, response);
                return;
            }
            // The company key stored in the file must equal the key of the chosen company, so a
            // file downloaded for one company cannot be checked against another.
            if (copy.Key != LotWorkbook.FileKey(target))
            {
                response.Message =
                    $"File này được tải từ công ty {copy.File.Company} ({copy.File.Environment}, {copy.File.Host}); bạn đang chọn {target!.Name} ({target.Environment}, {target.HOST}). Chọn đúng công ty, hoặc tải file mới cho công ty đang chọn.";
                Finish("DONE", response.Message, response);
                return;
            }
            // Only serial rows with a non-empty SerialNumber are counted, both here and in the
            // final summary.
            var serialCount = book.Serials.Count(r => r.Text("SerialNumber").Length > 0);
            // The stage 0 label is replaced by the counts just read, then the run moves to the SAP
            // stage.
            Step(0, $"Đọc file ({Count(book.Lines.Count)} dòng hàng, {Count(book.Lots.Count)} dòng lô, {Count(serialCount)} serial, {Count(book.Bins.Count)} dòng vị trí)");
            Step(1);

            var stock = new LotStock();
            NoSourceKeys? noSource = null;
            var pairs = new List<(string ItemCode, string Warehouse)>();
            SavedDocumentTemplate? noSourceTemplate = null;
            if (book.Info.NoSource)
            {
                noSourceTemplate = NoSourceTemplate(target!, flow.TargetType);
                noSourceTemplate.References = await _templates.ReadReferencesAsync(target!, flow.TargetType, noSourceTemplate, token);
            }
            CheckedLines? checkedLines;
            SavedDocumentTemplate template;
            // The reader is disposed when this block ends, including when an exception leaves it.
            await using (ISapReads reads = _reads.Open(target!))
            {
                // Warehouses are keyed by code; if a code comes twice, the later row wins.
                foreach (Dictionary<string, object?> w in await ReadRowsAsync(reads, stock, "AllWarehouses", new SapReadArgs(), token)) stock.Warehouses[Str(w, "WarehouseCode")] = w;
                if (noSourceTemplate is not null)
                {
                    template = noSourceTemplate;
                    (checkedLines, noSource) = await NoSourceLinesAsync(response, book, flow, template, stock, reads, token);
                    // For a file without a source, each lot, serial and bin row gets the warehouse
                    // code that its Lot.Whs text resolves to. If no code is found, the raw text is
                    // kept.
                    foreach (LotWorkbook.Row row in (book.Lots.Concat(book.Serials)).Concat(book.Bins))
                    {
                        string code = stock.WarehouseCodeOf(row.Text("Lot.Whs"));
                        row.Warehouse = code is { Length: > 0 } ? code : row.Text("Lot.Whs");
                    }
                }
                else
                {
                    template = LotTemplate(stock, target!, flow.SourceType);
                    checkedLines = await CheckLinesAsync(response, copy, book.LineData, flow, template, true, reads, token);
                }
                // Null means the line check stopped early, and its reason is already in
                // response.Message.
                if (checkedLines is null)
                {
                    Finish("DONE", response.Message, response);
                    return;
                }
                // Documents with a skip status take no part in the stock reads.
                var documents = checkedLines.Documents.Where(d => d.Row.SkipStatus.Length == 0).ToList();
                // Item/warehouse pairs come from the checked lines plus the displayed lines, whose
                // warehouse text is mapped to a code. Only the displayed side drops pairs with an
                // empty item or warehouse, and Distinct removes repeats before master data is
                // loaded.
                pairs = [.. documents.SelectMany(d => d.Lines).Select(l => (l.ItemCode, l.Warehouse))
                    .Concat(documents.SelectMany(d => d.Display.Lines).Select(l => (l.ItemCode, Warehouse: stock.WarehouseCodeOf(l.Warehouse)))
                        .Where(p => p.ItemCode.Length > 0 && p.Warehouse.Length > 0)).Distinct()];
                await LoadMasterAsync(reads, stock, pairs, true, token);
                // Stock is read only for files that are not inherited; issue files and receipt
                // files each read it their own way.
                if (!book.Info.Inherited)
                {
                    if (!book.Info.Receipt) await LoadIssueStockAsync(reads, stock, pairs, token);
                    else await LoadReceiptStockAsync(reads, stock, book, checkedLines.Warnings, token);
                }
            }
            // The stage 1 label is rewritten after the reader closes, naming the source that stock
            // was read through.
            Step(1, (book.Info.NoSource ? "Đọc danh mục" : "Đọc chứng từ gốc") + " và tồn kho từ SAP (qua " + stock.Source + ")");
            Step(2);

            IReadOnlyList<DocumentGridColumn> columns = book.LineData.Sheet.Columns;
            // Data is the bundle passed to ValidateLots and kept by Store together with the
            // response.
            var data = new LotCheckData
            {
                Book = book,
                Stock = stock,
                FileName = job.FileName,
                Target = target!,
                StockReadAt = DateTimeOffset.Now,
                StockPairs = pairs,
                Columns = book.Info.NoSource
                    ? NoSourceColumns(template, columns.Select(c => (c.Field, c.Label)))
                    : LotTemplateColumns(template, copy, columns.Where(c => c.Group is "HEADER" or "LINE").Select(c => (c.Field, c.Label))),
                Labels = book.Info.NoSource ? NoSourceLabels(columns.Select(c => (c.Field, c.Label))) : columns.Where(c => LotWorkbook.FixedFields.Contains(c.Field)).GroupBy(c => c.Field).ToDictionary(g => g.Key, g => g.First().Label, StringComparer.Ordinal)
            };
            response.Lots = ValidateLots(book, checkedLines, stock, data, noSource);
            data.FileIssueCount = response.Lots.FileIssueCount;
            var lotCount = book.Lots.Count;
            var binCount = book.Bins.Count;
            Summarize(response, checkedLines.Documents.Count, book.Lines.Count, checkedLines.Warnings, $", {Count(lotCount)} dòng lô, {Count(serialCount)} serial, {Count(binCount)} dòng vị trí");
            // Rows in the lot, serial or bin sheets that match no item line are reported in the
            // summary message.
            if (response.Lots.FileIssueCount > 0)
            {
                response.Message += " Có " + Count(response.Lots.FileIssueCount) + " dòng ở sheet Lô / Serials / Vị trí không thuộc dòng hàng nào: sửa trước khi tạo.";
            }
            // The result is stored before Finish, so a poller never sees DONE without the stored
            // data.
            Store(response, copy, target!, data, job.Id);
            Finish("DONE", response.Message, response);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            Finish("CANCELLED", "Đã hủy kiểm tra.", null);
        }
        catch (HttpRequestException ex)
        {
            response.Success = false;
            response.Message = "Không kết nối được SAP: " + ex.Message + " Kiểm tra SAP server và Setting → Kết nối công ty SAP, rồi nạp lại file.";
            Finish("DONE", response.Message, response);
        }
        catch (SapReadException ex)
        {
            response.Success = false;
            response.Message = StockUnreadable("Chưa kiểm tra được file", ex, "Sau đó nạp lại file.");
            Finish("DONE", response.Message, response);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or TaskCanceledException)
        {
            response.Success = false;
            response.Message = ex is TaskCanceledException ? "SAP không trả lời trong thời gian chờ. Thử nạp lại file sau ít phút." : ex.Message;
            Finish("DONE", response.Message, response);
        }
        catch (Exception ex)
        {
            Finish("FAILED", "Kiểm tra bị lỗi: " + SapReadQueries.Reason(ex) + " Thử nạp lại file; nếu vẫn lỗi, gửi file cho bộ phận hỗ trợ.", null);
        }

        // Progress and outcome are written under the job's gate, so a poll never reads them half
        // written. A new text replaces the stage's label (for example with the counts read).
        void Step(int stage, string? text = null)
        {
            lock (job.Gate)
            {
                if (text is not null) job.Status.Stages[stage] = text;
                job.Status.Stage = stage;
                job.Status.StageText = job.Status.Stages[stage];
            }
        }

        // Ends the run: DONE moves to the last stage; FAILED and CANCELLED keep the stage reached.
        void Finish(string status, string message, DocumentCopyCheckResponse? result)
        {
            lock (job.Gate)
            {
                job.Status.Status = status;
                job.Status.Message = message;
                job.Status.Result = result;
                if (status == "DONE")
                {
                    job.Status.Stage = job.Status.Stages.Count - 1;
                    job.Status.StageText = job.Status.Stages[^1];
                }
                job.FinishedAt = DateTimeOffset.UtcNow;
            }
        }
    }

    /// <summary>Mẫu cho file lô: mẫu đã lưu hoặc mẫu xuất, thêm cột ngày chứng từ, kho, số lượng lần này và danh mục kho đọc từ SAP.</summary>
    private SavedDocumentTemplate LotTemplate(DocumentCopyService.LotStock stock, UdfSapTargetRow target, string sourceType)
    {
        // The saved template is used if there is one; otherwise the export template is used.
        SavedDocumentTemplate? template = SavedTemplate(target, sourceType) ?? ExportTemplate(target, sourceType);
        DocumentTemplateColumn[] fixedColumns =
        [
            new() { Path = "DocDate", Label = "Ngày chứng từ", DataType = "Edm.DateTime" },
            new() { Path = "DocumentLines[0].WarehouseCode", Label = "Kho", DataType = "Edm.String" },
            new() { Path = "DocumentLines[0].Quantity", Label = "SL lần này", DataType = "Edm.Double" }
        ];
        // The three fixed columns replace any template column with the same path and are placed
        // last. The warehouse reference is replaced by the codes and names just read from SAP.
        return new SavedDocumentTemplate
        {
            Columns = [.. template.Columns.Where(c => fixedColumns.All(f => f.Path != c.Path)), .. fixedColumns],
            References =
            [
                .. template.References.Where(r => r.Path != "DocumentLines[0].WarehouseCode"),
                new DocumentFieldReference { Path = "DocumentLines[0].WarehouseCode", UpdatedAt = DateTimeOffset.Now, Values = stock.Warehouses.Values.Select(w => new DocumentReferenceValue { Id = Str(w, "WarehouseCode"), Name = Str(w, "WarehouseName") }).ToList() }
            ]
        };
    }
}
