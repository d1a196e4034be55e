/*
 * Runs a document import as a background job. StartJob validates the request, builds one result
 * row per input row, registers the job and starts RunJobAsync on the thread pool, then returns a
 * snapshot right away. RunJobAsync logs in once, reads the baselines it needs (last entry numbers,
 * the journal account set, payment types) and posts each pending row in order. Where a send's
 * outcome is ambiguous and a baseline exists, it queries SAP to settle it. Callers poll with
 * GetJob and can request a stop with StopJob; job status, message and result rows are changed
 * under job.Gate.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SAP_AddOns_WebApp.Models;
using static SAP_AddOns_WebApp.Services.DocumentWorkbook;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentImportService
{
    /// <summary>
    /// Returns a REJECTED response and registers no job when any check fails; otherwise the job
    /// runs in the background and the first snapshot is returned.
    /// </summary>
    public DocumentImportJobResponse StartJob(DocumentImportExecuteRequest request)
    {
        DocumentImportJobResponse Rejected(string message) =>
            new() { Status = "REJECTED", Message = message };

        // Runs before validation, so it also happens on calls that end up rejected.
        CleanupJobs();
        if (!MarketingDocumentTypes.IsAllowed(request.DocumentType))
            return Rejected("Loại chứng từ không hợp lệ.");
        if (request.Target is null) return Rejected("Chọn công ty trước khi import.");
        // A null Rows list counts as empty and is rejected on the next line.
        var rows = request.Rows ?? [];
        if (rows.Count == 0) return Rejected("Chưa có dữ liệu để import.");
        // Rows with a non-empty SkipStatus are never sent, so only unskipped rows have their
        // payload and issues checked. One bad unskipped row rejects the whole request.
        foreach (var row in rows.Where(r => r.SkipStatus.Length == 0))
        {
            try
            {
                // The payload must be a JSON object because later steps parse it as one, and
                // DraftPayload calls AsObject on it. For example, "[]" parses as JSON but is
                // rejected here.
                using var parsed = JsonDocument.Parse(row.Payload);
                if (parsed.RootElement.ValueKind != JsonValueKind.Object)
                    return Rejected($"Chứng từ số {row.ImportId}: nội dung không đúng định dạng.");
            }
            catch (JsonException)
            {
                return Rejected($"Chứng từ số {row.ImportId}: nội dung không đúng định dạng.");
            }

            // Only issues whose severity is exactly "error" block the import; any other severity
            // passes.
            if (row.Issues.Any(i => i.Severity == "error"))
                return Rejected("Dữ liệu còn lỗi. Sửa file và kiểm tra lại trước khi import.");
        }

        // If every row is skipped, the run would send nothing, so the request is rejected instead.
        if (rows.All(r => r.SkipStatus.Length > 0))
            return Rejected("Không còn chứng từ nào cần import: tất cả đã import trước đó hoặc chưa xác định.");
        // The duplicate check includes skipped rows and compares ordinally, so "A1" and "a1" count
        // as different ids.
        var duplicateKey = rows.GroupBy(r => r.ImportId, StringComparer.Ordinal).FirstOrDefault(g => g.Count() > 1);
        if (duplicateKey is not null)
            return Rejected($"Số thứ tự chứng từ '{duplicateKey.Key}' bị trùng. Mỗi chứng từ cần một số riêng.");

        // Results are built in the same order as request.Rows, and RunJobAsync relies on
        // Results[index] matching Rows[index].
        var job = new ImportJob
        {
            Request = request,
            Environment = request.Target.Environment,
            Host = request.Target.HOST,
            Company = request.Target.Name,
            Results = rows.Select(r =>
            {
                // Skipped rows keep their skip status and previous numbers, so they appear in the
                // results without being sent. All other rows start as PENDING.
                var result = new DocumentImportResultRow
                {
                    RowNumber = r.RowNumber, ImportId = r.ImportId,
                    Status = r.SkipStatus.Length > 0 ? r.SkipStatus : "PENDING",
                    DocEntry = r.PreviousDocEntry, DocNum = r.PreviousDocNum,
                    DraftEntry = r.PreviousDraftEntry,
                    Error = r.SkipStatus switch
                    {
                        "SKIPPED_UNKNOWN" => FirstNonEmpty(r.PreviousMessage, "Lần import trước chưa xác định được kết quả."),
                        "SKIPPED_PENDING" =>
                            $"Lần import trước, SAP đã lưu chứng từ này thành nháp"
                            + (r.PreviousDraftEntry.Length > 0 ? $" số {r.PreviousDraftEntry}" : "")
                            + " chờ duyệt nên không gửi lại. Duyệt trong SAP rồi chuyển nháp thành chứng từ.",
                        _ => ""
                    }
                };
                return result;
            }).ToList()
        };
        // The job is stored before the task starts, so a GetJob call made right after this method
        // returns finds it.
        _jobs[job.Id] = job;
        // The activity handle is disposed inside the task, so it covers the whole background run
        // rather than just this method.
        var writing = SapWriteActivity.Begin($"Import chứng từ · {job.Company} ({job.Environment})");
        // The task is not awaited. RunJobAsync records its outcome on the job through FailPending
        // and its finally block.
        _ = Task.Run(async () =>
        {
            using var _w = writing;
            await RunJobAsync(job);
        });
        return ToJobResponse(job, false);
    }

    /// <summary>
    /// Returns null for an unknown id so the caller can tell a missing job from an existing one.
    /// </summary>
    public DocumentImportJobResponse? GetJob(string jobId, bool full)
    {
        if (!_jobs.TryGetValue(jobId, out var job)) return null;
        return ToJobResponse(job, full);
    }

    /// <summary>
    /// Stopping is cooperative: it only sets a flag, which the send loop checks under Gate before
    /// each row, so the document being sent still completes. Jobs that are not RUNNING are returned
    /// unchanged.
    /// </summary>
    public DocumentImportJobResponse? StopJob(string jobId)
    {
        if (!_jobs.TryGetValue(jobId, out var job)) return null;
        lock (job.Gate)
        {
            if (job.Status == "RUNNING")
            {
                job.StopRequested = true;
                job.Message = "Sẽ dừng sau chứng từ đang tạo.";
            }
        }
        return ToJobResponse(job, false);
    }

    private async Task RunJobAsync(ImportJob job)
    {
        var request = job.Request;
        // Safe to dereference because StartJob rejects requests without a Target.
        var target = request.Target!;
        var labels = LabelsOf(request.SourceSheets);
        // Holds the client that the finally block disposes. It is reassigned when reconciliation
        // hands back a replacement client.
        HttpClient? current = null;
        try
        {
            var configured = _configurations.ResolveServiceLayer(target);
            current = _configurations.CreateSapClient(target);
            var client = current;
            // The shared DI API lease lasts until the try block ends. shared.Use re-points it when
            // the client is replaced.
            using var shared = SapTransport.ShareDiApi(client);
            string session;
            try
            {
                // If login fails, no row is SENDING yet, so FailPending marks every pending row
                // FAILED. The return still runs the finally block, which sets the final job
                // status.
                session = await LoginAsync(client, configured.UserName, configured.Password,
                    target.Name, configured.Environment);
            }
            catch (Exception error)
            {
                FailPending(job, "Không đăng nhập được SAP nên chưa gửi chứng từ nào. " + SapErrorTranslator.Translate(Flatten(error)),
                    Flatten(error));
                return;
            }

            lock (job.Gate) { job.Message = "Đang tạo chứng từ..."; }
            var payment = MarketingDocumentTypes.IsPayment(request.DocumentType);
            var journal = MarketingDocumentTypes.IsJournal(request.DocumentType);
            var draftsEndpoint = MarketingDocumentTypes.DraftsEndpoint(request.DocumentType);
            // Payment types are set once, before the loop, and apply to every payment row.
            if (payment)
                await SetPaymentTypesAsync(client, session, configured.Environment, request);
            // Bút toán: bên nào là tài khoản sổ cái, bên nào là đối tác (thẻ khách hàng, nhà cung cấp).
            IReadOnlySet<string> accounts = new HashSet<string>();
            // Defaults to true and is only queried for journal drafts. It is passed to
            // VoucherPayload.
            var voucherList = true;
            int? lastVoucher = null;
            if (journal)
            {
                // A null result means the chart of accounts could not be read. Without it
                // JournalPayload cannot split account lines from partner lines, so no journal is
                // sent.
                var fetched = await JournalAccountsAsync(client, session, configured.Environment, request);
                if (fetched is null)
                {
                    FailPending(job, "Không đọc được hệ thống tài khoản để phân biệt dòng tài khoản và dòng đối tác nên chưa gửi bút toán nào. Kiểm tra kết nối SAP rồi import lại.", "");
                    return;
                }
                accounts = fetched;
                if (request.AsDraft)
                {
                    voucherList = await VoucherTakesListAsync(client, session, configured.Environment);
                    // Over a DI_API connection lastVoucher stays null, and VoucherNumberAsync
                    // receives null.
                    if (configured.ConnectionMethod != "DI_API")
                        lastVoucher = await LastJournalVoucherAsync(target);
                }
            }
            int? lastEntry = null;
            // A baseline entry number is read only when a later reconciliation can use it:
            // copy-from, reconcile by numbers, payments, or journals sent directly. A failed read
            // leaves it null, which turns off the journal and payment reconciliation below.
            if ((request.CopyFrom is not null || request.ReconcileByNumbers || payment
                    || journal && !request.AsDraft))
            {
                try
                {
                    // Journals read the last journal entry. Other types read the last entry of the
                    // drafts endpoint in draft mode, or of the document entity otherwise.
                    lastEntry = journal ? await LastJournalEntryAsync(client, session, configured.Environment)
                        : await LastDocEntryAsync(client, session, configured.Environment,
                            request.AsDraft ? draftsEndpoint : MarketingDocumentTypes.Entity(request.DocumentType));
                }
                catch
                {
                }
            }
            // Collects every DocEntry already assigned to a row in this run. It is passed to the
            // reconcile helpers so they can see which entries are already claimed.
            var claimedEntries = new HashSet<string>(StringComparer.Ordinal);
            int? lastDraft = null;
            var claimedDrafts = new HashSet<string>(StringComparer.Ordinal);
            // The draft baseline is taken only when real documents are sent over a non-DI_API,
            // non-journal connection. When set, failed or unknown sends are checked for a draft
            // SAP parked for approval. A failed read leaves it null and skips that search.
            if (!request.AsDraft && configured.ConnectionMethod != "DI_API" && !journal)
            {
                try
                {
                    lastDraft = await LastDocEntryAsync(client, session, configured.Environment, draftsEndpoint);
                }
                catch
                {
                }
            }
            // The loop runs by index so that result rows and request rows stay paired.
            for (var index = 0; index < job.Results.Count; index++)
            {
                var result = job.Results[index];
                // The stop check and the switch to SENDING happen under Gate. A break leaves the
                // remaining rows PENDING, and the finally block turns them into NOT_SENT. Skipped
                // or already-handled rows are passed over.
                lock (job.Gate)
                {
                    if (job.StopRequested) break;
                    if (result.Status != "PENDING") continue;
                    result.Status = "SENDING";
                }

                // For copy-from imports, a non-null mismatch message from the source check fails
                // this row without sending it.
                if (request.CopyFrom is not null
                    && await VerifySourceAsync(client, session, configured.Environment,
                        request.CopyFrom, request.Rows[index].Payload) is { } sourceMismatch)
                {
                    lock (job.Gate) { result.Status = "FAILED"; result.Error = sourceMismatch; }
                    continue;
                }

                // Đối chiếu lại ngay trước khi lập: tồn kho và số còn nợ đổi qua từng chứng từ vừa được tạo.
                if (request.BeforeSend is not null)
                {
                    string? stale;
                    // BeforeSend gets CancellationToken.None, so a stop request does not interrupt
                    // it. If it throws, only this row fails; the job continues.
                    try { stale = await request.BeforeSend(request.Rows[index], CancellationToken.None); }
                    catch (Exception error)
                    {
                        stale = "Không đọc lại được SAP ngay trước khi tạo (tồn kho / số còn nợ) nên chưa tạo chứng từ này: "
                            + SapErrorTranslator.Translate(Flatten(error));
                    }
                    if (stale is not null)
                    {
                        lock (job.Gate) { result.Status = "FAILED"; result.Error = stale; }
                        continue;
                    }
                }

                // Journals are reshaped using the account set, payments are reshaped by document
                // type, and all other types are sent as given.
                var sendBody = journal ? JournalPayload(request.Rows[index].Payload, accounts)
                    : payment ? PaymentPayload(request.Rows[index].Payload, request.DocumentType)
                    : request.Rows[index].Payload;
                // Draft mode posts to the drafts endpoint: journal drafts are wrapped by
                // VoucherPayload, and other types by DraftPayload, which adds DocObjectCode.
                var outcome = request.AsDraft
                    ? await SendDocumentAsync(client, session, configured.Environment,
                        draftsEndpoint, journal ? VoucherPayload(sendBody, voucherList)
                            : DraftPayload(sendBody, request.DocumentType), DocumentImportTranslator.Caption)
                    : await SendDocumentAsync(client, session, configured.Environment,
                        MarketingDocumentTypes.Entity(request.DocumentType), sendBody, DocumentImportTranslator.Caption);
                // A journal voucher can be CREATED with no entry number in the reply.
                // VoucherNumberAsync then looks up the number, using lastVoucher as the baseline
                // (which may be null).
                if (journal && request.AsDraft && outcome.Status == "CREATED" && outcome.DocEntry.Length == 0)
                    outcome = await VoucherNumberAsync(target, request.Rows[index].Payload, lastVoucher, claimedEntries, outcome);
                // The job message is changed around the check so pollers can see that the run is
                // verifying the journal instead of sending.
                if (journal && !request.AsDraft && outcome.Status == "UNKNOWN" && lastEntry is { } journalBefore)
                {
                    lock (job.Gate) { job.Message = "Mất phản hồi từ SAP: đang kiểm tra lại bút toán vừa gửi đã được tạo chưa..."; }
                    outcome = await ReconcileJournalAsync(client, session, configured.Environment,
                        request.Rows[index].Payload, journalBefore, claimedEntries, outcome);
                    lock (job.Gate) { job.Message = "Đang tạo chứng từ..."; }
                }
                // Precedence here reads as lastDraft not null AND status being UNKNOWN or FAILED.
                // Payments use their own draft search.
                if (lastDraft is not null && outcome.Status is "UNKNOWN" or "FAILED")
                {
                    outcome = payment
                        ? await FindPendingPaymentDraftAsync(client, session, configured.Environment,
                            request.DocumentType, request.Rows[index].Payload, lastDraft.Value, claimedDrafts, outcome)
                        : await FindPendingDraftAsync(client, session, configured.Environment, request.DocumentType,
                            request.Rows[index].Payload, lastDraft.Value, claimedDrafts, outcome);
                }
                // Records the draft number so later rows cannot claim the same draft.
                if (outcome.DraftEntry.Length > 0) claimedDrafts.Add(outcome.DraftEntry);
                // In draft mode the payment check searches the drafts endpoint with the type's
                // object code; otherwise it searches the entity with no code.
                if (payment && outcome.Status == "UNKNOWN" && lastEntry is { } before)
                {
                    lock (job.Gate) { job.Message = "Mất phản hồi từ SAP: đang kiểm tra lại phiếu vừa gửi đã được tạo chưa..."; }
                    outcome = await ReconcilePaymentAsync(client, session, configured.Environment,
                        request.AsDraft ? draftsEndpoint : MarketingDocumentTypes.Entity(request.DocumentType),
                        request.AsDraft ? MarketingDocumentTypes.ObjectCodes[request.DocumentType] : null,
                        request.Rows[index].Payload, before, claimedEntries, outcome);
                    lock (job.Gate) { job.Message = "Đang tạo chứng từ..."; }
                }
                // The DocEntry is recorded only after all reconciliation steps, so the final
                // number is the one claimed.
                if (outcome.DocEntry.Length > 0) claimedEntries.Add(outcome.DocEntry);
                if (request.CopyFrom is not null || request.ReconcileByNumbers)
                {
                    // Gửi xong chỉ là mình nghĩ vậy, SAP chưa trả lời thì tự hỏi lại SAP.
                    if (outcome.Status == "UNKNOWN")
                    {
                        lock (job.Gate) { job.Message = "Mất phản hồi từ SAP: đang kiểm tra lại chứng từ vừa gửi đã được tạo chưa..."; }
                        (current, session, outcome) = request.CopyFrom is not null
                            ? await ReconcileAsync(client, session, configured, target, request,
                                request.Rows[index].Payload, outcome, lastEntry)
                            : await ReconcileByNumbersAsync(client, session, configured, request,
                                request.Rows[index].Payload, outcome, lastEntry);
                        client = current;
                        shared.Use(client);
                        lock (job.Gate) { job.Message = "Đang tạo chứng từ..."; }
                    }
                }

                // All outcome fields are copied in one locked block, so a poller never sees a
                // half-updated row.
                lock (job.Gate)
                {
                    result.Status = outcome.Status;
                    result.StatusCode = outcome.StatusCode;
                    result.DocEntry = outcome.DocEntry;
                    result.DocNum = outcome.DocNum;
                    result.DraftEntry = outcome.DraftEntry;
                    result.Error = outcome.Error;
                    result.Detail = outcome.Detail;
                }

            }

            // Logout runs only for non-DI_API connections that have a session. A logout error is
            // ignored because it does not change any row.
            if (configured.ConnectionMethod != "DI_API" && session.Length > 0)
            {
                try { await LogoutAsync(client, session, configured.Environment); } catch { }
            }
        }
        catch (Exception error)
        {
            // An unexpected error during the loop marks the row being sent UNKNOWN and every
            // still-pending row FAILED.
            FailPending(job, "Không kết nối được SAP nên chưa gửi các chứng từ còn lại. " + SapErrorTranslator.Translate(Flatten(error)),
                Flatten(error));
        }
        finally
        {
            current?.Dispose();
            lock (job.Gate)
            {
                // Every early return and the catch block already ran FailPending, so rows still
                // PENDING here are those left behind by the stop break.
                foreach (var result in job.Results.Where(r => r.Status == "PENDING"))
                {
                    result.Status = "NOT_SENT";
                    result.Error = "Chưa import vì đã dừng trước khi đến chứng từ này.";
                }

                // STOPPED is set whenever a stop was requested, even if it arrived after the last
                // row was processed.
                job.Status = job.StopRequested ? "STOPPED" : "COMPLETED";
                job.FinishedAt = DateTimeOffset.UtcNow;
                job.Message = Summary(job);
            }
        }
    }

    /// <summary>
    /// A SENDING row becomes UNKNOWN because its request may already have reached SAP. A PENDING
    /// row becomes FAILED with the given message. Both get the same detail.
    /// </summary>
    private static void FailPending(ImportJob job, string message, string detail)
    {
        lock (job.Gate)
        {
            foreach (var result in job.Results.Where(r => r.Status is "PENDING" or "SENDING"))
            {
                var unknown = result.Status == "SENDING";
                result.Status = unknown ? "UNKNOWN" : "FAILED";
                result.Error = unknown
                    ? "Không xác định được kết quả. Kiểm tra trong SAP trước khi import lại."
                    : message;
                result.Detail = detail;
            }
        }
    }

    /// <summary>
    /// Used by SendDocumentAsync when SAP parks a document in the approval queue.
    /// </summary>
    internal static string PendingMessage(string draftEntry) =>
        $"SAP đã lưu thành nháp số {draftEntry}, đang chờ duyệt (quy trình phê duyệt của SAP). " +
        "Duyệt trong SAP, sau đó user kết nối chuyển nháp thành chứng từ. Không import lại chứng từ này.";

    /// <summary>
    /// Never throws: every reply or exception is turned into a SendOutcome. UNKNOWN is used only
    /// where SAP may already have saved the document.
    /// </summary>
    private static async Task<SendOutcome> SendDocumentAsync(HttpClient client, string session,
        string environment, string endpoint, string payload, Func<string, string> caption)
    {
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, endpoint);
            message.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            message.Headers.Add("environment", environment);
            // The session travels as the B1SESSION cookie, and the target environment is sent in
            // its own header.
            message.Headers.Add("Cookie", "B1SESSION=" + session);
            message.Headers.Add("Accept-Language", "vi");
            using var response = await client.SendAsync(message);
            var body = await response.Content.ReadAsStringAsync();
            var status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                // An empty success body is parsed as "{}", which gives CREATED with empty numbers
                // instead of a parse error.
                using var document = JsonDocument.Parse(body.Length > 0 ? body : "{}");
                // DI API trả mã chứng từ trong dự thảo: SAP đã nạp vào hàng đợi phê duyệt, không phải tạo nháp tool dựng.
                if (Text(document.RootElement, "ApprovalDraftEntry") is { Length: > 0 } approvalDraft)
                    return new SendOutcome("PENDING_APPROVAL", status, "", "",
                        PendingMessage(approvalDraft),
                        "SAP lưu chứng từ thành nháp chờ duyệt (DI API trả mã nháp).", approvalDraft);
                var result = document.RootElement;
                // Entry and number fall back across document, journal and batch fields. For
                // example, a reply with only BatchNum fills both from it.
                return new SendOutcome("CREATED", status,
                    FirstNonEmpty(Text(result, "DocEntry"), Text(result, "JdtNum"), Text(result, "BatchNum")),
                    FirstNonEmpty(Text(result, "DocNum"), Text(result, "Number"), Text(result, "BatchNum")), "", "", "");
            }

            // The error text is built once and kept as the detail whichever branch is chosen
            // below.
            var error = SapError(body, status, endpoint, response.ReasonPhrase);
            // A committed error means SAP saved the document but the reply failed, so the result
            // is UNKNOWN rather than FAILED.
            if (IsCommitted(body))
                return new SendOutcome("UNKNOWN", status, "", "",
                    "SAP đã tạo chứng từ nhưng không đọc được số chứng từ. Kiểm tra trong SAP và không import lại chứng từ này.",
                    error, "");
            // Mất bắt tay, quá giờ, 408 và 5xx không phải 503: đều có thể SAP đã làm xong trước khi đứt kết nối.
            if (status == 0 || status == 408 || status >= 500 && status != 503)
                return new SendOutcome("UNKNOWN", status, "", "",
                    "Không xác định được kết quả: " + SapErrorTranslator.Translate(error, caption)
                    + " Chứng từ có thể đã được tạo, kiểm tra trong SAP trước khi import lại.", error, "");
            return new SendOutcome("FAILED", status, "", "",
                SapErrorTranslator.Translate(error, caption), error, "");
        }
        catch (SapTransport.RequestNotSentException made)
        {
            // Chỉ DI API mới trả mã này, và chỉ sau khi cửa trao chứng từ bị treo đã xác định rằng đơn đó chưa từng tới SAP.
            return new SendOutcome("FAILED", 0, "", "",
                "Chưa gửi chứng từ này tới SAP vì kết nối DI API đã dừng sau một "
                + "chứng từ chưa xác định kết quả. Import lại chứng từ này sau khi kiểm tra SAP.", made.Message, "");
        }
        catch (Exception error)
        {
            // Any other exception, such as a timeout or a dropped connection, leaves the outcome
            // UNKNOWN because the post may have been processed.
            return new SendOutcome("UNKNOWN", 0, "", "",
                "Không nhận được phản hồi từ SAP (mất kết nối hoặc quá thời gian). Chứng từ có thể đã được tạo, kiểm tra trong SAP trước khi import lại.",
                Flatten(error), "");
        }
    }

    /// <summary>
    /// Builds a new object with DocObjectCode first, then moves each payload property into it. A
    /// property is removed from the source before it is re-attached, because a JsonNode can have
    /// only one parent. ToList takes a snapshot, so removing properties does not disturb the
    /// enumeration. A DocObjectCode already in the payload is dropped in favour of the type's code.
    /// </summary>
    private static string DraftPayload(string payload, string documentType)
    {
        var source = JsonNode.Parse(payload)!.AsObject();
        var body = new JsonObject { ["DocObjectCode"] = MarketingDocumentTypes.ObjectCodes[documentType] };
        foreach (var (name, value) in source.ToList())
        {
            if (name == "DocObjectCode") continue;
            source.Remove(name);
            body[name] = value;
        }

        return body.ToJsonString();
    }

    /// <summary>
    /// Returns false for an empty or non-JSON body, and whenever error.committed is missing or not
    /// literally true.
    /// </summary>
    private static bool IsCommitted(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("error", out var error)
                && error.TryGetProperty("committed", out var value)
                && value.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the error text from error.message, which may be a string or an object with a value,
    /// and prefixes the code when present. For example,
    /// {"error":{"code":-5002,"message":{"value":"X"}}} becomes "POST {endpoint} — HTTP 400: SAP
    /// -5002: X". With no usable message, it falls back to the first 1500 characters of the body,
    /// or to the reason phrase when the body is blank.
    /// </summary>
    private static string SapError(string body, int status, string endpoint, string? reason)
    {
        var message = "";
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out var error))
            {
                if (error.TryGetProperty("message", out var text))
                    message = text.ValueKind == JsonValueKind.String ? text.GetString() ?? ""
                        : text.TryGetProperty("value", out var inner) ? inner.GetString() ?? "" : text.ToString();
                if (error.TryGetProperty("code", out var code))
                    message = $"SAP {code}: {message}";
            }
        }
        catch (JsonException) { }

        if (string.IsNullOrWhiteSpace(message))
            message = string.IsNullOrWhiteSpace(body)
                ? reason ?? "SAP không trả nội dung lỗi."
                : body[..Math.Min(body.Length, 1500)];
        return $"POST {endpoint} — HTTP {status}: {message}";
    }
}
