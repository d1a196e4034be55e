using System.Text.Json;
using System.Text.Json.Nodes;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// One row of a "Valid Values" list. <see cref="Value"/> is what the database stores (Y/N, M/F …),
/// <see cref="Sap"/> is the string transported over the wire, <see cref="Noun"/> names the value
/// in message text.
/// </summary>
public sealed record MasterType(string Code, string Value, string Name, string Sap, string Noun,
    string GroupType, string SeriesSubType = "");

/// <summary>
/// One row of the read-only "Price List Names" system list (OPLN).
/// <c>Base</c> is the number of the price list this one is derived from (0 when priced
/// directly). <c>Derived</c> marks a list whose prices SAP fills itself from that base
/// with <c>Factor</c>.
/// </summary>
public sealed record MasterPriceList(int Number, string Name, string Currency, bool Gross,
    int Base, double Factor, bool Active, int? Priced)
{
    /// <summary>Derived from another list — SAP recalculates the price itself.</summary>
    public bool Derived => Base != Number && Base > 0;
}

/// <summary>
/// Everything that differs between "Dữ liệu chủ" entities — catalogues, column layout, validation,
/// template and import, driven by a definition.
/// </summary>
public abstract class MasterDefinition
{
    /// <summary>
    /// SetVirtual matches on this property name, so renaming it also changes which column drives
    /// the Valid/Frozen pair.
    /// </summary>
    public const string ActiveField = "Active";
    public const string DefaultField = "__Default";
    public const string ClearMarker = "#XOA";
    /// <summary>
    /// Names the list whose lookup property is LookAlikeProperty and whose offered code comes from
    /// LookAlikeColumn.
    /// </summary>
    public const string SamePartner = "Partner:same";
    public const string OtherPartner = "Partner:other";
    public const string VendorPartner = "Partner:vendor";

    // ------------------------------------------------------- identity

    /// <summary>"Business Partner", "Item", "Cost Center" — the name shown in the maintain title and buttons.</summary>
    public abstract string Entity { get; }
    /// <summary>URL segment and import-job route.</summary>
    public abstract string Route { get; }
    /// <summary>Object code of the entity.</summary>
    public abstract string ObjectCode { get; }

    // ------------------------------------------------------- schema

    /// <summary>Service-layer collection backing this entity.</summary>
    public abstract string Table { get; }
    /// <summary>Primary key property ("CardCode", "ItemCode", "CenterCode").</summary>
    public abstract string KeyProperty { get; }
    /// <summary>Name property ("CardName", "ItemName", "CenterName").</summary>
    public abstract string NameProperty { get; }
    /// <summary>SQL column of the key.</summary>
    public abstract string KeyColumn { get; }
    /// <summary>SQL column of the name.</summary>
    public abstract string NameColumn { get; }
    /// <summary>Label of the import ID column.</summary>
    public abstract string ImportIdLabel { get; }
    /// <summary>What a "Type of …" column calls this entity.</summary>
    public abstract string Noun { get; }
    /// <summary>Base name of the exported / imported workbook.</summary>
    public abstract string FilePrefix { get; }
    /// <summary>Second row of the header group — which code each column prints.</summary>
    public abstract string[] CodeTitles { get; }
    /// <summary>Programmed columns in workbook order.</summary>
    public abstract string[] PresetOrder { get; }
    /// <summary>The closed "Valid Values" list.</summary>
    public abstract IReadOnlyList<MasterType> Types { get; }
    /// <summary>Header-sheet columns before the list sheets, in workbook order.</summary>
    public abstract IReadOnlyList<MasterField> MainFields { get; }
    /// <summary>Header properties that exist on the object but get no workbook column.</summary>
    public abstract IReadOnlyList<MasterField> HiddenFields { get; }
    /// <summary>The header sheet.</summary>
    public abstract MasterSheet Main { get; }
    /// <summary>Detail sheets (currencies, contacts, …).</summary>
    public abstract IReadOnlyList<MasterSheet> ListSheets { get; }
    /// <summary>Internal row keys of the lists: collection → (key property, SQL column it is read from).</summary>
    public abstract IReadOnlyDictionary<string, (string Property, string Column)> InternalKeys { get; }
    /// <summary>Views and tables queried for picking lists, in priority order.</summary>
    public abstract string[] UserTables { get; }
    /// <summary>The query behind the Properties tab.</summary>
    public abstract string PropertiesQuery { get; }
    /// <summary>Join for a group lookup.</summary>
    public abstract string GroupLookup { get; }
    /// <summary>Lookup property of the group list.</summary>
    public abstract string GroupProperty { get; }
    /// <summary>Matching column of the group view.</summary>
    public abstract string GroupColumn { get; }
    /// <summary>Lookup property of the "Partner:same" list.</summary>
    public abstract string LookAlikeProperty { get; }
    /// <summary>SQL expression for the code the same list offers.</summary>
    public abstract string LookAlikeColumn { get; }
    /// <summary>Properties read alongside the key and name when the object is looked up.</summary>
    public abstract string[] KeyReadProperties { get; }

    /// <summary>Order the workbook wants the columns in.</summary>
    public abstract IEnumerable<string> OrderColumns(MasterSheet sheet);

    /// <summary>Workbook file name for the chosen types.</summary>
    public abstract string FileName(MasterType type, string kind, string company, string stamp);
    /// <summary>Every line the template sheet and the other sheets' guide column show.</summary>
    public abstract IEnumerable<string> GuideLines(MasterType type, string mode, bool manual, bool template);
    /// <summary>The example title of a sheet.</summary>
    public abstract string ExampleTitle(MasterSheet sheet, MasterType type);
    /// <summary>Example rows per list sheet, in order.</summary>
    public abstract (int Number, string? Kind)[] ExampleRowsOf(MasterSheet sheet);

    /// <summary>Example values — the shape of every value nobody overrides.</summary>
    public abstract object? ExampleValue(MasterSheet sheet, string property, int number, string kind, MasterType type);

    /// <summary>Option label with its stored value — what a "Valid Values" sheet shows.</summary>
    public static string OptionText(MasterOption option) => option.Db + " – " + option.Label;

    // ------------------------------------------------------- lookup

    /// <summary>The definition for an entity, or an argument error for a name the component does not support.</summary>
    public static MasterDefinition Of(string entity) =>
        All.FirstOrDefault(d => d.Entity == entity)
        ?? throw new ArgumentException($"'{entity}' không phải dữ liệu chủ đọc được.");

    /// <summary>The definition behind a URL segment, or <c>null</c> when nothing maintains this route.</summary>
    public static MasterDefinition? ByRoute(string route) => All.FirstOrDefault(d => d.Route == route);

    // ------------------------------------------------------- workbook

    /// <summary>Column holding the "Type of …" code — empty when there is none.</summary>
    public virtual string TypeColumn => "";
    /// <summary>What a read reports for that column.</summary>
    public virtual string TypeProperty => "";
    /// <summary>Lookup property of the parent context.</summary>
    public virtual string ContextProperty => "Country";
    /// <summary>Extra lookup properties to resolve.</summary>
    public virtual string[] ContextLookups => [];
    /// <summary>False when the entity carries no Unique Import ID.</summary>
    public virtual bool HasImportId => true;
    /// <summary>False when there are no series at all.</summary>
    public virtual bool HasSeries => true;
    /// <summary>SQL predicate for an active object.</summary>
    public virtual string ActiveSql => "T0.\"validFor\" = 'Y' AND T0.\"frozenFor\" = 'N'";
    /// <summary>OData predicate for an active object.</summary>
    public virtual string ActiveOData => "Valid eq 'tYES' and Frozen eq 'tNO'";
    /// <summary>The "*From"/"*To" date pairs of the entity.</summary>
    public virtual (string From, string To)[] DatePairs =>
        [("ValidFrom", "ValidTo"), ("FrozenFrom", "FrozenTo")];

    /// <summary>System codes the entity offers.</summary>
    public virtual IReadOnlyList<string> SystemCodes => [];

    /// <summary>Header sheet first, then the detail sheets.</summary>
    public IEnumerable<MasterSheet> Sheets => ListSheets.Prepend(Main);
    /// <summary>Sheets the export writes.</summary>
    public IEnumerable<MasterSheet> FileSheets => Sheets.Where(s => s.InFile);
    /// <summary>Detail sheets the export writes.</summary>
    public IEnumerable<MasterSheet> FileLists => ListSheets.Where(s => s.InFile);

    /// <summary>The type behind a code — the only one when the list holds a single type.</summary>
    public MasterType TypeOf(string code) => Types.Count == 1
        ? Types[0]
        : Types.FirstOrDefault(t => t.Code == code) ?? throw new ArgumentException($"Loại {Noun} không hợp lệ.");

    /// <summary>The type behind a stored value or its code — <c>null</c> when neither matches.</summary>
    public MasterType? TypeOfValue(string value) => Types.FirstOrDefault(t => t.Value == value || t.Code == value);

    /// <summary>Property number → typed flag, e.g. <c>Property(11, "Sales") →</c> Properties11.</summary>
    public MasterField Property(int number, string name) => new(
        $"Properties{number}", $"QryGroup{number}", name, "Tab Properties", MasterKind.YesNo,
        $"Thuộc tính số {number} của {Noun} (tab Properties).", null, false, false, YesNo);

    /// <summary>A user-defined field of a service-layer collection.</summary>
    public static MasterField UserField(string property, string description, MasterKind kind, string table) => new(
        property, property, description.Length > 0 ? description : property, "Trường tùy chỉnh (UDF)",
        kind, $"Trường tùy chỉnh {property[2..]} của bảng {table}.", null, true, false, null);

    /// <summary>The configured sheet for a service-layer collection, or <c>null</c> when none is maintained.</summary>
    public MasterSheet? SheetOf(string collection) => Sheets.FirstOrDefault(s => s.Collection == collection);

    /// <summary>
    /// Properties a programmed row sets before the payload.
    /// </summary>
    public virtual string[] LeadProperties(MasterSheet sheet) => sheet.KeyProperties;

    /// <summary>"group.property" for a detail sheet — the master-data entities.</summary>
    public (MasterSheet Sheet, string Property) Split(string path)
    {
        // Only the first dot splits the path. For example, "A.B.C" gives sheet collection "A" and
        // property "B.C".
        var dot = path.IndexOf('.');
        // A path without a dot always belongs to the header sheet, so the property is not checked
        // against any sheet here.
        if (dot < 0) return (Main, path);
        // A prefix that matches no sheet's Collection throws rather than falling back to the
        // header sheet. A mistyped group therefore fails loudly instead of writing to the wrong
        // place.
        return (SheetOf(path[..dot]) ?? throw new ArgumentException($"Cột '{path}' không thuộc sheet nào."), path[(dot + 1)..]);
    }

    /// <summary>Header-sheet column for one property, whatever its value shape.</summary>
    public MasterField MainField(string property) =>
        MainFields.Concat(HiddenFields).First(f => f.Property == property);

    /// <summary>Header properties that take part in a payload — template columns, hidden ones, and numbered ones a read returns.</summary>
    public IEnumerable<MasterField> HeaderFields =>
        MainFields.Concat(HiddenFields).Concat(Enumerable.Range(1, 64).Select(i => Property(i, "")))
            .Where(f => !f.IsVirtual);

    // ------------------------------------------------------- behaviour

    /// <summary>
    /// Read value of a header property no read returned.
    /// </summary>
    public virtual string? VirtualValue(JsonElement source, MasterSheet sheet, MasterField field, JsonElement owner) => null;

    /// <summary>
    /// Extra payload work for a virtual column — writing <paramref name="value"/> sets more
    /// than the workbook column (Active sets Valid/Frozen).
    /// </summary>
    public virtual void SetVirtual(JsonObject payload, MasterField field, string value)
    {
        // Only the Active column has extra payload work here. Any other virtual field returns with
        // the payload untouched unless an override handles it.
        if (field.Property != ActiveField) return;
        // The comparison is exact and case-sensitive. "Y", "tyes", an empty string or any other
        // text counts as inactive and freezes the object.
        var active = value == "tYES";
        // Valid and Frozen are always written as an opposite pair. This path can therefore never
        // produce an object that is both valid and frozen, or neither.
        payload["Valid"] = active ? "tYES" : "tNO";
        payload["Frozen"] = active ? "tNO" : "tYES";
    }

    /// <summary>Payload defaults for a brand-new object of this type.</summary>
    public virtual void StartNew(JsonObject payload, MasterType type) { }

    /// <summary>Rule passed only by editing an existing object.</summary>
    public virtual string? ObjectProblem(JsonElement existing, MasterType type, string mode, string code) => null;

    // ------------------------------------------------------- screen

    /// <summary>Repeated-group row title of a detail sheet.</summary>
    public virtual string RowTitle(MasterSheet sheet, Func<string, string> value, Func<string, string, string> listText) => sheet.RowWord;

    /// <summary>Properties only a full read carries.</summary>
    public virtual string[] RowDetailProperties(MasterSheet sheet) => [];

    /// <summary>String form of a JSON scalar — numbers keep their invariant spelling, bool flags become <c>tYES</c>/<c>tNO</c>.</summary>
    protected static string Text(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString() ?? "",
                JsonValueKind.Number => value.TryGetInt64(out var n) ? n.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                        : value.GetDouble().ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                JsonValueKind.True => "tYES",
                JsonValueKind.False => "tNO",
                _ => ""
            }
            : "";

    /// <summary>
    /// Removed detail lists, keyed by name.
    /// </summary>
    public virtual IReadOnlyDictionary<string, string> RemovedLists { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    // ------------------------------------------------------- registry

    /// <summary>Valid-values entry for a yes/no property.</summary>
    public static readonly IReadOnlyList<MasterOption> YesNo =
    [
        new("tYES", "Y", "Yes"),
        new("tNO", "N", "No")
    ];

    /// <summary>Maintained entities: business partner, item and cost center.</summary>
    public static readonly IReadOnlyList<MasterDefinition> All =
    [
        BusinessPartnerDefinition.Instance,
        ItemDefinition.Instance,
        CostCenterDefinition.Instance,
    ];
}
