using Airlock.Engine;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// Applies the video fill schedules: every few seconds each running channel gets the fill of the
/// schedule row active now (local time; DaysMask bit n = <see cref="DayOfWeek"/> n; start minute
/// inclusive, end exclusive, an end before the start runs past midnight), or returns to its
/// configured fill when none is. A refused swap (channel not Live) is retried on the next pass.
/// </summary>
public sealed class VideoFillScheduleService(Db db, ChannelManager channels, AuditService audit, ILogger log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        do
        {
            try { Apply(DateTime.Now); }
            catch (Exception ex) { log.Warning(ex, "fill schedule pass failed"); }
        }
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
    }

    private void Apply(DateTime now)
    {
        var rows = db.VideoFillSchedules.FindAll().ToList();
        foreach (var rt in channels.Channels.Values.ToList())
        {
            var row = rows.Where(r => r.ChannelId == rt.Id && r.Enabled && ActiveAt(r.DaysMask, r.StartMinute, r.EndMinute, now))
                .OrderBy(r => r.StartMinute).FirstOrDefault();
            var fill = row is null ? null : db.Fills.FindById(row.FillId);
            if (fill?.Id == rt.ScheduledFillId) continue;
            if (rt.TryApplyScheduledFill(fill) == FillAssignResult.Accepted)
                audit.Write(rt.Id, "FILL_SCHEDULE_APPLIED", "system", "fill-scheduler",
                    fill is null ? "{\"fill\":null}" : $"{{\"fill\":\"{fill.Id}\"}}");
        }
    }

    internal static bool ActiveAt(int daysMask, int startMinute, int endMinute, DateTime local)
    {
        int minute = local.Hour * 60 + local.Minute;
        if (startMinute <= endMinute)
            return (daysMask & (1 << (int)local.DayOfWeek)) != 0 && minute >= startMinute && minute < endMinute;
        // Past midnight: the evening part belongs to today's day bit, the morning part to yesterday's.
        if (minute >= startMinute) return (daysMask & (1 << (int)local.DayOfWeek)) != 0;
        int yesterday = ((int)local.DayOfWeek + 6) % 7;
        return minute < endMinute && (daysMask & (1 << yesterday)) != 0;
    }
}
