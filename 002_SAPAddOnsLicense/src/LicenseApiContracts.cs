/*
 * Immutable positional records hold the data sent and received for license lookup, deactivation, a
 * nonce-based hello, and update checks and downloads.
 */
namespace SAP_AddOns_License;

/// <summary>
/// Both counts are nullable, so an absent value stays distinct from zero.
/// </summary>
public sealed record LicenseUsage(int? Users, int? Companies);

public sealed record LicenseResponse(SignedLicense License);

public sealed record DeactivateRequest(string ActivationId, string ActivationSecret);

public sealed record HelloRequest(string Nonce);
public sealed record HelloResponse(string Kid, string Host, string Sig);

public sealed record UpdateCheckRequest(string ActivationId, string ActivationSecret, string MachineKey, string InstallId, string AppVersion);

/// <summary>
/// Update is null when no offer is made, while Newest is declared non-nullable.
/// </summary>
public sealed record UpdateCheckResponse(UpdateOffer? Update, string Newest);

public sealed record UpdateOffer(string Version, SignedRelease Release, long Size, string Sha256);

/// <summary>
/// Carries the same credentials as UpdateCheckRequest, but names the wanted Version instead of
/// AppVersion.
/// </summary>
public sealed record UpdateDownloadRequest(string ActivationId, string ActivationSecret, string MachineKey, string InstallId, string Version);
