/*
 * Immutable records carry license data between callers and a license service: caller credentials,
 * an output file, a status snapshot and two outcome types. Static factories on LicenseServerChange
 * and LicenseResult fill only the fields for one outcome and leave the rest null, and FromService
 * turns a service reply into a refusal.
 */
using System.Text.Json;
using SAP_AddOns_License;

namespace SAP_AddOns_WebApp.Services;

public sealed record UpdateCaller(string ActivationId, string Secret, string InstallId, string MachineKey);

public sealed record LicenseFileOut(string Name, string Text);

/// <summary>
/// The factories set Kind to "invalid", "network", "not_ours" or "ok", and NotOurs reuses Message
/// for its detail.
/// </summary>
public sealed record LicenseServerChange(string Kind, string Message, LicenseNetworkProblem Problem, LicenseResult Check)
{
    public static LicenseServerChange Invalid(string message)
        => new("invalid", message, null, null);

    public static LicenseServerChange Network(LicenseNetworkProblem problem)
        => new("network", null, problem, null);

    public static LicenseServerChange NotOurs(string detail)
        => new("not_ours", detail, null, null);

    public static LicenseServerChange Done(LicenseResult check)
        => new("ok", null, null, check);
}

public sealed record LicenseStatus(
    string Kind,
    string Problem,
    LicensePayload Licence,
    LicenseEvaluation Evaluation,
    DateTimeOffset Now,
    LicenseLocalState State);

public sealed record LicenseResult(
    bool Ok,
    string? Error,
    string? Message,
    LicenseNetworkProblem? Problem,
    JsonElement? Service,
    string? Edition)
{
    public object? Data { get; init; }

    public static LicenseResult Done()
        => new(true, null, null, null, null, null);

    public static LicenseResult Refused(string error, string? message, string? edition = null)
        => new(false, error, message, null, null, edition);

    public static LicenseResult Network(LicenseNetworkProblem problem)
        => new(false, "network", null, problem, null, null);

    public static LicenseResult FromService(LicenseCall call)
    {
        var j = call.Body;
        var error = j is { } j2 && j2.TryGetProperty("error", out var e) ? e.GetString() : null;
        var msg = j is { } j3 && j3.TryGetProperty("message", out var m) ? m.GetString() : null;
        // Without an "error" property, the error falls back to the status, so status 503 gives
        // "http-503"; the raw body stays in Service.
        return new LicenseResult(false, error ?? "http-" + call.Status, msg, null, j, null);
    }
}
