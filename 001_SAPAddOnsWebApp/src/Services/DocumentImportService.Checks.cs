/*
 * Validates payment-by-account documents read from an import payload and records each finding on
 * the row through Check as an "error" or "warning". AccountPaymentStructuralChecks looks only at
 * the payload: dates, numbers, the cash/transfer choice and the journal lines.
 * AccountPaymentLineChecks compares the same lines with company data (accounts, cost centers, tax
 * groups) and returns the expected payment amount, before tax plus tax, or null when it cannot be
 * computed. SplitMeans divides that amount between cash and transfer. PaymentCashFlowCheck and its
 * helpers check the cash-flow item against the accounts used by those means.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Kiểm tra phiếu thanh toán theo tài khoản: ngày, số, hình thức tiền mặt/chuyển khoản, dòng tài khoản,
/// cost center, nhóm thuế, tiền phiếu và mục dòng tiền.
/// </summary>
public sealed partial class DocumentImportService
{
    /// <summary>
    /// Kiểm tra cấu trúc phiếu thanh toán theo tài khoản: ngày và số hợp lệ, có chọn hình thức tiền mặt hoặc
    /// chuyển khoản, mỗi dòng có tài khoản và số tiền khác 0, và tổng tiền các dòng lớn hơn 0.
    /// </summary>
    private static void AccountPaymentStructuralChecks(DocumentImportPayloadRow row, JsonElement payload, string documentType)
    {
        foreach (var dateField in PaymentDateFields)
        {
            var raw = Text(payload, dateField);
            // Empty dates are skipped here. Only non-empty text that matches none of DateFormats
            // under the invariant culture is reported.
            if (raw.Length > 0 && !DateTime.TryParseExact(raw, DateFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out _))
            {
                Check(row, dateField, null, $"{PaymentName(dateField, documentType)}: ngày không hợp lệ ('{raw}'). Dùng dạng 2026-10-12 hoặc định dạng ngày của Excel.", "error");
            }
        }

        foreach (var numberField in PaymentNumberFields)
        {
            // Missing and JSON null fields are allowed. Only a present value that Number cannot
            // read as a number is reported.
            if (payload.TryGetProperty(numberField, out var element) && element.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
                && Number(element) is null)
            {
                Check(row, numberField, null, $"{PaymentName(numberField, documentType)} phải là số ('{element}'). Nhập dạng số trong Excel, không kèm đ, VND.", "error");
            }
        }

        // At least one means account is required; filling both is allowed and is resolved later by
        // SplitMeans.
        if (Text(payload, "CashAccount").Length == 0 && Text(payload, "TransferAccount").Length == 0)
        {
            Check(row, "CashAccount", null, $"Chưa chọn hình thức: ở dòng đầu của phiếu, điền {PaymentName("CashAccount", documentType)} (tiền mặt), {PaymentName("TransferAccount", documentType)} (chuyển khoản) hoặc cả hai.", "error");
        }

        var lines = JournalLines(payload);
        if (lines.Count == 0)
        {
            Check(row, "", null, "Phiếu chưa có dòng tài khoản nào.", "error");
            // With no lines there is nothing to total, so the line and total checks are skipped.
            return;
        }
        double total = 0;
        for (int index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            int number = index + 1;
            if (Text(line, "AccountCode").Length == 0)
            {
                Check(row, "AccountCode", number, $"Dòng {number}: thiếu {AccountLine("AccountCode")} (tài khoản ghi đối ứng).", "error");
            }
            // A missing SumPaid property and a JSON null are both treated as "missing" rather than
            // "not a number".
            if (!line.TryGetProperty("SumPaid", out var paid) || paid.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                Check(row, "SumPaid", number, $"Dòng {number}: thiếu {AccountLine("SumPaid")} (số tiền trước thuế).", "error");
            }
            else if (Number(paid) is not {} amount)
            {
                Check(row, "SumPaid", number, $"Dòng {number}: {AccountLine("SumPaid")} phải là số ('{paid}'). Nhập dạng số trong Excel, không kèm đ, VND.", "error");
            }
            else if (amount == 0)
            {
                Check(row, "SumPaid", number, $"Dòng {number}: {AccountLine("SumPaid")} bằng 0: xóa dòng này hoặc điền số tiền.", "error");
            }
            else
            {
                // Only numeric, non-zero amounts are added to the total, so the total check below
                // sees only valid amounts.
                total += amount;
            }
        }
        if (lines.All(line => !line.TryGetProperty("SumPaid", out var value) || (Number(value) is not {} amount || amount != 0))
            && total <= 0 && lines.All(line => !line.TryGetProperty("SumPaid", out var value) || Number(value) is not null))
        {
            Check(row, "SumPaid", null, $"Tiền phiếu {Format(total)} phải lớn hơn 0 (tổng {AccountLine("SumPaid")} của các dòng).", "error");
        }
    }

    /// <summary>
    /// Checks each line against the company's accounts, cost centers and tax groups, and adds up
    /// amounts before tax and tax per line. Returns the expected payment amount, or null when a tax
    /// group cannot be resolved, because any total would then be wrong.
    /// </summary>
    private static double? AccountPaymentLineChecks(DocumentImportPayloadRow row, JsonElement payload, string documentType,
        Dictionary<string, JsonElement> accountRows, Dictionary<string, JsonElement> ruleRows, Dictionary<string, TaxGroup>? taxGroups,
        string paymentCurrency, int? decimals)
    {
        // Incoming documents must use output tax groups ("O") and the others input ones ("I"); see
        // the category check below.
        bool incoming = MarketingDocumentTypes.IsIncoming(documentType);
        var docDate = PostingDate(payload, "DocDate");
        var lines = JournalLines(payload);
        double totalBeforeTax = 0, totalTaxAmount = 0;
        bool complete = true;
        for (int index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            int number = index + 1;
            var account = Text(line, "AccountCode");
            if (account.Length > 0)
            {
                if (!accountRows.TryGetValue(account, out var accountRow))
                {
                    Check(row, "AccountCode", number, $"Dòng {number}: {AccountLine("AccountCode")} '{account}' không có trong hệ thống tài khoản của công ty. Chọn tài khoản trong danh sách.", "error");
                }
                else
                {
                    var accountName = Text(accountRow, "Name");
                    var active = Text(accountRow, "ActiveAccount");
                    // An account counts as postable only when ActiveAccount is "tYES" or "Y". The
                    // control-account test runs only for postable accounts, because of the
                    // else-if.
                    if (active is not ("tYES" or "Y"))
                    {
                        Check(row, "AccountCode", number, $"Dòng {number}: '{account}' ({accountName}) là tài khoản tổng hợp, không hạch toán được. Chọn tài khoản chi tiết trong danh sách.", "error");
                    }
                    else if (Text(accountRow, "LockManualTransaction") is "tYES" or "Y")
                    {
                        Check(row, "AccountCode", number, $"Dòng {number}: '{account}' ({accountName}) là tài khoản công nợ (Control Account): thu / chi của khách hàng, nhà cung cấp dùng phiếu theo đối tác, không ghi vào tài khoản này.", "error");
                    }
                    var frozen = Text(accountRow, "FrozenFor");
                    if (frozen is "tYES" or "Y")
                    {
                        Check(row, "AccountCode", number, $"Dòng {number}: tài khoản '{account}' ({accountName}) đang ở trạng thái Inactive. SAP có thể từ chối nếu khóa tại ngày hạch toán.", "warning");
                    }
                    var accountCurrency = Text(accountRow, "AcctCurrency");
                    // "##" and empty values on either side skip the test. The comparison ignores
                    // case, so "usd" matches "USD".
                    if (accountCurrency.Length > 0 && accountCurrency != "##" && paymentCurrency.Length > 0 && !accountCurrency.Equals(paymentCurrency, StringComparison.OrdinalIgnoreCase))
                    {
                        Check(row, "AccountCode", number, $"Dòng {number}: tài khoản '{account}' ({accountName}) chỉ dùng tiền {accountCurrency}, phiếu dùng {paymentCurrency}. SAP sẽ từ chối: chọn tài khoản khác.", "warning");
                    }
                }
            }
            CostCenterChecks(row, line, number, DocumentTemplateService.ProfitCenterFields, ruleRows);
            // SumPaid is added before any tax-group check, so the total before tax includes every
            // line, even ones whose tax group fails.
            var sum = Amount(line, "SumPaid");
            totalBeforeTax += sum;

            var group = Text(line, "VatGroup");
            if (group.Length == 0) continue;
            // Tax data could not be loaded, so the total is marked incomplete. A single summary
            // error is added after the loop instead of one per line.
            if (taxGroups is null)
            {
                complete = false;
                continue;
            }
            if (!taxGroups.TryGetValue(group, out var taxGroup))
            {
                Check(row, "VatGroup", number, $"Dòng {number}: {AccountLine("VatGroup")} '{group}' không có trong công ty. Chọn nhóm thuế trong danh sách.", "error");
                // Each per-line failure that makes the total unknown sets complete to false after
                // reporting its own error.
                complete = false;
                continue;
            }
            if (!taxGroup.Active)
            {
                Check(row, "VatGroup", number, $"Dòng {number}: nhóm thuế '{group}' ({taxGroup.Name}) đang ngưng sử dụng (Inactive): SAP có thể từ chối.", "warning");
            }
            var needed = incoming ? "O" : "I";
            if (taxGroup.Category.Length > 0 && taxGroup.Category != needed)
            {
                Check(row, "VatGroup", number, $"Dòng {number}: '{group}' ({taxGroup.Name}) là nhóm thuế {(taxGroup.Category == "I" ? "đầu vào" : "đầu ra")}: {PaymentWord(documentType)} dùng nhóm thuế {(incoming ? "đầu ra" : "đầu vào")}. Chọn trong danh sách của cột này.", "error");
            }
            if (taxGroup.RateOn(docDate) is not {} rate)
            {
                Check(row, "VatGroup", number, $"Dòng {number}: nhóm thuế '{group}' chưa có thuế suất hiệu lực tại ngày hạch toán {docDate:dd/MM/yyyy}. Khai thuế suất trong SAP hoặc sửa ngày.", "error");
                complete = false;
                continue;
            }
            // Tax is rounded per line before summing. Example: 1,000,000 at a rate of 10 gives
            // 100,000.
            totalTaxAmount += Round(sum * rate / 100, decimals);
        }
        if (!complete)
        {
            // Only the missing tax data needs a message here; the other incomplete cases were
            // already reported on their lines.
            if (taxGroups is null)
            {
                Check(row, "VatGroup", null, "Chưa đọc được nhóm thuế và thuế suất từ SAP nên chưa tính được tiền phiếu (tiền trước thuế + thuế). Kiểm tra kết nối SAP rồi kiểm tra lại.", "error");
            }
            return null;
        }
        var expected = Round(totalBeforeTax + totalTaxAmount, decimals);
        if (expected <= 0)
        {
            Check(row, "SumPaid", null, $"Tiền phiếu {Format(expected)} phải lớn hơn 0 (tổng {AccountLine("SumPaid")} {Format(totalBeforeTax)}, thuế {Format(totalTaxAmount)}).", "error");
        }
        // The expected amount is returned even when it is not positive, after the error has been
        // added.
        return expected;
    }

    /// <summary>
    /// Cost center trên dòng: phải tồn tại, đúng chiều dimension và đang sử dụng.
    /// </summary>
    private static void CostCenterChecks(DocumentImportPayloadRow row, JsonElement line, int index, string[] fields,
        Dictionary<string, JsonElement> ruleRows)
    {
        // The position in fields sets the dimension: index 0 must match InWhichDimension "1",
        // index 1 must match "2", and so on.
        for (int dimension = 0; dimension < fields.Length; dimension++)
        {
            var field = fields[dimension];
            var value = Text(line, field);
            if (value.Length == 0) continue;
            if (!ruleRows.TryGetValue(value, out var costCenter))
            {
                Check(row, field, index, $"Dòng {index}: cost center '{value}' (chiều {dimension + 1}) không có trong công ty.", "error");
                continue;
            }
            var assigned = Text(costCenter, "InWhichDimension");
            if (assigned != (dimension + 1).ToString(CultureInfo.InvariantCulture))
            {
                Check(row, field, index, $"Dòng {index}: '{value}' thuộc chiều {assigned}, không phải chiều {dimension + 1}: chuyển sang đúng cột của chiều đó.", "error");
                // A cost center in the wrong dimension gets no further checks, so no inactive
                // warning is added for it.
                continue;
            }
            if (Text(costCenter, "Active") is "tNO" or "N")
            {
                Check(row, field, index, $"Dòng {index}: cost center '{value}' (chiều {dimension + 1}) đang ngưng sử dụng.", "warning");
            }
        }
    }

    /// <summary>
    /// Phân tiền mặt/chuyển khoản của tiền phiếu: chỉ một bên có tài khoản thì bên đó nhận hết tiền phiếu;
    /// cả hai bên có tài khoản thì nhập cả hai số tiền phải đúng tổng, hoặc nhập một số tiền để tính phần còn lại.
    /// Trả về phần tiền mặt, chuyển khoản; null nếu lỗi (đã thêm vào problems).
    /// </summary>
    internal static (double Cash, double Transfer)? SplitMeans(bool cashAccount, bool transferAccount, double? cashGiven, double? transferGiven,
        double total, int? decimals, Func<string, string> name, List<MeansProblem> problems)
    {
        // Amounts are rounded away from zero to the currency's decimals, or to 6 places when
        // decimals are unknown.
        double Exact(double value) => Math.Round(value, decimals ?? 6, MidpointRounding.AwayFromZero);
        // Two amounts count as equal within half a unit of the last decimal. Example: decimals 0
        // gives a tolerance of 0.5; unknown decimals gives 0.005.
        bool Same(double a, double b) => Math.Abs(a - b) < (decimals.HasValue ? 0.5 * Math.Pow(10, -decimals.Value) : 0.005);
        string Money(double value) => Format(Exact(value));

        // When both amounts are negative, only the cash amount is reported.
        if (cashGiven is < 0 || transferGiven is < 0)
        {
            problems.Add(new MeansProblem(cashGiven < 0 ? "CashSum" : "TransferSum", $"{name(cashGiven < 0 ? "CashSum" : "TransferSum")} không được âm ({Money(cashGiven < 0 ? cashGiven!.Value : transferGiven!.Value)}).", "error"));
            return null;
        }
        // With no means account there is nothing to split. No problem is added here, because the
        // structural checks already report that case.
        if (cashAccount == false && transferAccount == false) return null;

        if (cashAccount != transferAccount)
        {
            // cashSide is true when the cash account is the missing one, so the whole total then
            // goes to transfer.
            bool cashSide = !cashAccount;
            double? givenWhole = cashSide ? cashGiven : transferGiven;
            double? givenOther = cashSide ? transferGiven : cashGiven;
            string accountField = cashSide ? "CashAccount" : "TransferAccount";
            string sumField = cashSide ? "CashSum" : "TransferSum";
            string otherField = cashSide ? "TransferSum" : "CashSum";
            // An amount typed for the means that has no account is rejected rather than silently
            // dropped.
            if (givenWhole is > 0)
            {
                problems.Add(new MeansProblem(sumField, $"Có {name(sumField)} {Money(givenWhole.Value)} nhưng chưa có {name(accountField)}: điền tài khoản của hình thức đó, hoặc xóa số tiền.", "error"));
                return null;
            }
            // An amount given for the means that has an account must equal the total; when it is
            // blank, the total is used.
            if (givenOther is not null && !Same(givenOther.Value, total))
            {
                problems.Add(new MeansProblem(otherField, $"{name(otherField)} {Money(givenOther.Value)} khác tiền phiếu {Money(total)}: xóa ô đó để ứng dụng tự lấy tiền phiếu, hoặc sửa cho bằng.", "error"));
                return null;
            }
            return cashSide ? (0, Exact(total)) : (Exact(total), 0);
        }

        if (cashGiven is { } cash && transferGiven is { } transfer)
        {
            // With both amounts given, they must add up to the total within tolerance. They are
            // then returned as entered.
            if (Same(cash + transfer, total)) return (cash, transfer);
            problems.Add(new MeansProblem("CashSum", $"{name("CashSum")} {Money(cash)} + {name("TransferSum")} {Money(transfer)} = {Money(cash + transfer)}, khác tiền phiếu {Money(total)}: sửa cho cộng đúng, hoặc chỉ ghi số tiền của một hình thức để ứng dụng tính phần còn lại.", "error"));
            return null;
        }
        if (cashGiven is not null || transferGiven is not null)
        {
            var given = cashGiven ?? transferGiven!.Value;
            var remainingMeans = cashGiven is not null ? "chuyển khoản" : "tiền mặt";
            // One amount given, so the other means gets the rest. Example: total 1000 and cash 300
            // give transfer 700; transfer 1200 gives -200, which is an error.
            var remaining = Exact(total - given);
            if (remaining < 0 && !Same(remaining, 0))
            {
                problems.Add(new MeansProblem(cashGiven is not null ? "CashSum" : "TransferSum", $"{name(cashGiven is not null ? "CashSum" : "TransferSum")} {Money(given)} lớn hơn tiền phiếu {Money(total)}: phần {remainingMeans} không thể âm. Sửa số tiền.", "error"));
                return null;
            }
            // A tiny negative remainder within tolerance is clamped to 0.
            return (cashGiven is null ? Math.Max(remaining, 0) : given, cashGiven is null ? given : Math.Max(remaining, 0));
        }
        // Both accounts are filled but no amounts are given, so the split cannot be chosen.
        problems.Add(new MeansProblem("CashSum", $"Tiền mặt và chuyển khoản đều có tài khoản: ghi số tiền của một hình thức ở cột {name("CashSum")} hoặc {name("TransferSum")} (thêm cột vào template nếu file chưa có), phần còn lại ứng dụng tính cho hình thức kia. Tiền phiếu {Money(total)}.", "error"));
        return null;
    }

    /// <summary>
    /// Returns the numeric value of a payload field, or null when the field is missing or JSON
    /// null, or when Number returns null.
    /// </summary>
    private static double? Given(JsonElement payload, string field) =>
        payload.TryGetProperty(field, out var element) && element.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
            ? Number(element)
            : null;

    /// <summary>
    /// Builds the message for a means account whose share of the payment works out to zero.
    /// </summary>
    private static string ZeroPart(string accountField, string documentType)
    {
        var cash = accountField == "CashAccount";
        return $"Có {PaymentName(accountField, documentType)} nhưng phần {(cash ? "tiền mặt" : "chuyển khoản")} bằng 0: xóa ô tài khoản đó nếu không dùng, hoặc ghi {PaymentName(cash ? "CashSum" : "TransferSum", documentType)}.";
    }

    /// <summary>Các ô tài khoản của hình thức được dùng trong phiếu.</summary>
    private static List<string> MoneyFields(JsonElement payload, string documentType) =>
        !MarketingDocumentTypes.IsAccountPayment(documentType)
            ? new[] { ("CashAccount", "CashSum"), ("TransferAccount", "TransferSum") }.Where(x => Amount(payload, x.Item2) > 0).Select(x => x.Item1).ToList()
            : new[] { "CashAccount", "TransferAccount" }.Where(f => Text(payload, f).Length > 0).ToList();

    private static bool CashFlowRelevant(JsonElement account) =>
        Text(account, "CashFlowRelevant") is "tYES" or "Y";

    /// <summary>
    /// Keeps the means whose account is not in accountRows or is cash-flow relevant. If none
    /// remain, it falls back to every means, so the result is never empty while any means exists.
    /// </summary>
    private static List<string> FlowMeans(JsonElement payload, string documentType, Dictionary<string, JsonElement> accountRows)
    {
        var means = MoneyFields(payload, documentType);
        var relevant = means.Where(field => !accountRows.TryGetValue(Text(payload, field), out var row) || CashFlowRelevant(row)).ToList();
        return relevant.Count > 0 ? relevant : means;
    }

    /// <summary>
    /// Kiểm mã mục dòng tiền của phiếu: bắt buộc khi công ty yêu cầu và không có mục mặc định; mã phải là số,
    /// có trong danh mục, là mục chi tiết, và cảnh báo khi các tài khoản của phiếu không liên quan dòng tiền.
    /// </summary>
    private static void PaymentCashFlowCheck(DocumentImportPayloadRow row, JsonElement payload, string documentType,
        Dictionary<string, JsonElement> accountRows, Dictionary<string, JsonElement>? flowItems, bool mandatory, bool hasDefault)
    {
        var value = Text(payload, CashFlowField);
        var means = MoneyFields(payload, documentType);
        var chosen = new List<(string Field, JsonElement Account)>();
        foreach (var field in means)
        {
            // Account codes not found in accountRows are left out of chosen. This affects both
            // anyRelevant and the warning at the end.
            if (accountRows.TryGetValue(Text(payload, field), out var account)) chosen.Add((field,account));
        }
        bool anyRelevant = chosen.Any(k => CashFlowRelevant(k.Account));
        if (value.Length == 0)
        {
            // An empty item is an error only when the company makes it mandatory, some chosen
            // account is cash-flow relevant, and no default item exists.
            if (mandatory && anyRelevant && !hasDefault)
            {
                Check(row, CashFlowField, null, $"Công ty bắt buộc gán dòng tiền và chưa có mục mặc định cho {PaymentWord(documentType)}: chọn {PaymentName(CashFlowField, documentType)} cho phiếu này (thêm cột vào template nếu chưa có).", "error");
            }
            return;
        }
        var code = Number(payload.GetProperty(CashFlowField));
        if (code is null)
        {
            Check(row, CashFlowField, null, $"{PaymentName(CashFlowField, documentType)} phải là mã mục dòng tiền ('{value}'). Chọn trong danh sách.", "error");
            return;
        }
        // Without the cash-flow catalog, only the numeric format can be checked.
        if (flowItems is null) return;
        if (!flowItems.TryGetValue(value, out var item))
        {
            Check(row, CashFlowField, null, $"{PaymentName(CashFlowField, documentType)} '{value}' không có trong danh mục dòng tiền của công ty.", "error");
            return;
        }
        // Items with children are summary items and cannot be posted to.
        if (item.TryGetProperty("HasChildren", out var hasChildren) && hasChildren.ValueKind == JsonValueKind.True)
        {
            Check(row, CashFlowField, null, $"Mục dòng tiền '{value}' ({Text(item, "LineItemName")}) là mục tổng hợp: chọn mục chi tiết bên dưới nó.", "error");
            return;
        }
        // The warning needs every means in use to have a known account and none of them to be
        // cash-flow relevant. An unknown account means the warning is not added.
        if (chosen.Count > 0 && chosen.Count == means.Count && !anyRelevant)
        {
            Check(row, CashFlowField, null, string.Join(" và ", chosen.Select(k => $"{PaymentName(k.Field, documentType)} '{Text(payload, k.Field)}' ({Text(k.Account, "Name")})")) + " không liên quan dòng tiền: SAP có thể từ chối mục dòng tiền ở phiếu này; xóa ô " + PaymentName(CashFlowField, documentType) + " nếu không cần.", "warning");
        }
    }
}
