namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// One document read: the entity (e.g. Invoices or Drafts), its filter, the projection, the
/// largest number of documents and the template paths the caller needs (the Service Layer only
/// fields among them are read there).
/// </summary>
public sealed record SapDocumentRequest(
    string Entity,
    SapDocumentFilter Filter,
    SapDocumentFields Fields,
    int Limit,
    IReadOnlyList<string>? Paths = null);
