using Microsoft.Extensions.Hosting;

namespace Airlock.Control;

/// <summary>
/// Prunes audit entries older than the retention setting (DataLogRetentionDays), once at start and
/// then hourly. A setting of zero or less keeps everything.
/// </summary>
public sealed class AuditRetentionService(AuditService audit, Db db) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(Interval);
        do
        {
            try { PruneOnce(DateTime.UtcNow); }
            catch (Exception ex) { Serilog.Log.Logger.Warning(ex, "audit retention pass failed"); }
        }
        while (await WaitAsync(timer, ct));
    }

    /// <summary>Returns the number of entries removed.</summary>
    public int PruneOnce(DateTime nowUtc)
    {
        int? days = db.GetSettings().DataLogRetentionDays;
        if (days is not int d || d <= 0) return 0;
        return audit.PruneOlderThan(nowUtc.AddDays(-d));
    }

    private static async Task<bool> WaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }
}
