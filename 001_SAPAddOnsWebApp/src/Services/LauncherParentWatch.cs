namespace SAP_AddOns_WebApp.Services;

using Microsoft.Extensions.Hosting;

/// <summary>
/// Giám sát cửa sổ cha trong chế độ bằng cửa sổ Verimport: thấy cửa sổ không
/// còn thì chờ các lượt ghi SAP đang chạy xong rồi dừng ứng dụng.
/// </summary>
public sealed class LauncherParentWatch(LauncherMode launcher, IHostApplicationLifetime lifetime,
    ILogger<LauncherParentWatch> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With no parent PID configured, nothing is watched and the app keeps running.
        if (launcher.ParentProcessId <= 0) return;
        while (!stoppingToken.IsCancellationRequested)
        {
            if (!Alive(launcher.ParentProcessId))
            {
                // Vẫn còn ghi xuống SAP thì chờ ca đó xong — dừng giữa chừng để
                // lại tờ chứng từ dở trên SAP là hỏng nặng hơn việc không dừng.
                while (SapWriteActivity.Current.Count > 0 && !stoppingToken.IsCancellationRequested)
                    await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
                log.LogInformation("Cửa sổ Verimport đã đóng: dừng ứng dụng.");
                lifetime.StopApplication();
                return;
            }
            await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
        }
    }

    private static bool Alive(int processId)
    {
        // Not found (ArgumentException) or already gone counts as closed; access denied
        // (Win32Exception) means the process exists, so it is treated as alive rather than
        // shutting down.
        try { using var process = System.Diagnostics.Process.GetProcessById(processId); return !process.HasExited; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (System.ComponentModel.Win32Exception) { return true; }
    }
}
