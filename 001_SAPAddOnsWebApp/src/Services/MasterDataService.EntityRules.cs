/*
 * Applies entity-specific checks and payload adjustments while planning master-data writes from an
 * uploaded file. ItemRules and CostCenterRules compare each row's mapped values with the record as
 * saved in SAP, report problems through the fail callback or item.Issues, and add notes or fill
 * missing payload fields. CheckDistributionRulesAsync runs afterwards over the whole plan: it
 * reads distribution rule lines once and flags new or deactivated cost centers that clash with
 * them. SetDefault turns a row flagged as a default address, contact or bank account into header
 * fields on the main payload and records what is needed to restore the previous default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class MasterDataService
{
    /// <summary>
    /// Each check reads a property's effective value: the file cell if it mapped without a problem,
    /// otherwise the saved SAP value on edits, otherwise a fallback. Checks that compare against
    /// saved values only fire when the value actually changes, so an edit that repeats the stored
    /// value passes.
    /// </summary>
    private static void ItemRules(PlanItem item, Plan plan, List<FileColumn> mainColumns, Dictionary<string, Mapped> values, bool adding, JsonElement current, JsonObject payload, List<MasterPriceList> changedPrices, Action<FileColumn, string> fail, string mainSheet)
    {
        MasterDefinition definition = plan.Def;

        string manageBy = Effective("ManageItemBy", "N");
        // Batch or serial management needs an inventory item; the error is raised only if one of
        // the two columns is in the file, so rows that merely inherit a bad saved combination are
        // not blocked.
        if (manageBy is "B" or "S" && Effective("InventoryItem", "tYES") == "tNO")
        {
            if (values.ContainsKey("ManageItemBy") || values.ContainsKey("InventoryItem"))
            {
                fail(Column("ManageItemBy") ?? Column("InventoryItem"), "\"" + (manageBy == "B" ? "Batches" : "Serial Numbers") + "\" cần Inventory Item = Yes. Sửa Inventory Item thành Yes, hoặc chọn None nếu mặt hàng không theo dõi tồn kho.");
            }
        }

        string group = Effective("UoMGroupEntry", "-1") ?? "-1";
        // UoM group entry "-1" means Manual; without a column it defaults to "-1" when adding, so
        // new items are treated as Manual.
        bool manual = group == "-1";

        foreach (string property in new[] { "InventoryUOM", "SalesUnit", "PurchaseUnit", "SalesItemsPerUnit", "PurchaseItemsPerUnit" })
        {
            // With a real UoM group, unit names and per-unit factors come from the group, so any
            // non-empty value that differs from the saved one is rejected.
            if (values.TryGetValue(property, out Mapped mapped) && mapped.Problem == null && !string.IsNullOrEmpty(mapped.Value) && !manual && Differs(property, mapped.Value))
            {
                fail(Column(property), "mặt hàng dùng nhóm đơn vị tính (UoM Group khác Manual): đơn vị và quy đổi lấy theo nhóm. Chọn đơn vị ở cột Inventory UoM / Default Sales UoM / Default Purchasing UoM, để trống cột này.");
            }
        }

        foreach (string property in new[] { "SalesItemsPerUnit", "PurchaseItemsPerUnit" })
        {
            // Only checked under Manual, and only if the text parses as a number; for example "0"
            // or "-2" fail, while unparseable text is left to other validation.
            if (manual && values.TryGetValue(property, out Mapped mapped) && mapped.Problem == null && double.TryParse(mapped.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double perUnit) && perUnit <= 0d)
            {
                fail(Column(property), "phải lớn hơn 0 (số đơn vị tồn kho trong một đơn vị mua / bán).");
            }
        }

        foreach (string property in new[] { "InventoryUoMEntry", "DefaultSalesUoMEntry", "DefaultPurchasingUoMEntry", "PricingUnit" })
        {
            if (!values.TryGetValue(property, out Mapped mapped) || mapped.Problem != null)
            {
                continue;
            }
            string unit = mapped.Value;
            // Empty, "-1" and unchanged entries are skipped, so clearing the field or repeating
            // the saved entry never raises an error.
            if (string.IsNullOrEmpty(unit) || unit == "-1" || !Differs(property, unit))
            {
                continue;
            }
            if (manual)
            {
                fail(Column(property), "UoM Group là Manual: gõ tên đơn vị ở cột tên đơn vị (… UoM Name), để trống cột này.");
                continue;
            }
            // If the group's unit set is unknown (GroupUnits null or no entry for the group),
            // membership cannot be checked and the unit is accepted.
            HashSet<string> units = plan.GroupUnits?.GetValueOrDefault(group);
            if (units != null && !units.Contains(unit))
            {
                ListValue groupValue = plan.Lists.GetValueOrDefault("UoMGroups")?.FirstOrDefault(v => v.Id == group);
                fail(Column(property), "đơn vị này không thuộc nhóm đơn vị tính " + (groupValue != null ? ListText(groupValue) : group) + " của mặt hàng. Chọn đơn vị trong nhóm.");
            }
        }

        // For each changed base price list, every derived list built on it that the file does not
        // change itself gets an informational note, because SAP recalculates it from the base.
        foreach (MasterPriceList list in changedPrices.Where(l => !l.Derived))
        {
            foreach (MasterPriceList derived in plan.PriceLists.Where(l => l.Derived && l.Base == list.Number && !changedPrices.Any(c => c.Number == l.Number)))
            {
                item.Changes.Add(new MasterChange
                {
                    Sheet = mainSheet,
                    Column = "Kéo theo",
                    Action = "note",
                    After = $"SAP tự tính lại {ItemDefinition.PriceListTitle(derived, plan.PriceLists)} (= {ItemDefinition.PriceListTitle(list, plan.PriceLists)} × {derived.Factor.ToString("0.####", Vietnamese)}) nếu mặt hàng chưa đặt giá tay ở bảng đó."
                });
            }
        }

        if (payload["ItemPrices"] is JsonArray prices)
        {
            // Only price rows that carry a price but no currency are considered here.
            foreach (JsonObject price in prices.OfType<JsonObject>().Where(r => r["Price"] != null && r["Currency"] == null))
            {
                // A missing PriceList number becomes 0.
                int number = (int)(price["PriceList"]?.GetValue<long>() ?? 0L);
                // A temporary price list object is built only to get the currency field name for
                // that list number; on edits the saved currency is read, on adds it is always
                // null.
                string savedCurrency = adding ? null : SapValue(definition, current, definition.Main, ItemDefinition.PriceCurrencyField(new MasterPriceList(number, "", "", false, number, 1d, true, null), Array.Empty<MasterPriceList>()), current);
                // A currency already stored in SAP is left alone; otherwise the price list's own
                // currency, when known, is written into the payload.
                if (savedCurrency != null)
                {
                    continue;
                }
                MasterPriceList list = plan.PriceLists.FirstOrDefault(l => l.Number == number);
                if (list != null && !string.IsNullOrEmpty(list.Currency))
                {
                    price["Currency"] = list.Currency;
                }
            }
        }

        // Returns null when the property has no column in the file; fail receives that null.
        FileColumn Column(string property) => mainColumns.FirstOrDefault(c => c.Path == property);

        string Saved(string property) => SapValue(definition, current, definition.Main, definition.MainField(property), current);

        string Effective(string property, string fallback)
        {
            if (values.TryGetValue(property, out Mapped mapped) && mapped.Problem == null)
            {
                return mapped.Value;
            }
            // On an add there is no saved record, so the fallback is used directly.
            return adding ? fallback : Saved(property) ?? fallback;
        }

        // Every value counts as different when adding; on edits the comparison ignores case.
        bool Differs(string property, string value) =>
            adding || !string.Equals(Saved(property), value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets the item's dimension scope, blocks dimension changes and date edits on inactive
    /// centers, warns on missing start dates, and marks deactivation for the distribution rule
    /// check.
    /// </summary>
    private static void CostCenterRules(PlanItem item, Plan plan, List<FileColumn> mainColumns, Dictionary<string, Mapped> values, bool adding, JsonElement current, JsonObject payload, Action<FileColumn, string> fail, string mainSheet)
    {
        MasterDefinition definition = plan.Def;

        // On edits the saved dimension wins, because SAP does not allow moving a center to another
        // dimension; the file value is used only when nothing is saved.
        string dimension = adding ? Wanted("InWhichDimension") : Saved("InWhichDimension") ?? Wanted("InWhichDimension");
        // With a single dimension a missing value defaults to scope "1"; with several it stays
        // empty.
        item.Scope = dimension ?? (plan.Fields.MultipleDimensions ? "" : "1");
        item.ScopeText = plan.Fields.MultipleDimensions ? DimensionText(dimension) : "";

        if (adding && plan.Fields.MultipleDimensions && Wanted("InWhichDimension") == null)
        {
            // Skips the error when the cell already has a mapping problem, so the row is not
            // reported twice.
            if (!values.TryGetValue("InWhichDimension", out Mapped mapped) || mapped.Problem == null)
            {
                fail(Column("InWhichDimension"), Column("InWhichDimension") == null
                    ? "file thiếu cột Dimension: công ty dùng nhiều chiều, cost center mới phải có chiều. Thêm cột Dimension bằng \"Chọn cột…\" ở bước 2 rồi tải lại file mẫu."
                    : "để trống. Cost center mới phải chọn chiều (Dimension) trong danh sách.");
            }
        }

        // A dimension in the edit payload is a change request, which is always refused; this reads
        // values directly, relying on the cell being present whenever the payload carries the
        // field.
        if (!adding && payload.ContainsKey("InWhichDimension"))
        {
            string wanted = DimensionText(values["InWhichDimension"].Value);
            fail(Column("InWhichDimension"), $"cost center {item.Code} đang thuộc chiều {DimensionText(Saved("InWhichDimension"))}, SAP không cho chuyển sang chiều {wanted}. Để nguyên ô này; cần cost center ở chiều {wanted} thì thêm mã mới.");
        }

        // Date changes are refused only when the center is inactive in SAP and stays inactive;
        // setting Active = Yes in the same row lets them through.
        if (!adding && Saved("Active") == "tNO" && Wanted("Active") == "tNO")
        {
            foreach (string property in new[] { "EffectiveFrom", "EffectiveTo" }.Where(payload.ContainsKey))
            {
                fail(Column(property), "cost center đang ngừng dùng (Active = No): SAP không cho đổi ngày hiệu lực. Đặt Active = Yes cùng lúc, hoặc sửa trong SAP.");
            }
        }

        if (adding && Wanted("EffectiveFrom") == null)
        {
            item.Issues.Add(At("warning", mainSheet, item.Row, Column("EffectiveFrom"), "Effective From để trống: SAP tự đặt ngày bắt đầu hiệu lực, chứng từ và bút toán ngày trước đó sẽ không chọn được cost center này. Nên điền ngày, ví dụ ngày số dư đầu kỳ.", null, true));
        }

        // True only for an edit that switches an active center to inactive;
        // CheckDistributionRulesAsync uses it to look for rules still pointing at the center.
        item.Deactivated = !adding && Saved("Active") != "tNO" && Wanted("Active") == "tNO";

        FileColumn Column(string property) => mainColumns.FirstOrDefault(c => c.Path == property);

        string Saved(string property) => SapValue(definition, current, definition.Main, definition.MainField(property), current);

        string Wanted(string property)
        {
            // Empty cells are treated like missing ones, falling back to the saved value on edits
            // and to null on adds.
            if (values.TryGetValue(property, out Mapped mapped) && mapped.Problem == null && !string.IsNullOrEmpty(mapped.Value))
            {
                return mapped.Value;
            }
            return adding ? null : Saved(property);
        }

        string DimensionText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            ListValue found = plan.Lists.GetValueOrDefault("Dimensions")?.FirstOrDefault(v => v.Id == value);
            // Shows the list's display text when the dimension id is found, otherwise the raw id.
            return found != null ? ListText(found) : value;
        }
    }

    /// <summary>
    /// Runs after row planning, only for error-free items that are new or being deactivated, and
    /// reads the distribution rule lines once for all of them.
    /// </summary>
    private static async Task CheckDistributionRulesAsync(Plan plan, ISapReads reads, string mainSheet, List<string> notes, CancellationToken cancellationToken)
    {
        List<PlanItem> items = plan.Items.Where(i => !i.Error && (i.Kind == "add" || i.Deactivated)).ToList();
        if (items.Count == 0)
        {
            return;
        }

        List<Dictionary<string, object>> rows;
        try
        {
            rows = (await reads.ReadAsync("MdDistributionRuleLines", new SapReadArgs(), cancellationToken)).Rows;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            notes.Add("Không đọc được quy tắc phân bổ của công ty nên chưa kiểm mã cost center mới có trùng mã quy tắc phân bổ không; SAP kiểm tra khi ghi. " + SapReadQueries.Reason(ex));
            return;
        }

        // Only shared rules (Direct "tNO" or "N") matter; codes are grouped case-insensitively and
        // the first row's name is kept per code.
        List<Dictionary<string, object>> shared = rows.Where(r => Cell(r, "Direct") is "tNO" or "N").ToList();
        Dictionary<string, string> ruleNames = shared
            .GroupBy(r => Cell(r, "Code"), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => Cell(g.First(), "Name"), StringComparer.OrdinalIgnoreCase);
        FileColumn keyColumn = plan.Layout[0].Columns.FirstOrDefault(c => c.Path == plan.Def.KeyProperty);
        FileColumn activeColumn = plan.Layout[0].Columns.FirstOrDefault(c => c.Path == "Active");
        DateTime today = DateTime.Today;

        foreach (PlanItem item in items)
        {
            // A new center's code may not equal an existing shared rule code, since SAP creates a
            // rule with the center's own code.
            if (item.Kind == "add" && item.Code.Length > 0 && ruleNames.TryGetValue(item.Code, out string ruleName))
            {
                item.Issues.Add(At("error", mainSheet, item.Row, keyColumn, $"mã {item.Code} đã dùng cho quy tắc phân bổ {item.Code} – {ruleName} (chia nhiều cost center). SAP tạo quy tắc phân bổ cùng mã cho mỗi cost center nên mã không được trùng: chọn mã khác.", null, true));
            }
            if (!item.Deactivated)
            {
                continue;
            }
            // Active lines of shared rules that include this center and have no end date or end
            // today or later; for example a rule ending yesterday is ignored.
            List<string> rules = shared
                .Where(r => Cell(r, "Center").Equals(item.Code, StringComparison.OrdinalIgnoreCase)
                    && Cell(r, "Active") is not ("tNO" or "N")
                    && (CellDate(r, "ValidTo") is not DateTime validTo || validTo.Date >= today))
                .Select(r => Cell(r, "Code") + " – " + Cell(r, "Name"))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (rules.Count > 0)
            {
                // At most three rules are listed, with an ellipsis when there are more; this is a
                // warning only, so deactivation still goes ahead.
                item.Issues.Add(At("warning", mainSheet, item.Row, activeColumn, "cost center đang nằm trong quy tắc phân bổ " + string.Join(", ", rules.Take(3)) + (rules.Count > 3 ? "…" : "") + " (chia nhiều cost center, còn hiệu lực). Vẫn ngừng dùng được; sửa quy tắc đó trong SAP để không còn phân bổ vào cost center đã ngừng.", null, true));
            }
        }

        // Items whose Error flag is set after the checks above are switched to kind "error".
        foreach (PlanItem item in items.Where(i => i.Error))
        {
            item.Kind = "error";
        }

        static string Cell(Dictionary<string, object> row, string key) =>
            row.TryGetValue(key, out object value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : "";

        static DateTime? CellDate(Dictionary<string, object> row, string key)
        {
            if (!row.TryGetValue(key, out object value) || value == null)
            {
                return null;
            }
            if (value is DateTime date)
            {
                return date;
            }
            // Accepts a DateTime as is or parses text with the invariant culture; unparseable
            // values count as no date, which makes the rule count as still valid.
            return DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed) ? parsed : null;
        }
    }

    /// <summary>
    /// A missing property and a null value both read as "".
    /// </summary>
    private static string Value(Dictionary<string, Mapped> row, string property)
    {
        if (!row.TryGetValue(property, out Mapped mapped))
        {
            return "";
        }
        return mapped.Value ?? "";
    }

    private static string RowDetail(MasterDefinition definition, MasterSheet sheet, Dictionary<string, Mapped> row)
    {
        // Empty values are dropped; for example parts "A", "", "B" give " (A, B)", and no parts
        // give "".
        List<string> parts = definition.RowDetailProperties(sheet).Select(p => Value(row, p)).Where(v => v.Length > 0).ToList();
        return parts.Count != 0 ? " (" + string.Join(", ", parts) + ")" : "";
    }

    private static string DefaultLabel(MasterSheet sheet, Dictionary<string, Mapped> row)
    {
        // Any collection other than addresses and contacts gets the bank account label.
        return sheet.Collection switch
        {
            "BPAddresses" => Value(row, "AddressType") == "bo_ShipTo" ? "Ship To mặc định" : "Bill To mặc định",
            "ContactEmployees" => "Người liên hệ mặc định",
            _ => "Tài khoản ngân hàng mặc định",
        };
    }

    /// <summary>
    /// Only BPAddresses, ContactEmployees and BPBankAccounts produce fields; bank fields with empty
    /// values are left out, and any other collection returns without changes.
    /// </summary>
    private static void SetDefault(Plan plan, MasterSheet sheet, Dictionary<string, Mapped> row, JsonObject payload, PlanItem item, JsonElement current, bool adding, string mainSheet, string title, List<OldDefault> oldDefaults)
    {
        MasterDefinition definition = plan.Def;

        (string Field, string Value)[] fields = sheet.Collection switch
        {
            "BPAddresses" => new[] { (Value(row, "AddressType") == "bo_ShipTo" ? "ShipToDefault" : "BilltoDefault", Value(row, "AddressName")) },
            "ContactEmployees" => new[] { ("ContactPerson", Value(row, "Name")) },
            "BPBankAccounts" => new[]
            {
                ("DefaultBankCode", Value(row, "BankCode")),
                ("DefaultAccount", Value(row, "AccountNo")),
                ("DefaultBranch", Value(row, "Branch")),
                ("BankCountry", Value(row, "Country")),
            }.Where(t => t.Item2.Length > 0).ToArray(),
            _ => Array.Empty<(string, string)>(),
        };
        if (fields.Length == 0)
        {
            return;
        }

        // Bank accounts are identified by bank code plus account number; branch and country are
        // secondary. Other collections are identified by their single field.
        string[] identity = sheet == BusinessPartnerDefinition.BankAccounts ? new[] { "DefaultBankCode", "DefaultAccount" } : new[] { fields[0].Field };

        // On an edit whose identity equals the saved default, only differing secondary fields are
        // written; for example saved VCB/123 with a new branch writes just DefaultBranch.
        if (!adding && !fields.Where(f => identity.Contains(f.Field)).Any(f => !string.Equals(Saved(f.Field), f.Value, StringComparison.OrdinalIgnoreCase)))
        {
            foreach (var (field, value) in fields.Where(f => !identity.Contains(f.Field)))
            {
                if (!string.Equals(Saved(field), value, StringComparison.OrdinalIgnoreCase))
                {
                    payload[field] = value;
                }
            }
            return;
        }

        // A new default writes all fields; on adds nothing else is recorded since there is nothing
        // to restore.
        foreach (var (field, value) in fields)
        {
            payload[field] = value;
        }
        if (adding)
        {
            return;
        }

        string before = Saved(fields[0].Field);
        // For bank accounts the before text combines the saved bank code and account number.
        string beforeText = sheet == BusinessPartnerDefinition.BankAccounts && !string.IsNullOrEmpty(before) ? "tài khoản " + before + " · " + Saved("DefaultAccount") : before;
        item.Before[fields[0].Field] = before;
        item.After[fields[0].Field] = fields[0].Value;
        item.Changes.Add(new MasterChange { Sheet = mainSheet, Column = DefaultLabel(sheet, row), Action = "edit", Before = beforeText ?? "(trống)", After = title });

        // With no previous default there is nothing to restore, which is counted in UndoGaps.
        if (string.IsNullOrEmpty(before))
        {
            item.UndoGaps++;
            return;
        }

        // Builds a row that identifies the old default in its sub-collection; for bank accounts
        // this needs a saved account number, otherwise it counts as an undo gap.
        Dictionary<string, string> oldRow = sheet.Collection switch
        {
            "BPAddresses" => new Dictionary<string, string> { ["AddressType"] = Value(row, "AddressType"), ["AddressName"] = before },
            "ContactEmployees" => new Dictionary<string, string> { ["Name"] = before },
            "BPBankAccounts" when Saved("DefaultAccount") is { Length: > 0 } account => new Dictionary<string, string> { ["BankCode"] = before, ["AccountNo"] = account },
            _ => null,
        };
        if (oldRow == null)
        {
            item.UndoGaps++;
            return;
        }
        // Collected so the previous default can be identified later.
        oldDefaults.Add(new OldDefault(sheet, oldRow));

        string Saved(string field) => SapValue(definition, current, definition.Main, definition.MainField(field), current);
    }
}
