/*
 * Drives `LicenseService` checks in a loop until the host stops. While `NextCheckDelay` is
 * positive, it only waits and then asks again. Otherwise it runs `CheckAsync`, logs the result,
 * and waits one minute before asking again, whether the check passed or failed.
 */
namespace SAP_AddOns_WebApp.Services;

using Microsoft.Extensions.Hosting;

/// <summary>Kiểm tra license theo lịch trong nền.</summary>
public sealed class LicenseCheckWorker(LicenseService licence, ILogger<LicenseCheckWorker> log)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var wait = licence.NextCheckDelay();
            if (wait > TimeSpan.Zero) { await licence.WaitForNextCheckAsync(wait, stoppingToken); continue; }
            var result = await licence.CheckAsync(stoppingToken);
            if (result.Ok) log.LogInformation("Đã kiểm tra license.");
            else log.LogWarning("Chưa kiểm tra được license: {Error} {Detail}", result.Error, result.Problem?.Detail ?? result.Message);
            await licence.WaitForNextCheckAsync(TimeSpan.FromMinutes(1), stoppingToken);
        }
    }
}
