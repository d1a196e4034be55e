namespace SAP_AddOns_License;

/// <summary>
/// The signed license payload — what a customer buys.
/// Two editions × three packages × three kinds. A key = payload + signature.
/// The seat limit differs per product (companies for Personal, SAP user accounts for Team),
/// so the payload carries both caps and the product gauges the one it enforces.
/// </summary>
public sealed record LicensePayload
{
    /// <summary>Current payload schema version.</summary>
    public const int CurrentVersion = 1;

    /// <summary>Payload schema version.</summary>
    public int V { get; init; } = 1;

    /// <summary>Stable license id (also the local license-file identity).</summary>
    public string LicenseId { get; init; } = "";

    /// <summary>Customer name (display only).</summary>
    public string Customer { get; init; } = "";

    /// <summary>Colleague-facing hint, segments like VIM/2026-001/PRO/TEAM/x7k2-9m4p (display only).</summary>
    public string CodeHint { get; init; } = "";

    /// <summary>personal | team — which product the key opens.</summary>
    public string Edition { get; init; } = LicenseEditions.Personal;

    /// <summary>basic | pro | ultra — the feature level.</summary>
    public string Package { get; init; } = LicensePackages.Pro;

    /// <summary>trial | paid | internal.</summary>
    public string Kind { get; init; } = LicenseKinds.Trial;

    /// <summary>Team: max SAP user accounts the imports may act as. Null = no cap.</summary>
    public int? MaxUsers { get; init; }

    /// <summary>Personal: max SAP companies the grid lets you switch between. Null = no cap.</summary>
    public int? MaxCompanies { get; init; }

    /// <summary>Issue date; null = unset.</summary>
    public DateTimeOffset? StartsAt { get; init; }

    /// <summary>Expiry (UTC instant; end of the granted Vietnam day).</summary>
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>active | suspended | revoked | replaced.</summary>
    public string Status { get; init; } = LicenseStatuses.Active;

    /// <summary>Replacement license id when status is replaced.</summary>
    public string? ReplacedBy { get; init; }

    /// <summary>Activation id; empty while the license is still unclaimed.</summary>
    public string ActivationId { get; init; } = "";

    /// <summary>Computer fingerprint the activation is bound to.</summary>
    public string MachineKey { get; init; } = "";

    /// <summary>Install id the activation is bound to.</summary>
    public string InstallId { get; init; } = "";

    /// <summary>When the licensing service last confirmed this activation.</summary>
    public DateTimeOffset CheckedAt { get; init; }

    /// <summary>Past this, fail safe and ask for a new check.</summary>
    public DateTimeOffset OfflineUntil { get; init; }

    /// <summary>"file" when the license came from a signed file rather than online activation
    /// (see LicenseDeliveries). Empty = online/activated.</summary>
    public string Delivery { get; init; } = "";
}

/// <summary>Editions — which product a key opens.</summary>
public static class LicenseEditions
{
    /// <summary>Verimport Personal: capped by SAP companies.</summary>
    public const string Personal = "personal";
    /// <summary>Verimport Team: capped by SAP user accounts.</summary>
    public const string Team = "team";

    /// <summary>
    /// Lists the values the editions accept.
    /// </summary>
    public static readonly string[] All = [Personal, Team];
}

/// <summary>Packages — the feature level inside an edition.</summary>
public static class LicensePackages
{
    /// <summary>
    /// These lowercase strings are stored in signed payloads; changing a value stops existing keys
    /// from matching it.
    /// </summary>
    public const string Basic = "basic";
    public const string Pro = "pro";
    public const string Ultra = "ultra";

    /// <summary>
    /// The order is the rank: basic 0, pro 1, ultra 2. Reordering this array changes every package
    /// gate.
    /// </summary>
    public static readonly string[] All = [Basic, Pro, Ultra];

    /// <summary>Richer packages rank higher (for "needs Pro" gating).</summary>
    public static int Rank(string package) => Array.IndexOf(All, package);
}

/// <summary>License kinds.</summary>
public static class LicenseKinds
{
    public const string Trial = "trial";
    public const string Paid = "paid";
    public const string Internal = "internal";

    /// <summary>
    /// Lists the values the kinds accept.
    /// </summary>
    public static readonly string[] All = [Trial, Paid, Internal];
}

/// <summary>How a license got onto the machine. Empty = online activation; "file" = a signed license file.</summary>
public static class LicenseDeliveries
{
    public const string File = "file";

    /// <summary>
    /// The comparison is exact and case-sensitive; an empty Delivery means online activation.
    /// </summary>
    public static bool IsFile(LicensePayload licence) => licence.Delivery == File;
}

/// <summary>Hosts a license can be meant for.</summary>
public static class LicenseHosts
{
    /// <summary>
    /// These host strings are compared exactly by EditionFor.
    /// </summary>
    public const string Window = "window";
    public const string Iis = "iis";
    public const string Dev = "dev";

    /// <summary>Host → edition (null for the dev host).</summary>
    public static string? EditionFor(string host) => host switch
    {
        Window => LicenseEditions.Personal,
        Iis => LicenseEditions.Team,
        _ => null,
    };

    /// <summary>
    /// Lists the values the hosts accept.
    /// </summary>
    public static readonly string[] All = [Window, Iis, Dev];
}
