/*
 * Positional record carrying a document query's JSON documents, numbered series names, read source
 * and notes.
 */
using System.Text.Json;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Record equality compares the list and dictionary members by reference, not by their contents.
/// </summary>
public sealed record SapDocumentResult(
    List<JsonElement> Documents,
    bool TooMany,
    Dictionary<int, string> SeriesNames,
    SapReadSource Source,
    IReadOnlyList<string> Notes);
