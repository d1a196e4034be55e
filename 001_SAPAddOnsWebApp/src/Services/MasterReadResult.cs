/*
 * Holds a master read's JSON objects, count, too-many flag, source and notes.
 */
using System.Text.Json;

namespace SAP_AddOns_WebApp.Services;

public sealed record MasterReadResult(
    List<JsonElement> Objects,
    int Count,
    bool TooMany,
    SapReadSource Source,
    IReadOnlyList<string> Notes);
