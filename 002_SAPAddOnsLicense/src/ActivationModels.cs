/*
 * Records for activation and check messages: activation sends a code and device identifiers and
 * gets a signed license plus a secret, which later checks send back.
 */
namespace SAP_AddOns_License;

public sealed record ActivateRequest(string Code, string MachineKey, string HardwareKey, string InstallId, string MachineName, string Host, string AppVersion, string Os);
public sealed record ActivateResponse(SignedLicense License, string ActivationSecret);
public sealed record CheckRequest(string ActivationId, string ActivationSecret, string MachineKey, string HardwareKey, string InstallId, string AppVersion, LicenseUsage Usage);
