using System.Text.Json;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Untyped status + JSON body for one call to the license server.
/// Status 0 means the call never produced an HTTP response. <see cref="Problem"/>
/// explains a <see cref="Status"/>-0 failure and is null otherwise.
/// </summary>
public sealed record LicenseCall(int Status, JsonElement? Body, LicenseNetworkProblem? Problem)
{
    /// <summary>
    /// Produces the Status-0 form the record summary describes: Body stays null and Problem is
    /// always set, so callers can branch on Status 0 and read Problem.
    /// </summary>
    public static LicenseCall Failed(string kind, string detail) => new(0, null, new LicenseNetworkProblem(kind, detail));
}

/// <summary>
/// One network problem learned from a call to the license server.
/// Kind names the class of failure; Detail carries the operator-facing description.
/// </summary>
public sealed record LicenseNetworkProblem(string Kind, string Detail);
