/*
 * Records describing an update: the request, the progress phases reported while it runs, and the
 * final outcome with rollback and backup details.
 */
namespace SAP_AddOns_WebApp.Services;

public sealed record UpdateRequest(
    string Kind, string Version, string From, string Zip, string Folder,
    int? Port, DateTimeOffset At, string By, string? Restore = null);

public sealed record UpdateProgress(string Phase, DateTimeOffset At, string Version);

public sealed record UpdateResult(
    string Kind, bool Ok, bool RolledBack, string From, string To,
    DateTimeOffset At, string Message, string? Detail = null, string? Backup = null);
