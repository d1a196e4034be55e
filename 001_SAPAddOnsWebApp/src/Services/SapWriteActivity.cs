using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SAP_AddOns_WebApp.Services;

/// <summary>
/// Names what Verimport is writing to SAP at the moment, so a stop request can wait
/// for those writes instead of cutting them off: IIS stops a worker process at once,
/// and the DI bridge then cannot say what it did, leaving the lines to be checked in
/// SAP before they are imported.
/// </summary>
public static class SapWriteActivity
{
    /// <summary>
    /// Keyed by an increasing id, so Current lists the writes in the order they began.
    /// </summary>
    static readonly ConcurrentDictionary<long, string> Running = new();
    static long _next;

    public static IDisposable Begin(string what)
    {
        var id = Interlocked.Increment(ref _next);
        Running[id] = what;
        return new Entry(id);
    }

    /// <summary>
    /// Returns a copy, so callers can count and join it while entries come and go.
    /// </summary>
    public static IReadOnlyList<string> Current => Running.OrderBy(x => x.Key).Select(x => x.Value).ToList();

    sealed class Entry(long id) : IDisposable
    {
        /// <summary>
        /// TryRemove makes a second Dispose harmless.
        /// </summary>
        public void Dispose() => Running.TryRemove(id, out _);
    }
}

/// <summary>
/// On IIS stop, holds Verimport until the SAP writes in flight have finished. It is
/// started last, so it stops first; if the wait runs out, the worker is left to stop.
/// </summary>
public sealed class SapWriteDrain(ILogger<SapWriteDrain> log) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// The token is cancelled when the host's shutdown timeout ends. The list is polled every
    /// second until it is empty or the token fires.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (SapWriteActivity.Current.Count == 0)
        {
            return;
        }
        log.LogWarning("IIS đang dừng Verimport khi còn lần ghi vào SAP: {Writing}. Chờ các lần ghi này chạy xong.", string.Join("; ", SapWriteActivity.Current));
        try
        {
            while (SapWriteActivity.Current.Count > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }
            log.LogInformation("Các lần ghi vào SAP đã xong, Verimport dừng.");
        }
        catch (OperationCanceledException)
        {
            // The wait ran out; the writes still listed have no known outcome.
            log.LogError("Hết thời gian chờ: Verimport dừng khi lần ghi vào SAP chưa xong ({Writing}). Xem trên SAP những gì đã được tạo trước khi ghi lại.", string.Join("; ", SapWriteActivity.Current));
        }
    }
}
