/*
 * Describes one master-data read: entity, filter, fields, lists, row limit, count-only flag and
 * select list.
 */
namespace SAP_AddOns_WebApp.Services;

public sealed record MasterReadRequest(
    string Entity,
    MasterFilter Filter,
    MasterReadFields Fields,
    IReadOnlyList<string> Lists,
    int Limit,
    bool CountOnly = false,
    IReadOnlyList<string>? ServiceLayerSelect = null);
