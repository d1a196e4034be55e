// Stand-in for one company database of the ERP behind the Service Layer: its entity sets held in memory
// (seeded from Data/seed.json through the same create path as any POST), the checks the service makes
// on what is written (properties and their types, references to other sets, keys), the numbering it
// does (DocEntry, DocNum, JdtNum, FieldID, line numbers), and what a document, payment or journal entry
// does to the others (open quantities of base documents, paid amounts, batches and serials, approval
// drafts); a new cost center gets the distribution rule of its own code. Actions: CompanyService_GetAdminInfo, SBOBobService_GetCurrencyRate, JournalVouchersService_Add.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ServiceLayerStandIn;

public sealed class Company
{
    /// <summary>Document sets: object code, object type number, approval document type, stock direction (+1 in, -1 out).</summary>
    static readonly Dictionary<string, (string Code, int Type, string? Approval, int Stock)> Docs = new(StringComparer.Ordinal)
    {
        ["Invoices"] = ("oInvoices", 13, "atdtArInvoice", -1), ["CreditNotes"] = ("oCreditNotes", 14, "atdtArCreditMemo", 1),
        ["DeliveryNotes"] = ("oDeliveryNotes", 15, "atdtDelivery", -1), ["Returns"] = ("oReturns", 16, "atdtReturns", 1),
        ["Orders"] = ("oOrders", 17, "atdtOrder", 0), ["PurchaseInvoices"] = ("oPurchaseInvoices", 18, "atdtApInvoice", 1),
        ["PurchaseCreditNotes"] = ("oPurchaseCreditNotes", 19, "atdtApCreditMemo", -1),
        ["PurchaseDeliveryNotes"] = ("oPurchaseDeliveryNotes", 20, "atdtGoodsReceiptPO", 1),
        ["PurchaseReturns"] = ("oPurchaseReturns", 21, "atdtGoodsReturns", -1), ["PurchaseOrders"] = ("oPurchaseOrders", 22, "atdtPurchaseOrder", 0),
        ["Quotations"] = ("oQuotations", 23, "atdtQuotation", 0), ["DownPayments"] = ("oDownPayments", 203, "atdtArDownPayment", 0),
        ["PurchaseDownPayments"] = ("oPurchaseDownPayments", 204, "atdtApDownPayment", 0),
        ["PurchaseQuotations"] = ("oPurchaseQuotations", 540000006, "atdtPurchaseQuotation", 0),
        ["InventoryGenEntries"] = ("oInventoryGenEntry", 59, "atdtGoodsReceipt", 1), ["InventoryGenExits"] = ("oInventoryGenExit", 60, "atdtGoodsIssue", -1),
    };

    /// <summary>Where a payment's InvoiceType points.</summary>
    static readonly Dictionary<string, string> InvoiceSets = new(StringComparer.Ordinal)
    {
        ["it_Invoice"] = "Invoices", ["it_CredItnote"] = "CreditNotes", ["it_DownPayment"] = "DownPayments",
        ["it_PurchaseInvoice"] = "PurchaseInvoices", ["it_PurchaseCreditNote"] = "PurchaseCreditNotes",
        ["it_PurchaseDownPayment"] = "PurchaseDownPayments", ["it_JournalEntry"] = "JournalEntries",
    };

    /// <summary>References checked on every write: a property of a type must name a row of one of the sets.</summary>
    static readonly (string Type, string Props, string Targets)[] Refs =
    [
        ("Document", "SalesPersonCode", "SalesPersons.SalesEmployeeCode"), ("Document", "DocumentsOwner", "EmployeesInfo.EmployeeID"),
        ("Document", "BPL_IDAssignedToInvoice", "BusinessPlaces.BPLID"), ("Document", "PaymentGroupCode", "PaymentTermsTypes.GroupNumber"),
        ("Document", "Project", "Projects.Code"), ("Document", "DocCurrency", "Currencies.Code"), ("Document", "TransportationCode", "ShippingTypes.Code"),
        ("DocumentLine", "WarehouseCode", "Warehouses.WarehouseCode"), ("DocumentLine", "AccountCode", "ChartOfAccounts.Code"),
        ("DocumentLine", "VatGroup", "VatGroups.Code"), ("DocumentLine", "ProjectCode", "Projects.Code"), ("DocumentLine", "Currency", "Currencies.Code"),
        ("DocumentLine", "CostingCode CostingCode2 CostingCode3 CostingCode4 CostingCode5", "ProfitCenters.CenterCode DistributionRules.FactorCode"),
        ("DocumentLine", "SalesPersonCode", "SalesPersons.SalesEmployeeCode"), ("DocumentLine", "UoMEntry", "UnitOfMeasurements.AbsEntry"),
        ("DocumentLinesBinAllocation", "BinAbsEntry", "BinLocations.AbsEntry"),
        ("Payment", "CashAccount TransferAccount CheckAccount ControlAccount", "ChartOfAccounts.Code"), ("Payment", "ProjectCode", "Projects.Code"),
        ("Payment", "BPLID", "BusinessPlaces.BPLID"), ("Payment", "DocCurrency", "Currencies.Code"),
        ("PaymentAccount", "AccountCode", "ChartOfAccounts.Code"), ("PaymentAccount", "VatGroup", "VatGroups.Code"), ("PaymentAccount", "ProjectCode", "Projects.Code"),
        ("PaymentAccount", "ProfitCenter ProfitCenter2 ProfitCenter3 ProfitCenter4 ProfitCenter5", "ProfitCenters.CenterCode DistributionRules.FactorCode"),
        ("CashFlowAssignment", "CashFlowLineItemID", "CashFlowLineItems.LineItemID"),
        ("JournalEntry", "ProjectCode", "Projects.Code"), ("JournalEntry", "BPLID", "BusinessPlaces.BPLID"),
        ("JournalEntryLine", "ProjectCode", "Projects.Code"), ("JournalEntryLine", "VatGroup", "VatGroups.Code"), ("JournalEntryLine", "BPLID", "BusinessPlaces.BPLID"),
        ("JournalEntryLine", "FCCurrency", "Currencies.Code"),
        ("JournalEntryLine", "CostingCode CostingCode2 CostingCode3 CostingCode4 CostingCode5", "ProfitCenters.CenterCode DistributionRules.FactorCode"),
        ("Item", "ItemsGroupCode", "ItemGroups.Number"), ("Item", "UoMGroupEntry", "UnitOfMeasurementGroups.AbsEntry"),
        ("Item", "DefaultWarehouse", "Warehouses.WarehouseCode"), ("Item", "Mainsupplier", "BusinessPartners.CardCode"),
        ("Item", "SalesVATGroup PurchaseVATGroup", "VatGroups.Code"), ("Item", "Manufacturer", "Manufacturers.Code"), ("Item", "ShipType", "ShippingTypes.Code"),
        ("Item", "InventoryUoMEntry DefaultSalesUoMEntry DefaultPurchasingUoMEntry", "UnitOfMeasurements.AbsEntry"),
        ("ItemPrice", "PriceList", "PriceLists.PriceListNo"), ("ItemPrice", "Currency", "Currencies.Code"), ("ItemWarehouseInfo", "WarehouseCode", "Warehouses.WarehouseCode"),
        ("BusinessPartner", "GroupCode", "BusinessPartnerGroups.Code"), ("BusinessPartner", "Currency", "Currencies.Code"),
        ("BusinessPartner", "PriceListNum", "PriceLists.PriceListNo"), ("BusinessPartner", "PayTermsGrpCode", "PaymentTermsTypes.GroupNumber"),
        ("BusinessPartner", "SalesPersonCode", "SalesPersons.SalesEmployeeCode"), ("BusinessPartner", "Territory", "Territories.TerritoryID"),
        ("BusinessPartner", "Industry", "Industries.IndustryCode"), ("BusinessPartner", "ProjectCode", "Projects.Code"),
        ("BusinessPartner", "DebitorAccount DownPaymentClearAct DownPaymentInterimAccount", "ChartOfAccounts.Code"), ("BusinessPartner", "VatGroup", "VatGroups.Code"),
        ("BusinessPartner", "ShippingType", "ShippingTypes.Code"), ("BusinessPartner", "FatherCard", "BusinessPartners.CardCode"),
        ("BPAddress", "Country", "Countries.Code"), ("BPBankAccount", "Country", "Countries.Code"), ("BPBranchAssignmentItem", "BPLID", "BusinessPlaces.BPLID"),
        ("ProfitCenter", "InWhichDimension", "Dimensions.DimensionCode"), ("ProfitCenter", "CostCenterType", "CostCenterTypes.CostCenterTypeCode"),
        ("ProfitCenter", "CenterOwner", "EmployeesInfo.EmployeeID"), ("Warehouse", "BusinessPlaceID", "BusinessPlaces.BPLID"),
        ("BinLocation", "Warehouse", "Warehouses.WarehouseCode"), ("DistributionRuleLine", "CenterCode", "ProfitCenters.CenterCode"),
        ("UserFieldMD", "LinkedUDO", "UserObjectsMD.Code"),
    ];

    /// <summary>Properties that tell the elements of a collection apart when a PATCH merges it.</summary>
    static readonly string[] LineKeys = ["LineNum", "Line_ID", "LineId", "RowNum", "InternalCode", "InternalKey", "PriceList", "WarehouseCode", "BPLID", "SonNumber", "AddressName"];

    /// <summary>Sub types each field type takes, as the field dialog offers them.</summary>
    static readonly Dictionary<string, string[]> SubTypes = new(StringComparer.Ordinal)
    {
        ["db_Alpha"] = ["st_None", "st_Address", "st_Phone", "st_Link", "st_Image"], ["db_Memo"] = ["st_None", "st_Link", "st_Image"],
        ["db_Numeric"] = ["st_None"], ["db_Date"] = ["st_None", "st_Time"],
        ["db_Float"] = ["st_Rate", "st_Sum", "st_Price", "st_Quantity", "st_Percentage", "st_Measurement"],
    };

    readonly Schema _schema;
    readonly Dictionary<string, List<JsonObject>> _stores = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<(string Currency, string Day), decimal> _rates = new();
    readonly List<JsonObject> _vouchers = [];
    readonly Dictionary<string, int> _high = new(StringComparer.OrdinalIgnoreCase);
    View? _view;

    public string Name { get; }
    public JsonObject Admin { get; }
    public Dictionary<string, string> Logins { get; } = new(StringComparer.Ordinal);
    /// <summary>All reads and writes of the company go one at a time.</summary>
    public object Gate { get; } = new();
    public View View => _view ??= _schema.For(this);
    string Local => J.Str(Admin["LocalCurrency"]) ?? "";
    int Accuracy => (int)(J.Num(Admin["TotalsAccuracy"]) ?? 2);

    public Company(string name, JsonObject seed, Schema schema)
    {
        Name = name;
        _schema = schema;
        Admin = seed["adminInfo"]?.DeepClone().AsObject() ?? [];
        foreach (var (user, password) in seed["logins"]?.AsObject() ?? []) Logins[user] = J.Str(password) ?? "";
        foreach (var rate in (seed["rates"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var from = DateTime.Parse(J.Str(rate["From"] ?? rate["Date"])!, CultureInfo.InvariantCulture);
            var to = rate["To"] is { } end ? DateTime.Parse(J.Str(end)!, CultureInfo.InvariantCulture) : from;
            for (var day = from; day <= to; day = day.AddDays(1))
                _rates[(J.Str(rate["Currency"])!.ToUpperInvariant(), day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))] = J.Num(rate["Rate"])!.Value;
        }
        var seeder = Logins.Keys.FirstOrDefault() ?? "";
        foreach (var (set, rows) in seed["data"]?.AsObject() ?? [])
            foreach (var row in (rows as JsonArray ?? []).OfType<JsonObject>())
            {
                try { Create(set, row, seeder, seeding: true); }
                catch (SlException e) { throw new InvalidOperationException($"Seed of {name}, {set}: {e.Message} ({row.ToJsonString()})"); }
            }
    }

    public List<JsonObject> Store(string name)
    {
        if (!_stores.TryGetValue(name, out var rows)) _stores[name] = rows = [];
        return rows;
    }

    public SetDef Set(string name) => View.Sets.TryGetValue(name, out var set) ? set : throw Fail.NoResource(name);

    JsonObject? Row(string set, string key, string? value) =>
        value is null ? null : Store(set).FirstOrDefault(r => J.Str(r[key]) == value);

    // ---- reading ------------------------------------------------------------------------------

    /// <summary>A row as the service answers it: every property of its type, null where not set.</summary>
    public static JsonObject Shape(TypeDef type, JsonObject row, IReadOnlyList<string>? select = null)
    {
        var result = new JsonObject();
        foreach (var name in select ?? type.Props.Select(p => p.Name).ToList())
        {
            var prop = type.Find(name);
            result[name] = row[name]?.DeepClone() ?? (prop is { IsCollection: true } ? new JsonArray() : null);
        }
        return result;
    }

    /// <summary>The row that a key segment names: 'A1', 12, or TableName='OITM',FieldID=3.</summary>
    public JsonObject Find(SetDef set, string keyText)
    {
        var key = ParseKey(set.Type, keyText);
        return Store(set.Store).FirstOrDefault(r => key.All(k => J.Str(r[k.Key]) == k.Value))
            ?? throw Fail.NotFound($"No matching record for {set.Name}({keyText}).");
    }

    static Dictionary<string, string> ParseKey(TypeDef type, string text)
    {
        var parts = new List<string>();
        var quoted = false;
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\'') quoted = !quoted;
            else if (text[i] == ',' && !quoted) { parts.Add(text[start..i]); start = i + 1; }
        }
        parts.Add(text[start..]);
        string Literal(string s)
        {
            s = s.Trim();
            return s.Length >= 2 && s[0] == '\'' && s[^1] == '\'' ? s[1..^1].Replace("''", "'") : s;
        }
        var key = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in parts)
        {
            var eq = part.TrimStart().StartsWith('\'') ? -1 : part.IndexOf('=');
            if (eq < 0)
            {
                if (parts.Count != 1 || type.Keys.Count != 1) throw Fail.Bad($"The key of {type.Name} has {type.Keys.Count} parts: name each one.");
                key[type.Keys[0]] = Literal(part);
            }
            else
            {
                var name = part[..eq].Trim();
                if (!type.Keys.Contains(name)) throw Fail.Bad($"'{name}' is not a key property of {type.Name}.");
                key[name] = Literal(part[(eq + 1)..]);
            }
        }
        if (key.Count != type.Keys.Count) throw Fail.Bad($"The key of {type.Name} is {string.Join(", ", type.Keys)}.");
        return key;
    }

    // ---- writing ------------------------------------------------------------------------------

    public JsonObject Create(string setName, JsonObject body, string user, bool seeding = false)
    {
        var set = Set(setName);
        var obj = body.DeepClone().AsObject();
        Check(set.Type, obj, create: true);
        JsonObject created;
        switch (set.Type.Name)
        {
            case "Document": created = Document(set, obj, user, seeding); break;
            case "Payment": created = Payment(set, obj); break;
            case "JournalEntry":
                // Adding a journal entry here changes no balance of the accounts or business
                // partners on its lines. In the Service Layer, a posted entry updates those
                // balances.
                created = Insert(set, Journal(obj));
                created["Number"] = created["JdtNum"]!.DeepClone();
                break;
            default:
                if (set.Udo != null) created = UdoRow(set, obj);
                else if (set.Table != null) created = UdtRow(set, obj);
                else created = Insert(set, Master(set.Type.Name, obj, null));
                break;
        }
        // A new cost center comes with the direct distribution rule of its own code (100 % to it), as the service makes one.
        if (set.Type.Name == "ProfitCenter" && Row("DistributionRules", "FactorCode", J.Str(created["CenterCode"])) is null)
            Create("DistributionRules", new JsonObject
            {
                ["FactorCode"] = J.Str(created["CenterCode"]), ["FactorDescription"] = J.Str(created["CenterName"]),
                ["InWhichDimension"] = created["InWhichDimension"]?.DeepClone(), ["TotalFactor"] = 100, ["Direct"] = "tYES", ["Active"] = "tYES",
                ["DistributionRuleLines"] = new JsonArray(new JsonObject
                {
                    ["CenterCode"] = J.Str(created["CenterCode"]), ["TotalInCenter"] = 100, ["EffectiveFrom"] = created["EffectiveFrom"]?.DeepClone(),
                }),
            }, user, seeding);
        if (set.Type.Name is "UserFieldMD" or "UserTablesMD" or "UserObjectsMD") _view = null;
        return created;
    }

    public void Patch(string setName, string keyText, JsonObject body)
    {
        var set = Set(setName);
        var row = Find(set, keyText);
        var patch = body.DeepClone().AsObject();
        Check(set.Type, patch, create: false);
        foreach (var key in set.Type.Keys.Where(patch.ContainsKey))
            if (J.Str(patch[key]) != J.Str(row[key])) throw Fail.Invalid($"Key property '{key}' cannot be changed.");
        if (set.Type.Name == "UserFieldMD")
        {
            foreach (var fixedProp in new[] { "Name", "Type" })
                if (patch.ContainsKey(fixedProp) && J.Str(patch[fixedProp]) != J.Str(row[fixedProp]))
                    throw Fail.Invalid($"'{fixedProp}' of a user-defined field cannot be changed.");
            if (J.Num(patch["EditSize"] ?? patch["Size"]) < J.Num(row["EditSize"]))
                throw Fail.Invalid($"The size of U_{J.Str(row["Name"])} cannot be made smaller ({J.Num(row["EditSize"])}).");
        }
        var merged = row.DeepClone().AsObject();
        Merge(merged, patch);
        if (set.Type.Name is "Document" or "Payment" or "JournalEntry") merged["UpdateDate"] = J.Today;
        else merged = Master(set.Type.Name, merged, row);
        var rows = Store(set.Store);
        rows[rows.IndexOf(row)] = merged;
        if (set.Type.Name is "UserFieldMD" or "UserTablesMD" or "UserObjectsMD") _view = null;
    }

    public void Delete(string setName, string keyText)
    {
        var set = Set(setName);
        var row = Find(set, keyText);
        if (set.Type.Name is "Document" or "Payment" or "JournalEntry" && set.Name is not ("Drafts" or "PaymentDrafts"))
            throw Fail.Invalid($"{set.Name}({keyText}) cannot be deleted; cancel or reverse it instead.");
        if (set.Type.Name == "Item" && Lines().Any(l => J.Str(l["ItemCode"]) == J.Str(row["ItemCode"])))
            throw Fail.Invalid($"Item '{J.Str(row["ItemCode"])}' is used in documents and cannot be deleted.");
        if (set.Type.Name == "BusinessPartner" && DocumentRows().Any(d => J.Str(d["CardCode"]) == J.Str(row["CardCode"])))
            throw Fail.Invalid($"Business partner '{J.Str(row["CardCode"])}' is used in documents and cannot be deleted.");
        if (set.Type.Name == "UserTablesMD")
        {
            var table = J.Str(row["TableName"])!;
            if (Store("UserObjectsMD").FirstOrDefault(u => Uses(u, table)) is { } udo)
                throw Fail.Invalid($"Table '{table}' belongs to the user-defined object '{J.Str(udo["Code"])}'; remove the object first.");
            Store("UserFieldsMD").RemoveAll(f => string.Equals(J.Str(f["TableName"]), "@" + table, StringComparison.OrdinalIgnoreCase));
            _stores.Remove("@" + table);
        }
        Store(set.Store).Remove(row);
        if (set.Type.Name is "UserFieldMD" or "UserTablesMD" or "UserObjectsMD") _view = null;
    }

    static bool Uses(JsonObject udo, string table) =>
        string.Equals(J.Str(udo["TableName"])?.TrimStart('@'), table, StringComparison.OrdinalIgnoreCase)
        || (udo["UserObjectMD_ChildTables"] as JsonArray ?? []).OfType<JsonObject>()
            .Any(c => string.Equals(J.Str(c["TableName"])?.TrimStart('@'), table, StringComparison.OrdinalIgnoreCase));

    IEnumerable<JsonObject> DocumentRows() => Docs.Keys.Append("Drafts").SelectMany(Store);
    IEnumerable<JsonObject> Lines() => DocumentRows().SelectMany(d => (d["DocumentLines"] as JsonArray ?? []).OfType<JsonObject>());

    /// <summary>Numbers the keys the service assigns, refuses a missing or repeated key, and adds the row.</summary>
    JsonObject Insert(SetDef set, JsonObject obj)
    {
        var rows = Store(set.Store);
        foreach (var key in set.Type.Keys)
        {
            var prop = set.Type.Find(key)!;
            if (prop.Type == "Edm.Int32" && (J.Empty(obj[key]) || !prop.Creatable))
            {
                var others = set.Type.Keys.Where(k => k != key).ToList();
                obj[key] = Number($"{set.Store}.{key}.{string.Join(",", others.Select(o => J.Str(obj[o])))}", rows.Where(r => others.All(o => J.Str(r[o]) == J.Str(obj[o]))), key, key == "FieldID" ? 0 : 1);
            }
            if (J.Empty(obj[key])) throw Fail.Invalid($"'{key}' is required.");
        }
        if (rows.Any(r => set.Type.Keys.All(k => J.Str(r[k]) == J.Str(obj[k]))))
            throw new SlException(400, -2035, $"This entry already exists: {set.Name}({KeyText(set.Type, obj)}).");
        rows.Add(obj);
        return obj;
    }

    /// <summary>The key of a row as a URL segment writes it: 'A1', 12, or TableName='OITM',FieldID=3.</summary>
    public static string KeyText(TypeDef type, JsonObject row)
    {
        string Literal(string k) => type.Find(k)!.Type == "Edm.String" ? $"'{J.Str(row[k])?.Replace("'", "''")}'" : J.Str(row[k]) ?? "";
        return type.Keys.Count == 1 ? Literal(type.Keys[0]) : string.Join(",", type.Keys.Select(k => k + "=" + Literal(k)));
    }

    /// <summary>The next number of a sequence: never one given before, even when its row was deleted.</summary>
    int Number(string scope, IEnumerable<JsonObject> rows, string prop, int start = 1)
    {
        var next = Math.Max(Next(rows, prop, start), _high.GetValueOrDefault(scope, start - 1) + 1);
        _high[scope] = next;
        return next;
    }

    static int Next(IEnumerable<JsonObject> rows, string prop, int start = 1) =>
        Math.Max(start, rows.Select(r => (int)(J.Num(r[prop]) ?? start - 1)).DefaultIfEmpty(start - 1).Max() + 1);

    /// <summary>Checks each property against the type (name, type, enumeration, field rules, references);
    /// on create drops what the service fills itself and applies field defaults.</summary>
    void Check(TypeDef type, JsonObject obj, bool create)
    {
        foreach (var (name, value) in obj.ToList())
        {
            if (name.StartsWith("odata.", StringComparison.Ordinal) || name.StartsWith("@odata", StringComparison.Ordinal)) { obj.Remove(name); continue; }
            var prop = type.Find(name) ?? throw Fail.Bad($"Property '{name}' of '{type.Name}' is invalid.");
            if (!prop.Creatable && (create || !LineKeys.Contains(name))) { obj.Remove(name); continue; }
            if (value is not null && Value(prop, value, type.Name, create) is var checkedValue && !ReferenceEquals(checkedValue, value)) obj[name] = checkedValue;
        }
        foreach (var prop in type.Props.Where(p => p.Udf != null && create))
        {
            var field = prop.Udf!;
            if (J.Empty(obj[prop.Name]) && J.Str(field["DefaultValue"]) is { Length: > 0 } fallback) obj[prop.Name] = Value(prop, JsonValue.Create(fallback), type.Name, create);
            if (J.Empty(obj[prop.Name]) && J.Str(field["Mandatory"]) == "tYES") throw Fail.Invalid($"Field '{prop.Name}' of {type.Name} is mandatory.");
        }
        foreach (var (owner, props, targets) in Refs)
        {
            if (owner != type.Name) continue;
            foreach (var prop in props.Split(' '))
            {
                if (J.Str(obj[prop]) is not { Length: > 0 } value || (prop.EndsWith("Currency") && value == "##")) continue;
                var sets = targets.Split(' ').Select(t => t.Split('.'));
                if (!sets.Any(t => Row(t[0], t[1], value) != null))
                    throw Fail.Invalid($"Invalid value '{value}' for '{prop}': not found in {string.Join(" or ", sets.Select(t => t[0]))}.");
            }
        }
    }

    JsonNode Value(PropDef prop, JsonNode value, string owner, bool create)
    {
        var where = $"'{prop.Name}' of '{owner}'";
        if (prop.IsCollection)
        {
            if (value is not JsonArray items || !View.Types.TryGetValue(prop.Element, out var element)) throw Fail.Bad($"Property {where} takes a collection.");
            foreach (var item in items)
                Check(element, item as JsonObject ?? throw Fail.Bad($"Each element of {where} is an object."), create);
            return value;
        }
        if (View.Types.TryGetValue(prop.Element, out var complex) && prop.Type.StartsWith("SAPB1.", StringComparison.Ordinal))
        {
            if (value is not JsonObject inner) throw Fail.Bad($"Property {where} takes an object.");
            Check(complex, inner, create);
            return value;
        }
        if (_schema.Enums.TryGetValue(prop.Element, out var members))
        {
            return J.Str(value) is { } text && members.Contains(text)
                ? value : throw Fail.Bad($"Enumeration value '{J.Str(value) ?? value.ToJsonString()}' for {where} is invalid; one of {string.Join(", ", members)}.");
        }
        switch (prop.Type)
        {
            case "Edm.Int32" or "Edm.Int16" or "Edm.Int64":
                return J.Num(value) is { } n && n == decimal.Truncate(n) ? JsonValue.Create((long)n) : throw Fail.Bad($"Value '{J.Str(value)}' for {where} is not a whole number.");
            case "Edm.Double" or "Edm.Decimal":
                return J.Num(value) is { } d ? JsonValue.Create(d) : throw Fail.Bad($"Value '{J.Str(value)}' for {where} is not a number.");
            case "Edm.DateTime" or "Edm.DateTimeOffset":
                return J.Date(J.Str(value)) is { } date ? JsonValue.Create(date) : throw Fail.Bad($"Value '{J.Str(value)}' for {where} is not a date.");
            default:
                var text = J.Str(value) ?? throw Fail.Bad($"Property {where} takes text.");
                if (prop.Udf is { } field)
                {
                    if (J.Str(field["Type"]) == "db_Alpha" && J.Num(field["EditSize"]) is { } size && text.Length > size)
                        throw Fail.Invalid($"Value of {where} is {text.Length} characters; the field takes {size}.");
                    var valid = (field["ValidValuesMD"] as JsonArray ?? []).Select(v => J.Str(v?["Value"])).ToList();
                    if (valid.Count > 0 && text.Length > 0 && !valid.Contains(text))
                        throw Fail.Invalid($"Value '{text}' is not a valid value of {where} ({string.Join(", ", valid)}).");
                }
                return JsonValue.Create(text);
        }
    }

    static void Merge(JsonObject target, JsonObject patch)
    {
        foreach (var (name, value) in patch.ToList())
        {
            if (value is JsonArray incoming && target[name] is JsonArray existing)
            {
                foreach (var element in incoming.OfType<JsonObject>())
                {
                    var id = LineKeys.FirstOrDefault(element.ContainsKey);
                    var match = id is null ? null : existing.OfType<JsonObject>().FirstOrDefault(e => J.Str(e[id]) == J.Str(element[id])
                        && (id != "AddressName" || !element.ContainsKey("AddressType") || J.Str(e["AddressType"]) == J.Str(element["AddressType"])));
                    if (match != null) Merge(match, element);
                    else existing.Add(element.DeepClone());
                }
            }
            else if (value is JsonObject inner && target[name] is JsonObject current) Merge(current, inner);
            else target[name] = value?.DeepClone();
        }
    }

    // ---- master data and definitions ------------------------------------------------------------

    /// <summary>Defaults (on create, when <paramref name="before"/> is null) and cross-checks of one master row.</summary>
    JsonObject Master(string type, JsonObject obj, JsonObject? before)
    {
        var create = before is null;
        void Default(string name, JsonNode value) { if (create && J.Empty(obj[name])) obj[name] = value; }
        switch (type)
        {
            case "Item":
                foreach (var flag in new[] { "InventoryItem", "SalesItem", "PurchaseItem", "Valid", "VatLiable" }) Default(flag, "tYES");
                foreach (var flag in new[] { "Frozen", "ManageBatchNumbers", "ManageSerialNumbers" }) Default(flag, "tNO");
                Default("ItemType", "itItems");
                Default("QuantityOnStock", 0);
                Default("CreateDate", J.Today);
                obj["UpdateDate"] = J.Today;
                if (J.Str(obj["ManageBatchNumbers"]) == "tYES" && J.Str(obj["ManageSerialNumbers"]) == "tYES")
                    throw Fail.Invalid("An item is managed by batches or by serial numbers, not both.");
                if (obj["ItemPrices"] is not JsonArray prices) obj["ItemPrices"] = prices = [];
                foreach (var list in Store("PriceLists").Where(l => !prices.Any(p => J.Str(p?["PriceList"]) == J.Str(l["PriceListNo"]))))
                    prices.Add(new JsonObject { ["PriceList"] = list["PriceListNo"]!.DeepClone(), ["Price"] = 0 });
                foreach (var price in prices.OfType<JsonObject>())
                {
                    var list = Row("PriceLists", "PriceListNo", J.Str(price["PriceList"]));
                    price["PriceListName"] = list?["PriceListName"]?.DeepClone();
                    if (J.Empty(price["Currency"])) price["Currency"] = list?["DefaultPrimeCurrency"]?.DeepClone();
                }
                if (obj["ItemWarehouseInfoCollection"] is not JsonArray stock) obj["ItemWarehouseInfoCollection"] = stock = [];
                foreach (var warehouse in Store("Warehouses").Where(w => !stock.Any(s => J.Str(s?["WarehouseCode"]) == J.Str(w["WarehouseCode"]))))
                    stock.Add(new JsonObject { ["WarehouseCode"] = warehouse["WarehouseCode"]!.DeepClone(), ["InStock"] = 0, ["Committed"] = 0, ["Ordered"] = 0 });
                break;
            case "BusinessPartner":
                Default("CardType", "cCustomer");
                Default("Valid", "tYES");
                Default("Frozen", "tNO");
                Default("Currency", Local);
                Default("CurrentAccountBalance", 0);
                Default("CreateDate", J.Today);
                obj["UpdateDate"] = J.Today;
                var vendor = J.Str(obj["CardType"]) == "cSupplier";
                if (J.Empty(obj["GroupCode"]) && Store("BusinessPartnerGroups").FirstOrDefault(g => (J.Str(g["Type"]) == "bbpgt_VendorGroup") == vendor) is { } group)
                    obj["GroupCode"] = group["Code"]!.DeepClone();
                if (Row("BusinessPartnerGroups", "Code", J.Str(obj["GroupCode"])) is { } chosen && (J.Str(chosen["Type"]) == "bbpgt_VendorGroup") != vendor)
                    throw Fail.Invalid($"Group {J.Str(obj["GroupCode"])} is a {(vendor ? "customer" : "vendor")} group and does not fit card type {J.Str(obj["CardType"])}.");
                var card = J.Str(obj["CardCode"]);
                var addresses = (obj["BPAddresses"] as JsonArray ?? []).OfType<JsonObject>().ToList();
                for (var i = 0; i < addresses.Count; i++)
                {
                    var a = addresses[i];
                    if (J.Empty(a["AddressName"])) throw Fail.Invalid($"Address {i + 1}: AddressName is required.");
                    if (J.Empty(a["AddressType"])) a["AddressType"] = "bo_BillTo";
                    if (addresses.Take(i).Any(b => J.Str(b["AddressName"]) == J.Str(a["AddressName"]) && J.Str(b["AddressType"]) == J.Str(a["AddressType"])))
                        throw Fail.Invalid($"Address '{J.Str(a["AddressName"])}' ({J.Str(a["AddressType"])}) is given twice.");
                    a["RowNum"] = i;
                    a["BPCode"] = card;
                }
                foreach (var (kind, field) in new[] { ("bo_BillTo", "BilltoDefault"), ("bo_ShipTo", "ShipToDefault") })
                {
                    var ofKind = addresses.Where(a => J.Str(a["AddressType"]) == kind).Select(a => J.Str(a["AddressName"])).ToList();
                    if (J.Empty(obj[field]) && ofKind.Count > 0) obj[field] = ofKind[0];
                    else if (!J.Empty(obj[field]) && !ofKind.Contains(J.Str(obj[field]))) throw Fail.Invalid($"{field} '{J.Str(obj[field])}' is not one of the partner's {kind} addresses.");
                }
                var contacts = (obj["ContactEmployees"] as JsonArray ?? []).OfType<JsonObject>().ToList();
                var allContacts = Store("BusinessPartners").Where(b => b != before).SelectMany(b => (b["ContactEmployees"] as JsonArray ?? []).OfType<JsonObject>()).ToList();
                foreach (var (c, i) in contacts.Select((c, i) => (c, i)))
                {
                    if (J.Empty(c["Name"])) throw Fail.Invalid($"Contact person {i + 1}: Name is required.");
                    if (contacts.Take(i).Any(o => J.Str(o["Name"]) == J.Str(c["Name"]))) throw Fail.Invalid($"Contact person '{J.Str(c["Name"])}' is given twice.");
                    if (J.Empty(c["InternalCode"])) c["InternalCode"] = Next(allContacts.Concat(contacts), "InternalCode");
                    c["CardCode"] = card;
                }
                if (!J.Empty(obj["ContactPerson"]) && !contacts.Any(c => J.Str(c["Name"]) == J.Str(obj["ContactPerson"])))
                    throw Fail.Invalid($"ContactPerson '{J.Str(obj["ContactPerson"])}' is not one of the partner's contact persons.");
                var banks = (obj["BPBankAccounts"] as JsonArray ?? []).OfType<JsonObject>().ToList();
                var allBanks = Store("BusinessPartners").Where(b => b != before).SelectMany(b => (b["BPBankAccounts"] as JsonArray ?? []).OfType<JsonObject>()).ToList();
                foreach (var b in banks)
                {
                    if (J.Empty(b["InternalKey"])) b["InternalKey"] = Next(allBanks.Concat(banks), "InternalKey");
                    b["BPCode"] = card;
                }
                foreach (var b in (obj["BPBranchAssignment"] as JsonArray ?? []).OfType<JsonObject>()) b["BPCode"] = card;
                break;
            case "ProfitCenter":
                Default("InWhichDimension", 1);
                Default("Active", "tYES");
                Default("EffectiveFrom", J.Today);
                if (Row("Dimensions", "DimensionCode", J.Str(obj["InWhichDimension"])) is { } dimension && J.Str(dimension["IsActive"]) != "tYES")
                    throw Fail.Invalid($"Dimension {J.Str(obj["InWhichDimension"])} is not active.");
                if (J.Str(obj["EffectiveTo"]) is { } to && string.CompareOrdinal(to, J.Str(obj["EffectiveFrom"])) < 0)
                    throw Fail.Invalid("EffectiveTo is before EffectiveFrom.");
                break;
            case "UserFieldMD": Field(obj, create); break;
            case "UserTablesMD":
                var tableName = J.Str(obj["TableName"]) ?? throw Fail.Invalid("'TableName' is required.");
                if (!Regex.IsMatch(tableName, "^[A-Za-z][A-Za-z0-9_]{0,18}$"))
                    throw Fail.Invalid($"Table name '{tableName}' takes 1 to 19 letters, digits or underscores, starting with a letter (no @).");
                if (create && Store("UserTablesMD").Any(t => string.Equals(J.Str(t["TableName"]), tableName, StringComparison.OrdinalIgnoreCase)))
                    throw new SlException(400, -2035, $"This entry already exists: UserTablesMD('{tableName}').");
                if (J.Str(obj["TableDescription"]) is not { Length: > 0 and <= 30 }) throw Fail.Invalid("'TableDescription' is required (at most 30 characters).");
                Default("TableType", "bott_NoObject");
                break;
            case "UserObjectsMD": if (create) ObjectDefinition(obj); break;
        }
        return obj;
    }

    void Field(JsonObject obj, bool create)
    {
        var table = J.Str(obj["TableName"]) ?? throw Fail.Invalid("'TableName' is required.");
        var name = J.Str(obj["Name"]) ?? throw Fail.Invalid("'Name' is required.");
        if (create)
        {
            if (!Regex.IsMatch(name, "^[A-Za-z][A-Za-z0-9_]{0,49}$") || name.StartsWith("U_", StringComparison.OrdinalIgnoreCase))
                throw Fail.Invalid($"Field name '{name}' takes up to 50 letters, digits or underscores, starting with a letter, without the U_ prefix.");
            if (table.StartsWith('@'))
            {
                if (!Store("UserTablesMD").Any(t => string.Equals(J.Str(t["TableName"]), table[1..], StringComparison.OrdinalIgnoreCase)))
                    throw Fail.Invalid($"User table '{table}' does not exist.");
            }
            else if (!Regex.IsMatch(table, "^[A-Z][A-Z0-9]{2,7}$")) throw Fail.Invalid($"'{table}' is not a table that takes user-defined fields.");
            if (Store("UserFieldsMD").Any(f => string.Equals(J.Str(f["TableName"]), table, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(J.Str(f["Name"]), name, StringComparison.OrdinalIgnoreCase)))
                throw new SlException(400, -2035, $"Field U_{name} already exists in table {table}.");
            if (J.Empty(obj["Type"])) obj["Type"] = "db_Alpha";
            if (J.Empty(obj["SubType"]) && J.Str(obj["Type"]) != "db_Float") obj["SubType"] = "st_None";
            if (J.Empty(obj["Mandatory"])) obj["Mandatory"] = "tNO";
        }
        var type = J.Str(obj["Type"])!;
        if (!SubTypes[type].Contains(J.Str(obj["SubType"]))) throw Fail.Invalid($"SubType '{J.Str(obj["SubType"])}' does not fit type {type} ({string.Join(", ", SubTypes[type])}).");
        if (J.Str(obj["Description"]) is not { Length: > 0 and <= 80 }) throw Fail.Invalid("'Description' is required (at most 80 characters).");
        var max = type switch { "db_Alpha" => 254, "db_Numeric" => 11, _ => 0 };
        var size = (int)(J.Num(obj["EditSize"]) ?? J.Num(obj["Size"]) ?? (type == "db_Alpha" ? 10 : type == "db_Numeric" ? 11 : 0));
        if (max > 0 && (size < 1 || size > max)) throw Fail.Invalid($"Size {size} does not fit type {type} (1 to {max}).");
        obj["EditSize"] = size;
        obj["Size"] = size;
        var values = (obj["ValidValuesMD"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        obj["ValidValuesMD"] ??= new JsonArray();
        var texts = values.Select(v => J.Str(v["Value"]) ?? "").ToList();
        if (texts.GroupBy(t => t, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } twice) throw Fail.Invalid($"Valid value '{twice.Key}' is given twice.");
        if (max > 0 && texts.FirstOrDefault(t => t.Length > size) is { } tooLong) throw Fail.Invalid($"Valid value '{tooLong}' is longer than the field ({size}).");
        if (J.Str(obj["DefaultValue"]) is { Length: > 0 } fallback && texts.Count > 0 && !texts.Contains(fallback))
            throw Fail.Invalid($"Default value '{fallback}' is not one of the valid values.");
        if (J.Str(obj["LinkedTable"]) is { Length: > 0 } linked)
        {
            obj["LinkedTable"] = linked.TrimStart('@');
            if (!Store("UserTablesMD").Any(t => string.Equals(J.Str(t["TableName"]), linked.TrimStart('@'), StringComparison.OrdinalIgnoreCase)))
                throw Fail.Invalid($"Linked table '{linked}' does not exist.");
            if (texts.Count > 0) throw Fail.Invalid("A field linked to a table takes no valid values.");
            if (!J.Empty(obj["LinkedUDO"])) throw Fail.Invalid("A field links to a table or to a user-defined object, not both.");
        }
    }

    void ObjectDefinition(JsonObject obj)
    {
        var code = J.Str(obj["Code"]) ?? throw Fail.Invalid("'Code' is required.");
        if (!Regex.IsMatch(code, "^[A-Za-z][A-Za-z0-9_]{0,19}$")) throw Fail.Invalid($"Object code '{code}' takes 1 to 20 letters, digits or underscores.");
        if (Store("UserObjectsMD").Any(u => string.Equals(J.Str(u["Code"]), code, StringComparison.OrdinalIgnoreCase)))
            throw new SlException(400, -2035, $"This entry already exists: UserObjectsMD('{code}').");
        if (J.Empty(obj["Name"])) obj["Name"] = code;
        var kind = J.Str(obj["ObjectType"]) ?? throw Fail.Invalid("'ObjectType' is required (boud_MasterData or boud_Document).");
        var document = kind == "boud_Document";
        JsonObject TableOf(string? name, string expected, string what)
        {
            var table = Row("UserTablesMD", "TableName", name?.TrimStart('@')) ?? throw Fail.Invalid($"{what} table '{name}' does not exist.");
            if (J.Str(table["TableType"]) != expected) throw Fail.Invalid($"{what} table '{name}' is {J.Str(table["TableType"])}; a {kind} object needs {expected}.");
            if (Store("UserObjectsMD").FirstOrDefault(u => Uses(u, J.Str(table["TableName"])!)) is { } other)
                throw Fail.Invalid($"Table '{name}' already belongs to the object '{J.Str(other["Code"])}'.");
            return table;
        }
        obj["TableName"] = J.Str(TableOf(J.Str(obj["TableName"]), document ? "bott_Document" : "bott_MasterData", "Main")["TableName"]);
        var children = (obj["UserObjectMD_ChildTables"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        foreach (var (child, i) in children.Select((c, i) => (c, i)))
        {
            child["TableName"] = J.Str(TableOf(J.Str(child["TableName"]), document ? "bott_DocumentLines" : "bott_MasterDataLines", "Child")["TableName"]);
            if (J.Empty(child["ObjectName"])) child["ObjectName"] = child["TableName"]!.DeepClone();
            child["SonNumber"] = i + 1;
        }
        foreach (var (column, i) in (obj["UserObjectMD_FindColumns"] as JsonArray ?? []).OfType<JsonObject>().Select((c, i) => (c, i))) column["ColumnNumber"] = i + 1;
    }

    JsonObject UdtRow(SetDef set, JsonObject obj)
    {
        if (J.Str(set.Table!["TableType"]) == "bott_NoObjectAutoIncrement" && J.Empty(obj["Code"]))
            obj["Code"] = Number(set.Store + ".Code", Store(set.Store), "Code").ToString(CultureInfo.InvariantCulture);
        if (J.Str(obj["Code"]) is not { Length: > 0 and <= 50 } code) throw Fail.Invalid("'Code' is required (at most 50 characters).");
        if (J.Empty(obj["Name"])) obj["Name"] = code;
        if (J.Str(obj["Name"])!.Length > 100) throw Fail.Invalid("'Name' takes at most 100 characters.");
        return Insert(set, obj);
    }

    JsonObject UdoRow(SetDef set, JsonObject obj)
    {
        var udo = set.Udo!;
        var code = J.Str(udo["Code"])!;
        var document = J.Str(udo["ObjectType"]) == "boud_Document";
        var rows = Store(set.Store);
        if (document)
        {
            if (J.Empty(obj["DocNum"])) obj["DocNum"] = Number(set.Store + ".DocNum", rows, "DocNum");
            obj["Status"] = "O";
        }
        else
        {
            if (J.Empty(obj["Code"])) throw Fail.Invalid("'Code' is required.");
            obj["DocEntry"] = Number(set.Store + ".DocEntry", rows, "DocEntry");
        }
        obj["Canceled"] = "N";
        obj["Object"] = code;
        obj["CreateDate"] = J.Today;
        obj["UpdateDate"] = J.Today;
        var created = Insert(set, obj);
        foreach (var child in (udo["UserObjectMD_ChildTables"] as JsonArray ?? []).OfType<JsonObject>())
            foreach (var (line, i) in (created[Schema.Collection(child)] as JsonArray ?? []).OfType<JsonObject>().Select((l, i) => (l, i)))
            {
                line[document ? "DocEntry" : "Code"] = created[document ? "DocEntry" : "Code"]!.DeepClone();
                line["LineId"] = i + 1;
                line["VisOrder"] = i;
                line["Object"] = code;
            }
        return created;
    }

    // ---- documents, payments, journal entries ------------------------------------------------

    JsonObject Document(SetDef set, JsonObject obj, string user, bool seeding)
    {
        var draft = set.Name == "Drafts";
        var code = draft ? J.Str(obj["DocObjectCode"]) ?? throw Fail.Invalid("'DocObjectCode' is required for a draft.") : Docs[set.Name].Code;
        var target = Docs.FirstOrDefault(d => d.Value.Code == code).Key ?? throw Fail.Invalid($"DocObjectCode '{code}' is not a document type.");
        obj["DocObjectCode"] = code;
        var inventory = target is "InventoryGenEntries" or "InventoryGenExits";
        var purchase = target.StartsWith("Purchase", StringComparison.Ordinal);
        var date = J.Str(obj["DocDate"]) ?? J.Today;
        obj["DocDate"] = date;
        if (J.Empty(obj["DocDueDate"])) obj["DocDueDate"] = date;
        if (J.Empty(obj["TaxDate"])) obj["TaxDate"] = date;
        if (J.Empty(obj["DocType"])) obj["DocType"] = "dDocument_Items";
        if (J.Empty(obj["DocCurrency"])) obj["DocCurrency"] = Local;
        var service = J.Str(obj["DocType"]) == "dDocument_Service";
        var cardCode = J.Str(obj["CardCode"]);
        var card = Row("BusinessPartners", "CardCode", cardCode);
        if (!inventory)
        {
            if (card is null) throw Fail.Invalid(cardCode is null ? "'CardCode' is required." : $"Business partner '{cardCode}' does not exist.");
            if (J.Str(card["Frozen"]) == "tYES" || J.Str(card["Valid"]) == "tNO") throw Fail.Invalid($"Business partner '{cardCode}' is inactive.");
            var kind = J.Str(card["CardType"]);
            if (purchase != (kind == "cSupplier") || (kind == "cLid" && target is not ("Quotations" or "Orders")))
                throw Fail.Invalid($"Business partner '{cardCode}' ({kind}) cannot be used in {target}.");
            if (J.Empty(obj["CardName"])) obj["CardName"] = card["CardName"]?.DeepClone();
        }
        var lines = (obj["DocumentLines"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        if (lines.Count == 0) throw Fail.Invalid("The document has no lines (DocumentLines).");
        var bases = new List<(JsonObject Document, JsonObject Line, decimal Quantity)>();
        decimal net = 0, vat = 0;
        foreach (var (line, i) in lines.Select((l, i) => (l, i)))
        {
            var at = $"Line {i + 1}: ";
            line["LineNum"] = i;
            line["VisualOrder"] = i;
            line["LineStatus"] = "bost_Open";
            JsonObject? baseLine = null;
            if (J.Num(line["BaseType"]) is { } baseType && baseType != -1 && !J.Empty(line["BaseEntry"]))
            {
                var baseSet = Docs.FirstOrDefault(d => d.Value.Type == baseType).Key ?? throw Fail.Invalid(at + $"BaseType {baseType} is not a document type.");
                var baseDoc = Row(baseSet, "DocEntry", J.Str(line["BaseEntry"])) ?? throw Fail.Invalid(at + $"base document {baseSet}({J.Str(line["BaseEntry"])}) does not exist.");
                if (!inventory && J.Str(baseDoc["CardCode"]) != cardCode) throw Fail.Invalid(at + $"base document {baseSet}({J.Str(line["BaseEntry"])}) belongs to another business partner.");
                baseLine = (baseDoc["DocumentLines"] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(l => J.Str(l["LineNum"]) == J.Str(line["BaseLine"] ?? 0))
                    ?? throw Fail.Invalid(at + $"line {J.Str(line["BaseLine"])} of {baseSet}({J.Str(line["BaseEntry"])}) does not exist.");
                if (J.Str(baseDoc["DocumentStatus"]) != "bost_Open" || J.Str(baseLine["LineStatus"]) != "bost_Open")
                    throw Fail.Invalid(at + $"line {J.Str(line["BaseLine"])} of {baseSet}({J.Str(line["BaseEntry"])}) is closed.");
                if (!service && J.Str(line["ItemCode"]) is { } copied && copied != J.Str(baseLine["ItemCode"]))
                    throw Fail.Invalid(at + $"item '{copied}' is not the item of the base line ({J.Str(baseLine["ItemCode"])}).");
                // A copied line takes what it does not give from its base line.
                foreach (var name in new[] { "ItemCode", "ItemDescription", "Price", "UnitPrice", "DiscountPercent", "VatGroup", "WarehouseCode", "AccountCode",
                             "CostingCode", "CostingCode2", "CostingCode3", "CostingCode4", "CostingCode5", "ProjectCode", "UoMEntry", "UoMCode", "UnitsOfMeasurment" })
                    if (J.Empty(line[name]) && !J.Empty(baseLine[name])) line[name] = baseLine[name]!.DeepClone();
                if (J.Empty(line["Quantity"])) line["Quantity"] = baseLine["RemainingOpenQuantity"]?.DeepClone();
                bases.Add((baseDoc, baseLine, 0));
            }
            if (!service)
            {
                var itemCode = J.Str(line["ItemCode"]);
                var item = Row("Items", "ItemCode", itemCode) ?? throw Fail.Invalid(at + (itemCode is null ? "'ItemCode' is required." : $"item '{itemCode}' does not exist."));
                if (J.Str(item["Frozen"]) == "tYES" || J.Str(item["Valid"]) == "tNO") throw Fail.Invalid(at + $"item '{itemCode}' is inactive.");
                if (!inventory && J.Str(item[purchase ? "PurchaseItem" : "SalesItem"]) == "tNO") throw Fail.Invalid(at + $"item '{itemCode}' is not a {(purchase ? "purchase" : "sales")} item.");
                if (inventory && J.Str(item["InventoryItem"]) == "tNO") throw Fail.Invalid(at + $"item '{itemCode}' is not an inventory item.");
                if (J.Empty(line["ItemDescription"])) line["ItemDescription"] = item["ItemName"]?.DeepClone();
                if (J.Empty(line["WarehouseCode"]) && J.Str(item["InventoryItem"]) != "tNO")
                    line["WarehouseCode"] = (item["DefaultWarehouse"] ?? Store("Warehouses").FirstOrDefault()?["WarehouseCode"])?.DeepClone();
                if (J.Empty(line["VatGroup"]) && !inventory && !J.Empty(item[purchase ? "PurchaseVATGroup" : "SalesVATGroup"]))
                    line["VatGroup"] = item[purchase ? "PurchaseVATGroup" : "SalesVATGroup"]!.DeepClone();
                // Without a price the line takes the item's price in the partner's price list.
                if (J.Empty(line["Price"]) && J.Empty(line["UnitPrice"]) && J.Empty(line["PriceAfterVAT"]) && card != null
                    && (item["ItemPrices"] as JsonArray ?? []).FirstOrDefault(p => J.Str(p?["PriceList"]) == J.Str(card["PriceListNum"] ?? 1)) is { } listed)
                    line["Price"] = listed["Price"]?.DeepClone();
                Tracking(target, line, item, at, draft);
            }
            var quantity = J.Num(line["Quantity"]) ?? 1;
            if (quantity <= 0 && !service) throw Fail.Invalid(at + "the quantity must be greater than zero.");
            line["Quantity"] = quantity;
            if (baseLine != null) bases[^1] = (bases[^1].Document, baseLine, quantity);
            var price = J.Num(line["Price"]) ?? J.Num(line["UnitPrice"]) ?? J.Num(line["PriceAfterVAT"]) ?? 0;
            if (J.Empty(line["Price"])) line["Price"] = price;
            if (J.Empty(line["UnitPrice"])) line["UnitPrice"] = price;
            var total = J.Num(line["LineTotal"]) ?? Math.Round(quantity * price * (1 - (J.Num(line["DiscountPercent"]) ?? 0) / 100), Accuracy);
            line["LineTotal"] = total;
            net += total;
            vat += Math.Round(total * VatRate(J.Str(line["VatGroup"]), date) / 100, Accuracy);
            line["RemainingOpenQuantity"] = quantity;
            line["InventoryQuantity"] = quantity * (J.Num(line["UnitsOfMeasurment"]) ?? 1);
        }
        var discount = J.Num(obj["DiscountPercent"]) ?? 0;
        obj["VatSum"] = Math.Round(vat * (1 - discount / 100), Accuracy);
        if (J.Empty(obj["DocTotal"])) obj["DocTotal"] = Math.Round((net + vat) * (1 - discount / 100), Accuracy);
        obj["DocumentStatus"] = "bost_Open";
        obj["Cancelled"] = "tNO";
        obj["AuthorizationStatus"] = "dasWithout";
        obj["PaidToDate"] = 0;
        obj["CreationDate"] = J.Today;
        obj["UpdateDate"] = J.Today;
        if (!draft && !seeding && Approval(code, user) is { } template)
        {
            obj["AuthorizationStatus"] = "dasPending";
            var saved = Insert(Set("Drafts"), Numbered(Set("Drafts"), obj));
            throw Fail.Invalid($"The document needs approval (template '{J.Str(template["Name"])}'); it was saved as draft {J.Str(saved["DocEntry"])} pending approval.");
        }
        var created = Insert(set, Numbered(set, obj));
        if (draft) return created;
        foreach (var (baseDoc, baseLine, quantity) in bases)
        {
            var left = Math.Max(0, (J.Num(baseLine["RemainingOpenQuantity"]) ?? 0) - quantity);
            baseLine["RemainingOpenQuantity"] = left;
            if (left == 0) baseLine["LineStatus"] = "bost_Close";
            if ((baseDoc["DocumentLines"] as JsonArray ?? []).All(l => J.Str(l?["LineStatus"]) == "bost_Close")) baseDoc["DocumentStatus"] = "bost_Close";
        }
        // Only documents that bring stock in (Stock above zero) get past the first check in
        // Register, and Register only adds new batch and serial rows. In this stub no document
        // changes an item's InStock, Committed, Ordered or QuantityOnStock, none posts a journal
        // entry, and none changes the partner's CurrentAccountBalance. In the Service Layer,
        // deliveries, receipts and invoices move the item's stock, and an invoice posts its own
        // journal entry.
        foreach (var line in lines) Register(target, line, date);
        return created;
    }

    JsonObject Numbered(SetDef set, JsonObject obj)
    {
        if (J.Empty(obj["DocNum"])) obj["DocNum"] = Number(set.Store + ".DocNum", Store(set.Store), "DocNum");
        return obj;
    }

    decimal VatRate(string? group, string date)
    {
        var row = Row("VatGroups", "Code", group);
        return (row?["VatGroups_Lines"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(l => string.CompareOrdinal(J.Str(l["Effectivefrom"]) ?? "", date) <= 0)
            .OrderBy(l => J.Str(l["Effectivefrom"])).Select(l => J.Num(l["Rate"]) ?? 0).LastOrDefault();
    }

    /// <summary>Batches and serial numbers of a line: an issue takes existing ones of the item, a receipt may bring new ones.</summary>
    void Tracking(string target, JsonObject line, JsonObject item, string at, bool draft)
    {
        var code = J.Str(item["ItemCode"]);
        foreach (var (collection, flag, number, details, detail) in new[]
                 {
                     ("BatchNumbers", "ManageBatchNumbers", "BatchNumber", "BatchNumberDetails", "Batch"),
                     ("SerialNumbers", "ManageSerialNumbers", "InternalSerialNumber", "SerialNumberDetails", "SerialNumber"),
                 })
        {
            var given = (line[collection] as JsonArray ?? []).OfType<JsonObject>().ToList();
            // A line that gives no batches or serial numbers passes here, even for an item managed
            // by them. The quantities of given ones are never compared with the line's quantity.
            // The Service Layer refuses a line that moves stock of such an item without them.
            if (given.Count == 0) continue;
            if (J.Str(item[flag]) != "tYES") throw Fail.Invalid(at + $"item '{code}' is not managed by {(flag == "ManageBatchNumbers" ? "batches" : "serial numbers")}.");
            foreach (var entry in given)
            {
                var value = J.Str(entry[number]) ?? throw Fail.Invalid(at + $"'{number}' is required in {collection}.");
                if (!draft && Docs[target].Stock < 0 && !Store(details).Any(d => J.Str(d["ItemCode"]) == code && J.Str(d[detail]) == value))
                    throw Fail.Invalid(at + $"{detail} '{value}' of item '{code}' does not exist.");
            }
        }
    }

    void Register(string target, JsonObject line, string date)
    {
        if (Docs[target].Stock <= 0) return;
        var code = J.Str(line["ItemCode"]);
        foreach (var batch in (line["BatchNumbers"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var number = J.Str(batch["BatchNumber"]);
            var rows = Store("BatchNumberDetails");
            if (rows.Any(d => J.Str(d["ItemCode"]) == code && J.Str(d["Batch"]) == number)) continue;
            Insert(Set("BatchNumberDetails"), new JsonObject
            {
                ["ItemCode"] = code, ["ItemDescription"] = line["ItemDescription"]?.DeepClone(), ["Batch"] = number,
                ["SystemNumber"] = Next(rows.Where(d => J.Str(d["ItemCode"]) == code), "SystemNumber"),
                ["ExpirationDate"] = batch["ExpiryDate"]?.DeepClone(), ["ManufacturingDate"] = batch["ManufacturingDate"]?.DeepClone(),
                ["AdmissionDate"] = batch["AddmisionDate"]?.DeepClone() ?? date, ["Status"] = "bdsStatus_Released",
                ["Location"] = batch["Location"]?.DeepClone(), ["Notes"] = batch["Notes"]?.DeepClone(),
            });
        }
        foreach (var serial in (line["SerialNumbers"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var number = J.Str(serial["InternalSerialNumber"]);
            var rows = Store("SerialNumberDetails");
            if (rows.Any(d => J.Str(d["ItemCode"]) == code && J.Str(d["SerialNumber"]) == number)) continue;
            Insert(Set("SerialNumberDetails"), new JsonObject
            {
                ["ItemCode"] = code, ["ItemDescription"] = line["ItemDescription"]?.DeepClone(), ["SerialNumber"] = number,
                ["MfrSerialNo"] = serial["ManufacturerSerialNumber"]?.DeepClone(),
                ["SystemNumber"] = Next(rows.Where(d => J.Str(d["ItemCode"]) == code), "SystemNumber"),
                ["ExpirationDate"] = serial["ExpiryDate"]?.DeepClone(), ["ManufacturingDate"] = serial["ManufactureDate"]?.DeepClone(),
                ["AdmissionDate"] = serial["ReceptionDate"]?.DeepClone() ?? date, ["Location"] = serial["Location"]?.DeepClone(), ["Notes"] = serial["Notes"]?.DeepClone(),
            });
        }
    }

    /// <summary>The active approval template, without terms, that holds the user and the document type.</summary>
    JsonObject? Approval(string objectCode, string user)
    {
        var kind = Docs.Values.FirstOrDefault(d => d.Code == objectCode).Approval;
        var key = J.Str(Row("Users", "UserCode", user)?["InternalKey"]);
        if (kind is null || key is null) return null;
        // A template with UseTerms set to tYES is never chosen here, so a document it would stop
        // is added at once. In the Service Layer, such a template applies whenever its terms are
        // met.
        return Store("ApprovalTemplates").FirstOrDefault(t => J.Str(t["IsActive"]) == "tYES" && J.Str(t["UseTerms"]) != "tYES"
            && (t["ApprovalTemplateDocuments"] as JsonArray ?? []).Any(d => J.Str(d?["DocumentType"]) == kind)
            && (t["ApprovalTemplateUsers"] as JsonArray ?? []).Any(u => J.Str(u?["UserID"]) == key));
    }

    JsonObject Payment(SetDef set, JsonObject obj)
    {
        var draft = set.Name == "PaymentDrafts";
        var code = draft ? J.Str(obj["DocObjectCode"]) : set.Name == "IncomingPayments" ? "bopot_IncomingPayments" : "bopot_OutgoingPayments";
        if (code is not ("bopot_IncomingPayments" or "bopot_OutgoingPayments")) throw Fail.Invalid("'DocObjectCode' of a payment draft is bopot_IncomingPayments or bopot_OutgoingPayments.");
        obj["DocObjectCode"] = code;
        var incoming = code == "bopot_IncomingPayments";
        if (J.Empty(obj["DocType"])) obj["DocType"] = incoming ? "rCustomer" : "rSupplier";
        var date = J.Str(obj["DocDate"]) ?? J.Today;
        obj["DocDate"] = date;
        if (J.Empty(obj["DueDate"])) obj["DueDate"] = date;
        if (J.Empty(obj["TaxDate"])) obj["TaxDate"] = date;
        if (J.Empty(obj["DocCurrency"])) obj["DocCurrency"] = Local;
        var cardCode = J.Str(obj["CardCode"]);
        var accountPayment = J.Str(obj["DocType"]) == "rAccount";
        var accounts = (obj["PaymentAccounts"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        var invoices = (obj["PaymentInvoices"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        if (accountPayment)
        {
            if (accounts.Count == 0) throw Fail.Invalid("A payment on account needs lines in PaymentAccounts.");
            if (invoices.Count > 0) throw Fail.Invalid("A payment on account takes no PaymentInvoices.");
        }
        else
        {
            var card = Row("BusinessPartners", "CardCode", cardCode)
                ?? throw Fail.Invalid(cardCode is null ? "'CardCode' is required." : $"Business partner '{cardCode}' does not exist.");
            if (J.Empty(obj["CardName"])) obj["CardName"] = card["CardName"]?.DeepClone();
        }
        foreach (var (line, i) in accounts.Select((l, i) => (l, i)))
        {
            line["LineNum"] = i;
            if (J.Empty(line["AccountCode"])) throw Fail.Invalid($"Account line {i + 1}: 'AccountCode' is required.");
        }
        foreach (var (sum, account) in new[] { ("CashSum", "CashAccount"), ("TransferSum", "TransferAccount") })
            if ((J.Num(obj[sum]) ?? 0) != 0 && J.Empty(obj[account])) throw Fail.Invalid($"'{account}' is required when {sum} is given.");
        var total = new[] { "CashSum", "TransferSum", "CashSumFC", "TransferSumFC" }.Sum(f => J.Num(obj[f]) ?? 0);
        if (total <= 0) throw Fail.Invalid("The payment has no amount (CashSum / TransferSum).");
        decimal applied = 0;
        var settles = new List<(JsonObject Document, decimal Amount)>();
        foreach (var (line, i) in invoices.Select((l, i) => (l, i)))
        {
            line["LineNum"] = i;
            if (J.Empty(line["InvoiceType"])) line["InvoiceType"] = incoming ? "it_Invoice" : "it_PurchaseInvoice";
            var target = InvoiceSets.GetValueOrDefault(J.Str(line["InvoiceType"])!) ?? throw Fail.Invalid($"Invoice line {i + 1}: InvoiceType {J.Str(line["InvoiceType"])} is not supported.");
            var journal = target == "JournalEntries";
            var document = Row(target, journal ? "JdtNum" : "DocEntry", J.Str(line["DocEntry"]))
                ?? throw Fail.Invalid($"Invoice line {i + 1}: {target}({J.Str(line["DocEntry"])}) does not exist.");
            if (journal) continue;
            if (J.Str(document["CardCode"]) != cardCode) throw Fail.Invalid($"Invoice line {i + 1}: {target}({J.Str(line["DocEntry"])}) belongs to another business partner.");
            if (J.Str(document["DocumentStatus"]) != "bost_Open") throw Fail.Invalid($"Invoice line {i + 1}: {target}({J.Str(line["DocEntry"])}) is already closed.");
            var open = (J.Num(document["DocTotal"]) ?? 0) - (J.Num(document["PaidToDate"]) ?? 0);
            // A document in a foreign currency is held in its own currency, so it is paid by AppliedFC; a credit
            // note may come with the sign of its balance, and its type gives the sign.
            var applies = J.Str(document["DocCurrency"]) != Local && !J.Empty(line["AppliedFC"]) ? "AppliedFC" : "SumApplied";
            var credit = target.Contains("CreditNote", StringComparison.Ordinal);
            var amount = J.Num(line[applies]) is { } given ? (credit ? Math.Abs(given) : given) : open;
            if (amount > open + 0.005m) throw Fail.Invalid($"Invoice line {i + 1}: {amount} is more than the open amount {open} of {target}({J.Str(line["DocEntry"])}).");
            if (J.Empty(line[applies])) line[applies] = amount;
            applied += credit ? -amount : amount;
            settles.Add((document, amount));
        }
        if (J.Str(obj["DocCurrency"]) == Local && applied > total + 0.005m)
            throw Fail.Invalid($"The amounts applied to invoices ({applied}) are more than the payment ({total}).");
        obj["Cancelled"] = "tNO";
        obj["AuthorizationStatus"] = "pasWithout";
        // This payment only raises PaidToDate and closes the documents it settles. It posts no
        // journal entry and leaves the partner's balance as it was, and a line naming a journal
        // entry is only checked to exist. The Service Layer posts the payment and reconciles what
        // it pays.
        var created = Insert(set, Numbered(set, obj));
        if (draft) return created;
        foreach (var (document, amount) in settles)
        {
            var paid = (J.Num(document["PaidToDate"]) ?? 0) + amount;
            document["PaidToDate"] = paid;
            if (paid >= (J.Num(document["DocTotal"]) ?? 0) - 0.005m) document["DocumentStatus"] = "bost_Close";
        }
        return created;
    }

    /// <summary>Checks a journal entry: each line names an account (or a partner and its control account),
    /// foreign amounts are converted at the day's rate, and debit equals credit.</summary>
    JsonObject Journal(JsonObject obj)
    {
        var lines = (obj["JournalEntryLines"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        if (lines.Count < 2) throw Fail.Invalid("A journal entry needs at least two lines (JournalEntryLines).");
        var date = J.Str(obj["ReferenceDate"]) ?? J.Today;
        obj["ReferenceDate"] = date;
        if (J.Empty(obj["DueDate"])) obj["DueDate"] = date;
        if (J.Empty(obj["TaxDate"])) obj["TaxDate"] = date;
        decimal debit = 0, credit = 0;
        foreach (var (line, i) in lines.Select((l, i) => (l, i)))
        {
            var at = $"Line {i + 1}: ";
            line["Line_ID"] = i;
            var account = J.Str(line["AccountCode"]);
            var shortName = J.Str(line["ShortName"]);
            if (account is null && shortName is null) throw Fail.Invalid(at + "'AccountCode' or 'ShortName' is required.");
            if (account != null && Row("ChartOfAccounts", "Code", account) is null) throw Fail.Invalid(at + $"account '{account}' does not exist.");
            if (shortName != null && shortName != account)
            {
                if (Row("ChartOfAccounts", "Code", shortName) != null) line["AccountCode"] = account ?? shortName;
                else if (Row("BusinessPartners", "CardCode", shortName) is { } partner)
                    line["AccountCode"] = account ?? J.Str(line["ControlAccount"]) ?? J.Str(partner["DebitorAccount"])
                        ?? throw Fail.Invalid(at + $"business partner '{shortName}' has no control account.");
                else throw Fail.Invalid(at + $"'{shortName}' is neither an account nor a business partner.");
            }
            else line["ShortName"] = account;
            decimal Amount(string local, string foreign)
            {
                if (J.Num(line[local]) is { } value) return value;
                if (J.Num(line[foreign]) is not { } fc || fc == 0) return 0;
                return Math.Round(fc * Rate(J.Str(line["FCCurrency"]), date), Accuracy);
            }
            var d = Amount("Debit", "FCDebit");
            var c = Amount("Credit", "FCCredit");
            if (d < 0 || c < 0) throw Fail.Invalid(at + "amounts cannot be negative.");
            if (d != 0 && c != 0) throw Fail.Invalid(at + "a line is either a debit or a credit.");
            line["Debit"] = d;
            line["Credit"] = c;
            debit += d;
            credit += c;
        }
        if (Math.Abs(debit - credit) > Math.Max(0.5m * (decimal)Math.Pow(10, -Accuracy), 0.000001m))
            throw Fail.Invalid($"Unbalanced transaction: debit {debit}, credit {credit}.");
        return obj;
    }

    decimal Rate(string? currency, string date)
    {
        if (currency is null || currency.Equals(Local, StringComparison.OrdinalIgnoreCase)) return 1;
        if (Row("Currencies", "Code", currency) is null) throw Fail.Invalid($"Currency '{currency}' does not exist.");
        return _rates.TryGetValue((currency.ToUpperInvariant(), date[..10]), out var rate)
            ? rate : throw Fail.Invalid($"No exchange rate for {currency} on {date[..10]}.");
    }

    // ---- actions ------------------------------------------------------------------------------

    public JsonObject AdminInfo() => Admin.DeepClone().AsObject();

    public decimal CurrencyRate(JsonObject body)
    {
        var currency = J.Str(body["Currency"]) ?? throw Fail.Invalid("'Currency' is required.");
        var date = J.Date(J.Str(body["Date"])) ?? throw Fail.Invalid("'Date' is required (yyyy-MM-dd).");
        return Rate(currency, date);
    }

    /// <summary>Checks and keeps journal vouchers: {"JournalVoucher": [entry, ...]} or {"JournalVoucher": {"JournalEntry": entry}}.</summary>
    public void AddVouchers(JsonObject body)
    {
        var given = body["JournalVoucher"] switch
        {
            JsonArray list => list.OfType<JsonObject>().ToList(),
            JsonObject one => [one],
            _ => throw Fail.Bad("'JournalVoucher' is required."),
        };
        var type = View.Types["JournalEntry"];
        var entries = new List<JsonObject>();
        foreach (var voucher in given)
        {
            var entry = (voucher["JournalEntry"] as JsonObject ?? voucher).DeepClone().AsObject();
            Check(type, entry, create: true);
            entries.Add(Journal(entry));
        }
        foreach (var entry in entries)
            _vouchers.Add(new JsonObject { ["BatchNum"] = Next(_vouchers, "BatchNum"), ["JournalEntry"] = entry });
    }
}
