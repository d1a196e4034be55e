/*
 * Data shapes for a lookup reply: a success flag, a message, and two lists of code, name, kind and
 * type items.
 */
namespace SAP_AddOns_WebApp.Models;

using System.Collections.Generic;

public sealed record SapLookupItem(string Code, string Name, string Kind, string Type);

public sealed class SapLookupResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public List<SapLookupItem> Items { get; set; } = [];
    public List<SapLookupItem> SapTables { get; set; } = [];
}
