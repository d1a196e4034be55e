// Stand-in for the Service Layer's data model: reads Data/metadata.xml (entity types, complex types,
// enumerations, entity sets, actions) and, per company, adds what the company's own definitions make:
// one U_ property per user-defined field, one entity set per user table without an object (U_<table>)
// and one per user-defined object (its code). The same view answers GET $metadata.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace ServiceLayerStandIn;

/// <summary>One property: its EDM type, whether a client may send it, and the field definition of a U_ property.</summary>
public sealed record PropDef(string Name, string Type, bool Creatable = true, JsonObject? Udf = null)
{
    public bool IsCollection => Type.StartsWith("Collection(", StringComparison.Ordinal);
    /// <summary>The unqualified element type: Collection(SAPB1.DocumentLine) and SAPB1.DocumentLine give DocumentLine.</summary>
    public string Element => Type.Replace("Collection(", "").TrimEnd(')').Replace("SAPB1.", "");
}

/// <summary>An entity type (with keys) or a complex type.</summary>
public sealed class TypeDef(string name, bool entity)
{
    public string Name { get; } = name;
    public bool IsEntity { get; } = entity;
    public List<string> Keys { get; } = [];
    public List<PropDef> Props { get; } = [];
    readonly Dictionary<string, PropDef> _byName = new(StringComparer.Ordinal);

    public PropDef? Find(string name) => _byName.GetValueOrDefault(name);

    public TypeDef Add(PropDef prop)
    {
        if (_byName.TryAdd(prop.Name, prop)) Props.Add(prop);
        return this;
    }

    public TypeDef Copy()
    {
        var copy = new TypeDef(Name, IsEntity);
        copy.Keys.AddRange(Keys);
        foreach (var p in Props) copy.Add(p);
        return copy;
    }
}

/// <summary>An entity set of one company: its type, the store that holds its rows, and the user object or user table behind it.</summary>
public sealed record SetDef(string Name, TypeDef Type, string Store, JsonObject? Udo = null, JsonObject? Table = null);

/// <summary>The model one company sees: the file's types plus the company's own fields, tables and objects.</summary>
public sealed class View
{
    public Dictionary<string, TypeDef> Types { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, SetDef> Sets { get; } = new(StringComparer.Ordinal);
    public List<TypeDef> Added { get; } = [];
}

public sealed class Schema
{
    readonly XDocument _doc;
    readonly Dictionary<string, TypeDef> _types = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> _sets = new(StringComparer.Ordinal);
    public Dictionary<string, HashSet<string>> Enums { get; } = new(StringComparer.Ordinal);
    public HashSet<string> Actions { get; } = new(StringComparer.Ordinal);

    /// <summary>The types that a user-defined field on a table shows on (marketing documents share one type).</summary>
    static readonly Dictionary<string, string> TableTypes = BuildTableTypes();

    static Dictionary<string, string> BuildTableTypes()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["OITM"] = "Item", ["OCRD"] = "BusinessPartner", ["CRD1"] = "BPAddress", ["OCPR"] = "ContactEmployee",
            ["OPRC"] = "ProfitCenter", ["OWHS"] = "Warehouse", ["OBTN"] = "BatchNumberDetail", ["OSRN"] = "SerialNumberDetail",
            ["ORCT"] = "Payment", ["OVPM"] = "Payment", ["OPDF"] = "Payment", ["RCT2"] = "PaymentInvoice", ["VPM2"] = "PaymentInvoice",
            ["RCT4"] = "PaymentAccount", ["VPM4"] = "PaymentAccount", ["OJDT"] = "JournalEntry", ["JDT1"] = "JournalEntryLine",
        };
        foreach (var t in "INV RIN DLN RDN RDR QUT DPI PCH RPC POR PQT DPO PDN RPD IGN IGE DRF".Split(' '))
        {
            map["O" + t] = "Document";
            map[t + "1"] = "DocumentLine";
        }
        return map;
    }

    public static bool IsSystemTable(string table) => TableTypes.ContainsKey(table);

    public Schema(string path)
    {
        _doc = XDocument.Load(path);
        foreach (var e in _doc.Descendants())
        {
            switch (e.Name.LocalName)
            {
                case "EnumType":
                    Enums[Attr(e, "Name")] = e.Elements().Select(m => Attr(m, "Name")).ToHashSet(StringComparer.Ordinal);
                    break;
                case "EntityType" or "ComplexType":
                    var type = new TypeDef(Attr(e, "Name"), e.Name.LocalName == "EntityType");
                    type.Keys.AddRange(e.Descendants().Where(k => k.Name.LocalName == "PropertyRef").Select(k => Attr(k, "Name")));
                    foreach (var p in e.Elements().Where(p => p.Name.LocalName == "Property"))
                        type.Add(new PropDef(Attr(p, "Name"), Attr(p, "Type"), !p.Attributes().Any(a => a.Name.LocalName == "creatable" && a.Value == "false")));
                    _types[type.Name] = type;
                    break;
                case "EntitySet":
                    _sets[Attr(e, "Name")] = Attr(e, "EntityType").Replace("SAPB1.", "");
                    break;
                case "FunctionImport":
                    Actions.Add(Attr(e, "Name"));
                    break;
            }
        }
    }

    static string Attr(XElement e, string name) => (string?)e.Attribute(name) ?? "";

    public static string EdmOf(string udfType) => udfType switch
    {
        "db_Numeric" => "Edm.Int32",
        "db_Float" => "Edm.Double",
        "db_Date" => "Edm.DateTime",
        _ => "Edm.String",
    };

    /// <summary>The company's view: U_ properties from its field definitions, user-table and user-object sets.</summary>
    public View For(Company company)
    {
        var view = new View();
        foreach (var (name, type) in _types) view.Types[name] = type.Copy();
        var fields = company.Store("UserFieldsMD");
        List<PropDef> Udfs(string table) => fields
            .Where(f => string.Equals(J.Str(f["TableName"]), table, StringComparison.OrdinalIgnoreCase))
            .Select(f => new PropDef("U_" + J.Str(f["Name"]), EdmOf(J.Str(f["Type"]) ?? "db_Alpha"), true, f)).ToList();
        // Only the tables in TableTypes are read here, so a user-defined field on any other system
        // table shows on no type in this stub. The Service Layer adds such fields to the type of
        // whatever object owns the table.
        foreach (var (table, typeName) in TableTypes)
            foreach (var p in Udfs(table)) view.Types[typeName].Add(p);
        foreach (var (set, typeName) in _sets) view.Sets[set] = new SetDef(set, view.Types[typeName], set);

        var tables = company.Store("UserTablesMD");
        foreach (var table in tables)
        {
            var name = J.Str(table["TableName"])!;
            var kind = J.Str(table["TableType"]);
            if (kind is not ("bott_NoObject" or "bott_NoObjectAutoIncrement")) continue;
            var type = new TypeDef("U_" + name, true);
            type.Keys.Add("Code");
            type.Add(new PropDef("Code", "Edm.String")).Add(new PropDef("Name", "Edm.String"));
            foreach (var p in Udfs("@" + name)) type.Add(p);
            Register(view, type);
            view.Sets[type.Name] = new SetDef(type.Name, type, "@" + name, null, table);
        }
        foreach (var udo in company.Store("UserObjectsMD"))
        {
            var code = J.Str(udo["Code"])!;
            var table = J.Str(udo["TableName"])!.TrimStart('@');
            var document = J.Str(udo["ObjectType"]) == "boud_Document";
            var type = new TypeDef(code, true);
            if (document)
            {
                type.Keys.Add("DocEntry");
                type.Add(new PropDef("DocEntry", "Edm.Int32", false)).Add(new PropDef("DocNum", "Edm.Int32"))
                    .Add(new PropDef("Status", "Edm.String", false));
            }
            else
            {
                type.Keys.Add("Code");
                type.Add(new PropDef("Code", "Edm.String")).Add(new PropDef("Name", "Edm.String")).Add(new PropDef("DocEntry", "Edm.Int32", false));
            }
            // This stub gives a user object only these few system properties. The Service Layer's
            // user-object types carry more, such as Creator and Remark.
            type.Add(new PropDef("Canceled", "Edm.String", false)).Add(new PropDef("Object", "Edm.String", false))
                .Add(new PropDef("CreateDate", "Edm.DateTime", false)).Add(new PropDef("UpdateDate", "Edm.DateTime", false));
            foreach (var p in Udfs("@" + table)) type.Add(p);
            foreach (var child in (udo["UserObjectMD_ChildTables"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var childTable = J.Str(child["TableName"])!.TrimStart('@');
                var lines = new TypeDef("U_" + childTable, false);
                lines.Add(new PropDef(document ? "DocEntry" : "Code", document ? "Edm.Int32" : "Edm.String", false))
                    .Add(new PropDef("LineId", "Edm.Int32", false)).Add(new PropDef("VisOrder", "Edm.Int32", false))
                    .Add(new PropDef("Object", "Edm.String", false));
                foreach (var p in Udfs("@" + childTable)) lines.Add(p);
                Register(view, lines);
                type.Add(new PropDef(Collection(child), $"Collection(SAPB1.{lines.Name})"));
            }
            Register(view, type);
            view.Sets[code] = new SetDef(code, type, "@" + table, udo);
        }
        return view;
    }

    /// <summary>The collection property of a user object's child table: its object name, ending in Collection.</summary>
    public static string Collection(JsonObject child)
    {
        var name = J.Str(child["ObjectName"]) is { Length: > 0 } given ? given : J.Str(child["TableName"])!.TrimStart('@');
        return name.EndsWith("Collection", StringComparison.OrdinalIgnoreCase) ? name : name + "Collection";
    }

    static void Register(View view, TypeDef type)
    {
        view.Types[type.Name] = type;
        view.Added.Add(type);
    }

    /// <summary>The EDMX of one company: the file, with the company's U_ properties, types and sets added.</summary>
    public string Xml(View view)
    {
        var doc = new XDocument(_doc);
        var schema = doc.Descendants().First(e => e.Name.LocalName == "Schema");
        XNamespace ns = schema.Name.Namespace;
        XNamespace sap = "urn:stand-in:annotations";
        XElement Prop(PropDef p) => new(ns + "Property", new XAttribute("Name", p.Name), new XAttribute("Type", p.Type),
            p.Creatable ? null : new XAttribute(sap + "creatable", "false"));
        foreach (var element in schema.Elements().Where(e => e.Name.LocalName is "EntityType" or "ComplexType").ToList())
        {
            var name = (string?)element.Attribute("Name") ?? "";
            if (!view.Types.TryGetValue(name, out var type)) continue;
            foreach (var p in type.Props.Where(p => p.Udf != null)) element.Add(Prop(p));
        }
        var container = schema.Elements().First(e => e.Name.LocalName == "EntityContainer");
        foreach (var type in view.Added)
        {
            var element = new XElement(ns + (type.IsEntity ? "EntityType" : "ComplexType"), new XAttribute("Name", type.Name));
            if (type.IsEntity) element.Add(new XElement(ns + "Key", type.Keys.Select(k => new XElement(ns + "PropertyRef", new XAttribute("Name", k)))));
            element.Add(type.Props.Select(Prop));
            container.AddBeforeSelf(element);
        }
        var lastSet = container.Elements().Last(e => e.Name.LocalName == "EntitySet");
        foreach (var set in view.Sets.Values.Where(s => s.Udo != null || s.Table != null).Reverse())
            lastSet.AddAfterSelf(new XElement(ns + "EntitySet", new XAttribute("Name", set.Name), new XAttribute("EntityType", "SAPB1." + set.Type.Name)));
        return doc.Declaration + Environment.NewLine + doc.ToString();
    }
}

/// <summary>Small readers over JSON nodes.</summary>
public static class J
{
    public static string? Str(JsonNode? node) => node switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonValue v when v.TryGetValue<bool>(out var b) => b ? "true" : "false",
        JsonValue v => Num(v)?.ToString(CultureInfo.InvariantCulture),
        _ => null,
    };

    public static decimal? Num(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        if (v.TryGetValue<decimal>(out var d)) return d;
        if (v.TryGetValue<double>(out var f)) return (decimal)f;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        return v.TryGetValue<string>(out var s) && decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : null;
    }

    public static bool Empty(JsonNode? node) => node is null || Str(node) is "";

    /// <summary>A date in the form the service answers (yyyy-MM-ddT00:00:00Z); null when the text is not a date.</summary>
    public static string? Date(string? text)
    {
        if (text is null || text.Length < 8) return null;
        string[] forms = ["yyyy-MM-dd", "yyyyMMdd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-ddTHH:mm:ss.fffZ", "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss"];
        return DateTime.TryParseExact(text, forms, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("yyyy-MM-dd'T'00:00:00'Z'", CultureInfo.InvariantCulture)
            : null;
    }

    public static string Today => DateTime.Today.ToString("yyyy-MM-dd'T'00:00:00'Z'", CultureInfo.InvariantCulture);
}
