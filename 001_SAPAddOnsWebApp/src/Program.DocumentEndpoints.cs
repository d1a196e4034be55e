/*
 * Authorized endpoint handlers that pass bound requests to the SAP approval, import, copy,
 * payment-reference and lot services and turn each outcome into an HTTP result. Services that
 * return a status of "REJECTED" produce 400, lookups that return null produce 404, and the listed
 * service exceptions become 400 bodies with a message field. Import jobs and lot checks work by
 * id: a start call returns the result that identifies the job, and later calls poll, stop, cancel
 * or download a workbook for that id. The multipart handlers expect a "file" part and a "flow"
 * part that holds JSON read with web defaults.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SAP_AddOns_WebApp.Models;
using SAP_AddOns_WebApp.Services;

public partial class Program
{
    private sealed partial class DocumentEndpoints
    {
        /// <summary>
        /// An empty DocumentApprovalNote with 200 is returned, not an error, when Target is null or
        /// IsAllowed rejects the type. Otherwise at most the first 2000 documents are sent, so a
        /// request with 2500 sends 2000 and silently drops 500. A null Documents list stays null
        /// through the ?. chain. The null-forgiving operator on DocumentType relies on IsAllowed
        /// having accepted the value.
        /// </summary>
        [Authorize]
        internal async Task<IResult> NoteApprovalAsync(DocumentApprovalRequest request,
            SapApprovalService service,
            CancellationToken cancellationToken)
        {
            return request.Target is null || !MarketingDocumentTypes.IsAllowed(request.DocumentType)
                ? Results.Ok(new DocumentApprovalNote())
                : Results.Ok(await service.NoteAsync(request.Target, request.DocumentType!,
                    request.Documents?.Take(2000).ToList(), cancellationToken));
        }


        /// <summary>
        /// There is no exception mapping here, so any failure in ValidateAsync passes to the
        /// framework's pipeline and does not become a 400 message.
        /// </summary>
        [Authorize]
        internal async Task<IResult> ValidateImportAsync(DocumentImportValidateRequest request,
            DocumentImportService service,
            CancellationToken cancellationToken)
        {
            return Results.Ok(await service.ValidateAsync(request, cancellationToken));
        }


        [Authorize]
        internal IResult StartImport(DocumentImportExecuteRequest request,
            DocumentImportService service)
        {
            // StartJob is synchronous, so the handler returns once the service has accepted or
            // rejected the job, not when the import finishes.
            var result = service.StartJob(request);
            // The comparison with "REJECTED" is exact and case-sensitive. Any other status returns
            // 200 with the whole result, which the client uses to poll GetImportJob.
            return result.Status == "REJECTED" ? Results.BadRequest(new { message = result.Message }) : Results.Ok(result);
        }


        [Authorize]
        internal IResult GetImportJob(string jobId, bool? full, DocumentImportService service)
        {
            // full is nullable, so only an explicit true asks for the full job. A missing value or
            // false gets the lighter form.
            var job = service.GetJob(jobId, full == true);
            return job is null
                ? Results.NotFound(new { message = "Không tìm thấy lần import này. Có thể ứng dụng đã khởi động lại." })
                : Results.Ok(job);
        }


        [Authorize]
        internal IResult StopImportJob(string jobId, DocumentImportService service)
        {
            // StopJob returns null for an unknown id, and that becomes a 404. A known id returns
            // the service's result even if the job has already ended.
            var result = service.StopJob(jobId);
            return result is null
                ? Results.NotFound(new { message = "Không tìm thấy lần import này." })
                : Results.Ok(result);
        }


        [Authorize]
        internal IResult DownloadImportResult(string jobId, bool? failedOnly, DocumentImportService service)
        {
            try
            {
                // failedOnly follows the same rule as full: only true limits the workbook to
                // failed rows.
                var (content, fileName) = service.CreateResultWorkbook(jobId, failedOnly == true);
                return Results.File(content,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
            }
            catch (KeyNotFoundException exception)
            {
                // The service signals an unknown job id with KeyNotFoundException, and its message
                // is passed through. Other exceptions are not caught.
                return Results.NotFound(new { message = exception.Message });
            }
        }

        /// <summary>
        /// The copy and payment handlers share this mapping. ArgumentException and
        /// InvalidOperationException, including their subclasses such as ArgumentNullException,
        /// become 400 with the service's own message. HttpRequestException becomes 400 with a hint
        /// to check the SAP server and company connection setting. TaskCanceledException is caught
        /// only while the caller's token is not cancelled, which is the case for an HTTP client
        /// timeout. When the caller aborts, the filter is false and the cancellation propagates.
        /// </summary>
        [Authorize]
        internal async Task<IResult> LoadCopyOptionsAsync(DocumentCopyFilter request,
            DocumentCopyService service,
            CancellationToken cancellationToken)
        {
            try
            {
                return Results.Ok(await service.LoadOptionsAsync(request, cancellationToken));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
            catch (InvalidOperationException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
            catch (HttpRequestException exception)
            {
                return Results.BadRequest(new
                {
                    message =
                        $"Không kết nối được SAP: {exception.Message} Kiểm tra SAP server và Setting → Kết nối công ty SAP."
                });
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return Results.BadRequest(new
                    { message = "SAP không trả lời trong thời gian chờ. Thu hẹp bộ lọc hoặc thử lại sau." });
            }
        }


        /// <summary>
        /// This uses the same filter model and error mapping as LoadCopyOptionsAsync, but returns
        /// the open documents the service finds.
        /// </summary>
        [Authorize]
        internal async Task<IResult> FindOpenCopyAsync(DocumentCopyFilter request,
            DocumentCopyService service,
            CancellationToken cancellationToken)
        {
            try
            {
                return Results.Ok(await service.FindOpenAsync(request, cancellationToken));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
            catch (InvalidOperationException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
            catch (HttpRequestException exception)
            {
                return Results.BadRequest(new
                {
                    message =
                        $"Không kết nối được SAP: {exception.Message} Kiểm tra SAP server và Setting → Kết nối công ty SAP."
                });
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return Results.BadRequest(new
                    { message = "SAP không trả lời trong thời gian chờ. Thu hẹp bộ lọc hoặc thử lại sau." });
            }
        }


        /// <summary>
        /// On success the response is an xlsx file, but every mapped failure is a JSON 400. The
        /// client has to check the status before it treats the body as a workbook.
        /// </summary>
        [Authorize]
        internal async Task<IResult> DownloadCopyAsync(DocumentCopyFilter request,
            DocumentCopyService service,
            CancellationToken cancellationToken)
        {
            try
            {
                // The service builds the workbook bytes and the file name together, so the
                // download name comes from the service and not from the request.
                var (content, fileName) = await service.DownloadAsync(request, cancellationToken);
                return Results.File(content,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
            catch (InvalidOperationException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
            catch (HttpRequestException exception)
            {
                return Results.BadRequest(new
                {
                    message =
                        $"Không kết nối được SAP: {exception.Message} Kiểm tra SAP server và Setting → Kết nối công ty SAP."
                });
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return Results.BadRequest(new
                    { message = "SAP không trả lời trong thời gian chờ. Thu hẹp bộ lọc hoặc thử lại sau." });
            }
        }


        /// <summary>
        /// The content type is checked first because ReadFormAsync throws on a request that is not
        /// a form, and that read sits outside any try block.
        /// </summary>
        [Authorize]
        internal async Task<IResult> CheckCopyAsync(HttpRequest request,
            DocumentCopyService service,
            CancellationToken cancellationToken)
        {
            if (!request.HasFormContentType)
            {
                return Results.BadRequest(new { message = "Tải file lên không đúng cách (cần multipart/form-data)." });
            }

            var form = await request.ReadFormAsync(cancellationToken);
            // GetFile takes the first part named "file". Parts under other names are ignored, and
            // a missing part ends the request with a 400.
            var file = form.Files.GetFile("file");
            if (file is null)
            {
                return Results.BadRequest(new { message = "Chưa chọn file Excel." });
            }

            DocumentCopyFilter? flow;
            try
            {
                // When the "flow" field is missing, ToString gives an empty string, and the
                // deserializer throws JsonException on it, so that case also ends in this catch.
                // Web defaults match property names case-insensitively and expect camelCase.
                flow = JsonSerializer.Deserialize<DocumentCopyFilter>(form["flow"].ToString(),
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));
            }
            catch (JsonException)
            {
                return Results.BadRequest(new { message = "Thiếu thông tin công ty / loại chứng từ." });
            }

            // A literal JSON null deserializes without an exception but yields null, so it needs
            // its own check with the same message.
            if (flow is null)
            {
                return Results.BadRequest(new { message = "Thiếu thông tin công ty / loại chứng từ." });
            }

            // The error mapping covers only the service call. Form reading and parsing above have
            // already handled their own failures.
            try
            {
                return Results.Ok(await service.CheckAsync(file, flow, cancellationToken));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
            catch (InvalidOperationException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
            catch (HttpRequestException exception)
            {
                return Results.BadRequest(new
                {
                    message =
                        $"Không kết nối được SAP: {exception.Message} Kiểm tra SAP server và Setting → Kết nối công ty SAP."
                });
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return Results.BadRequest(new
                    { message = "SAP không trả lời trong thời gian chờ. Thu hẹp bộ lọc hoặc thử lại sau." });
            }
        }


        /// <summary>
        /// There is no try block, so service exceptions propagate. Only a returned "REJECTED"
        /// status becomes a 400.
        /// </summary>
        [Authorize]
        internal async Task<IResult> StartCopyAsync(DocumentCopyStartRequest request,
            DocumentCopyService service,
            CancellationToken cancellationToken)
        {
            var result = await service.StartAsync(request, cancellationToken);
            return result.Status == "REJECTED"
                ? Results.BadRequest(new { message = result.Message })
                : Results.Ok(result);
        }


        /// <summary>
        /// This is the payment-reference counterpart of FindOpenCopyAsync and uses the identical
        /// four-way exception mapping.
        /// </summary>
        [Authorize]
        internal async Task<IResult> FindPaymentsAsync(PaymentReferenceFilter request,
            PaymentReferenceService service,
            CancellationToken cancellationToken)
        {
            try
            {
                return Results.Ok(await service.FindAsync(request, cancellationToken));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
            catch (InvalidOperationException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
            catch (HttpRequestException exception)
            {
                return Results.BadRequest(new
                {
                    message =
                        $"Không kết nối được SAP: {exception.Message} Kiểm tra SAP server và Setting → Kết nối công ty SAP."
                });
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return Results.BadRequest(new
                    { message = "SAP không trả lời trong thời gian chờ. Thu hẹp bộ lọc hoặc thử lại sau." });
            }
        }


        /// <summary>
        /// As with DownloadCopyAsync, success returns an xlsx file and failures return JSON.
        /// </summary>
        [Authorize]
        internal async Task<IResult> DownloadPaymentsAsync(PaymentReferenceFilter request,
            PaymentReferenceService service,
            CancellationToken cancellationToken)
        {
            try
            {
                var (content, fileName) = await service.DownloadAsync(request, cancellationToken);
                return Results.File(content,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
            catch (InvalidOperationException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
            catch (HttpRequestException exception)
            {
                return Results.BadRequest(new
                {
                    message =
                        $"Không kết nối được SAP: {exception.Message} Kiểm tra SAP server và Setting → Kết nối công ty SAP."
                });
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return Results.BadRequest(new
                    { message = "SAP không trả lời trong thời gian chờ. Thu hẹp bộ lọc hoặc thử lại sau." });
            }
        }


        /// <summary>
        /// The multipart validation steps match CheckCopyAsync in the same order, but the flow is
        /// read as a PaymentReferenceFilter and the missing-flow message refers to the voucher
        /// type.
        /// </summary>
        [Authorize]
        internal async Task<IResult> CheckPaymentsAsync(HttpRequest request,
            PaymentReferenceService service,
            CancellationToken cancellationToken)
        {
            if (!request.HasFormContentType)
            {
                return Results.BadRequest(new { message = "Tải file lên không đúng cách (cần multipart/form-data)." });
            }

            var form = await request.ReadFormAsync(cancellationToken);
            var file = form.Files.GetFile("file");
            if (file is null)
            {
                return Results.BadRequest(new { message = "Chưa chọn file Excel." });
            }

            PaymentReferenceFilter? flow;
            try
            {
                flow = JsonSerializer.Deserialize<PaymentReferenceFilter>(form["flow"].ToString(),
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));
            }
            catch (JsonException)
            {
                return Results.BadRequest(new { message = "Thiếu thông tin công ty / loại phiếu." });
            }

            if (flow is null)
            {
                return Results.BadRequest(new { message = "Thiếu thông tin công ty / loại phiếu." });
            }

            try
            {
                return Results.Ok(await service.CheckAsync(file, flow, cancellationToken));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
            catch (InvalidOperationException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
            catch (HttpRequestException exception)
            {
                return Results.BadRequest(new
                {
                    message =
                        $"Không kết nối được SAP: {exception.Message} Kiểm tra SAP server và Setting → Kết nối công ty SAP."
                });
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return Results.BadRequest(new
                    { message = "SAP không trả lời trong thời gian chờ. Thu hẹp bộ lọc hoặc thử lại sau." });
            }
        }


        [Authorize]
        internal IResult StartPayment(PaymentReferenceStartRequest request,
            PaymentReferenceService service)
        {
            // Start is synchronous and takes no cancellation token, so the client's abort cannot
            // cancel the start call itself.
            var result = service.Start(request);
            return result.Status == "REJECTED"
                ? Results.BadRequest(new { message = result.Message })
                : Results.Ok(result);
        }


        /// <summary>
        /// The four exception types that the older handlers map one by one are gathered in a single
        /// filter and handed to SapRequestFailed together with the token. Unlike the older
        /// handlers, TaskCanceledException is caught even when the caller cancelled, and the
        /// decision is left to SapRequestFailed.
        /// </summary>
        [Authorize]
        internal async Task<IResult> LotReadinessAsync(DocumentCopyFilter request,
            DocumentCopyService service,
            CancellationToken cancellationToken)
        {
            try
            {
                return Results.Ok(await service.LotReadinessAsync(request, cancellationToken));
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                                                  or HttpRequestException or TaskCanceledException)
            {
                return SapRequestFailed(exception, cancellationToken);
            }
        }


        /// <summary>
        /// This uses the same combined filter and SapRequestFailed delegation as LotReadinessAsync.
        /// </summary>
        [Authorize]
        internal async Task<IResult> FindLotOpenAsync(DocumentCopyFilter request,
            DocumentCopyService service,
            CancellationToken cancellationToken)
        {
            try
            {
                return Results.Ok(await service.FindLotOpenAsync(request, cancellationToken));
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                                                  or HttpRequestException or TaskCanceledException)
            {
                return SapRequestFailed(exception, cancellationToken);
            }
        }


        [Authorize]
        internal async Task<IResult> DownloadLotsAsync(DocumentCopyFilter request,
            DocumentCopyService service,
            CancellationToken cancellationToken)
        {
            try
            {
                // The lot download calls the service's DownloadCopyAsync, not DownloadAsync, so
                // lot workbooks come from a separate service path.
                var (content, fileName) = await service.DownloadCopyAsync(request, cancellationToken);
                return Results.File(content,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                                                  or HttpRequestException or TaskCanceledException)
            {
                return SapRequestFailed(exception, cancellationToken);
            }
        }


        /// <summary>
        /// GetLotColumns is synchronous and only ArgumentException is mapped. Target is passed even
        /// when it is null, so checking it is left to the service.
        /// </summary>
        [Authorize]
        internal IResult GetLotColumns(LotColumnsRequest request, DocumentCopyService service)
        {
            try
            {
                return Results.Ok(service.LotColumns(request.Target));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
        }


        /// <summary>
        /// Whatever SaveLotColumns returns is sent back as the 200 body.
        /// </summary>
        [Authorize]
        internal IResult SaveLotColumns(LotColumnsRequest request, DocumentCopyService service)
        {
            try
            {
                return Results.Ok(service.SaveLotColumns(request));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
        }


        /// <summary>
        /// The upload and flow validation is identical to CheckCopyAsync. After that, the file is
        /// handed to a check that runs by id rather than being checked within this request.
        /// </summary>
        [Authorize]
        internal async Task<IResult> StartLotCheckAsync(HttpRequest request,
            DocumentCopyService service,
            CancellationToken cancellationToken)
        {
            if (!request.HasFormContentType)
            {
                return Results.BadRequest(new { message = "Tải file lên không đúng cách (cần multipart/form-data)." });
            }

            var form = await request.ReadFormAsync(cancellationToken);
            var file = form.Files.GetFile("file");
            if (file is null)
            {
                return Results.BadRequest(new { message = "Chưa chọn file Excel." });
            }

            DocumentCopyFilter? flow;
            try
            {
                flow = JsonSerializer.Deserialize<DocumentCopyFilter>(form["flow"].ToString(),
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));
            }
            catch (JsonException)
            {
                return Results.BadRequest(new { message = "Thiếu thông tin công ty / loại chứng từ." });
            }

            if (flow is null)
            {
                return Results.BadRequest(new { message = "Thiếu thông tin công ty / loại chứng từ." });
            }

            // The upload is copied into memory and passed on as a byte array plus the original
            // file name. The service then holds data that does not depend on the request's form
            // stream, which cannot be read after the request completes. The whole file is held in
            // memory at once, and the MemoryStream is disposed when the method returns, after
            // ToArray has already made the copy.
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer, cancellationToken);
            try
            {
                // Only ArgumentException from StartLotCheck is mapped to 400. The returned status
                // is what the client polls through GetLotCheck and CancelLotCheck.
                return Results.Ok(service.StartLotCheck(buffer.ToArray(), file.FileName, flow));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
        }


        [Authorize]
        internal IResult GetLotCheck(string checkId, DocumentCopyService service)
        {
            // A null status means the service no longer knows this check id, and the 404 message
            // tells the user to load the file again.
            var status = service.GetLotCheck(checkId);
            return status is null
                ? Results.NotFound(new { message = "Không còn kết quả kiểm tra này (ứng dụng có thể đã khởi động lại). Nạp lại file." })
                : Results.Ok(status);
        }


        [Authorize]
        internal IResult CancelLotCheck(string checkId, DocumentCopyService service)
        {
            // CancelLotCheck also returns null for an unknown id. For a known id it returns the
            // status after the cancel request.
            var status = service.CancelLotCheck(checkId);
            return status is null
                ? Results.NotFound(new { message = "Không còn lần kiểm tra này." })
                : Results.Ok(status);
        }


        [Authorize]
        internal async Task<IResult> DownloadLotSuggestionsAsync(string checkId, string? method, HttpContext http,
            DocumentCopyService service, CancellationToken cancellationToken)
        {
            try
            {
                // When the method query value is absent, "FEFO" is passed. Any other given string
                // goes to the service unchanged.
                var file = await service.BuildLotSuggestionAsync(checkId, method ?? "FEFO", cancellationToken);
                // Tuổi số lúc đọc tồn đi cùng file: đọc mới hay lấy ở cache.
                http.Response.Headers["X-Stock-Read-At"] =
                    file.StockReadAt.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The headers are set on the response before Results.File runs, so they are sent
                // together with the file. X-Stock-Read-At is Unix milliseconds written with
                // invariant culture: 1.5 seconds after the epoch gives "1500". X-Stock-Fresh is
                // "1" or "0".
                http.Response.Headers["X-Stock-Fresh"] = file.StockFresh ? "1" : "0";
                return Results.File(file.Content,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", file.FileName);
            }
            catch (KeyNotFoundException exception)
            {
                // Only KeyNotFoundException, meaning an unknown check id, is mapped here. SAP
                // connection errors and timeouts raised while building the file propagate
                // unmapped.
                return Results.NotFound(new { message = exception.Message });
            }
        }


        [Authorize]
        internal async Task<IResult> StartLotsAsync(DocumentCopyStartRequest request,
            DocumentCopyService service,
            CancellationToken cancellationToken)
        {
            // This handler follows the StartCopyAsync pattern: there is no try block, and only a
            // "REJECTED" status becomes a 400.
            var result = await service.StartLotsAsync(request, cancellationToken);
            return result.Status == "REJECTED"
                ? Results.BadRequest(new { message = result.Message })
                : Results.Ok(result);
        }


        /// <summary>
        /// The mapping here stops at HttpRequestException. A TaskCanceledException from a timeout
        /// is not caught and propagates, unlike in the copy handlers.
        /// </summary>
        [Authorize]
        internal async Task<IResult> LoadTemplateCatalogAsync(DocumentCopyTemplateRequest request,
            DocumentCopyService service,
            CancellationToken cancellationToken)
        {
            try
            {
                return Results.Ok(await service.LoadTemplateCatalogAsync(request, cancellationToken));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
            catch (InvalidOperationException exception)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
            catch (HttpRequestException exception)
            {
                return Results.BadRequest(new
                {
                    message =
                        $"Không kết nối được SAP: {exception.Message} Kiểm tra SAP server và Setting → Kết nối công ty SAP."
                });
            }
        }
    }
}
