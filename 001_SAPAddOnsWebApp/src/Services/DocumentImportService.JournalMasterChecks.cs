/*
 * Checks journal-entry rows against SAP master data before posting and attaches per-cell errors
 * and warnings to the validation response. JournalMasterChecksAsync gathers every code used across
 * all documents, then reads the company settings and the optional tax groups. It opens one Service
 * Layer session and batch-reads accounts, business partners, distribution rules and cash flow
 * items for those codes. It then walks each document line by line, handing account lines to
 * AccountChecks and each whole document to the period, foreign-balance and tax checks. Name
 * lookups and any read failures are copied onto the response for display.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Kiểm tra dữ liệu theo SAP trước khi gửi: tài khoản, mã khách hàng / nhà cung cấp,
/// trạng thái, Control Account, dòng tiền, cost center nhiều chiều, chi nhánh. Mỗi lỗi
/// kèm ô vị trí và nói rõ nên chuyển sang dùng cột tương ứng nào.
/// </summary>
public sealed partial class DocumentImportService
{
    private async Task JournalMasterChecksAsync(UdfSapTargetRow target, List<(DocumentImportPayloadRow Row, JsonElement Document)> documents, DocumentImportValidateResponse response, CancellationToken cancellationToken)
    {
        // Lines from every document are pooled so each master-data table is read once for the
        // whole import, not once per document.
        var lines = documents.SelectMany(d => JournalLines(d.Document)).ToList();
        // ShortName and ControlAccount codes share one de-duplicated, case-insensitive list,
        // because either may turn out to be an account.
        var codes = lines.Select(l => Text(l, "ShortName")).Concat(lines.Select(l => Text(l, "ControlAccount")))
            .Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var (settings, periods, rates, readNote) = await ReadJournalSettingsAsync(target, documents, cancellationToken);

        Dictionary<string, TaxGroup>? taxGroups = null;
        // Tax groups are read only when some line uses TaxGroup and a read service exists.
        // Otherwise taxGroups stays null, which later skips the decimals fallback and is passed as
        // null to JournalTaxChecks.
        if (lines.Any(l => Text(l, "TaxGroup").Length > 0) && _reads != null)
        {
            try
            {
                var reads = _reads.Open(target);
                await using (reads)
                {
                    taxGroups = TaxGroups((await reads.ReadAsync("VatGroups", new(), cancellationToken)).Rows);
                }
            }
            catch (SapReadException)
            {
                // A failed read is only noted, not thrown: the message is joined to any earlier
                // note with a space, empty parts are dropped, and validation continues without tax
                // data.
                readNote = string.Join(" ", new[] { readNote, "Chưa đọc được nhóm thuế và thuế suất từ SAP." }.Where(t => t.Length > 0));
            }
        }

        using var session = await _sap.CreateCompanySessionAsync(target, "", "", "", cancellationToken);
        var baseUrl = _configurations.ResolveServiceLayer(target).Url;
        var accountRows = await ReadByCodesAsync(session, baseUrl, "ChartOfAccounts", "Code", "Code,Name,ActiveAccount,AcctCurrency,LockManualTransaction,CashFlowRelevant,FrozenFor", codes, cancellationToken);
        // Only codes that did not match a chart-of-accounts row are looked up as business
        // partners, so a code found as an account is always handled as an account line.
        var businessPartnerCodes = codes.Where(code => !accountRows.ContainsKey(code)).ToList();
        var cardRows = await ReadByCodesAsync(session, baseUrl, "BusinessPartners", "CardCode", "CardCode,CardName,CardType,Valid,Frozen", businessPartnerCodes, cancellationToken);
        var costingCodes = lines.SelectMany(l => DocumentTemplateService.CostingFields.Select(f => Text(l, f))).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Reads of distribution rules and cash flow items are skipped when no line uses them,
        // leaving empty dictionaries.
        var ruleRows = costingCodes.Count == 0 ? [] : await ReadByCodesAsync(session, baseUrl, "DistributionRules", "FactorCode", "FactorCode,FactorDescription,InWhichDimension,Active", costingCodes, cancellationToken);
        var flowIds = lines.Select(l => Text(l, CashFlowField)).Where(c => c.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        var flowItems = flowIds.Count == 0 ? [] : await ReadCashFlowItemsAsync(session, baseUrl, cancellationToken);
        // For ShortName, account names are loaded first and partner names are added with TryAdd,
        // so an account name is never replaced.
        var accounts = accountRows.ToDictionary(x => x.Key, x => Text(x.Value, "Name"), StringComparer.OrdinalIgnoreCase);
        foreach (var (code, card) in cardRows)
            accounts.TryAdd(code, Text(card, "CardName"));
        response.Lookups["ShortName"] = accounts;
        // The ControlAccount lookup holds accounts only, since a partner code is not valid in that
        // column.
        response.Lookups["ControlAccount"] = accountRows.ToDictionary(x => x.Key, x => Text(x.Value, "Name"), StringComparer.OrdinalIgnoreCase);
        if (taxGroups != null)
            response.Lookups["TaxGroup"] = taxGroups.ToDictionary(x => x.Key, x => x.Value.Name, StringComparer.OrdinalIgnoreCase);
        if (readNote.Length > 0)
            response.SapWarning = readNote;

        // Reads a company setting as text, giving "" when the settings are null or the key is
        // missing, so the flag tests below are simply false.
        string Eop(string key) => settings?.GetValueOrDefault(key)?.ToString() ?? "";
        var localCurrency = Eop("LocalCurrency");
        var branches = Eop("MultipleBranches") is "Y" or "tYES";
        var cashFlowMandatory = Eop("CashFlowMandatory") is "Y" or "tYES";
        // AmountDecimals is accepted only in the range 0 to 6. For example, "2" gives 2, while "9"
        // or a non-number gives null.
        int? decimals = int.TryParse(Eop("AmountDecimals"), out var decimalPlaces) && decimalPlaces is >= 0 and <= 6 ? decimalPlaces : null;
        // When the setting gave nothing, the company basics are queried, but only if tax groups
        // were loaded; otherwise decimals stays null.
        decimals ??= taxGroups == null ? null : (await CompanyBasicsAsync(session, settings, cancellationToken)).Decimals;
        // Direct rate is assumed unless the setting is explicitly "N" or "tNO", so a missing
        // setting counts as direct.
        var directRate = Eop("DirectRate") is not ("N" or "tNO");
        foreach (var (doc, document) in documents)
        {
            var docLines = JournalLines(document);
            var date = PostingDate(document, "ReferenceDate");
            var branchMissing = false;
            // Positions reported to Check are 1-based, so the first line of a document is "Dòng
            // 1".
            for (var index = 0; index < docLines.Count; index++)
            {
                var line = docLines[index];
                var position = index + 1;
                var code = Text(line, "ShortName");
                var isAccountLine = accountRows.TryGetValue(code, out var account);
                var isPartnerLine = cardRows.TryGetValue(code, out var partner);
                if (code.Length > 0)
                {
                    // A non-empty ShortName must match an account or a partner. Empty codes skip
                    // all these checks without an error here.
                    if (!isAccountLine && !isPartnerLine)
                        Check(doc, "ShortName", position, $"Dòng {position}: '{code}' không phải tài khoản hay mã khách hàng / nhà cung cấp trong công ty. Chọn tài khoản trong danh sách hoặc gõ đúng mã đối tác.", "error");
                    else if (isAccountLine)
                        AccountChecks(doc, line, position, code, account, localCurrency, cashFlowMandatory, flowIds.Count > 0 ? flowItems : null);
                    else
                    {
                        var name = Text(partner!, "CardName");
                        // A Lead partner (CardType "cLid") is an error, while a frozen or invalid
                        // partner is only a warning.
                        if (Text(partner!, "CardType") == "cLid")
                            Check(doc, "ShortName", position, $"Dòng {position}: '{code}' ({name}) là khách hàng tiềm năng (Lead), không ghi bút toán được. Chuyển thành khách hàng trong SAP trước.", "error");
                        if (Text(partner!, "Frozen") == "tYES" || Text(partner!, "Valid") == "tNO")
                            Check(doc, "ShortName", position, $"Dòng {position}: đối tác '{code}' ({name}) đang ở trạng thái Inactive / khóa. SAP có thể từ chối nếu khóa tại ngày hạch toán.", "warning");
                        if (Text(line, CashFlowField).Length > 0)
                            Check(doc, CashFlowField, position, $"Dòng {position}: dòng đối tác không gán mục dòng tiền: xóa {JournalName(CashFlowField, true)} ở dòng này.", "warning");
                    }
                }
                var controlAccount = Text(line, "ControlAccount");
                if (controlAccount.Length > 0)
                {
                    // On an account line the control account is ignored, so it raises only a
                    // warning. On a partner line it must exist among the accounts read.
                    if (isAccountLine)
                    {
                        Check(doc, "ControlAccount", position, $"Dòng {position}: {JournalName("ControlAccount", true)} chỉ dùng cho dòng đối tác; dòng tài khoản sẽ bỏ qua ô này.", "warning");
                    }
                    else if (!accountRows.TryGetValue(controlAccount, out var controlAccountRow))
                    {
                        Check(doc, "ControlAccount", position, $"Dòng {position}: {JournalName("ControlAccount", true)} '{controlAccount}' không có trong hệ thống tài khoản của công ty.", "error");
                    }
                    else
                    {
                        // A non-active control account is an error. An active one without
                        // LockManualTransaction is a warning, since it is not a control account.
                        if (Text(controlAccountRow, "ActiveAccount") is not ("tYES" or "Y"))
                            Check(doc, "ControlAccount", position, $"Dòng {position}: {JournalName("ControlAccount", true)} '{controlAccount}' ({Text(controlAccountRow, "Name")}) là tài khoản tổng hợp, không hạch toán được.", "error");
                        else if (Text(controlAccountRow, "LockManualTransaction") is not ("tYES" or "Y"))
                            Check(doc, "ControlAccount", position, $"Dòng {position}: {JournalName("ControlAccount", true)} '{controlAccount}' ({Text(controlAccountRow, "Name")}) không phải tài khoản công nợ (Control Account): SAP có thể từ chối. Chọn trong danh sách của cột này.", "warning");
                    }
                }
                // The array index fixes the expected dimension as index + 1. For example, a code
                // in CostingFields[1] must have InWhichDimension "2"; a code from dimension 3 in
                // that column is an error.
                for (var field = 0; field < DocumentTemplateService.CostingFields.Length; field++)
                {
                    var areaField = DocumentTemplateService.CostingFields[field];
                    var areaCode = Text(line, areaField);
                    if (areaCode.Length == 0) continue;
                    if (!ruleRows.TryGetValue(areaCode, out var row))
                        Check(doc, areaField, position, $"Dòng {position}: cost center '{areaCode}' (chiều {field + 1}) không có trong công ty.", "error");
                    else if (Text(row, "InWhichDimension") != (field + 1).ToString(CultureInfo.InvariantCulture))
                        Check(doc, areaField, position, $"Dòng {position}: '{areaCode}' thuộc chiều {Text(row, "InWhichDimension")}, không phải chiều {field + 1}: chuyển sang đúng cột của chiều đó.", "error");
                    else if (Text(row, "Active") is "tNO" or "N")
                        Check(doc, areaField, position, $"Dòng {position}: cost center '{areaCode}' (chiều {field + 1}) đang ngưng sử dụng.", "warning");
                }
                var fcCurrency = Text(line, "FCCurrency");
                // A line whose foreign currency equals the company's local currency is an error.
                // Local amounts belong in Debit / Credit instead.
                if (fcCurrency.Length > 0 && localCurrency.Length > 0 && fcCurrency.Equals(localCurrency, StringComparison.OrdinalIgnoreCase))
                    Check(doc, "FCCurrency", position, $"Dòng {position}: {JournalName("FCCurrency", true)} là tiền hạch toán của công ty ({localCurrency}): ghi số tiền vào {JournalName("Debit", true)} / {JournalName("Credit", true)}, để trống cột ngoại tệ.", "error");
                // Missing branches are collected into one flag, so the document gets a single
                // warning with no line position rather than one per line.
                if (branches && Text(line, "BPLID").Length == 0) branchMissing = true;
            }
            if (branchMissing)
                Check(doc, "BPLID", null, $"Công ty dùng chi nhánh nhưng có dòng chưa có {JournalName("BPLID", true)}: SAP dùng chi nhánh mặc định của user kết nối nếu có, không có thì báo lỗi. Nên thêm cột {JournalName("BPLID", true)} vào template và chọn chi nhánh.", "warning");
            // The posting period check runs only when periods were read.
            if (periods != null)
                PeriodCheck(doc, document, periods, "ReferenceDate", JournalName("ReferenceDate", false));
            ForeignBalanceCheck(doc, docLines, date, localCurrency, rates, decimals, directRate);
            JournalTaxChecks(doc, document, docLines, taxGroups, decimals);
        }
    }

    /// <summary>
    /// Validates one account line in order: postable, not a control account, not frozen, currency
    /// restriction, then cash flow.
    /// </summary>
    private static void AccountChecks(DocumentImportPayloadRow row, JsonElement line, int index, string code, JsonElement account, string localCurrency, bool cashFlowMandatory, Dictionary<string, JsonElement>? flowItems)
    {
        var name = Text(account, "Name");
        // A non-active account returns early, so no further checks are reported on that line.
        if (Text(account, "ActiveAccount") is not ("tYES" or "Y"))
        {
            Check(row, "ShortName", index, $"Dòng {index}: '{code}' ({name}) là tài khoản tổng hợp, không hạch toán được. Chọn tài khoản chi tiết trong danh sách.", "error");
            return;
        }
        if (Text(account, "LockManualTransaction") is "tYES" or "Y")
            Check(row, "ShortName", index, $"Dòng {index}: '{code}' ({name}) là tài khoản công nợ (Control Account): SAP không cho ghi thẳng vào tài khoản này. Ghi mã khách hàng / nhà cung cấp ở {JournalName("ShortName", true)}; cần tài khoản công nợ khác mặc định thì chọn nó ở {JournalName("ControlAccount", true)}.", "error");
        if (Text(account, "FrozenFor") is "tYES" or "Y")
            Check(row, "ShortName", index, $"Dòng {index}: tài khoản '{code}' ({name}) đang ở trạng thái Inactive. SAP có thể từ chối nếu khóa tại ngày hạch toán.", "warning");
        var accountCurrency = Text(account, "AcctCurrency");
        var fcCurrency = Text(line, "FCCurrency");
        // An empty AcctCurrency or "##" is treated as unrestricted. Any other value limits the
        // account to that currency.
        var restricted = accountCurrency.Length > 0 && accountCurrency != "##";
        // With a restriction, a differing line currency warns. With no line currency, the account
        // currency is compared with the local currency, because the amount would then be in local
        // currency.
        if (restricted && fcCurrency.Length > 0 && !accountCurrency.Equals(fcCurrency, StringComparison.OrdinalIgnoreCase))
            Check(row, "FCCurrency", index, $"Dòng {index}: tài khoản '{code}' ({name}) chỉ dùng tiền {accountCurrency}, dòng ghi {fcCurrency}. SAP sẽ từ chối: chọn tài khoản khác hoặc sửa loại tiền.", "warning");
        else if (restricted && fcCurrency.Length == 0 && localCurrency.Length > 0 && !accountCurrency.Equals(localCurrency, StringComparison.OrdinalIgnoreCase))
            Check(row, "FCCurrency", index, $"Dòng {index}: tài khoản '{code}' ({name}) chỉ dùng tiền {accountCurrency}: điền số tiền {accountCurrency} ở {JournalName("FCDebit", true)} / {JournalName("FCCredit", true)} và {JournalName("FCCurrency", true)} = {accountCurrency}. SAP sẽ từ chối nếu khác.", "warning");
        var flowCode = Text(line, CashFlowField);
        var flowRelevant = Text(account, "CashFlowRelevant") is "tYES" or "Y";
        // A missing flow code is an error only when the account is cash-flow relevant and the
        // company makes cash flow mandatory. In every case the method then stops.
        if (flowCode.Length == 0)
        {
            if (flowRelevant && cashFlowMandatory)
                Check(row, CashFlowField, index, $"Dòng {index}: tài khoản '{code}' ({name}) liên quan dòng tiền và công ty bắt buộc gán dòng tiền: chọn {JournalName(CashFlowField, true)} cho dòng này (thêm cột vào template nếu chưa có).", "error");
            return;
        }
        // A null catalog means it was never read, so an entered code cannot be verified here.
        if (flowItems == null) return;
        if (!flowItems.TryGetValue(flowCode, out var flowItem))
            Check(row, CashFlowField, index, $"Dòng {index}: {JournalName(CashFlowField, true)} '{flowCode}' không có trong danh mục dòng tiền của công ty.", "error");
        else if (flowItem.TryGetProperty("HasChildren", out var hasChildren) && hasChildren.ValueKind == JsonValueKind.True)
            Check(row, CashFlowField, index, $"Dòng {index}: mục dòng tiền '{flowCode}' ({Text(flowItem, "LineItemName")}) là mục tổng hợp: chọn mục chi tiết bên dưới nó.", "error");
        else if (!flowRelevant)
            Check(row, CashFlowField, index, $"Dòng {index}: tài khoản '{code}' ({name}) không liên quan dòng tiền: SAP có thể từ chối mục dòng tiền ở dòng này; xóa ô {JournalName(CashFlowField, true)} nếu không cần.", "warning");
    }

    /// <summary>Kiểm tra bút toán ngoại tệ cân đối sau quy đổi theo tỷ giá SAP ngày hạch toán.</summary>
    private static void ForeignBalanceCheck(DocumentImportPayloadRow row, List<JsonElement> lines, DateTime date, string localCurrency, List<Dictionary<string, object?>>? rates, int? decimals, bool directRate)
    {
        // The check applies only when at least one line is accepted by ForeignOnly and the entry
        // has two or more lines. Without rates nothing can be converted.
        if (lines.Where(ForeignOnly).ToList().Count == 0 || lines.Count < 2) return;
        if (rates == null) return;
        var dateText = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        var debit = 0d;
        var credit = 0d;
        // Lines that are not foreign-only add their local Debit / Credit. Foreign-only lines add
        // their FC amounts converted at that day's rate.
        foreach (var line in lines)
            if (!ForeignOnly(line))
                {
                    debit += Amount(line, "Debit");
                    credit += Amount(line, "Credit");
                }
            else
                {
                    string currency = Text(line, "FCCurrency");
                    // A foreign-only line with no currency, or with the local currency, stops the
                    // whole balance check for the document.
                    if (currency.Length == 0 || currency.Equals(localCurrency, StringComparison.OrdinalIgnoreCase)) return;
                    // The rate must match the posting date by calendar day and the currency
                    // case-insensitively. A missing or non-positive rate gives one error and ends
                    // the check.
                    var rate = rates.FirstOrDefault(r => ParseSqlDate(r.GetValueOrDefault("RateDate")).Date == date.Date && string.Equals(r.GetValueOrDefault("Currency")?.ToString(), currency, StringComparison.OrdinalIgnoreCase));
                    var value = rate == null ? 0d : Convert.ToDouble(rate.GetValueOrDefault("Rate") ?? 0, CultureInfo.InvariantCulture);
                    if (value <= 0)
                    {
                        Check(row, "FCCurrency", null, $"Chưa có tỷ giá {currency} ngày {dateText} trong SAP: nhập tỷ giá (Exchange Rates and Indexes) hoặc điền {JournalName("Debit", true)} / {JournalName("Credit", true)} bằng tiền hạch toán cho dòng ngoại tệ.", "error");
                        return;
                    }
                    debit += ExchangedAmount(decimals, directRate, Amount(line, "FCDebit"), value);
                    credit += ExchangedAmount(decimals, directRate, Amount(line, "FCCredit"), value);
                }
        // The tolerance is half a unit of the last decimal place. For example, decimals 2 gives
        // 0.005, so a 0.004 difference passes and 0.006 is reported. Without decimals the
        // tolerance is 0.000001.
        double rounding = decimals.HasValue ? Math.Pow(10, -decimals.Value) / 2 : 0.000001;
        var difference = Math.Abs(debit - credit);
        if (difference > rounding)
            Check(row, "Debit", null, $"Bút toán lệch {Format(difference)} sau khi quy đổi ngoại tệ theo tỷ giá ngày {dateText}: tổng Nợ {Format(debit)}, tổng Có {Format(credit)}. Sửa số tiền, hoặc điền {JournalName("Debit", true)} / {JournalName("Credit", true)} bằng tiền hạch toán cho dòng ngoại tệ.", "error");
    }

    /// <summary>
    /// Reads the full cash flow catalog and keys it by LineItemID, with each item marked by whether
    /// any other item names it as ParentArticle.
    /// </summary>
    private static async Task<Dictionary<string, JsonElement>> ReadCashFlowItemsAsync(UdfSapService.UdfSapCompanySession session, string baseUrl, CancellationToken cancellationToken)
    {
        var rows = new List<JsonElement>();
        var next = "CashFlowLineItems?$select=LineItemID,LineItemName,ParentArticle,ActiveLineItem";
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // Pages are followed through NextLink until it returns "". The visited set ends the loop
        // if the same link comes back twice.
        while (next.Length > 0 && visited.Add(next))
        {
            var reply = await session.SendRequestAsync(next, HttpMethod.Get, "", cancellationToken);
            // A failed page throws instead of returning a partial catalog.
            if (!reply.Success) throw new InvalidOperationException($"Không đọc được danh mục dòng tiền (HTTP {reply.StatusCode}).");
            using var document = JsonDocument.Parse(reply.ResponseBody);
            // Elements are cloned because the JsonDocument is disposed at the end of each
            // iteration.
            rows.AddRange(document.RootElement.GetProperty("value").EnumerateArray().Select(r => r.Clone()));
            next = NextLink(document.RootElement, "CashFlowLineItems", baseUrl);
        }
        var parents = rows.Select(r => Text(r, "ParentArticle")).ToHashSet(StringComparer.Ordinal); var byCode = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // JsonElement is read-only, so each row is copied into a JsonNode, given HasChildren,
            // and parsed back into a detached element. A duplicate LineItemID keeps the last row.
            var node = JsonNode.Parse(row.GetRawText())!.AsObject();
            node["HasChildren"] = parents.Contains(Text(row, "LineItemID"));
            byCode[Text(row, "LineItemID")] = JsonDocument.Parse(node.ToJsonString()).RootElement.Clone();
        }
        return byCode;
    }
}
