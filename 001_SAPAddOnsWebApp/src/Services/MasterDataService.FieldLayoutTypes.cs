/*
 * Holds the per-definition lookup state and the small record types that the master-data service
 * uses to lay out generated files. FieldSet indexes fields by path, and each of its keyed
 * collections compares keys case-sensitively. LinkNotesFor reads those notes through the columns
 * of a sheet layout.
 */
namespace SAP_AddOns_WebApp.Services;

public sealed partial class MasterDataService
{
    internal sealed class FieldSet
    {
        public FieldSet(MasterDefinition definition)
        {
            Def = definition;
            // Ordinal comparison makes "Name" and "name" separate entries, so lookups must use a
            // path's exact casing.
            ByPath = new Dictionary<string, (MasterSheet Sheet, MasterField Field)>(StringComparer.Ordinal);
            UserValues = new Dictionary<string, List<ListValue>>(StringComparer.Ordinal);
            NoDropdown = new HashSet<string>(StringComparer.Ordinal);
            LinkNotes = new Dictionary<string, string>(StringComparer.Ordinal);
            UserMandatory = new Dictionary<string, bool>(StringComparer.Ordinal);
            PriceLists = new List<MasterPriceList>();
            Unoffered = new HashSet<string>(StringComparer.Ordinal);
            Notes = new List<string>();
        }

        public MasterDefinition Def { get; }

        public Dictionary<string, (MasterSheet Sheet, MasterField Field)> ByPath { get; }

        public Dictionary<string, List<ListValue>> UserValues { get; }

        public HashSet<string> NoDropdown { get; }

        public Dictionary<string, string> LinkNotes { get; }

        /// <summary>The distinct link notes of the columns the given sheets lay out.</summary>
        public IEnumerable<string> LinkNotesFor(IEnumerable<SheetLayout> layout) =>
            layout
                .SelectMany(s => s.Columns)
                .Select(c => LinkNotes.GetValueOrDefault(c.Path))
                .OfType<string>()
                .Distinct(StringComparer.Ordinal);

        public Dictionary<string, bool> UserMandatory { get; }

        public List<MasterPriceList> PriceLists { get; }

        /// <summary>
        /// This is the only settable member; every collection is created in the constructor, and
        /// after that only its contents change.
        /// </summary>
        public bool MultipleDimensions { get; set; }

        public HashSet<string> Unoffered { get; }

        public List<string> Notes { get; }

        /// <summary>
        /// Returns null for an unknown path instead of throwing, so callers can test a path before
        /// they use its sheet and field.
        /// </summary>
        public (MasterSheet Sheet, MasterField Field)? Get(string path)
        {
            if (!ByPath.TryGetValue(path, out var entry))
            {
                return null;
            }

            return entry;
        }
    }

    /// <summary>
    /// Context defaults to an empty string and Inactive to false, so a value built from just an id
    /// and a name counts as active.
    /// </summary>
    internal sealed record ListValue(string Id, string Name, string Context = "", bool Inactive = false);

    internal sealed record FileColumn(string Path, string Label, MasterSheet Sheet, MasterField Field);

    internal sealed record SheetLayout(MasterSheet Sheet, List<FileColumn> Columns);

    internal sealed record FileInfo(
        string Entity,
        string CardType,
        string Kind,
        string Environment,
        string Host,
        string Company,
        string Mode,
        string Series);

    internal sealed record PriceColumns(IReadOnlyList<int> Lists, bool Currency, bool Only)
    {
        /// <summary>
        /// A shared empty value with no price list indices, and with Currency and Only both false.
        /// </summary>
        public static readonly PriceColumns None = new(Array.Empty<int>(), false, false);
    }

    /// <summary>A generated file, its name and the id of its preview, if any.</summary>
    public sealed partial record Download(byte[] Content, string Name, string? PreviewId);
}
