namespace Airlock.Control;

/// <summary>
/// Rides along on the audio an encoder's feeder pushes into its ring: the encoder's level meter,
/// its monitor stream (mono Opus on the <see cref="AudioStreamHub"/> under
/// <see cref="AudioEncodeService.MonitorKeyBase"/> + id, tap "out") and input-silence detection
/// with the encoder's own threshold / hold / hysteresis / restore settings.
/// </summary>
public sealed class AudioEncodeMonitor : IDisposable
{
    /// <summary>No audio pushed for this long counts as silence (the feed stopped altogether).</summary>
    private const long StallMs = 2000;

    private readonly OpusTapStreamer _streamer;
    private readonly AudioSilenceDetector _silence = new();
    private readonly SilenceDetectSettings _settings;
    private readonly object _lock = new();
    private float[] _peak = [];
    private float[] _rms = [];
    private float[] _mono = [];
    private long _lastPushMs = Environment.TickCount64;

    public AudioEncodeMonitor(AudioStreamHub hub, int encoderId, bool silenceEnabled, double thresholdDbFs,
        double holdSeconds, double hysteresisDb, double restoreSeconds, ILogger log)
    {
        _streamer = new OpusTapStreamer(hub, AudioEncodeService.MonitorKeyBase + encoderId, "out");
        _settings = new SilenceDetectSettings
        {
            Enabled = silenceEnabled,
            ThresholdDbFs = thresholdDbFs,
            HoldSeconds = holdSeconds,
            HysteresisDb = hysteresisDb,
            RestoreSeconds = restoreSeconds,
        };
    }

    public AudioMeter Meter { get; } = new();

    /// <summary>One fed block (interleaved): meter, monitor stream and silence detector. While the
    /// child is down its missing output is the down alarm's business, so the detector holds.</summary>
    public AudioSilenceDetector.Transition Push(long nowMs, ReadOnlySpan<float> interleaved, int frames,
        int channels, int sampleRate, bool childDown)
    {
        if (frames <= 0 || channels <= 0) return AudioSilenceDetector.Transition.None;
        lock (_lock)
        {
            if (_peak.Length != channels) { _peak = new float[channels]; _rms = new float[channels]; }
            if (_mono.Length < frames) _mono = new float[frames];
            float maxPeak = AudioMeter.Measure(interleaved, frames, channels, _peak, _rms, _mono);
            Meter.Update(channels, sampleRate, _peak, _rms);
            _streamer.PushMono(_mono.AsSpan(0, frames), sampleRate);
            Interlocked.Exchange(ref _lastPushMs, nowMs);
            return _silence.Feed(nowMs, maxPeak, _settings, childDown);
        }
    }

    /// <summary>Supervisor tick: a feed that has stopped for over 2 s reads as silence.</summary>
    public AudioSilenceDetector.Transition PumpStall(long nowMs, bool childDown)
    {
        if (!_settings.Enabled || nowMs - Interlocked.Read(ref _lastPushMs) <= StallMs)
            return AudioSilenceDetector.Transition.None;
        lock (_lock) return _silence.Feed(nowMs, 0f, _settings, childDown);
    }

    public void Dispose() => _streamer.Dispose();
}
