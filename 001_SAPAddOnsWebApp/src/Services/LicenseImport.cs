namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Every field is nullable, so a field absent from the request body arrives as null and handlers
/// must check for it.
/// </summary>
public sealed record LicenseActivateInput(string? Code, bool? Replace);

public sealed record LicenseImportInput(string? Text);

public sealed record LicenseNetworkInput(
	string? Mode,
	string? Address,
	string? Auth,
	string? User,
	string? Password);

public sealed record LicenseServerInput(string? Url);

public sealed record LicenseClockInput(double Hours, bool Wake);
