/*
 * Checks and posts imported journal and payment rows against the SAP Business One Service Layer.
 * Before posting, it can read company settings, posting periods and exchange rates through an
 * optional read service, and it looks up in ChartOfAccounts the G/L codes the workbook uses. Each
 * row payload is reshaped into JournalEntryLines, using that account set. It is then wrapped in
 * the voucher shape that the Service Layer metadata calls for. After a voucher is added, its
 * number is found among vouchers newer than a caller-supplied baseline, and each number found is
 * recorded in a shared claimed set. Payment rows get local structural checks that make no SAP
 * calls.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Creates documents in SAP Business One Service Layer from Excel rows: journal entries, journal
/// vouchers and payments.
/// </summary>
public sealed partial class DocumentImportService
{
    private async Task<(Dictionary<string, object?>? Settings, List<Dictionary<string, object?>>? Periods, List<Dictionary<string, object?>>? Rates, string Message)> ReadJournalSettingsAsync(
        UdfSapTargetRow target, List<(DocumentImportPayloadRow Row, JsonElement Payload)> documents, CancellationToken cancellationToken)
    {
        // With no read service, all three results are null and the message is empty, so nothing is
        // reported as unchecked.
        if (_reads == null)
        {
            return (null, null, null, "");
        }

        var dates = documents.Select(d => PostingDate(d.Payload, "ReferenceDate")).ToList();
        // Only foreign-currency lines with a currency code count, deduplicated case-insensitively,
        // so "usd" and "USD" are requested once.
        var currencies = documents.SelectMany(d => JournalLines(d.Payload)).Where(ForeignOnly)
            .Select(l => Text(l, "FCCurrency")).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        try
        {
            await using var connection = _reads.Open(target);
            var settingsResult = await connection.ReadAsync("CompanySettings", new SapReadArgs(), cancellationToken);
            var settings = settingsResult.Rows.FirstOrDefault();
            // Periods are read for the whole span from the earliest to the latest posting date in
            // the batch.
            var periodResult = await connection.ReadAsync("PostingPeriods", new SapReadArgs().With("from", dates.Min()).With("to", dates.Max()), cancellationToken);
            var periods = periodResult.Rows;

            // Starts as an empty list rather than null: empty means there were no foreign lines to
            // check, while null means the rates could not be read.
            List<Dictionary<string, object?>>? rates = [];
            var rateProblem = "";
            if (currencies.Count > 0)
            {
                // A failure here only drops the rate check; the settings and periods already read
                // are still returned.
                try
                {
                    rates = (await connection.ReadAsync("ExchangeRates", SapReadArgs.List("currencies", currencies).With("from", dates.Min()).With("to", dates.Max()), cancellationToken)).Rows;
                }
                catch (SapReadException)
                {
                    rates = null;
                    rateProblem = "Chưa kiểm tra được tỷ giá của dòng ngoại tệ; SAP kiểm tra khi tạo.";
                }
            }

            return (settings, periods, rates, rateProblem);
        }
        catch (SapReadException)
        {
            // A failed settings or periods read returns nothing usable, with a message that SAP
            // still validates when the document is created.
            return (null, null, null, "Chưa kiểm tra được kỳ kế toán, chi nhánh, dòng tiền bắt buộc và tỷ giá (cần kết nối DB chỉ đọc hoặc DI API cho công ty này); SAP vẫn kiểm tra khi tạo.");
        }
    }

    /// <summary>
    /// Returns the used codes that exist in the chart of accounts, or null when the lookup fails.
    /// Rows with a SkipStatus are left out.
    /// </summary>
    private static async Task<HashSet<string>?> JournalAccountsAsync(HttpClient client, string session, string? environment, DocumentImportExecuteRequest request)
    {
        // Only accounts the workbook actually uses, so the lookup URL stays request-line sized and
        // never has to page through the whole chart of accounts.
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        foreach (var row in request.Rows.Where(r => r.SkipStatus.Length == 0))
        {
            try
            {
                using var payload = JsonDocument.Parse(row.Payload);
                foreach (var line in JournalLines(payload.RootElement))
                {
                    var account = Text(line, "ShortName");
                    if (account.Length > 0) used.Add(account);
                }
            }
            catch (JsonException)
            {
                // A row whose payload does not parse has nothing to look up.
            }
        }

        HashSet<string> accounts = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Ten codes per request, so 23 codes take three requests of 10, 10 and 3. Single
            // quotes are doubled as OData literals need, so O'K becomes 'O''K'. The whole filter
            // is then URL-escaped.
            foreach (var chunk in used.Chunk(10))
            {
                var filter = string.Join(" or ", chunk.Select(c => "Code eq '" + c.Replace("'", "''") + "'"));
                using var response = await GetJsonAsync(client, session, environment, "ChartOfAccounts?$select=Code&$filter=" + Uri.EscapeDataString(filter));
                foreach (var account in response.RootElement.GetProperty("value").EnumerateArray())
                {
                    // Only codes SAP returned are added, so a ShortName missing here is later
                    // treated as not being a G/L account.
                    accounts.Add(Text(account, "Code"));
                }
            }
            return accounts;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught and still propagates to the caller.
            return null;   // SAP decides at posting time
        }
    }

    /// <summary>
    /// Moves the document lines to <c>JournalEntryLines</c>. A line whose <c>ShortName</c> is a known
    /// G/L account is posted by <c>AccountCode</c>; otherwise its <c>ControlAccount</c>, if any, becomes
    /// the <c>AccountCode</c>. A cash-flow line item on a line is posted as a
    /// <c>CashFlowAssignments</c> entry carrying the line's non-zero amounts.
    /// </summary>
    private static string JournalPayload(string payload, IReadOnlySet<string> accounts)
    {
        // The lines array is removed from the document before it is reattached under
        // JournalEntryLines, because a JsonNode that already has a parent cannot be assigned to
        // another property.
        var document = JsonNode.Parse(payload)!.AsObject();
        var lines = document["DocumentLines"] as JsonArray ?? [];
        document.Remove("DocumentLines");

        foreach (JsonObject line in lines.OfType<JsonObject>())
        {
            // Reads a line field as a number in invariant culture. A missing field, a non-value
            // node or unparsable text gives 0.
            double Of(string field) => line[field] is JsonValue value && double.TryParse(
                value.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;

            var code = line["ShortName"] is JsonValue v ? v.ToString().Trim() : "";
            JsonNode? fallback = line["ControlAccount"];
            // ControlAccount is dropped from every line, whether or not it is used.
            line.Remove("ControlAccount");
            // A known G/L code replaces ShortName with AccountCode. Otherwise ShortName stays, and
            // a ControlAccount, if given, becomes AccountCode. For example, ShortName C001 (not an
            // account) with ControlAccount 131 is sent as ShortName C001 and AccountCode 131.
            if (accounts.Contains(code))
            {
                line.Remove("ShortName");
                line["AccountCode"] = code;
            }
            else if (fallback != null)
            {
                line["AccountCode"] = fallback.DeepClone();
            }

            // The cash-flow field moves into a single CashFlowAssignments entry. With Debit 1000,
            // Credit 0 and no FC amounts, the entry gets AmountLC 1000 and no AmountFC.
            if (line[CashFlowField] is JsonValue cashFlow && line.ContainsKey(CashFlowField))
            {
                line.Remove(CashFlowField);
                var assignment = new JsonObject
                {
                    [CashFlowField] = cashFlow.DeepClone(),
                };
                var amountLc = Of("Debit") + Of("Credit");
                var amountFc = Of("FCDebit") + Of("FCCredit");
                if (amountLc != 0)
                {
                    assignment["AmountLC"] = amountLc;
                }
                if (amountFc != 0)
                {
                    assignment["AmountFC"] = amountFc;
                }
                line["CashFlowAssignments"] = new JsonArray(assignment);
            }
        }

        MarkTaxLines(document, lines);
        // The modified lines are attached only after MarkTaxLines has run on them.
        document["JournalEntryLines"] = lines;
        return document.ToJsonString();
    }

    /// <summary>Whether the Service Layer's JournalVouchersService_Add action takes a list of
    /// vouchers, read from its $metadata; when that cannot be read, a list is assumed.</summary>
    private static async Task<bool> VoucherTakesListAsync(HttpClient client, string session, string? environment)
    {
        try
        {
            // The request is built by hand with the session cookie and environment header because
            // $metadata is read as text, not JSON.
            using var message = new HttpRequestMessage(HttpMethod.Get, "$metadata");
            message.Headers.Add("environment", environment);
            message.Headers.Add("Cookie", "B1SESSION=" + session);
            using var reply = await client.SendAsync(message, CancellationToken.None);
            var metadata = await reply.Content.ReadAsStringAsync(CancellationToken.None);
            var start = metadata.IndexOf("Name=\"JournalVouchersService_Add\"", StringComparison.Ordinal);
            if (start < 0) return true;   // not found: assume the list form
            var end = metadata.IndexOf("</FunctionImport>", start, StringComparison.Ordinal);
            // The slice runs to the closing FunctionImport tag. If no such tag follows, it takes
            // at most 600 characters from the name.
            var import = metadata[start..(end > start ? end : Math.Min(metadata.Length, start + 600))];
            // Returns false (single-voucher form) only when a parameter named JournalVoucher has
            // the single type SAPB1.JournalVoucher.
            return !import.Contains("Name=\"JournalVoucher\" Type=\"SAPB1.JournalVoucher\"", StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An error reply whose body lacks the function name also ends in the list form,
            // because of the check above.
            return true;
        }
    }

    /// <summary>
    /// Wraps a journal entry for JournalVouchersService_Add: as a one-element voucher list, or as a
    /// single voucher holding the entry.
    /// </summary>
    private static string VoucherPayload(string journal, bool list)
    {
        var node = JsonNode.Parse(journal)!;
        JsonObject payload;
        if (list)
        {
            // List form gives {"JournalVoucher":[entry]}; single form gives
            // {"JournalVoucher":{"JournalEntry":entry}}. The freshly parsed node has no parent, so
            // it can be placed directly.
            payload = new JsonObject { ["JournalVoucher"] = new JsonArray(node) };
        }
        else
        {
            payload = new JsonObject
            {
                ["JournalVoucher"] = new JsonObject { ["JournalEntry"] = node },
            };
        }
        return payload.ToJsonString();
    }

    /// <summary>
    /// Builds the key VoucherNumberAsync uses to recognise the voucher created from a payload.
    /// </summary>
    private static (string Date, string Memo, string Reference, double Debit, int LineCount) JournalKey(string payload)
    {
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        var lines = JournalLines(root);
        // While SAP still has to derive the tax, the debit total is not final, so it is left out of
        // the key.
        if (TaxBalanceLater(root, lines))
        {
            // Debit 0 and LineCount -1 mark the total as unknown. A zero debit total also makes
            // VoucherNumberAsync skip the amount comparison.
            return (Text(root, "ReferenceDate"), Text(root, "Memo"), Text(root, "Reference"), 0, -1);
        }
        return (
            Text(root, "ReferenceDate"), Text(root, "Memo"), Text(root, "Reference"),
            lines.Sum(l => Amount(l, "Debit")), lines.Count);
    }

    private static async Task<int?> LastJournalEntryAsync(HttpClient client, string session, string? environment)
    {
        // Reads only the highest JdtNum. An empty result gives 0, and a missing field also falls
        // back to 0.
        using var json = await GetJsonAsync(client, session, environment, "JournalEntries?$select=JdtNum&$orderby=JdtNum desc&$top=1");
        var rows = json.RootElement.GetProperty("value");
        return rows.GetArrayLength() == 0 ? 0 : DocumentCopyService.Int(rows[0], "JdtNum", 0);
    }

    /// <summary>
    /// Finds the journal voucher just created for this payload among the vouchers newer than
    /// <paramref name="lastVoucher"/>, matched by posting date, memo, reference and debit total.
    /// Voucher numbers already matched are kept in <paramref name="claimed"/>.
    /// </summary>
    private async Task<SendOutcome> VoucherNumberAsync(UdfSapTargetRow target, string payload, int? lastVoucher, ISet<string> claimed, SendOutcome outcome)
    {
        // The fallback outcome keeps the original detail, has a marker DocEntry and an empty
        // DocNum.
        SendOutcome unknown = outcome with
        {
            DocEntry = JournalVoucherMarker,
            DocNum = "",
            Detail = "Đã lưu vào Journal Voucher nhưng không đọc được số voucher (cần kết nối DB chỉ đọc hoặc DI API). Xem trong SAP: Financials → Journal Vouchers. " + outcome.Detail,
        };
        // Without a read service or a baseline number there is nothing to compare against.
        if (_reads == null || lastVoucher == null)
        {
            return unknown;
        }
        try
        {
            var key = JournalKey(payload);
            var day = PostingDateOf(key.Date);
            await using var connection = _reads.Open(target);
            // Reads vouchers posted on the payload's date and created since yesterday.
            SapReadResult result = await connection.ReadAsync("JournalVouchers", new SapReadArgs()
                .With("from", day)
                .With("to", day)
                .With("created", DateTime.Today.AddDays(-1)), CancellationToken.None);
            // A candidate needs a numeric BatchNum above the baseline that is not yet claimed, and
            // an exact Memo and Ref1 match. Its LocTotal must also be within 0.005 of the debit
            // total: 1500 matches 1500.004 but not 1500.01.
            var match = result.Rows
                .Where(r => int.TryParse(ValueText(r, "BatchNum"), out var n) && n > lastVoucher && !claimed.Contains(ValueText(r, "BatchNum")))
                .Where(r => ValueText(r, "Memo") == key.Memo && ValueText(r, "Ref1") == key.Reference)
                .Where(r => key.Debit == 0 || (double.TryParse(ValueText(r, "LocTotal"), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var total) && Math.Abs(total - key.Debit) < 0.005))
                .Select(r => ValueText(r, "BatchNum"))
                .Distinct()
                .ToList();
            // No candidate, or more than one, is ambiguous and gives the unknown outcome.
            if (match.Count != 1)
            {
                return unknown;
            }
            // Claiming the number makes a later identical row in the same run match the next
            // voucher, not this one.
            claimed.Add(match[0]);
            return outcome with { DocEntry = match[0], DocNum = match[0], Detail = "Journal Voucher số " + match[0] + "." };
        }
        catch (SapReadException)
        {
            return unknown;
        }
    }

    /// <summary>
    /// Empty or unparsable text falls back to today; the time part is always dropped.
    /// </summary>
    private static DateTime PostingDateOf(string text) =>
        DateTime.TryParseExact(text, DateFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed) ? parsed.Date : DateTime.Today;

    private static string PaymentName(string field, string documentType) => DocumentTemplateService.PaymentLabel(field, documentType);

    private static string PaymentWord(string documentType) => MarketingDocumentTypes.IsIncoming(documentType) ? "phiếu thu" : "phiếu chi";

    /// <summary>
    /// Structural checks of an incoming or outgoing payment payload row, without SAP calls: partner,
    /// dates, numbers, amounts, accounts and pay-to details. Account payments have their own checks.
    /// </summary>
    private static void PaymentStructuralChecks(DocumentImportPayloadRow row, JsonElement payload, string documentType)
    {
        // Account payments use their own checks and skip everything below.
        if (MarketingDocumentTypes.IsAccountPayment(documentType))
        {
            AccountPaymentStructuralChecks(row, payload, documentType);
            return;
        }
        if (Text(payload, "CardCode").Length == 0)
        {
            Check(row, "CardCode", null, "Thiếu " + PaymentName("CardCode", documentType) + " (mã khách hàng hoặc nhà cung cấp). Phiếu thu / phiếu chi theo đối tác cần có đối tác.", "error");
        }
        foreach (var field in PaymentDateFields)
        {
            var text = Text(payload, field);
            // Empty dates are not checked; only a given date must match one of DateFormats.
            if (text.Length > 0 && !DateTime.TryParseExact(text, DateFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
            {
                Check(row, field, null, PaymentName(field, documentType) + ": ngày không hợp lệ ('" + text + "'). Dùng dạng 2026-10-12 hoặc định dạng ngày của Excel.", "error");
            }
        }
        foreach (var field in PaymentNumberFields)
        {
            // Only present, non-null values that Number cannot read are errors.
            if (payload.TryGetProperty(field, out var value) && value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
                && Number(value) == null)
            {
                Check(row, field, null, $"{PaymentName(field, documentType)} phải là số ('{value}'). Nhập dạng số trong Excel, không kèm đ, VND.", "error");
            }
        }
        // A missing amount counts as 0.
        var cashSum = (double?)Given(payload, "CashSum") ?? 0d;
        var transferSum = (double?)Given(payload, "TransferSum") ?? 0d;
        // One error is raised even when both amounts are negative, naming CashSum first.
        if (cashSum < 0 || transferSum < 0)
        {
            Check(row, cashSum < 0 ? "CashSum" : "TransferSum", null, PaymentName(cashSum < 0 ? "CashSum" : "TransferSum", documentType) + " phải lớn hơn 0.", "error");
        }
        // Both amounts zero or negative is an error. For example, CashSum -5 and TransferSum 0
        // gives this error as well as the one above.
        if (cashSum <= 0 && transferSum <= 0)
        {
            Check(row, "CashSum", null, $"Chưa có số tiền: điền {PaymentName("CashSum", documentType)} (kèm {PaymentName("CashAccount", documentType)}), {PaymentName("TransferSum", documentType)} (kèm {PaymentName("TransferAccount", documentType)}) hoặc cả hai.", "error");
        }
        // An account given for a part whose amount is zero is only a warning.
        if (cashSum > 0 && Text(payload, "TransferAccount").Length > 0 && transferSum <= 0)
        {
            Check(row, "TransferAccount", null, ZeroPart("TransferAccount", documentType), "warning");
        }
        if (transferSum > 0 && Text(payload, "CashAccount").Length > 0 && cashSum <= 0)
        {
            Check(row, "CashAccount", null, ZeroPart("CashAccount", documentType), "warning");
        }
        // A positive cash amount without a cash account is only a warning, since SAP may use the
        // company default.
        if (cashSum > 0 && Text(payload, "CashAccount").Length == 0)
        {
            Check(row, "CashAccount", null, "Chưa điền " + PaymentName("CashAccount", documentType) + ": SAP dùng tài khoản tiền mặt mặc định của công ty nếu có, không có thì SAP báo lỗi khi tạo.", "warning");
        }
        // A pay-to address and a receiving bank are alternatives; a bank account number needs its
        // bank code.
        IEnumerable<string> bankFields = DocumentTemplateService.PayToBankFields.Where(field => Text(payload, field).Length > 0);
        // Any filled receiving-bank field together with PayToCode is an error.
        if (bankFields.Any() && Text(payload, "PayToCode").Length > 0)
        {
            Check(row, "PayToCode", null, $"{PaymentName("PayToCode", documentType)}: chọn một trong hai, địa chỉ ({PaymentName("PayToCode", documentType)}) hoặc ngân hàng nhận tiền ({PaymentName("PayToBankCode", documentType)} / {PaymentName("PayToBankAccountNo", documentType)}), không điền cả hai.", "error");
        }
        // An account number without its bank code is a warning, not an error.
        if (Text(payload, "PayToBankAccountNo").Length > 0 && Text(payload, "PayToBankCode").Length == 0)
        {
            Check(row, "PayToBankCode", null, $"Có {PaymentName("PayToBankAccountNo", documentType)} nhưng chưa có {PaymentName("PayToBankCode", documentType)}: nên chọn ngân hàng của tài khoản đó.", "warning");
        }
        if (transferSum > 0 && Text(payload, "TransferAccount").Length == 0)
        {
            Check(row, "TransferAccount", null, "Chưa điền " + PaymentName("TransferAccount", documentType) + ": SAP dùng tài khoản mặc định của công ty nếu có, không có thì SAP báo lỗi khi tạo.", "warning");
        }
    }
}
