/*
 * These nested classes hold the state that the service's lambdas share while it builds a plan,
 * matches sheet rows, checks duplicates, reads metadata and templates, and loads lookup lists.
 * Most scopes hold a reference to an enclosing scope (`outer`, `sheetScope`, `mainScope`,
 * `itemScope`, `duplicates`). Through that chain a row-level predicate can reach its sheet, then
 * the build scope with the plan item, the definition and the object's current SAP record. Nothing
 * in these classes assigns their fields, so the caller must fill them before any predicate or
 * delegate runs.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class MasterDataService
{
    private sealed class OldDefaultScope
    {
        public MasterDataService.OldDefault old;

        public MasterDataService.BuildScope outer;

        internal bool IsOldSheet(MasterDataService.SheetLayout s)
        {
            // Matches a parsed layout to the sheet that the old defaults were recorded for, using
            // the `==` of the sheet type.
            return s.Sheet == this.old.Sheet;
        }

        internal string ShownKey(MasterDataService.FileColumn c)
        {
            // Formats the old key value for this column's property through `Shown`, passing the
            // enclosing build's plan so the text is rendered as that plan shows values.
            return MasterDataService.Shown(this.old.Keys[c.Field.Property], false, c, this.outer.plan);
        }
    }

    /// <summary>
    /// What the scopes of one object's check share: the plan item being built, the partner type,
    /// the plan, the definition and the object's current SAP record.
    /// </summary>
    private sealed class BuildScope
    {
        public MasterDataService.PlanItem item;

        public MasterType type;

        public MasterDataService.Plan plan;

        public MasterDefinition definition;

        public JsonElement current;
    }

    private sealed class OldRowScope
    {
        public MasterDataService.SheetLayout layout;

        public List<MasterDataService.FileColumn> keyColumns;

        public List<string> shown;

        public MasterDataService.OldDefaultScope outer;

        internal MasterDataService.FileColumn ColumnOf(string k)
        {
            return this.layout.Columns.FirstOrDefault<MasterDataService.FileColumn>((MasterDataService.FileColumn c) => c.Field.Property == k);
        }

        /// <summary>
        /// `keyColumns` and `shown` are paired by position, so `shown` needs at least as many
        /// entries as there are key columns. A row matches only if every key column fits in one of
        /// two ways: its cell text equals the shown text, or the code extracted by `CodeOf` equals
        /// the raw old key, both ignoring case. With no key columns, `All` is true and every row
        /// matches.
        /// </summary>
        internal bool MatchesRow(Dictionary<string, object> r)
        {
            return this.keyColumns.Select((MasterDataService.FileColumn c, int i) => new {
                C = c,
                I = i
            }).All((a) => string.Equals(MasterDataService.Text(r.GetValueOrDefault<string, object>(a.C.Path)), this.shown[a.I], StringComparison.OrdinalIgnoreCase) || string.Equals(DocumentValueMapper.CodeOf(MasterDataService.Text(r.GetValueOrDefault<string, object>(a.C.Path)), null), this.outer.old.Keys[a.C.Field.Property], StringComparison.OrdinalIgnoreCase));
        }
    }

    private sealed class SheetScope
    {
        public MasterSheet sheet;

        public string sheetName;

        public MasterDataService.BuildScope outer;

        public Func<string, string> labelOf;

        public Func<KeyValuePair<string, bool>, bool> mappedInSheet;

        internal bool IsSheet(MasterDataService.ParsedSheet s)
        {
            return s.Sheet == this.sheet;
        }

        /// <summary>
        /// Appends an "error" issue, located at this sheet, row and column and tagged with the
        /// sheet's collection, to the plan item that the enclosing build scope is assembling.
        /// </summary>
        internal void AddError(MasterDataService.FileColumn column, string problem, int row)
        {
            MasterDataService.BuildScope local = this.outer;
            var issues = local.item.Issues;
            var issue = MasterDataService.At("error", this.sheetName, row, column, problem, this.sheet.Collection, true);
            issues.Add(issue);
        }

        internal string LabelOf(string k)
        {
            // `First` throws if the sheet has no field with this property. The label depends on
            // the partner type's code, so one field can show different headings for different
            // types.
            return this.sheet.Fields.First((MasterField f) => f.Property == k).LabelFor(this.outer.type.Code);
        }

        internal bool IsMappedInSheet(KeyValuePair<string, bool> m)
        {
            // Keeps only entries flagged true whose path sits inside this sheet's collection. The
            // trailing dot stops a collection named "Lines" from also matching "LinesExtra.Qty".
            return m.Value && m.Key.StartsWith(this.sheet.Collection + ".", StringComparison.Ordinal);
        }
    }

    private sealed class RowScope
    {
        public Dictionary<string, MasterDataService.Mapped> mappedRow;

        public List<string> keyParts;

        public string title;

        public List<MasterChange> rowChanges;

        public MasterDataService.SheetScope sheetScope;

        internal string TextOf(string k)
        {
            // Missing keys and null values both read as "", so callers cannot tell an absent
            // column from an empty one.
            return this.mappedRow.TryGetValue(k, out MasterDataService.Mapped o) ? o.Value ?? "" : "";
        }

        internal bool IsBlank(string k)
        {
            // True when the property was not mapped at all or its value is null or empty.
            return !this.mappedRow.TryGetValue(k, out MasterDataService.Mapped o) || (o.Value ?? "").Length == 0;
        }

        internal string ValueOf(string p)
        {
            return MasterDataService.Value(this.mappedRow, p);
        }

        /// <summary>
        /// `c.Value` throws if no element is passed. Each of the sheet's key properties is
        /// compared, by position, with the matching entry of `keyParts`. The SAP side is read from
        /// the candidate element through `SapValue`, and `SameKey` uses that field's rules. An
        /// empty key list matches any element.
        /// </summary>
        internal bool MatchesKeys(JsonElement? c)
        {
            return this.sheetScope.sheet.KeyProperties.Select((string k, int i) => new {
                K = k,
                I = i
            }).All((a) => MasterDataService.SameKey(MasterDataService.SapValue(this.sheetScope.outer.definition, c.Value, this.sheetScope.sheet, this.sheetScope.sheet.Fields.First((MasterField f) => f.Property == a.K), this.sheetScope.outer.current), this.keyParts[a.I], this.sheetScope.sheet.Fields.First((MasterField f) => f.Property == a.K)));
        }

        internal bool TitleStartsWith(string w)
        {
            return this.title.StartsWith(w, StringComparison.Ordinal);
        }

        /// <summary>
        /// `rowChanges[0]` requires at least one recorded change; an empty list throws.
        /// </summary>
        internal bool IsFirstChangeColumn(MasterDataService.FileColumn c)
        {
            return c.Label == this.rowChanges[0].Column;
        }
    }

    private sealed class MainScope
    {
        public List<MasterDataService.FileColumn> mainColumns;

        public Dictionary<string, MasterDataService.Mapped> values;

        public bool adding;

        public MasterDefinition definition;

        public JsonElement current;

        public string group;

        public List<MasterPriceList> changedPrices;

        public Func<MasterDataService.ListValue, bool> isGroup;

        internal MasterDataService.FileColumn ColumnOf(string property)
        {
            return this.mainColumns.FirstOrDefault<MasterDataService.FileColumn>((MasterDataService.FileColumn c) => c.Field.Property == property);
        }

        internal string Pick(string property, string whenNew)
        {
            // The file value wins unless it is missing or carries a problem. In that case a new
            // object takes `whenNew`, and an existing one keeps its current SAP value. For
            // example, a property whose value failed to map on an edit falls back to the SAP
            // value, so the edit leaves that field unchanged.
            return !this.values.TryGetValue(property, out MasterDataService.Mapped winner) || winner.Problem != null
                ? (this.adding ? whenNew : MasterDataService.SapValue(this.definition, this.current, this.definition.Main, this.definition.MainField(property), this.current))
                : winner.Value;
        }

        internal bool Changes(string property, string value)
        {
            // When adding, every property counts as a change. Otherwise the value is compared with
            // the current SAP value under the main field's rules.
            return this.adding || !MasterDataService.Same(MasterDataService.SapValue(this.definition, this.current, this.definition.Main, this.definition.MainField(property), this.current), value, false, this.definition.MainField(property));
        }

        internal bool IsGroup(MasterDataService.ListValue g)
        {
            return g.Id == this.group;
        }
    }

    private sealed class PriceListScope
    {
        public MasterPriceList list;

        public MasterDataService.MainScope mainScope;

        public Func<MasterPriceList, bool> isUnchangedDerived;

        internal bool IsUnchangedDerived(MasterPriceList l)
        {
            // Selects price lists derived from this list that are active and that are not
            // themselves among the changed prices (compared by `Number`). These are the dependants
            // that would not be updated on their own.
            return l.Derived && l.Active && l.Base == this.list.Number && !this.mainScope.changedPrices.Any((MasterPriceList c) => c.Number == l.Number);
        }
    }

    private sealed class IdentityScope
    {
        public bool adding;

        public MasterDefinition definition;

        public JsonElement current;

        public string[] identity;

        public Func<(string, string), bool> isIdentity;

        internal string CurrentValue(string property)
        {
            // New objects have no current value, so this returns null when adding.
            return this.adding ? null : MasterDataService.SapValue(this.definition, this.current, this.definition.Main, this.definition.MainField(property), this.current);
        }

        internal bool IsIdentity((string, string) t)
        {
            return this.identity.Contains(t.Item1);
        }

        internal bool Differs((string, string) t)
        {
            // When adding, the current value is null. `string.Equals(null, "X")` is false, so any
            // non-null value counts as different, while a null value counts as equal.
            return !string.Equals(this.CurrentValue(t.Item1), t.Item2, StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsNotIdentity((string, string) t)
        {
            return !this.identity.Contains(t.Item1);
        }
    }

    private sealed class DuplicateScope
    {
        public bool centers;

        public MasterDefinition definition;

        public List<MasterDataService.PlanItem> adds;

        public string property;

        public bool items;

        public Dictionary<MasterDataService.PlanItem, string> valueOf;

        internal bool IsNameCandidate(MasterDataService.PlanItem i)
        {
            // Error items are skipped. Adds always count. When `centers` is set, edits also count
            // if their payload carries the name property, because renaming an existing record can
            // cause a clash as well.
            return !i.Error && (i.Kind == "add" || (this.centers && i.Kind == "edit" && i.Payload?[this.definition.NameProperty] != null));
        }

        internal bool IsValueCandidate(MasterDataService.PlanItem i)
        {
            // Adds count only if they are in `adds`. Edits count only when a value property is
            // named, `items` is set, and the edit's payload sets that property.
            return !i.Error && (this.adds.Contains(i) || (this.property.Length > 0 && this.items && i.Kind == "edit" && i.Payload?[this.property] != null));
        }

        internal bool IsValueColumn(MasterDataService.FileColumn c)
        {
            return c.Path == this.property;
        }

        internal bool IsNameColumn(MasterDataService.FileColumn c)
        {
            return c.Path == this.definition.NameProperty;
        }

        internal string ScopeOf(JsonElement o)
        {
            JsonElement c = default;
            // The scope is "" unless `centers` is set and the record's `InWhichDimension` is a
            // JSON number. For example, 3 becomes "3", so names are compared only within the same
            // dimension.
            return !this.centers || !o.TryGetProperty("InWhichDimension", out c) || c.ValueKind != JsonValueKind.Number
                ? ""
                : c.GetInt64().ToString(CultureInfo.InvariantCulture);
        }

        internal (string, string, string, string) Existing(JsonElement o)
        {
            // Missing key, name or value properties become "", which keeps the tuple comparisons
            // below free of nulls.
            string key = MasterDataService.JsonString(o, this.definition.KeyProperty) ?? "";
            string name = MasterDataService.JsonString(o, this.definition.NameProperty) ?? "";
            // With no value property configured, every existing record gets an empty value.
            string value = this.property.Length != 0 ? MasterDataService.JsonString(o, this.property) ?? "" : "";
            return (key, name, value, this.ScopeOf(o));
        }
    }

    private sealed class ItemScope
    {
        public MasterDataService.PlanItem item;

        public MasterDataService.DuplicateScope duplicates;

        internal bool InScope(string scope)
        {
            // Without `centers`, all records share one scope.
            return !this.duplicates.centers || scope == this.item.Scope;
        }

        internal bool NameTaken((string, string, string, string) p)
        {
            // An existing record clashes when its name matches, ignoring case, its code differs
            // from this item's code, and it lies in the same scope. The record that is being
            // edited therefore does not clash with itself.
            return p.Item2.Equals(this.item.Name, StringComparison.OrdinalIgnoreCase) && !p.Item1.Equals(this.item.Code, StringComparison.OrdinalIgnoreCase) && this.InScope(p.Item4);
        }

        internal bool NameRepeated(MasterDataService.PlanItem o)
        {
            // Compares this item with the other plan items. The item itself and items with empty
            // names are skipped, so unnamed items never count as repeats.
            return !ReferenceEquals(o, this.item) && o.Name.Length > 0 && o.Name.Equals(this.item.Name, StringComparison.OrdinalIgnoreCase) && this.InScope(o.Scope);
        }
    }

    private sealed class LookScope
    {
        public string look;

        public MasterDataService.ItemScope itemScope;

        internal bool ValueTaken((string, string, string, string) p)
        {
            // Unlike the name check, value clashes with existing records ignore the scope.
            return p.Item3.Equals(this.look, StringComparison.OrdinalIgnoreCase) && !p.Item1.Equals(this.itemScope.item.Code, StringComparison.OrdinalIgnoreCase);
        }

        internal bool ValueRepeated(MasterDataService.PlanItem o)
        {
            if (!ReferenceEquals(o, this.itemScope.item))
            {
                // Plan items with no entry in `valueOf` never count as repeats.
                string text = this.itemScope.duplicates.valueOf.GetValueOrDefault(o);
                if (text != null)
                {
                    return text.Equals(this.look, StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }
    }

    private sealed class SeriesScope
    {
        public Dictionary<string, int> defaultBySubType;

        internal MasterDataService.SeriesRow ToSeries(Dictionary<string, object> r)
        {
            // "tYES" is the value this code reads as true for the `IsManual` and `Locked` flags.
            bool manual = MasterDataService.RowString(r, "IsManual") == "tYES";
            int size = MasterDataService.RowNumber(r, "NumSize");
            // Manual series get an empty next-number preview. Otherwise the preview is prefix +
            // next number + suffix, with the number left-padded with zeros to `NumSize` when that
            // is positive. For example, prefix "INV", next number 42 and size 5 give "INV00042",
            // while size 0 gives "INV42".
            return new MasterDataService.SeriesRow(MasterDataService.RowNumber(r, "Series"), MasterDataService.RowString(r, "SeriesName"), MasterDataService.RowString(r, "DocSubType"), MasterDataService.RowString(r, "Locked") == "tYES", manual, manual ? "" : (MasterDataService.RowString(r, "Prefix") + ((size > 0) ? MasterDataService.RowNumber(r, "NextNumber").ToString(CultureInfo.InvariantCulture).PadLeft(size, '0') : MasterDataService.RowNumber(r, "NextNumber").ToString(CultureInfo.InvariantCulture)) + MasterDataService.RowString(r, "Suffix")), true, this.defaultBySubType);
        }
    }

    private sealed class MetadataScope
    {
        public MasterDefinition definition;

        public XDocument xml;

        internal bool IsEntitySet(XElement x)
        {
            // Compares local names only, so the metadata's XML namespace does not matter; the
            // entity set is found by its `Name` attribute.
            return x.Name.LocalName == "EntitySet" && (string)x.Attribute("Name") == this.definition.Entity;
        }

        internal IEnumerable<XElement> PropertiesOf(string type)
        {
            // Searches all descendants for the first entity or complex type with this name. When
            // the name appears more than once, the first one in document order is used.
            XElement xelement = this.xml.Descendants().FirstOrDefault((XElement x) => (x.Name.LocalName == "EntityType" || x.Name.LocalName == "ComplexType") && (string)x.Attribute("Name") == type);
            IEnumerable<XElement> result;
            if (xelement == null)
            {
                result = null;
            }
            else
            {
                // Only direct `Property` children are returned. Navigation properties and
                // properties inherited from a base type are not included.
                result = (from e in xelement.Elements()
                    where e.Name.LocalName == "Property"
                    select e);
            }
            // An unknown type yields an empty sequence instead of null, so callers can enumerate
            // the result without a check.
            return result ?? Array.Empty<XElement>();
        }
    }

    private sealed class TypeScope
    {
        public string type;

        internal bool IsType(XElement x)
        {
            string localName = x.Name.LocalName;
            // Uses the same match as `PropertiesOf`: either type kind, compared by local name and
            // the `Name` attribute.
            return (localName == "EntityType" || localName == "ComplexType") && (string)x.Attribute("Name") == this.type;
        }
    }

    private sealed class TemplateScope
    {
        public MasterDefinition definition;

        public List<DocumentTemplateColumn> columns;

        public Func<MasterSheet, bool> hasSheetColumns;

        internal bool IsNameColumn(DocumentTemplateColumn c)
        {
            return c.Path == this.definition.NameProperty;
        }

        internal bool HasSheetColumns(MasterSheet s)
        {
            // A sheet has columns when any template path begins with its collection followed by a
            // dot.
            return this.columns.Any((DocumentTemplateColumn c) => c.Path.StartsWith(s.Collection + ".", StringComparison.Ordinal));
        }
    }

    private sealed class PathScope
    {
        public string path;

        public string property;

        internal bool IsPath(DocumentTemplateColumn c)
        {
            return c.Path == this.path;
        }

        internal bool IsUnder(string l)
        {
            // True when the path lies strictly below `l`; the path equal to `l` itself does not
            // match.
            return this.path.StartsWith(l + ".", StringComparison.Ordinal);
        }

        internal bool IsProperty(MasterField f)
        {
            return f.Property == this.property;
        }
    }

    private sealed class TemplateSheetScope
    {
        public MasterSheet sheet;

        public Predicate<DocumentTemplateColumn> inSheet;

        internal bool IsInSheet(DocumentTemplateColumn c)
        {
            return c.Path.StartsWith(this.sheet.Collection + ".", StringComparison.Ordinal);
        }
    }

    private sealed class TemplateKeyScope
    {
        public string key;

        public MasterDataService.TemplateSheetScope sheetScope;

        internal bool IsKeyColumn(DocumentTemplateColumn c)
        {
            // A key column's path is the sheet's collection and the key property joined by a dot.
            return c.Path == this.sheetScope.sheet.Collection + "." + this.key;
        }

        internal bool IsKeyField(MasterField f)
        {
            return f.Property == this.key;
        }
    }

    private sealed class ReadScope
    {
        public ISapReads reads;

        public CancellationToken cancellationToken;

        public MasterType type;

        public Func<Dictionary<string, object>, bool> isGroupType;

        internal async Task<List<Dictionary<string, object>>> RowsAsync(string query)
        {
            // Every read is made with default `SapReadArgs` and the shared cancellation token.
            return (await this.reads.ReadAsync(query, new SapReadArgs(), this.cancellationToken)).Rows;
        }

        internal async Task<List<MasterDataService.ListValue>> VatGroupsAsync(bool input)
        {
            // Rows with no category are kept for both directions. Otherwise input reads accept "I"
            // or "bovcInputTax", and output reads accept "O" or "bovcOutputTax".
            return (from g in (await this.RowsAsync("VatGroups")).Where(delegate(Dictionary<string, object> r)
                {
                    string text = MasterDataService.RowValue(r, "Category");
                    // After filtering, rows are grouped by code, and each group's name and
                    // inactive flag come from its first row, so repeated codes give one list
                    // value.
                    return text.Length == 0 || (input ? (text == "I" || text == "bovcInputTax") : (text == "O" || text == "bovcOutputTax"));
                }).GroupBy((Dictionary<string, object> r) => MasterDataService.RowValue(r, "Code"))
                select new MasterDataService.ListValue(g.Key, MasterDataService.RowValue(g.First<Dictionary<string, object>>(), "Name"), "", MasterDataService.Yes(g.First<Dictionary<string, object>>(), "Inactive"))).ToList<MasterDataService.ListValue>();
        }

        internal bool IsGroupType(Dictionary<string, object> r)
        {
            // Compares the row's `Type` with the group type of the current partner type; the
            // comparison is ordinal and case-sensitive.
            return MasterDataService.RowValue(r, "Type") == this.type.GroupType;
        }
    }
}
