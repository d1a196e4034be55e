/*
 * Checks incoming and outgoing payment rows from an import file against company data read through
 * the SAP Service Layer, then rewrites each row's payload. PreviewPaymentsAsync first collects the
 * distinct partner, account and profit-center codes across all documents, so each kind is fetched
 * with one ReadByCodesAsync call. It reads the payment settings and periods before opening the
 * company session, and it publishes code-to-name maps in response.Lookups. It then walks the
 * documents in order, recording errors, warnings and info on each row through Check. Last, it
 * hands the chosen currency, the split amounts and the flags to CompletePayment.
 */
using SAP_AddOns_WebApp.Models;
using System.Globalization;
using System.Text.Json;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentImportService
{
    /// <summary>
    /// Kiểm tra phiếu thu / phiếu chi trong file với dữ liệu tham chiếu của công ty (đối tác, tài khoản,
    /// phân bổ, luồng tiền, kỳ kế toán), ghi nhãn tra cứu vào kết quả và hoàn thiện payload của từng phiếu.
    /// </summary>
    private async Task PreviewPaymentsAsync(DocumentImportValidateResponse response, string documentType, List<(DocumentImportPayloadRow, JsonElement)> documents, UdfSapTargetRow target, CancellationToken cancellationToken)
    {
        // This flag decides whether journal lines are gathered and whether the per-line checks and
        // the cash/transfer split run further down.
        var isAccountPayment = MarketingDocumentTypes.IsAccountPayment(documentType);
        // Codes are deduplicated case-insensitively and blanks are dropped, so "c001" and "C001"
        // in two rows cause a single lookup.
        var needCodes = documents.Select(d => Text(d.Item2, "CardCode")).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Account payments carry their lines in the document's own line array.
        var journalLines = isAccountPayment
            ? documents.SelectMany(d => JournalLines(d.Item2)).ToList()
            : new List<JsonElement>();
        // Header account fields of every document and the AccountCode of every journal line share
        // one list, so a single glMap serves both header and line checks.
        var needGl = documents.SelectMany(d => PaymentAccountFields.Select(f => Text(d.Item2, f))).Concat(journalLines.Select(l => Text(l, "AccountCode")))
            .Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // When no document fills the cash flow column, flowMap stays null and no cash flow items
        // are read.
        var needFlow = documents.Any(d => Text(d.Item2, CashFlowField).Length > 0);

        // The flag passed here is whether any journal line names a VatGroup. settings.TaxGroups
        // can come back null and is checked before use below.
        var settings = await ReadPaymentSettingsAsync(target, documents, journalLines.Any(l => Text(l, "VatGroup").Length > 0), cancellationToken);
        var companySettings = settings.Settings;
        var periods = settings.Periods;
        var note = settings.Note;

        // One session serves every Service Layer read below, and the using declaration disposes it
        // when the method returns.
        using var session = await _sap.CreateCompanySessionAsync(target, "", "", "", cancellationToken);
        var baseUrl = _configurations.ResolveServiceLayer(target).Url;
        var partnerMap = await ReadByCodesAsync(session, baseUrl, "BusinessPartners", "CardCode", "CardCode,CardName,CardType,Valid,Frozen", needCodes, cancellationToken);
        var glMap = await ReadByCodesAsync(session, baseUrl, "ChartOfAccounts", "Code", "Code,Name,ActiveAccount,AcctCurrency,LockManualTransaction,CashFlowRelevant,FrozenFor", needGl, cancellationToken);
        var profitCenterFields = journalLines.SelectMany(l => DocumentTemplateService.ProfitCenterFields.Select(f => Text(l, f)))
            .Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // When no line names a profit center, the DistributionRules query is skipped and an empty
        // map is used, so later lookups simply miss.
        var profitCenterMap = profitCenterFields.Count == 0
            ? new Dictionary<string, JsonElement>()
            : await ReadByCodesAsync(session, baseUrl, "DistributionRules", "FactorCode", "FactorCode,FactorDescription,InWhichDimension,Active", profitCenterFields, cancellationToken);
        var flowMap = needFlow ? await ReadCashFlowItemsAsync(session, baseUrl, cancellationToken) : null;
        // localCurrency can be empty, which is why the currency rules below test its length before
        // comparing.
        var (localCurrency, docDecimals) = await CompanyBasicsAsync(session, companySettings, cancellationToken);

        // Lookups map each code found to its display name for the result grid. Codes that were not
        // found get no label.
        response.Lookups["CardCode"] = partnerMap.ToDictionary(x => x.Key, x => Text(x.Value, "CardName"), StringComparer.OrdinalIgnoreCase);
        var labels = glMap.ToDictionary(x => x.Key, x => Text(x.Value, "Name"), StringComparer.OrdinalIgnoreCase);
        // The same account-name dictionary is reused for every payment account column and for the
        // line AccountCode column.
        foreach (var field in PaymentAccountFields.Append("AccountCode")) response.Lookups[field] = labels;
        // Stored VAT label for every existing group so the column shows a name instead of the raw code.
        if (settings.TaxGroups != null)
            response.Lookups["VatGroup"] = settings.TaxGroups.ToDictionary(x => x.Key, x => x.Value.Name, StringComparer.OrdinalIgnoreCase);
        // Cash flow labels use an ordinal, case-sensitive comparer, unlike the other lookups.
        if (flowMap != null)
            response.Lookups[CashFlowField] = flowMap.ToDictionary(x => x.Key, x => Text(x.Value, "LineItemName"), StringComparer.Ordinal);
        if (note.Length > 0) response.SapWarning = note;
        // Both settings accept either the "Y" form or the "tYES" form. When no company settings
        // were read, both settings are false.
        var multipleBranches = companySettings != null
            && Convert.ToString(companySettings.GetValueOrDefault("MultipleBranches"), CultureInfo.InvariantCulture) is "Y" or "tYES";
        var cashFlowMandatory = companySettings != null
            && Convert.ToString(companySettings.GetValueOrDefault("CashFlowMandatory"), CultureInfo.InvariantCulture) is "Y" or "tYES";
        // The default is valid when no flow defaults were read, or when the direction's default
        // parses to a positive integer. For example, "3" is valid, while "0", "" or "abc" is
        // invalid.
        var defaultFlowValid = settings.FlowDefaults == null || (int.TryParse(
            Convert.ToString(settings.FlowDefaults.GetValueOrDefault(
                MarketingDocumentTypes.IsIncoming(documentType) ? "IncomingDefault" : "OutgoingDefault"),
                CultureInfo.InvariantCulture),
            out var definedFlowDefault) && definedFlowDefault > 0);
        var incomingPayment = MarketingDocumentTypes.IsIncoming(documentType);

        foreach (var document in documents)
        {
            var row = document.Item1;
            var source = document.Item2;
            var cardCode = Text(source, "CardCode");
            if (cardCode.Length > 0)
            {
                // An unknown partner is an error, and the partner-type checks below are skipped
                // for this row.
                if (!partnerMap.TryGetValue(cardCode, out var partner)) Check(row, "CardCode", null, $"{PaymentName("CardCode", documentType)} '{cardCode}' không tồn tại trong công ty (không có khách hàng / nhà cung cấp mã này).", "error");
                else
                {
                    var cardType = Text(partner, "CardType");
                    var cardName = Text(partner, "CardName");
                    // A lead is an error. A supplier on an incoming payment or a customer on an
                    // outgoing one is only a refund warning. The else-if chain lets at most one of
                    // these three fire.
                    if (cardType == "cLid") Check(row, "CardCode", null, $"'{cardCode}' ({cardName}) là khách hàng tiềm năng (Lead), không dùng được cho {PaymentWord(documentType)}. Chuyển đối tác thành khách hàng trong SAP trước.", "error");
                    else if (incomingPayment && cardType == "cSupplier") Check(row, "CardCode", null, $"'{cardCode}' ({cardName}) là nhà cung cấp: phiếu thu từ nhà cung cấp là nhận lại tiền (hoàn tiền), ghi giảm công nợ phải trả. Đúng ý thì bỏ qua cảnh báo này.", "warning");
                    else if (!incomingPayment && cardType == "cCustomer") Check(row, "CardCode", null, $"'{cardCode}' ({cardName}) là khách hàng: phiếu chi cho khách hàng là trả lại tiền cho khách, ghi tăng công nợ phải thu. Đúng ý thì bỏ qua cảnh báo này.", "warning");
                    // This status check runs regardless of the type check above.
                    if (Text(partner, "Frozen") == "tYES" || Text(partner, "Valid") == "tNO") Check(row, "CardCode", null, $"'{cardCode}' ({cardName}) đang ở trạng thái Inactive / khóa. SAP có thể từ chối nếu khóa tại ngày hạch toán.", "warning");
                    var givenCardName = Text(source, "CardName");
                    // The names are compared ignoring case under the current culture, so only a
                    // different spelling raises the warning.
                    if (givenCardName.Length > 0 && !givenCardName.Equals(cardName, StringComparison.CurrentCultureIgnoreCase)) Check(row, "CardName", null, $"{PaymentName("CardName", documentType)} '{givenCardName}' khác tên của đối tác trong SAP ('{cardName}'): SAP ghi tên trong file lên phiếu. Đúng ý thì bỏ qua cảnh báo này.", "warning");
                }
            }

            // A payment without its own currency takes the currency of its money accounts when they
            // all use one currency other than the local one.
            var docCurrency = Text(source, "DocCurrency");
            // Only accounts found in glMap whose currency is set, not "##", and different from a
            // known local currency are kept here.
            var moneyAccounts = new List<(string Field, JsonElement Row, string Currency)>();
            foreach (var field in MoneyFields(source, documentType))
            {
                var given = Text(source, field);
                if (!glMap.TryGetValue(given, out var account)) continue;
                var currency = Text(account, "AcctCurrency");
                if (currency is { Length: > 0 } and not "##" && localCurrency.Length > 0 && !currency.Equals(localCurrency, StringComparison.OrdinalIgnoreCase)) moneyAccounts.Add((field, account, currency));
            }
            var moneyCurrencies = moneyAccounts.Select(a => a.Currency).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // For example, with local EUR, no DocCurrency and two money accounts both in USD,
            // moneyCurrencies is ["USD"] and totalCurrency becomes USD. If one account were GBP
            // instead, two currencies remain, nothing is derived, and totalCurrency falls back to
            // EUR.
            var totalDerived = docCurrency.Length == 0 && moneyCurrencies.Count == 1 ? moneyCurrencies[0] : "";
            var totalCurrency = docCurrency.Length > 0 ? docCurrency : totalDerived.Length > 0 ? totalDerived : localCurrency;
            if (totalDerived.Length > 0)
            {
                // Every kept account shares the derived currency, so the message names the first
                // one only.
                var (field, account, _) = moneyAccounts[0];
                Check(row, "DocCurrency", null, $"{PaymentName(field, documentType)} '{Text(source, field)}' ({Text(account, "Name")}) chỉ dùng tiền {totalDerived}: SAP lập phiếu bằng {totalDerived}, số tiền trong file là tiền {totalDerived} (quy đổi theo tỷ giá SAP ngày hạch toán). Phiếu tiền {localCurrency} thì chọn tài khoản tiền khác.", "info");
            }

            // Each payment-side account: it must exist, be a posting account (ActiveAccount = Y), match the document's
            // currency, and be of the right nature.
            foreach (var field in PaymentAccountFields)
            {
                var code = Text(source, field);
                if (code.Length == 0) continue;
                if (!glMap.TryGetValue(code, out var gl)) Check(row, field, null, $"{PaymentName(field, documentType)} '{code}' không có trong hệ thống tài khoản của công ty.", "error");
                else
                {
                    // A non-posting account is an error and skips the control-account checks, but
                    // the currency check below still runs for it.
                    if (Text(gl, "ActiveAccount") != "tYES" && Text(gl, "ActiveAccount") != "Y") Check(row, field, null, $"{PaymentName(field, documentType)} '{code}' ({Text(gl, "Name")}) là tài khoản tổng hợp, không hạch toán được. Chọn tài khoản chi tiết trong danh sách.", "error");
                    else
                    {
                        // Control accounts are recognised by LockManualTransaction. ControlAccount
                        // must be one, and every other payment field must not be one.
                        var isControl = Text(gl, "LockManualTransaction") == "tYES" || Text(gl, "LockManualTransaction") == "Y";
                        if (field == "ControlAccount" && !isControl) Check(row, field, null, $"{PaymentName(field, documentType)} '{code}' ({Text(gl, "Name")}) không phải tài khoản công nợ (Control Account): SAP có thể từ chối. Chọn trong danh sách của cột này.", "warning");
                        else if (field != "ControlAccount" && isControl) Check(row, field, null, $"{PaymentName(field, documentType)} '{code}' ({Text(gl, "Name")}) là tài khoản công nợ (Control Account), không phải tài khoản tiền: SAP có thể từ chối. Chọn tài khoản tiền mặt / ngân hàng trong danh sách.", "warning");
                    }
                    var acctCurrency = Text(gl, "AcctCurrency");
                    // The comparison is against totalCurrency, so accounts that produced a derived
                    // currency pass this check.
                    if (acctCurrency is { Length: > 0 } and not "##" && totalCurrency.Length > 0 && !acctCurrency.Equals(totalCurrency, StringComparison.OrdinalIgnoreCase)) Check(row, field, null, $"{PaymentName(field, documentType)} '{code}' ({Text(gl, "Name")}) chỉ dùng tiền {acctCurrency}, phiếu dùng {totalCurrency}. SAP có thể từ chối: chọn tài khoản khác hoặc sửa cột {PaymentName("DocCurrency", documentType)}.", "warning");
                }
            }

            // This check applies only when the company uses branches and the row has no BPLID.
            if (multipleBranches && Text(source, "BPLID").Length == 0) Check(row, "BPLID", null, $"Công ty dùng chi nhánh nhưng phiếu chưa có chi nhánh: SAP dùng chi nhánh mặc định của user kết nối nếu có, không có thì báo lỗi. Nên thêm cột {PaymentName("BPLID", documentType)} vào template và chọn chi nhánh.", "warning");
            // The period check is skipped entirely when no periods were read.
            if (periods != null) PeriodCheck(row, source, periods, "DocDate", "Ngày hạch toán");
            PaymentCashFlowCheck(row, source, documentType, glMap, flowMap, cashFlowMandatory, defaultFlowValid);

            // add is true for a foreign-currency payment. Without a known local currency, it is
            // true only when DocCurrency is filled, since no currency is derived in that case.
            var add = totalCurrency.Length > 0 && !totalCurrency.Equals(localCurrency, StringComparison.OrdinalIgnoreCase) && (localCurrency.Length > 0 || docCurrency.Length > 0);
            (double Cash, double Transfer)? means = null;
            if (isAccountPayment)
            {
                // The line checks return a nullable amount. The split runs only when that amount
                // is positive, otherwise means stays null.
                var meansValue = AccountPaymentLineChecks(row, source, documentType, glMap, profitCenterMap, settings.TaxGroups, totalCurrency, docDecimals);
                if (meansValue is > 0)
                {
                    // Each payment amount must name the payment account that receives it.
                    var problems = new List<MeansProblem>();
                    var hasCash = Text(source, "CashAccount").Length > 0;
                    var hasTransfer = Text(source, "TransferAccount").Length > 0;
                    // SplitMeans shares meansValue between cash and transfer from the accounts
                    // present and the sums given. It collects problems in the list instead of
                    // reporting them itself.
                    means = SplitMeans(hasCash, hasTransfer, Given(source, "CashSum"),
                        Given(source, "TransferSum"), meansValue.Value, docDecimals,
                        f => PaymentName(f, documentType), problems);
                    foreach (var problem in problems) Check(row, problem.Field, null, problem.Message, problem.Severity);
                    // When both accounts are present and one share comes out zero, that account
                    // gets a warning.
                    if (means is { } split && hasCash && hasTransfer)
                    {
                        if (split.Cash == 0)
                            Check(row, "CashAccount", null, ZeroPart("CashAccount", documentType), "warning");
                        if (split.Transfer == 0)
                            Check(row, "TransferAccount", null, ZeroPart("TransferAccount", documentType), "warning");
                    }
                }
            }
            // The payload is rebuilt even for rows that received errors. means is null for
            // non-account payments and for a non-positive line total.
            row.Payload = CompletePayment(row.Payload, documentType, means, FlowMeans(source, documentType, glMap), add, totalDerived);
        }
    }
}
