namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// A file activation request made on this machine and not answered yet: the install id the licence
/// file must carry, when the request was made, and the hint of the code it was made for (shown on the
/// licence screen so the operator knows which request is waiting).
/// </summary>
public sealed record LicensePendingRequest(string InstallId, DateTimeOffset CreatedAt, string CodeHint);
