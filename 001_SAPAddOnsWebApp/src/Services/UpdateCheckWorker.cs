/*
 * Defines the data shapes for update results and notices, a process-wide marker for the update
 * operation in progress, and a hosted background loop that checks for updates. After a one-minute
 * startup pause, the loop repeatedly asks UpdateService how long until the next check, waits that
 * long, then runs the check and pauses a minute. Any check failure other than cancellation is only
 * logged, so the loop keeps going.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using SAP_AddOns_License;

namespace SAP_AddOns_WebApp.Services;

public sealed record ZipReady(string Version, string Date, long Size, string FileName,
                              string Zip, string Folder, List<ReleaseNote> Notes);

public sealed record UpdateManifestView(string Version, string Date, long Size, List<ReleaseNote> Notes);

public sealed record UpdateNotice(string Kind, string Message)
{
    public string? Version { get; init; }
    public string? Detail { get; init; }
    public string? Network { get; init; }
    public long? Got { get; init; }
    public long? Total { get; init; }
    public List<string>? Writing { get; init; }
    public string? Folder { get; init; }
    public long? Free { get; init; }
    public long? Need { get; init; }
    public string? FileName { get; init; }
}

public static class UpdateGate
{
    /// <summary>
    /// Volatile so other threads see the latest Begin or End; null means no operation is marked.
    /// </summary>
    private static volatile string? _what;
    public static string? What => _what;
    public static void Begin(string what) { _what = what; }
    public static void End() { _what = null; }
}

public sealed class UpdateCheckWorker(UpdateService updates,
                                      ILogger<UpdateCheckWorker> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation during the startup pause ends the service before any check runs.
        try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken); } catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            var wait = updates.NextCheckDelay();
            if (wait > TimeSpan.Zero)
            {
                // Loops back to recompute the delay after waiting instead of checking straight
                // away.
                await updates.WaitAsync(wait, stoppingToken); continue;
            }
            try { await updates.CheckAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { log.LogWarning("Chưa kiểm tra được bản mới: {Error}", ex.Message); }
            // The one-minute pause stops back-to-back checks when the next delay is still zero.
            await updates.WaitAsync(TimeSpan.FromMinutes(1), stoppingToken);
        }
    }
}
