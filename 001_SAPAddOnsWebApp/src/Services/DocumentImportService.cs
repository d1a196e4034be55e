/*
 * Loads import rows from a stored procedure and supports creating documents through the SAP
 * Service Layer. The support covers recovery when a create request's answer is lost, a re-check of
 * the copy source just before creating, and the Excel result workbook for the copy layout. The
 * recovery helpers all take a DocEntry baseline of the kind LastDocEntryAsync returns, and they
 * only look at documents above it. ReconcileAsync matches copies by their base-line links,
 * ReconcileByNumbersAsync matches by NumAtCard, DocDate and line count, and FindPendingDraftAsync
 * matches pending approval drafts. Every Service Layer read goes through GetJsonAsync, which sends
 * the session cookie and environment header and throws on a non-success status. Paged reads stop
 * after ten pages.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Data;
using System.Net;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentImportService(
    UdfSapBootstrapService bootstrap,
    DbConfigurationService configurations,
    UdfSapService sap,
    SapReadService? reads = null)
{
    private readonly UdfSapBootstrapService _bootstrap = bootstrap;
    private readonly DbConfigurationService _configurations = configurations;
    private readonly UdfSapService _sap = sap;
    private readonly SapReadService? _reads = reads;

    /// <summary>
    /// Never throws: a bad call text, a connection failure or a query failure all end up in Message
    /// with Success false, and so does cancellation, since OperationCanceledException is also
    /// caught here. Each result row becomes a dictionary of column name to value, numbered from 1
    /// in read order, and is handed to CreatePayloadRow with the request's DataMode.
    /// </summary>
    public async Task<DocumentImportLoadResponse> LoadFromStoredProcedureAsync(DocumentImportSpRequest request, CancellationToken cancellationToken)
    {
        // Layout is set first so that even an early error response reports the SP layout.
        DocumentImportLoadResponse response = new() { Layout = "SP" };
        try
        {
            SapConnectionSettings connection = _bootstrap.GetConnectionSettings(request.Target);
            StoredProcedureCall.Parsed call;
            // Parsing depends on the target's database type; a rejected call text returns its
            // message before any connection is opened.
            try { call = StoredProcedureCall.Parse(connection.DbType, request.StoredProcedureCall); }
            catch (ArgumentException invalid) { response.Message = invalid.Message; return response; }

            await using DbConnection hana = SapDatabaseConnection.Create(connection);
            await hana.OpenAsync(cancellationToken);
            // Only SQL targets run this step, on the same open connection and before the command
            // is executed.
            if (connection.DbType == "SQL") { await StoredProcedureCall.EnsureUserProcedureAsync(hana, call, cancellationToken); }
            await using DbCommand command = hana.CreateCommand();
            command.CommandText = call.CommandText;
            await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            // Column names are read once from the reader. Two names equal except for case make
            // ToDictionary below throw, and the outer catch turns that into the message.
            for (int i = 0; i < reader.FieldCount; i += 1) { response.Columns.Add(reader.GetName(i)); }
            int rowNumber = 1;
            while (await reader.ReadAsync(cancellationToken))
            {
                // Lookup ignores case, and DBNull becomes null, so downstream code sees missing
                // values as plain null.
                Dictionary<string, object?> values = response.Columns.ToDictionary<string, string, object?>(
                    column => column,
                    column => reader[column] == DBNull.Value ? null : reader[column],
                    StringComparer.OrdinalIgnoreCase);
                // The post-increment numbers rows 1, 2, 3… in the order the procedure returns
                // them.
                response.Rows.Add(CreatePayloadRow(rowNumber++, values, request.DataMode));
            }
            // An empty result set counts as a failure with its own message rather than as an empty
            // success.
            response.Success = response.Rows.Count > 0;
            response.Message = response.Success
                ? $"Đã đọc {response.Rows.Count} chứng từ từ stored procedure."
                : "Stored procedure không trả về dòng nào.";
        }
        catch (Exception exception)
        {
            // The whole exception chain is flattened into one text for the user.
            response.Message = Flatten(exception);
        }
        return response;
    }

    // Jobs live in memory briefly; the table and workbook stay in the user's browser.
    private readonly ConcurrentDictionary<string, ImportJob> _jobs = new(StringComparer.Ordinal);
    private const int KeptJobs = 20;
    private const string JournalVoucherMarker = "Journal Voucher";
    private const string CashFlowField = "CashFlowLineItemID";

    // Service Layer reads only; mutating requests stay with SAP.SendAsync.
    private static async Task<JsonDocument> GetJsonAsync(HttpClient client, string session, string environment, string endpoint)
    {
        using HttpRequestMessage message = new(HttpMethod.Get, endpoint);
        // The session is sent as the B1SESSION cookie and Vietnamese is requested as the response
        // language.
        message.Headers.Add("environment", environment);
        message.Headers.Add("Cookie", "B1SESSION=" + session);
        message.Headers.Add("Accept-Language", "vi");
        using HttpResponseMessage response = await client.SendAsync(message);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The query string is cut from the endpoint before it goes into the error, so long
            // filters stay out of the message. Any "POST " in the built text becomes "GET " to
            // match this request.
            throw new InvalidOperationException(SapError(body, (int)response.StatusCode, endpoint.Split('?')[0], response.ReasonPhrase).Replace("POST ", "GET ", StringComparison.Ordinal));
        }
        // The caller owns the returned document and must dispose it.
        return JsonDocument.Parse(body);
    }

    // A timed-out POST means SAP may still finish: look for OUR still-pending SAP approval
    // draft first (reported distinctly), so a retry doesn't silently create a second copy.
    private static async Task<SendOutcome> FindPendingDraftAsync(HttpClient client, string session, string environment, string documentType, string payload, int lastDraft, IReadOnlySet<string> claimed, SendOutcome outcome)
    {
        // Any failure except cancellation is swallowed, including an unknown document type in
        // ObjectCodes or a bad payload. The incoming outcome is then returned unchanged, as it is
        // when nothing matches.
        try
        {
            using JsonDocument json = JsonDocument.Parse(payload);
            JsonElement root = json.RootElement;
            // An empty CardCode leaves the card filter out, and an empty NumAtCard or short
            // DocDate disables that comparison in SameDocument.
            string card = Text(root, "CardCode"), reference = Text(root, "NumAtCard"), date = Text(root, "DocDate");
            // This is null when the payload has no DocumentLines array. In that case the
            // line-count test is skipped rather than requiring drafts with zero lines.
            int? lines = LineCount(root);
            // Pending drafts are visible only to their owner, so a duplicate by another
            // account is invisible here and remains SAP's pending-draft rule.
            // claimed drafts include others that may be identical: never pick one.
            string filter = $"DocEntry gt {lastDraft} and DocObjectCode eq '{MarketingDocumentTypes.ObjectCodes[documentType]}'"
                + (card.Length > 0 ? " and CardCode eq '" + card.Replace("'", "''") + "'" : "");
            List<string> matches = [];
            // The whole filter is escaped as one value, and $select keeps each page to the fields
            // SameDocument and the status check need.
            string? next = "Drafts?$filter=" + Uri.EscapeDataString(filter)
                + "&$select=DocEntry,NumAtCard,DocDate,AuthorizationStatus,DocumentLines";
            // At most 10 pages are read, and an empty next link ends the loop early.
            for (int page = 0; page < 10 && next is { Length: > 0 }; page += 1)
            {
                using JsonDocument drafts = await GetJsonAsync(client, session, environment, next);
                foreach (JsonElement draft in drafts.RootElement.GetProperty("value").EnumerateArray())
                {
                    string entry = DocumentCopyService.Text(draft, "DocEntry");
                    if (claimed.Contains(entry)) { continue; }
                    if (DocumentCopyService.Text(draft, "AuthorizationStatus") != "dasPending") { continue; }
                    if (!SameDocument(draft, reference, date, lines)) { continue; }
                    matches.Add(entry);
                }
                // The next link is accepted under either OData key, but only when it starts with
                // "Drafts?". Any other link ends paging instead of being followed.
                next = drafts.RootElement.TryGetProperty("odata.nextLink", out JsonElement nextLink)
                    || drafts.RootElement.TryGetProperty("@odata.nextLink", out nextLink)
                        ? nextLink.GetString() is { } link && link.StartsWith("Drafts?", StringComparison.Ordinal) ? link : ""
                        : "";
            }
            // Exactly one match is reported as PENDING_APPROVAL with the draft's entry, and
            // DocEntry and DocNum are cleared because no document exists yet.
            if (matches.Count == 1)
            {
                return outcome with { Status = "PENDING_APPROVAL", DocEntry = "", DocNum = "", DraftEntry = matches[0],
                    Error = PendingMessage(matches[0]),
                    Detail = "SAP lưu chứng từ thành nháp chờ duyệt (Service Layer trả: " + outcome.Detail + ")" };
            }
            // Several identical unapproved drafts: we cannot tell which one is this document,
            // so reported as uncertain.
            if (matches.Count > 1)
            {
                return outcome with { Status = "UNKNOWN", Error = $"SAP có {matches.Count} nháp chờ duyệt giống chứng từ này (số nháp {string.Join(", ", matches)}) nên chưa xác định được nháp nào là của chứng từ này. Kiểm tra trong SAP trước khi import lại." };
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { }
        // No match leaves the outcome, and so its status, as it came in.
        return outcome;
    }

    /// <summary>
    /// Reads the highest DocEntry of the entity; an empty entity gives 0. For example, if the
    /// newest entry is 512, later probes ask for "DocEntry gt 512" and only see documents created
    /// after this read.
    /// </summary>
    private static async Task<int?> LastDocEntryAsync(HttpClient client, string session, string environment, string entity)
    {
        using JsonDocument last = await GetJsonAsync(client, session, environment, entity + "?$select=DocEntry&$orderby=DocEntry desc&$top=1");
        JsonElement values = last.RootElement.GetProperty("value");
        return values.GetArrayLength() == 0 ? 0 : DocumentCopyService.Int(values[0], "DocEntry", 0);
    }

    // Look for OUR copy of this source: created after `after`, for the same business
    // partner, linking (BaseEntry + BaseType) lines back to the source. Exact base-type
    // matching keeps an AP invoice from confirming a credit note. Pages follow
    // odata.nextLink.
    private static async Task<(string DocEntry, string DocNum)?> FindCopiedAsync(HttpClient client, string session, string environment, string entity, string? draftCode, int after, string cardCode, int baseType, int baseEntry)
    {
        // Scope by object code too, otherwise an A/R invoice's new entry can exceed a Marketing Document's old cursor.
        string filter = $"DocEntry gt {after} and CardCode eq '{cardCode.Replace("'", "''")}'"
            + (draftCode is null ? "" : " and DocObjectCode eq '" + draftCode + "'");
        // No $select here, because the document lines are needed to check BaseType and BaseEntry.
        string? next = entity + "?$filter=" + Uri.EscapeDataString(filter);
        for (int page = 0; page < 10 && next is { Length: > 0 }; page += 1)
        {
            using JsonDocument probe = await GetJsonAsync(client, session, environment, next);
            // The first document with any line pointing at the given base type and entry is taken
            // as ours; later pages are not read.
            foreach (JsonElement created in probe.RootElement.GetProperty("value").EnumerateArray())
            {
                if (created.TryGetProperty("DocumentLines", out JsonElement lines) && lines.ValueKind == JsonValueKind.Array
                    && lines.EnumerateArray().Any(line => DocumentCopyService.Int(line, "BaseType", 0) == baseType
                        && DocumentCopyService.Int(line, "BaseEntry", 0) == baseEntry))
                {
                    return (DocumentCopyService.Text(created, "DocEntry"), DocumentCopyService.Text(created, "DocNum"));
                }
            }
            // Paging follows the next link only while it stays on the same entity, for at most 10
            // pages; no match returns null.
            next = probe.RootElement.TryGetProperty("odata.nextLink", out JsonElement nextLink)
                || probe.RootElement.TryGetProperty("@odata.nextLink", out nextLink)
                    ? nextLink.GetString() is { } link && link.StartsWith(entity + "?", StringComparison.Ordinal) ? link : ""
                    : "";
        }
        return null;
    }

    // COPY-layout outcome that didn't return a document number: ask SAP whether OUR
    // document was created in the window since the pre-create baseline (s21).
    private async Task<(HttpClient Client, string Session, SendOutcome Outcome)> ReconcileAsync(
        HttpClient client, string session, ServiceLayerConfiguration configured, UdfSapTargetRow target,
        DocumentImportExecuteRequest request, string payload, SendOutcome outcome, int? lastEntry)
    {
        // Without a baseline or a copy source there is nothing to compare against, so the outcome
        // is returned as it is.
        if (lastEntry is null || request.CopyFrom is null) { return (client, session, outcome); }
        bool di = configured.ConnectionMethod == "DI_API";
        try
        {
            using JsonDocument json = JsonDocument.Parse(payload);
            string card = DocumentCopyService.Text(json.RootElement, "CardCode");
            // Only the first line's BaseEntry is used. A payload without DocumentLines throws here
            // and ends in the catch below, which only adds to the Detail.
            int baseEntry = json.RootElement.GetProperty("DocumentLines").EnumerateArray().Select(line => DocumentCopyService.Int(line, "BaseEntry", 0)).First();
            string entity = request.AsDraft ? "Drafts" : request.DocumentType;
            string? draftCode = request.AsDraft ? MarketingDocumentTypes.ObjectCodes[request.DocumentType] : null;
            int baseType = DocumentCopyFlows.ObjectTypes[request.CopyFrom.SourceType];
            // Non-DI targets wait ReconcileDelay first, giving SAP time to finish before the
            // check.
            if (!di) { await Task.Delay(ReconcileDelay); }
            (string DocEntry, string DocNum)? found;
            try
            {
                // A lost outgoing socket on a non-DI target is not caught here and falls to the
                // outer catch.
                found = await FindCopiedAsync(client, session, configured.Environment, entity, draftCode, lastEntry.Value, card, baseType, baseEntry);
            }
            catch (SapTransport.RequestNotSentException) when (di)
            {
                // DI target only: the outgoing socket is gone, reconnect once and retry the check.
                HttpClient fresh = _configurations.CreateSapClient(target);
                // The old client is disposed and replaced, so the caller must carry on with the
                // client and session returned in the tuple, not the ones it passed in.
                client.Dispose();
                client = fresh;
                session = await LoginAsync(client, configured.UserName, configured.Password, target.Name, configured.Environment);
                found = await FindCopiedAsync(client, session, configured.Environment, entity, draftCode, lastEntry.Value, card, baseType, baseEntry);
            }
            string time = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
            // Found means CREATED with SAP's numbers. Not found on a DI target means FAILED,
            // because the check ran after the reconnect. Not found otherwise keeps the status and
            // only warns that SAP may still be working.
            return (client, session, found is { } doc
                ? outcome with { Status = "CREATED", DocEntry = doc.DocEntry, DocNum = doc.DocNum, Error = "",
                    Detail = $"Đã xác nhận bằng đối soát lúc {time}: SAP đã tạo chứng từ. {outcome.Detail}" }
                : di
                    ? outcome with { Status = "FAILED", Error = $"SAP chưa tạo chứng từ này (đã kiểm tra lại lúc {time} sau khi mất kết nối). Có thể import lại." }
                    : outcome with { Error = $"Chưa thấy chứng từ trong SAP khi kiểm tra lại lúc {time}; SAP có thể vẫn đang xử lý. Kiểm tra trong SAP trước khi import lại." });
        }
        catch (Exception exception)
        {
            // If the check itself fails, the status is left unchanged and the reason is appended
            // to Detail.
            return (client, session, outcome with { Detail = outcome.Detail + " | Chưa đối soát được: " + Flatten(exception) });
        }
    }

    // Create POST timed out: look for the document SAP may have created afterwards.
    private static async Task<(HttpClient Client, string Session, SendOutcome Outcome)> ReconcileByNumbersAsync(
        HttpClient client, string session, ServiceLayerConfiguration configured, DocumentImportExecuteRequest request,
        string payload, SendOutcome outcome, int? lastEntry)
    {
        // Unlike ReconcileAsync this needs no copy source and never reconnects; any read failure
        // goes to the catch below.
        if (lastEntry is null) { return (client, session, outcome); }
        try
        {
            using JsonDocument json = JsonDocument.Parse(payload);
            string entity = request.AsDraft ? "Drafts" : request.DocumentType;
            string? draftCode = request.AsDraft ? MarketingDocumentTypes.ObjectCodes[request.DocumentType] : null;
            // Whole-encoded expression: DataServices failed to decode the quoted values.
            string filter = $"DocEntry gt {lastEntry} and CardCode eq '{Text(json.RootElement, "CardCode").Replace("'", "''")}'"
                + (draftCode is null ? "" : " and DocObjectCode eq '" + draftCode + "'");
            string time = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
            string reference = Text(json.RootElement, "NumAtCard"), date = Text(json.RootElement, "DocDate");
            // Null when the payload has no DocumentLines, so the line count is then not compared.
            int? lines = LineCount(json.RootElement);
            string? next = entity + "?$filter=" + Uri.EscapeDataString(filter);
            for (int page = 0; page < 10 && next is { Length: > 0 }; page += 1)
            {
                using JsonDocument probe = await GetJsonAsync(client, session, configured.Environment, next);
                // Unlike FindCopiedAsync, there is no base-line link to match, so a document for
                // this card after the baseline counts as ours only when its NumAtCard, DocDate and
                // line count match the payload.
                foreach (JsonElement created in probe.RootElement.GetProperty("value").EnumerateArray())
                {
                    if (!SameDocument(created, reference, date, lines)) { continue; }
                    // The first document that passes SameDocument is taken as the one created, and
                    // the status becomes CREATED.
                    return (client, session, outcome with { Status = "CREATED", DocEntry = Text(created, "DocEntry"), DocNum = Text(created, "DocNum"), Error = "", Detail = $"Đã xác nhận bằng đối soát lúc {time}: SAP đã tạo chứng từ. {outcome.Detail}" });
                }
                next = probe.RootElement.TryGetProperty("odata.nextLink", out JsonElement nextLink)
                    || probe.RootElement.TryGetProperty("@odata.nextLink", out nextLink)
                        ? nextLink.GetString() is { } link && link.StartsWith(entity + "?", StringComparison.Ordinal) ? link : ""
                        : "";
            }
            // Nothing matched within the pages read: the status is kept and the user is told to
            // check SAP before importing again.
            return (client, session, outcome with { Error = $"Chưa thấy chứng từ trong SAP khi kiểm tra lại lúc {time}; SAP có thể vẫn đang xử lý. Kiểm tra trong SAP trước khi import lại." });
        }
        catch (Exception exception)
        {
            return (client, session, outcome with { Detail = outcome.Detail + " | Chưa đối soát được: " + Flatten(exception) });
        }
    }

    // The DocumentLines count, or null when there is no DocumentLines array.
    private static int? LineCount(JsonElement document) =>
        document.TryGetProperty("DocumentLines", out JsonElement lines) && lines.ValueKind == JsonValueKind.Array ? lines.GetArrayLength() : null;

    // A document read back after a lost response is the payload's when its NumAtCard, DocDate and
    // line count match; a part the payload lacks is not compared. Only the first 10 characters of
    // DocDate are compared, the yyyy-MM-dd part, so a DocDate carrying a time still matches a
    // payload date such as "2024-03-01".
    private static bool SameDocument(JsonElement found, string reference, string date, int? lines) =>
        (reference.Length == 0 || Text(found, "NumAtCard") == reference)
        && (date.Length < 10 || Text(found, "DocDate").StartsWith(date[..10], StringComparison.Ordinal))
        && (lines is null || LineCount(found) == lines);

    // The source row can disappear between preview and create (another user fully converted
    // it). A missing or closed source must never become a credit note.
    private static async Task<string?> VerifySourceAsync(HttpClient client, string session, string environment, DocumentCopyContext copy, string payload)
    {
        // Returns null when creating may go ahead, otherwise the reason for refusing. Any failure
        // to read the source also returns a reason, so an unreadable source blocks creation just
        // as a closed one does.
        try
        {
            using JsonDocument json = JsonDocument.Parse(payload);
            string card = DocumentCopyService.Text(json.RootElement, "CardCode");
            // A line without Quantity counts as 0 toward the requested total.
            List<(int BaseEntry, int BaseLine, double Quantity)> lines = json.RootElement.GetProperty("DocumentLines").EnumerateArray()
                .Select(line => (Base: DocumentCopyService.Int(line, "BaseEntry", 0), Line: DocumentCopyService.Int(line, "BaseLine", 0), QuantityValue: DocumentCopyService.Number(line, "Quantity") ?? 0))
                .ToList();
            // Only the first line's BaseEntry is read back from SAP.
            int baseEntry = lines.Select(line => line.BaseEntry).First();
            string source = DocumentCopyWorkbook.Name(copy.SourceType);
            using JsonDocument document = await GetJsonAsync(client, session, environment, copy.SourceType + "?$filter=" + Uri.EscapeDataString($"DocEntry eq {baseEntry}"));
            JsonElement values = document.RootElement.GetProperty("value");
            // No source document with that DocEntry means the source has gone.
            if (values.GetArrayLength() == 0) { return "Không còn " + source + " gốc trong SAP lúc tạo nên không tạo chứng từ này."; }
            JsonElement head = values[0];
            string number = DocumentCopyService.Text(head, "DocNum"), status = DocumentCopyService.Text(head, "DocumentStatus");
            // An empty status is let through, and any other status than bost_Open refuses.
            if (status is { Length: > 0 } and not "bost_Open")
            {
                return source + " " + number + " đã đóng trước lúc tạo (có thể đã được xử lý ở nơi khác) nên không tạo chứng từ này.";
            }
            // The business partner is compared ignoring case.
            if (!DocumentCopyService.Text(head, "CardCode").Equals(card, StringComparison.OrdinalIgnoreCase))
            {
                return $"{source} {number} không còn thuộc {DocumentCopyFlows.Partner(copy.SourceType)} {card} nên không tạo chứng từ này.";
            }
            JsonElement sourceLines = head.GetProperty("DocumentLines");
            List<JsonElement> rows = sourceLines.EnumerateArray().ToList();
            // Payload lines are grouped by BaseLine so several rows drawing on one source line are
            // checked against its open quantity together.
            foreach (var group in lines.GroupBy(line => line.BaseLine))
            {
                JsonElement baseLine = rows.FirstOrDefault(line => DocumentCopyService.Int(line, "LineNum", -1) == group.Key);
                // When no LineNum matches, FirstOrDefault yields an Undefined element and open
                // becomes 0, as it does for a closed line. For example, rows of 4 and 6 on a line
                // with 9.5 open request 10 and are refused unless AllowOverQuantity is set. With
                // open 0 they are refused even then.
                double open = baseLine.ValueKind == JsonValueKind.Object && DocumentCopyService.Text(baseLine, "LineStatus") is "" or "bost_Open"
                    ? DocumentCopyService.OpenQuantity(baseLine) : 0, requested = group.Sum(line => line.Quantity);
                // The 1e-9 margin stops floating-point sums such as 0.1 + 0.2 from exceeding an
                // equal open quantity.
                if (open <= 0 || !copy.AllowOverQuantity && requested > open + 1e-9)
                {
                    // The reported row number is VisualOrder + 1 when the source line exists, else
                    // BaseLine + 1.
                    return $"{source} {number} dòng #{(baseLine.ValueKind == JsonValueKind.Object ? DocumentCopyService.Int(baseLine, "VisualOrder", group.Key) + 1 : group.Key + 1)} lúc tạo chỉ còn {open.ToString("0.######", CultureInfo.InvariantCulture)} (cần {requested.ToString("0.######", CultureInfo.InvariantCulture)}) nên không tạo chứng từ này. Kiểm tra lại file rồi tạo lại.";
                }
            }
            return null;
        }
        catch (SapTransport.RequestNotSentException exception)
        {
            // The request never left, so the message says the document was not created.
            return "Chưa tạo chứng từ này: " + exception.Message;
        }
        catch (Exception exception)
        {
            return "Không đọc lại được chứng từ gốc ngay trước khi tạo nên chưa tạo chứng từ này: " + Flatten(exception);
        }
    }

    private static (byte[] Content, string FileName) CreateCopyResultWorkbook(
        ImportJob job, DocumentImportExecuteRequest request,
        Dictionary<string, DocumentImportResultRow> results, bool failedOnly, Func<DocumentImportResultRow, string> text)
    {
        // Assumes a copy request; CopyFrom is not checked for null.
        DocumentCopyContext copy = request.CopyFrom!;
        string source = copy.SourceType, targetType = request.DocumentType;
        // Only the first source sheet is used, and with none a KeyNotFoundException is thrown with
        // a message for the user.
        DocumentGridSheet sheet = request.SourceSheets.FirstOrDefault()
            ?? throw new KeyNotFoundException("Không còn dữ liệu file của lần import này để tạo file kết quả.");
        // Rows are matched to results by their DocEntry text. With failedOnly, only FAILED and
        // NOT_SENT rows are kept, so PENDING_APPROVAL and UNKNOWN rows are left out.
        List<IReadOnlyDictionary<string, object?>> rows = sheet.Rows
            .Where(row => results.TryGetValue(DocEntryText(row), out DocumentImportResultRow? result) && (!failedOnly || result.Status is "FAILED" or "NOT_SENT"))
            .Select(row =>
            {
                DocumentImportResultRow result = results[DocEntryText(row)];
                // Each row is copied with an ordinal comparer, and the result values are added
                // under "__" keys that replace any same-named values in the copy.
                return (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>(row, StringComparer.Ordinal)
                {
                    ["__Status"] = text(result), ["__Message"] = result.Error, ["__DocNum"] = result.DocNum,
                    ["__DocEntry"] = result.DocEntry, ["__DraftEntry"] = result.DraftEntry, ["__Detail"] = result.Detail,
                };
            }).ToList();
        using XLWorkbook book = new();
        // SYSTEM-group columns of the sheet are dropped, and the SystemColumns list is appended
        // after the user columns instead.
        List<DocumentWorkbook.SheetColumn> columns = [.. sheet.Columns
            .Where(column => DocumentCopyWorkbook.GroupOf(column.Field) != "SYSTEM")
            .Select(column => new DocumentWorkbook.SheetColumn(column.Field, column.Label, column.Group, string.Empty, null, null, false, false, false))];
        columns.AddRange(DocumentWorkbook.SystemColumns.Select(system => new DocumentWorkbook.SheetColumn(system.Item1, system.Item2, "SYSTEM", string.Empty, null, null, false, false, false)));
        // The status list is built in the same order as rows, one display value per written row.
        IXLWorksheet data = DocumentCopyWorkbook.WriteData(book, columns, rows, source, targetType,
            rows.Select(row => DocumentWorkbook.Display(row.GetValueOrDefault("__Status"))).ToList());
        WriteSummary(book, job, request, results, failedOnly);
        DocumentCopyWorkbook.WriteGuide(book, source, targetType, job.Company, job.Environment, true, request.AsDraft);
        // The marker records the COPY layout, the result and draft flags, and the job's host,
        // company and environment, plus the original download time and field lists from the copy
        // context.
        DocumentCopyWorkbook.WriteMarker(book, new(source, targetType, DocumentCopyWorkbook.CompanyKey(request.Target),
            new()
            {
                Layout = "COPY",
                DocumentType = targetType,
                Environment = job.Environment,
                Host = job.Host,
                Company = job.Company,
                IsResult = true,
                IsDraft = request.AsDraft
            },
            copy.DownloadedAt, copy.LockedFields, copy.NewDocumentFields));
        DocumentWorkbook.Arrange(book, data);
        using MemoryStream stream = new();
        book.SaveAs(stream);
        // The file name is the target type, "_Tu_", the source type, then "KetQua" or "ChungTuLoi"
        // for failed-only, then the local time as yyyyMMdd_HHmm.
        return (stream.ToArray(), $"{targetType}_Tu_{source}_{(failedOnly ? "ChungTuLoi" : "KetQua")}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx");
    }
}
