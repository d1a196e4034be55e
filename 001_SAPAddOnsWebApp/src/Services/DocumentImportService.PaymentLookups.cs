/*
 * Prepares payment imports for SAP and checks them. It reads company settings, posting periods,
 * cash-flow defaults and VAT groups through an optional read connection, and PeriodCheck tests
 * each row's posting date against the periods read. Before sending, it gives each payment a
 * DocType based on the business partner's CardType, fetched through Service Layer. After a send,
 * it searches payment drafts created since a known entry to tell whether SAP stored the payment as
 * a draft pending approval.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentImportService
{
    /// <summary>
    /// Each lookup has its own try block, so one failing source does not lose the others. A
    /// SapReadException becomes a Vietnamese note in the result rather than an error.
    /// CompanySettings and PostingPeriods share one block, so if the settings read fails, periods
    /// stay null too. Without a read service, every value is null and the note is empty.
    /// </summary>
    private async Task<PaymentSettings> ReadPaymentSettingsAsync(UdfSapTargetRow target, List<(DocumentImportPayloadRow Row, JsonElement Payload)> documents, bool taxes, CancellationToken cancellationToken)
    {
        if (_reads is null)
            return new PaymentSettings(null, null, null, null, "");
        // The period query spans the earliest to the latest posting date. Min and Max need at
        // least one document, because an empty list throws.
        List<DateTime> dates = documents.Select(d => PostingDate(d.Payload)).ToList();
        await using var reader = _reads.Open(target);
        Dictionary<string, object?>? settings = null, defaults = null;
        List<Dictionary<string, object?>>? periods = null;
        Dictionary<string, TaxGroup>? groups = null;
        List<string> notes = [];
        try
        {
            var rows = await reader.ReadAsync("CompanySettings", new SapReadArgs(), cancellationToken);
            settings = rows.Rows.FirstOrDefault();
            rows = await reader.ReadAsync("PostingPeriods", new SapReadArgs().With("from", dates.Min()).With("to", dates.Max()), cancellationToken);
            periods = rows.Rows;
        }
        catch (SapReadException)
        {
            notes.Add("Chưa kiểm tra được kỳ kế toán và chi nhánh (cần kết nối DB chỉ đọc hoặc DI API cho công ty này); SAP vẫn kiểm tra khi tạo.");
        }
        // Cash-flow defaults are read only when company settings were found. A failure here is
        // ignored and leaves defaults null, with no note.
        if (settings is not null)
        {
            try
            {
                var defaultsRows = await reader.ReadAsync("CashFlowDefaults", new SapReadArgs(), cancellationToken);
                defaults = defaultsRows.Rows.FirstOrDefault();
            }
            catch (SapReadException)
            {
            }
        }
        if (taxes)
        {
            try
            {
                var vatRows = await reader.ReadAsync("VatGroups", new SapReadArgs(), cancellationToken);
                groups = TaxGroups(vatRows.Rows);
            }
            catch (SapReadException)
            {
                notes.Add("Chưa đọc được nhóm thuế và thuế suất từ SAP.");
            }
        }
        return new PaymentSettings(settings, periods, defaults, groups, string.Join(" ", notes));
    }

    /// <summary>
    /// Returns today when the field is missing or matches none of DateFormats, so such a row is
    /// checked against the current period. A matched date loses its time part.
    /// </summary>
    private static DateTime PostingDate(JsonElement payload, string field = "DocDate")
    {
        return DateTime.TryParseExact(
            Text(payload, field),
            DateFormats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out DateTime date)
            ? date.Date
            : DateTime.Today;
    }

    /// <summary>
    /// Picks the first period whose FromDate and ToDate both bound the date, inclusively. For
    /// example, 15/03 falls in a 01/03–31/03 period. No period, or status Y, gives an error. Status
    /// C gives a warning. Any other status passes silently.
    /// </summary>
    private static void PeriodCheck(DocumentImportPayloadRow row, JsonElement payload, List<Dictionary<string, object?>> periods, string field = "DocDate", string label = "Ngày hạch toán")
    {
        DateTime date = PostingDate(payload, field);
        string text = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        Dictionary<string, object?>? period = periods.FirstOrDefault(p =>
            PeriodDate(p, "FromDate") is DateTime from && from <= date
            && PeriodDate(p, "ToDate") is DateTime to && date <= to);
        if (period is null)
        {
            Check(row, field, null, label + " " + text + " chưa có kỳ kế toán trong SAP. Tạo kỳ trong SAP hoặc sửa ngày hạch toán.", "error");
            return;
        }
        string code = Convert.ToString(period.GetValueOrDefault("Code"), CultureInfo.InvariantCulture) ?? "";
        string status = Convert.ToString(period.GetValueOrDefault("Status"), CultureInfo.InvariantCulture) ?? "";
        if (status == "Y")
        {
            Check(row, field, null, $"Kỳ kế toán {code} ({label} {text}) đã khóa: SAP không cho ghi sổ. Mở khóa kỳ trong SAP hoặc sửa ngày hạch toán.", "error");
        }
        else if (status == "C")
        {
            Check(row, field, null, $"Kỳ kế toán {code} ({label} {text}) đang ở trạng thái Closing Period: chỉ user có quyền mới ghi sổ được.", "warning");
        }
    }

    /// <summary>
    /// Account payments are left unchanged, and rows with a non-empty SkipStatus are ignored. Card
    /// codes are de-duplicated without regard to case and queried ten per request as an OR filter.
    /// A chunk that fails is skipped, so its cards get no DocType.
    /// </summary>
    private static async Task SetPaymentTypesAsync(HttpClient client, string session, string environment, DocumentImportExecuteRequest request)
    {
        if (MarketingDocumentTypes.IsAccountPayment(request.DocumentType))
            return;
        var rows = request.Rows.Where(r => r.SkipStatus.Length == 0).ToList();
        List<string> cards = rows.Select(r =>
        {
            try
            {
                using var doc = JsonDocument.Parse(r.Payload);
                return Text(doc.RootElement, "CardCode");
            }
            catch (JsonException)
            {
                return "";
            }
        }).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var chunk in cards.Chunk(10))
        {
            try
            {
                // Single quotes are doubled so a code like O'Neil stays one OData string literal.
                string filter = string.Join(" or ", chunk.Select(c => "CardCode eq '" + c.Replace("'", "''") + "'"));
                using var doc = await GetJsonAsync(client, session, environment, "BusinessPartners?$select=CardCode,CardType&$filter=" + Uri.EscapeDataString(filter));
                foreach (JsonElement bp in doc.RootElement.GetProperty("value").EnumerateArray())
                    types[Text(bp, "CardCode")] = Text(bp, "CardType");
            }
            catch (Exception exc) when (exc is not OperationCanceledException)
            {
            }
        }
        foreach (DocumentImportPayloadRow row in rows)
        {
            JsonObject payload = JsonNode.Parse(row.Payload)!.AsObject();
            // A string CardCode is trimmed. A non-string value, such as a number, is read as its
            // JSON text with quotes stripped.
            string cardCode = payload["CardCode"] is JsonValue cardCodeValue
                ? cardCodeValue.TryGetValue<string>(out string? cardCodeText) ? cardCodeText.Trim() : cardCodeValue.ToJsonString().Trim('"')
                : "";
            // A DocType already in the payload is kept. cSupplier maps to rSupplier, and every
            // other card type maps to rCustomer.
            if (!payload.ContainsKey("DocType") && types.TryGetValue(cardCode, out string? cardType))
            {
                JsonObject ordered = new()
                {
                    ["DocType"] = cardType == "cSupplier" ? "rSupplier" : "rCustomer",
                };
                // Moving each property after DocType puts DocType first in the JSON. Each node is
                // removed before it is re-added because a System.Text.Json node cannot have two
                // parents.
                foreach ((string key, JsonNode? value) in payload.ToList())
                {
                    payload.Remove(key);
                    ordered[key] = value;
                }
                // IsPayToBank is set only here, for rows that just received a DocType, and only
                // when some pay-to-bank field is present without the flag.
                if (!ordered.ContainsKey("IsPayToBank")
                    && DocumentTemplateService.PayToBankFields.Any(ordered.ContainsKey))
                    ordered["IsPayToBank"] = "tYES";
                row.Payload = ordered.ToJsonString();
            }
        }
    }

    /// <summary>
    /// Builds the matching key from one payload. A missing or non-numeric CashSum or TransferSum
    /// counts as 0.
    /// </summary>
    private static (string Card, string Date, string Reference, double Cash, double Transfer) PaymentKey(string payload)
    {
        using var doc = JsonDocument.Parse(payload);
        JsonElement root = doc.RootElement;
        double Amount(string field) => root.TryGetProperty(field, out JsonElement value) ? Number(value) ?? 0 : 0;
        return (Text(root, "CardCode"), Text(root, "DocDate"), Text(root, "CounterReference"), Amount("CashSum"), Amount("TransferSum"));
    }

    /// <summary>
    /// The reference is compared only when the key has one. The date is compared on the key's first
    /// ten characters, and only when the key has at least ten. Each amount must be within 0.005, so
    /// a key cash of 100.00 matches 100.004 but not 100.01.
    /// </summary>
    private static bool SamePayment(JsonElement found, (string Card, string Date, string Reference, double Cash, double Transfer) key)
    {
        double Amount(string field) => found.TryGetProperty(field, out JsonElement value) ? Number(value) ?? 0 : 0;
        return !(key.Reference.Length > 0 && Text(found, "CounterReference") != key.Reference)
            && !(key.Date.Length >= 10 && !Text(found, "DocDate").StartsWith(key.Date[..10], StringComparison.Ordinal))
            && Math.Abs(Amount("CashSum") - key.Cash) < 0.005
            && Math.Abs(Amount("TransferSum") - key.Transfer) < 0.005;
    }

    /// <summary>
    /// Lists entries with DocEntry above after, optionally filtered by object code and card. It
    /// follows either nextLink form for up to ten pages. It stops when the link does not start with
    /// the same entity path.
    /// </summary>
    private static async Task<List<JsonElement>> PaymentsAfterAsync(HttpClient client, string session, string environment, string entity, int after, string card, string? draftCode)
    {
        string filter = $"DocEntry gt {after}" + (draftCode is null ? "" : " and DocObjectCode eq '" + draftCode + "'")
            + (card.Length > 0 ? " and CardCode eq '" + card.Replace("'", "''") + "'" : "");
        string path = entity + "?$filter=" + Uri.EscapeDataString(filter) + "&$select=DocEntry,DocNum,DocDate,CounterReference,CashSum,TransferSum,AuthorizationStatus";
        List<JsonElement> rows = [];
        int page = 0;
        while (page < 10 && path.Length > 0)
        {
            using var doc = await GetJsonAsync(client, session, environment, path);
            // Clone keeps each element valid after the page's JsonDocument is disposed at the end
            // of the loop pass.
            rows.AddRange(doc.RootElement.GetProperty("value").EnumerateArray().Select(x => x.Clone()));
            string next = doc.RootElement.TryGetProperty("odata.nextLink", out JsonElement n)
                       || doc.RootElement.TryGetProperty("@odata.nextLink", out n)
                ? n.GetString() ?? "" : "";
            path = next.StartsWith(entity + "?", StringComparison.Ordinal) ? next : "";
            page++;
        }
        return rows;
    }

    /// <summary>
    /// Drafts must be newer than lastDraft, still pending, not already claimed by another row, and
    /// match the payload key. Exactly one match becomes PENDING_APPROVAL with that draft entry and
    /// cleared document numbers. Several matches become UNKNOWN. No match, or any error other than
    /// cancellation, returns the outcome unchanged.
    /// </summary>
    private static async Task<SendOutcome> FindPendingPaymentDraftAsync(HttpClient client, string session, string environment, string documentType, string payload, int lastDraft, IReadOnlySet<string> claimed, SendOutcome outcome)
    {
        try
        {
            var key = PaymentKey(payload);
            var drafts = (await PaymentsAfterAsync(client, session, environment, "PaymentDrafts", lastDraft, key.Card, MarketingDocumentTypes.ObjectCodes[documentType]))
                .Where(d => Text(d, "AuthorizationStatus") is "pasPending" or "dasPending"
                    && !claimed.Contains(Text(d, "DocEntry"))
                    && SamePayment(d, key))
                .Select(d => Text(d, "DocEntry"))
                .ToList();
            if (drafts.Count == 1)
                return outcome with
                {
                    Status = "PENDING_APPROVAL",
                    DocEntry = "",
                    DocNum = "",
                    DraftEntry = drafts[0],
                    Error = PendingMessage(drafts[0]),
                    Detail = "SAP lưu phiếu thành nháp chờ duyệt (Service Layer trả: " + outcome.Detail + ")",
                };
            if (drafts.Count > 1)
                return outcome with { Status = "UNKNOWN", Error = $"SAP có {drafts.Count} nháp chờ duyệt giống phiếu này (số nháp {string.Join(", ", drafts)}) nên chưa xác định được nháp nào là của phiếu này. Kiểm tra trong SAP trước khi import lại." };
        }
        catch (Exception exc) when (exc is not OperationCanceledException)
        {
        }
        return outcome;
    }
}
