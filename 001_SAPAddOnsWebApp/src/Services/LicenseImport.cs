namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Every field is nullable, so a field absent from the request body arrives as null and handlers
/// must check for it.
/// </summary>
public sealed record LicenseActivateInput(string? Code, bool? Replace);

public sealed record LicenseImportInput(string? Text);

/// <summary>
/// Proxy settings for calls to the license server: the form sends them and network.dat stores them.
/// A field left out takes its default, so an empty object means the system proxy with no account.
/// </summary>
public sealed record LicenseNetworkSettings(
	string? Mode = "system",
	string? Address = "",
	string? Auth = "none",
	string? User = "",
	string? Password = "");

public sealed record LicenseServerInput(string? Url);

public sealed record LicenseClockInput(double Hours, bool Wake);
