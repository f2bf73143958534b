/*
 * Once a second, alarms are gathered into (channel, code) pairs from several places: channel
 * runtimes, enabled audio-delay channels, and any optional encode, decode and audio-IO services.
 * The pairs go to one AlarmDebouncer held by this instance, and each transition it returns becomes
 * a queued alert mail carrying the catalog's name, category key and severity. Because the
 * debouncer keeps holdoff and cooldown progress between passes, passes run one after another from
 * the loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// Lifts active delay-channel alarms out of ChannelRuntime's minute ring and the active
/// audio channels' delay-service status, debounces them through AlarmDebouncer (holdoff,
/// restore stability, per-alarm cooldown — so flapping alarms don't spam email), and hands
/// each assert/restore transition to AlertMailer's recipient-filtered, day-windowed dispatch.
/// </summary>
public sealed class AlarmNotifier : BackgroundService
{
    private readonly ChannelManager _channels;
    private readonly AudioDelayService _audioDelay;
    private readonly Db _db;
    private readonly AlertMailer _mailer;
    private readonly ILogger _log;
    private readonly AudioEncodeService? _audioEncode;
    private readonly AudioDecodeService? _audioDecode;
    private readonly VideoDecodeService? _videoDecode;
    private readonly EncodeService? _videoEncode;
    private readonly Airlock.AudioIo.AudioIoRegistry? _audioIo;
    /// <summary>
    /// Kept for the life of the service; replacing it would lose holdoff progress and let an active
    /// episode be announced again.
    /// </summary>
    private readonly AlarmDebouncer _debouncer = new();

    public AlarmNotifier(ChannelManager channels, AudioDelayService audioDelay, Db db,
        AlertMailer mailer, ILogger log, AudioEncodeService? audioEncode = null,
        AudioDecodeService? audioDecode = null,
        VideoDecodeService? videoDecode = null, EncodeService? videoEncode = null,
        Airlock.AudioIo.AudioIoRegistry? audioIo = null)
    {
        _channels = channels;
        _audioDelay = audioDelay;
        _db = db;
        _mailer = mailer;
        _log = log;
        _audioEncode = audioEncode;
        _audioDecode = audioDecode;
        _videoDecode = videoDecode;
        _videoEncode = videoEncode;
        _audioIo = audioIo;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            // Cancellation ends the wait with OperationCanceledException, which the outer catch
            // swallows so shutdown is quiet.
            while (await timer.WaitForNextTickAsync(ct))
            {
                // A failing pass is only logged, and the timer retries a second later, so one bad
                // read never stops notification.
                try
                {
                    // TickCount64 is monotonic, and the debouncer only compares differences, so
                    // wall-clock changes cannot shorten a holdoff or cooldown.
                    Tick(Environment.TickCount64);
                }
                catch (Exception ex)
                {
                    _log.Warning(ex, "alarm notifier tick failed");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>One debounce pass: gather asserted (channel, code) pairs, step the debouncer,
    /// and queue a mail for each transition. Internal so it can be driven with a synthetic
    /// timestamp instead of real time.</summary>
    internal void Tick(long nowMs)
    {
        var active = new List<(int Channel, string Code)>();
        foreach (var (chId, rt) in _channels.Channels)
        {
            // Both calls run before ActiveAlarms is read, so this pass already sees what they
            // changed.
            rt.SweepMomentaryAlarms(nowMs);
            rt.PumpSilenceStall(nowMs);
            foreach (var code in rt.ActiveAlarms)
                active.Add((chId, code));
        }

        foreach (var audio in _db.Channels.Find(c => c.Kind == ChannelKind.Audio && c.Enabled))
        {
            var st = _audioDelay.Status(audio.Id);
            if (st.Alarm) active.Add((audio.Id, "ALARM_AUDIO_DOWN"));
            if (st.SilenceActive) active.Add((audio.Id, "ALARM_AUDIO_SILENCE"));
        }

        // Service-level alarms have no channel and use 0. Duplicate codes across services collapse
        // into one key because the debouncer builds a set.
        if (_audioEncode != null)
            foreach (var (_, _, code, _) in _audioEncode.ActiveAlarms())
                active.Add((0, code));

        if (_videoEncode != null)
            foreach (var (_, _, code, _) in _videoEncode.ActiveAlarms())
                active.Add((0, code));

        if (_audioDecode != null)
            foreach (var (_, _, code, _) in _audioDecode.ActiveAlarms())
                active.Add((0, code));

        if (_videoDecode != null)
            foreach (var (_, _, code, _) in _videoDecode.ActiveAlarms())
                active.Add((0, code));

        // Any number of failed devices above zero asserts a single system alarm.
        if (_audioIo != null && _audioIo.Failures(_db.AudioIo.FindAll()).Count > 0)
            active.Add((0, "ALARM_AUDIO_IO_LOST"));

        // Missing email settings fall back to defaults rather than skipping the pass.
        var transitions = _debouncer.Tick(nowMs, active, _db.GetSettings().AlarmEmail ?? new AlarmEmailSettings());
        foreach (var t in transitions)
        {
            // Unknown codes still produce a generic warning record, so every transition can be
            // mailed.
            var info = AlarmCatalog.Get(t.Code);
            // For channel 0 the name falls back to "Channel 0" unless a channel with that id
            // exists.
            var displayName = _db.Channels.FindById(t.Channel)?.Name ?? $"Channel {t.Channel}";
            _mailer.QueueAlarmAlert(new AlarmAlert(t.Channel, displayName, t.Code, info.FriendlyName,
                AlarmCatalog.CategoryKey(info.Category), info.Severity, t.Active, DateTime.UtcNow,
                t.ActiveDurationSeconds));
            _log.Information("alarm {State}: ch {Ch} {Code}", t.Active ? "active" : "restored", t.Channel, t.Code);
        }
    }
}
