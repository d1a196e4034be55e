/*
 * Helpers read text from JSON rows and a yes/no flag from the first row of query results,
 * alongside small types for field help, journal dimensions and per-scope property rules.
 */
using System.Globalization;
using System.Text.Json;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using SAP_AddOns_WebApp.Models;
using UdfSapService = SAP_AddOns_WebApp.Services.UdfSapService;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentTemplateService
{
    /// <summary>
    /// Gives the property's text, or an empty string when the field is missing or JSON null, so
    /// callers never get null.
    /// </summary>
    internal static string Str(JsonElement row, string field)
    {
        return row.TryGetProperty(field, out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : "";
    }

    /// <summary>
    /// Works like Str but trims surrounding whitespace.
    /// </summary>
    internal static string BdString(JsonElement row, string name)
    {
        return row.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString().Trim() : "";
    }

    private sealed record FieldHelp(string Meaning, string Note, string Source, params (string Value, string Meaning)[] Values);

    private sealed record JournalDimension(int Code, string Name, bool Active);

    /// <summary>
    /// Only the first row is checked; an empty list or missing column yields false.
    /// </summary>
    private static bool Yes(List<Dictionary<string, object?>> rows, string column)
    {
        if (rows.Count == 0)
            return false;
        var value = Convert.ToString(rows[0].GetValueOrDefault(column), CultureInfo.InvariantCulture);
        // Both the "Y" and "tYES" spellings count as true.
        return value is "Y" or "tYES";
    }

    private sealed class FieldRule
    {
        public string Scope { get; set; } = "";
        public string Property { get; set; } = "";
        public bool Writable { get; set; }
        public string Label { get; set; } = "";
    }
}
