using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.AspNetCore.Http;
using SAP_AddOns_WebApp.Models;
using Sap.Data.Hana;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class MasterDataService
{
    /// <summary>
    /// The example sheet: an intro line, then one block per sheet of the layout with its
    /// header row and the example rows, so it shows how a row is filled.
    /// </summary>
    static void WriteExamples(XLWorkbook book, MasterDefinition definition,
        List<SheetLayout> layout,
        Dictionary<MasterSheet, List<Dictionary<string, object?>>> examples,
        MasterType type)
    {
        IXLWorksheet exampleSheet = book.Worksheets.Add(ExampleSheet);
        int rowIndex = 1;
        exampleSheet.Cell(rowIndex, 1).Value = ExampleIntro;
        exampleSheet.Cell(rowIndex, 1).Style.Font.Italic = true;
        rowIndex += 2;

        // Widths are shared across all blocks by column number, since every block is stacked on
        // the same sheet.
        Dictionary<int, double> widths = [];

        foreach ((MasterSheet sheet, List<FileColumn> columns) in layout)
        {
            exampleSheet.Cell(rowIndex, 1).Value = definition.ExampleTitle(sheet, type);
            exampleSheet.Cell(rowIndex, 1).Style.Font.Bold = true;
            rowIndex++;

            // The import id column comes first when the definition has one, so data columns shift
            // right by one.
            string[] headers = [.. (definition.HasImportId
                    ? new[] { definition.ImportIdLabel } : [])
                .Concat(columns.Select(c => c.Label))];
            for (int i = 0; i < headers.Length; i++)
            {
                IXLCell cell = exampleSheet.Cell(rowIndex, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#1D4ED8");
                // Widths start at 12 and grow to fit the longest text, capped at 40; a
                // 30-character header gives 34. Headers get 4 extra for the bold font, values 2.
                widths[i + 1] = Math.Max(widths.GetValueOrDefault(i + 1, 12),
                    Math.Min(headers[i].Length + 4, 40));
            }
            rowIndex++;

            // A sheet with no examples still gets its title and header row.
            foreach (var values in examples.GetValueOrDefault(sheet) ?? [])
            {
                string[] row =
                [
                    .. (definition.HasImportId
                        ? new[] { Convert.ToString(values.GetValueOrDefault("ImportId"),
                            CultureInfo.InvariantCulture) ?? "" }
                        : Array.Empty<string>()),
                    .. columns.Select(c => Shown(values.GetValueOrDefault(c.Path))),
                ];
                for (int i = 0; i < row.Length; i++)
                {
                    exampleSheet.Cell(rowIndex, i + 1).Value = row[i];
                    widths[i + 1] = Math.Max(widths.GetValueOrDefault(i + 1, 12),
                        Math.Min(row[i].Length + 2, 40));
                }
                rowIndex++;
            }
            // An empty row separates the blocks.
            rowIndex++;
        }

        foreach ((int column, double width) in widths)
            exampleSheet.Column(column).Width = width;
        exampleSheet.SetTabColor(XLColor.FromHtml("#6B7280"));
    }

    /// <summary>
    /// How many columns the import pins: the id and the code/name pair identify a row in
    /// the preview, and wide master files scroll sideways a long way without it.
    /// </summary>
    static int Frozen(MasterDefinition definition, List<FileColumn> mainColumns)
    {
        // Only items and cost centers pin more than the first column.
        if (definition is not (ItemDefinition or CostCenterDefinition)) return 1;
        // Counts the leading key/name columns of the main sheet, plus the import id column, with
        // at least one pinned. If the first column is neither key nor name, only the id (or one
        // column) is pinned.
        return Math.Max(1, (definition.HasImportId ? 1 : 0)
            + mainColumns.TakeWhile(c => c.Path == definition.KeyProperty
                || c.Path == definition.NameProperty).Count());
    }

    /// <summary>
    /// The preview shape: first rows of each sheet plus the live count, so the business role
    /// sees what the import reads before anything is written.
    /// </summary>
    static MasterPreview Preview(string fileName, List<SheetLayout> layout,
        Dictionary<MasterSheet, List<Dictionary<string, object?>>> rows,
        Dictionary<MasterSheet, List<Dictionary<string, object?>>>? examples,
        FieldSet fields, Dictionary<string, List<ListValue>> lists,
        MasterType type)
    {
        MasterDefinition definition = fields.Def;
        // layout must hold at least one sheet: its first entry is treated as the main sheet for
        // the frozen count.
        MasterPreview preview = new()
        {
            FileName = fileName,
            Partners = rows.GetValueOrDefault(definition.Main)?.Count ?? 0,
            Frozen = Frozen(definition, layout[0].Columns),
        };
        foreach ((MasterSheet sheet, List<FileColumn> columns) in layout)
        {
            List<Dictionary<string, object?>> sheetRows = rows.GetValueOrDefault(sheet) ?? [];
            preview.Sheets.Add(new MasterPreviewSheet
            {
                Name = sheet.Name,
                Columns = PreviewColumns(columns, fields, lists),
                Rows = [.. sheetRows.Take(PreviewRows).Select(r => columns.Select(c => Shown(r.GetValueOrDefault(c.Path))).ToList())],
                Total = sheetRows.Count,
            });
        }
        // The example sheet, one section per block of the layout.
        if (examples is not null)
            preview.Sheets.Add(new MasterPreviewSheet
            {
                Name = ExampleSheet,
                Kind = "example",
                Sections = layout.Select(setLayout => new MasterPreviewSection
                {
                    Title = definition.ExampleTitle(setLayout.Sheet, type),
                    Entries = ExamplePreview(definition, setLayout.Columns, examples.GetValueOrDefault(setLayout.Sheet) ?? []),
                })
                .ToList(),
            });
        // Guide and reference sheets carry no data, so the preview only lists them by name.
        preview.Sheets.Add(new MasterPreviewSheet { Name = GuideSheet, Kind = "info" });
        preview.Sheets.Add(new MasterPreviewSheet { Name = ReferenceSheet, Kind = "info" });
        return preview;
    }

    /// <summary>
    /// True when the chosen series is numbered by hand. A negative series counts as
    /// manual; a series lookup that fails counts as not manual.
    /// </summary>
    async Task<bool> IsManualAsync(MasterDefinition definition, ISapReads reads,
        UdfSapTargetRow target, MasterType type, int series, CancellationToken cancellationToken)
    {
        // A negative series is taken as manual without asking the service.
        if (series < 0) return true;
        try
        {
            IReadOnlyList<MasterSeriesOption> options = SeriesOf(
                await SeriesAsync(definition, reads, target, cancellationToken), type.Code);
            return options.FirstOrDefault(s => s.Series == series)?.Manual ?? false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException
            || !cancellationToken.IsCancellationRequested) { return false; }
    }

    /// <summary>
    /// Whether the company uses multi branches. The query failing is tolerable here: the
    /// answer is then no, and a note says why.
    /// </summary>
    static async Task<bool> BranchesAsync(ISapReads reads,
        CancellationToken cancellationToken, List<string>? notes = null)
    {
        try
        {
            var rows = (await reads.ReadAsync("CompanySettings", new SapReadArgs(),
                cancellationToken)).Rows;
            // Both "Y" and "tYES" count as yes, since the setting can come back in either form; no
            // row means no branches.
            return rows.Count > 0 && Convert.ToString(
                rows[0].GetValueOrDefault("MultipleBranches"),
                CultureInfo.InvariantCulture) is "Y" or "tYES";
        }
        catch (Exception ex) when (ex is not OperationCanceledException
            || !cancellationToken.IsCancellationRequested)
        {
            notes?.Add("Không đọc được công ty có dùng chi nhánh không: " + SapReadQueries.Reason(ex));
            return false;
        }
    }

    /// <summary>
    /// The properties an export selects: the key, the hidden fields, the name, every
    /// non-virtual field of the main sheet and the fields the lists need, each once.
    /// </summary>
    internal static List<string> ServiceLayerSelect(MasterDefinition definition,
        IEnumerable<SheetLayout> layout)
    {
        // The key comes first and the name after the hidden fields; Distinct keeps the first
        // occurrence of each property, compared by ordinal.
        return [.. definition.HiddenFields.Select(f => f.Property)
            .Prepend(definition.KeyProperty)
            .Append(definition.NameProperty)
            .Concat(layout.Where(s => s.Sheet.IsMain)
                .SelectMany(s => s.Columns)
                .Where(c => !c.Field.IsVirtual)   // A virtual field has no property to project.
                .Select(c => c.Field.Property))
            .Concat(ReadLists(layout))
            .Distinct(StringComparer.Ordinal)];
    }

    /// <summary>The export grid: one main-sheet row per record and one row per child line on each other sheet.</summary>
    static Dictionary<MasterSheet, List<Dictionary<string, object?>>> ExportRows(
        List<JsonElement> objects, List<SheetLayout> layout,
        FieldSet fields, Dictionary<string, List<ListValue>> lists)
    {
        Dictionary<MasterSheet, List<Dictionary<string, object?>>> tables =
            layout.ToDictionary(s => s.Sheet, _ => new List<Dictionary<string, object?>>());

        int number = 0;
        foreach (JsonElement source in objects)
        {
            // The running number links each record's main row to its child rows on the other
            // sheets; it restarts at 1 for every export and is not the record's key.
            string id = (++number).ToString(CultureInfo.InvariantCulture);
            foreach ((MasterSheet sheet, List<FileColumn> columns) in layout)
            {
                if (sheet.IsMain)
                {
                    Dictionary<string, object?> row = new() { ["ImportId"] = id };
                    foreach (FileColumn column in columns)
                        row[column.Path] = Display(source, column, fields, lists, source);
                    tables[sheet].Add(row);
                }
                else if (source.TryGetProperty(sheet.Collection, out JsonElement collection)
                         && collection.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in collection.EnumerateArray())
                    {
                        Dictionary<string, object?> row = new() { ["ImportId"] = id };
                        foreach (FileColumn column in columns)
                            row[column.Path] = Display(item, column, fields, lists, source);
                        tables[sheet].Add(row);
                    }
                }
            }
        }
        return tables;
    }

    /// <summary>
    /// The cell for one column of one row. Yes/no values, enumerations and lookups are
    /// written as the readable text the import reads back; dates and numbers as typed values.
    /// </summary>
    internal static object? Display(JsonElement source, FileColumn column,
        FieldSet fields, Dictionary<string, List<ListValue>> lists, JsonElement owner)
    {
        MasterField field = column.Field;
        string? raw = SapValue(fields.Def, source, column.Sheet, field, owner);
        if (raw is null) return null;

        switch (field.Kind)
        {
            case MasterKind.YesNo:
                // Values other than tYES/tNO pass through unchanged, and so does any value that
                // fails to parse or match below, so the cell still shows what the service sent.
                return raw == "tYES" ? "Yes" : raw == "tNO" ? "No" : raw;
            case MasterKind.Enum:
                return field.Options?.FirstOrDefault(o => o.Value == raw) is { } option
                    ? MasterDefinition.OptionText(option)
                    : raw;
            case MasterKind.Date:
                return DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime date) ? date : raw;
            case MasterKind.Number:
                return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture,
                    out double number)
                    ? (object?)(field.ClearTo is not null && number == 0 ? null : number)
                    : raw;
            case MasterKind.Integer:
                return long.TryParse(raw, CultureInfo.InvariantCulture, out long integer)
                    ? integer : raw;
            case MasterKind.Lookup:
            case MasterKind.IntegerLookup:
                // Show the current name so an edit can be made without looking up the id.
                return ValuesOf(field, column.Path, fields, lists)?
                    .FirstOrDefault(v => v.Id.Equals(raw, StringComparison.OrdinalIgnoreCase)) is
                    { } value ? ListText(value) : raw;
            default:
                return raw;
        }
    }

    /// <summary>The value a field holds on the row it sits on, or null to leave the cell empty.</summary>
    internal static string? SapValue(MasterDefinition definition, JsonElement source,
        MasterSheet sheet, MasterField field, JsonElement owner)
    {
        if (sheet.IsMain && field.Property == BpFields.Active && field.IsVirtual)
        {
            // The virtual Active column is derived from Valid and Frozen on the owning record. It
            // reads No when Valid is "tNO" or Frozen is "tYES", Yes otherwise, and stays empty
            // when neither property is present.
            bool open = Raw(owner, BpFields.Valid) is not null || Raw(owner, BpFields.Frozen) is not null;
            return open ? "tNO".Equals(Raw(owner, BpFields.Valid), StringComparison.OrdinalIgnoreCase)
                || "tYES".Equals(Raw(owner, BpFields.Frozen), StringComparison.OrdinalIgnoreCase)
                ? YnNo : YnTrue
                : null;
        }

        // A field tied to a child row reads from the owner's collection: the first child whose key
        // parses to the referenced number supplies the value. No match, or no array, leaves the
        // cell empty.
        MasterRowRef? reference = field.Row;
        if (reference is not null)
        {
            if (!owner.TryGetProperty(reference.Collection, out JsonElement collection)
                || collection.ValueKind != JsonValueKind.Array) return null;
            foreach (JsonElement child in collection.EnumerateArray())
                if (Raw(child, reference.KeyProperty) is { } key
                    && long.TryParse(key, CultureInfo.InvariantCulture, out long value)
                    && value == reference.Key)
                    return Raw(child, reference.Property);
            return null;
        }
        // Virtual fields have no property of their own, so the definition computes them from the
        // row and its owner.
        if (field.IsVirtual) return definition.VirtualValue(source, sheet, field, owner);
        return Raw(source, field.Property);
    }

    static string? Raw(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(property, out JsonElement value))
            return null;
        // Booleans become "tYES"/"tNO" so they go through the same yes/no text as the service's
        // own enum values. Whole numbers keep their integer form; others use "R" so the double
        // reads back to the same value, e.g. 0.1 stays "0.1".
        string? text = value.ValueKind switch
        {
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.TryGetInt64(out long number)
                ? number.ToString(CultureInfo.InvariantCulture)
                : value.GetDouble().ToString("R", CultureInfo.InvariantCulture),
            JsonValueKind.True => "tYES",
            JsonValueKind.False => "tNO",
            _ => value.GetRawText(),
        };
        if (text is null) return null;
        // A value shaped like an ISO timestamp (dash at index 4, 'T' at index 10, at least 19
        // characters) is cut to its first KeptChecks characters, so a time part the service adds
        // to a date does not reach the cell or the Date parse.
        if (text.Length >= 19 && text[4] == '-' && text[10] == 'T') text = text[..KeptChecks];
        // A value that is empty or only whitespace counts as absent, so the cell stays empty
        // rather than holding blanks.
        return text.Trim().Length == 0 ? null : text;
    }

    static string DataType(MasterField field) => field.Kind switch
    {
        MasterKind.Date => "Edm.DateTime",
        MasterKind.Number => "Edm.Double",
        MasterKind.Integer => "Edm.Int32",
        _ => "Edm.String",
    };

    /// <summary>
    /// The values a column's dropdown offers: Yes/No, an enumeration's option texts or a
    /// lookup's active entries; null when the column gets no dropdown.
    /// </summary>
    internal static List<string>? ListTexts(FileColumn column, FieldSet fields,
        Dictionary<string, List<ListValue>> lists)
    {
        return column.Field.Kind switch
        {
            MasterKind.YesNo => ["Yes", "No"],
            MasterKind.Enum => column.Field.Options?.Select(MasterDefinition.OptionText).ToList(),
            MasterKind.Lookup or MasterKind.IntegerLookup =>
                fields.NoDropdown.Contains(column.Path)
                    ? null
                    : ValuesOf(column.Field, column.Path, fields, lists)?
                  .Where(v => !v.Inactive).Select(ListText).ToList(),
            _ => null,
        };
    }
}
