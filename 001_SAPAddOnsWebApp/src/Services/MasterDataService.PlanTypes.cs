/*
 * Helpers and state holders for checking an uploaded master-data file and planning its import. The
 * row readers turn loosely typed row dictionaries into trimmed invariant-culture strings,
 * integers, dates and yes/no flags. The JSON readers pull values out of elements, and the
 * worksheet helpers find or append header columns by matching the text in row 1. CheckRun keeps
 * one check's inputs, stage, message and result, and it can be cancelled through its token source.
 * Plan bundles the parsed file with its definition, fields and lists and collects one PlanItem per
 * imported object, holding before/after values, changes, issues and undo data.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class MasterDataService
{
    /// <summary>
    /// Resolves a code against the plan's "Dimensions" list. A null code gives "". An unmatched
    /// code, or a plan with no such list, gives the code itself, so "D1" with no entry stays "D1".
    /// </summary>
    private static string DimensionText(string code, Plan plan)
    {
        if (code != null)
        {
            // A missing "Dimensions" key yields null, and the null-conditional then leaves v null,
            // which falls back to returning the code.
            ListValue v = CollectionExtensions.GetValueOrDefault<string, List<ListValue>>((IReadOnlyDictionary<string, List<ListValue>>)plan.Lists, "Dimensions")?.FirstOrDefault((ListValue d) => d.Id == code);
            if (v is null)
            {
                return code;
            }

            return ListText(v);
        }
        return "";
    }

    /// <summary>
    /// A missing key or null value gives "". Other values are formatted with the invariant culture,
    /// so 1.5 reads as "1.5" whatever the server culture is, and are then trimmed.
    /// </summary>
    internal static string RowText(Dictionary<string, object> row, string name)
    {
        return Convert.ToString(CollectionExtensions.GetValueOrDefault<string, object>((IReadOnlyDictionary<string, object>)row, name), (IFormatProvider)CultureInfo.InvariantCulture)?.Trim() ?? "";
    }

    /// <summary>
    /// Returns null unless the value is already a DateTime or is text that parses as a date.
    /// </summary>
    internal static DateTime? RowDate(
    Dictionary<string, object> row, string name)
    {
        if (CollectionExtensions.GetValueOrDefault<string, object>((IReadOnlyDictionary<string, object>)row, name) is DateTime time)
        {
            return time;
        }

        // Only the first 10 characters of longer text are parsed, so a timestamp loses its time
        // part. Text shorter than 10 characters is parsed whole.
        if (CollectionExtensions.GetValueOrDefault<string, object>((IReadOnlyDictionary<string, object>)row, name) is string text && DateTime.TryParse(text.Length >= 10 ? text.Substring(0, 10) : text, (IFormatProvider)CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
        {
            return result;
        }

        return null;
    }

    /// <summary>
    /// Returns null both for a missing property and for a non-string value such as a number or JSON
    /// null. Use JsonValueText when any kind should become text.
    /// </summary>
    internal static string JsonString(JsonElement o, string p)
    {
        if (!o.TryGetProperty(p, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    /// <summary>
    /// Behaves exactly like RowText.
    /// </summary>
    internal static string RowValue(Dictionary<string, object> row, string name)
    {
        return Convert.ToString(CollectionExtensions.GetValueOrDefault<string, object>((IReadOnlyDictionary<string, object>)row, name), (IFormatProvider)CultureInfo.InvariantCulture)?.Trim() ?? "";
    }

    /// <summary>
    /// Returns 0 for a missing, blank, non-integer or out-of-range value, so a real 0 cannot be
    /// told apart from a failure. "12.0" also gives 0, because NumberStyles.Integer allows no
    /// decimal point.
    /// </summary>
    internal static int RowInt(Dictionary<string, object> row, string name)
    {
        if (!int.TryParse(RowValue(row, name), NumberStyles.Integer, (IFormatProvider)CultureInfo.InvariantCulture, out var result))
        {
            return 0;
        }

        return result;
    }

    internal static string RowString(Dictionary<string, object> row, string name)
    {
        return Convert.ToString(CollectionExtensions.GetValueOrDefault<string, object>((IReadOnlyDictionary<string, object>)row, name), (IFormatProvider)CultureInfo.InvariantCulture)?.Trim() ?? "";
    }

    /// <summary>
    /// Same parsing and fallback to 0 as RowInt, built on RowString.
    /// </summary>
    internal static int RowNumber(Dictionary<string, object> row, string name)
    {
        if (!int.TryParse(RowString(row, name), NumberStyles.Integer, (IFormatProvider)CultureInfo.InvariantCulture, out var result))
        {
            return 0;
        }

        return result;
    }

    /// <summary>
    /// Missing properties and JSON null become "". A string gives its unquoted value, and other
    /// kinds give their textual form.
    /// </summary>
    private static string JsonValueText(string name, JsonElement row)
    {
        if (!row.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return "";
        }

        return value.ToString();
    }

    /// <summary>
    /// Virtual fields, or a null predicate, always count as known. Only real fields are passed to
    /// the predicate.
    /// </summary>
    private static bool IsKnownField(MasterSheet sheet, MasterField field, Func<MasterSheet, MasterField, bool> known)
    {
        if (known != null && !field.IsVirtual)
        {
            return known(sheet, field);
        }

        return true;
    }

    internal static string Field(Dictionary<string, object> row, string name)
    {
        return Convert.ToString(CollectionExtensions.GetValueOrDefault<string, object>((IReadOnlyDictionary<string, object>)row, name), (IFormatProvider)CultureInfo.InvariantCulture)?.Trim() ?? "";
    }

    /// <summary>
    /// Accepts exactly "tYES" or "Y" after trimming. The comparison is case-sensitive, so "y" or
    /// "Yes" are false.
    /// </summary>
    internal static bool Yes(Dictionary<string, object> row, string name)
    {
        string text = Field(row, name);
        if (!(text == "tYES"))
        {
            return text == "Y";
        }

        return true;
    }

    /// <summary>
    /// Reads the header text in row 1 of the marker sheet at the given column.
    /// </summary>
    private static string MarkerText(int column, IXLWorksheet marker)
    {
        return marker.Cell(1, column).GetString();
    }

    /// <summary>
    /// Status is compared with ordinal equality, so case must match.
    /// </summary>
    private static int CountStatus(string status, IEnumerable<(PlanItem Item, MasterJobRow Row)> rows)
    {
        return rows.Count(((PlanItem Item, MasterJobRow Row) r) => r.Row.Status == status);
    }

    /// <summary>
    /// Scans only the used cells of row 1 from left to right and returns the first whose trimmed
    /// text equals path exactly. Returns null when none matches.
    /// </summary>
    internal static int? FindColumn(IXLWorksheet sheet, string path)
    {
        return (from c in sheet.Row(1).CellsUsed()
                where c.GetString().Trim() == path
                select c).FirstOrDefault()?.Address.ColumnNumber;
    }

    /// <summary>
    /// An existing column is reused. Otherwise the field key goes in row 1 after the last used
    /// cell, and the bold label goes in row 2. If the last used cell is in column 5, the new column
    /// is 6; an empty row 1 gives column 1.
    /// </summary>
    private static int EnsureColumn(string field, string label, double width, IXLWorksheet main)
    {
        if (FindColumn(main, field) is int result)
        {
            return result;
        }

        int column = (main.Row(1).LastCellUsed()?.Address.ColumnNumber ?? 0) + 1;
        main.Cell(1, column).Value = field;
        main.Cell(2, column).Value = label;
        main.Cell(2, column).Style.Font.Bold = true;
        main.Column(column).Width = width;
        return column;
    }

    /// <summary>
    /// State for one check of an uploaded file. The required members are fixed at creation, and the
    /// settable ones are updated as the check proceeds.
    /// </summary>
    private sealed class CheckRun
    {
        public required MasterDefinition Definition { get; init; }

        public required MasterCheckOptions Options { get; init; }

        public required string FileName { get; init; }

        public required byte[] File { get; init; }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");

        public object Gate { get; } = new object();

        public CancellationTokenSource Cancel { get; } = new CancellationTokenSource();

        /// <summary>
        /// Starts as "RUNNING". FinishedAt stays null until something sets it.
        /// </summary>
        public string Status { get; set; } = "RUNNING";

        public string[] Stages { get; } = new string[4] { "Đọc file", "Đọc SAP", "So sánh với SAP", "Kiểm tra danh mục, độ dài, UDF" };

        public int Stage { get; set; }

        public string Message { get; set; } = "Đang đọc file...";

        public MasterCheckResult Result { get; set; }

        public Plan Plan { get; set; }

        public DateTimeOffset? FinishedAt { get; set; }
    }

    /// <summary>
    /// Required members are fixed when the plan is built. Items, NameCodes, PriceDecimals and
    /// GroupUnits are filled in afterwards.
    /// </summary>
    internal sealed class Plan
    {
        public required MasterDefinition Def { get; init; }

        public required UdfSapTargetRow Target { get; init; }

        public required MasterType Type { get; init; }

        public required string Mode { get; init; }

        public required int Series { get; init; }

        public required bool Manual { get; init; }

        public required bool IgnoreCode { get; init; }

        public required bool ServiceLayerWrites { get; init; }

        public required string FileName { get; init; }

        public required byte[] Content { get; init; }

        public required FieldSet Fields { get; init; }

        public required Dictionary<string, List<ListValue>> Lists { get; init; }

        public required List<SheetLayout> Layout { get; init; }

        public required ParsedFile File { get; init; }

        public List<PlanItem> Items { get; } = new List<PlanItem>();

        public bool NameCodesKnown { get; set; }

        /// <summary>
        /// Outer keys match case-insensitively. The inner sets use the default comparer, so their
        /// codes match case-sensitively.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>> NameCodes { get; } = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>(System.StringComparer.OrdinalIgnoreCase);

        public int? PriceDecimals { get; set; }

        public Dictionary<string, HashSet<string>> GroupUnits { get; set; }

        public List<MasterPriceList> PriceLists => Fields.PriceLists;

        /// <summary>
        /// Evaluated through ReadLists on every access rather than stored.
        /// </summary>
        public List<string> ListCollections => MasterDataService.ReadLists(Layout);
    }

    /// <summary>
    /// One planned action for a file object, tracing its values, changes, issues and undo data.
    /// </summary>
    internal sealed class PlanItem
    {
        public int Row { get; init; }

        public string ImportId { get; init; } = "";

        public string Kind { get; set; } = "";

        public string Code { get; set; } = "";

        public string Name { get; set; } = "";

        /// <summary>
        /// Before and After use ordinal keys, so field names must match case exactly.
        /// </summary>
        public Dictionary<string, string> Before { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

        public Dictionary<string, string> After { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

        public List<MasterChange> Changes { get; } = new List<MasterChange>();

        public List<DocumentIssue> Issues { get; } = new List<DocumentIssue>();

        /// <summary>
        /// Recomputed on each read. It is true once any issue has severity exactly "error".
        /// </summary>
        public bool Error => Issues.Any((DocumentIssue i) => i.Severity == "error");

        public string Skip { get; set; } = "";

        public JsonObject Payload { get; set; }

        public int UndoGaps { get; set; }

        public bool Deactivated { get; set; }

        public Dictionary<string, object> UndoMain { get; } = new Dictionary<string, object>(StringComparer.Ordinal);

        public Dictionary<string, List<Dictionary<string, object>>> UndoLists { get; } = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.Ordinal);

        public List<(FileColumn Field, string Value)> PartnerRefs { get; } = new List<(FileColumn, string)>();

        public System.Collections.Generic.List<(FileColumn Field, string Current, string Wanted)> Locked { get; } = new System.Collections.Generic.List<(FileColumn, string, string)>();

        public string Scope { get; set; } = "";

        public string ScopeText { get; set; } = "";

        /// <summary>
        /// The row is written: added, or edited under its code. Only these are checked for
        /// look-alikes.
        /// </summary>
        public bool UpdateByCode => Kind is "add" or "edit";

        /// <summary>One entry per list row an edit adds, naming the kind of row (e.g. "địa chỉ").</summary>
        public List<string> AddedRows { get; } = new List<string>();
    }

    /// <summary>
    /// Each list row keeps its own sheet row number beside its values.
    /// </summary>
    private sealed record FileObject(string ImportId, int Row, Dictionary<string, object> Values, Dictionary<string, List<(int Row, Dictionary<string, object> Values)>> Lists);

    /// <summary>
    /// Warn and ByMarker default to false when they are not given.
    /// </summary>
    private sealed record Mapped(string Value, bool Clear, string Problem, bool Warn = false, bool ByMarker = false);

    private sealed record OldDefault(MasterSheet Sheet, Dictionary<string, string> Keys);

    private sealed partial record SeriesRow(int Series, string Name, string SubType, bool Locked, bool Manual, string NextCode, bool Padded, IReadOnlyDictionary<string, int> Defaults);
}
