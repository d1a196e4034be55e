/*
 * Holds what the device remembers as an immutable record, which LicenseFiles serializes and
 * encrypts into state.dat.
 */
namespace SAP_AddOns_WebApp.Services;

// What this device remembers between checks.
public sealed record LicenseLocalState
{
	/// <summary>
	/// InstallId defaults to empty rather than null, while the other values start as null or zero.
	/// </summary>
	public string InstallId { get; init; } = "";

	public string? ActivationId { get; init; }

	public string? Secret { get; init; }

	public DateTimeOffset? ServerAt { get; init; }

	public DateTimeOffset? LocalAt { get; init; }

	public DateTimeOffset? LatestCheckedAt { get; init; }

	public DateTimeOffset? LastAttemptAt { get; init; }

	public string? LastError { get; init; }

	public int FailedChecks { get; init; }

	public Dictionary<string, DateTimeOffset> Companies { get; init; } = new();
}
