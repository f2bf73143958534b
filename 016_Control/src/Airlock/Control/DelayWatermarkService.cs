using Microsoft.Extensions.Hosting;

namespace Airlock.Control;

/// <summary>
/// Keeps the burnt-in delay watermark of every running video channel in step with the licence: a
/// channel outside the licensed delay seats is watermarked. Re-checked once a second, so seat and
/// licence changes reach running channels without a restart. (Audio channels carry the flag in
/// their core's settings, kept by <see cref="AudioDelayService"/>.)
/// </summary>
public sealed class DelayWatermarkService(ChannelManager channels, LicenseService license) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        do
        {
            // The channel map changes under API calls; a pass that races one is skipped.
            try
            {
                foreach (var rt in channels.Channels.Values.ToList())
                {
                    bool on = license.DelayWatermarked(rt.Id, ChannelKind.Video);
                    if (on != rt.DelayWatermarked) rt.SetDelayWatermarked(on);
                }
            }
            catch (InvalidOperationException) { }
        }
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
    }
}
