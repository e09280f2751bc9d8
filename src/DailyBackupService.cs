/// <summary>
/// Backs the ledger up at start and then every 24 hours. A failure is logged and recorded for
/// /api/health, including the settings checks that Backup makes before its own try, and never
/// stops the host.
/// </summary>
internal sealed class DailyBackupService(LedgerStore store, ILogger<DailyBackupService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromHours(24));
        do
        {
            try { await Task.Run(store.Backup); }
            catch (Exception ex) { store.SetBackupFailure(ex.Message); logger.LogError(ex, "每日备份失败"); }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
