using Airlock.Engine;

namespace Airlock.Control;

/// <summary>
/// Feeds an <see cref="EncodeRing"/> from a capture device: an audio encoder's direct input
/// (an audio-IO object opened through the registry) or a decoder's AES67 output (its playout tap).
/// Each captured block goes into the ring as interleaved float32 records and, when given, to the
/// push callback (block, frames, channels, rate). A device that cannot be opened yet (the tap not
/// created, the IO object busy) or that stops is opened again every second. The ring belongs to
/// the caller.
/// </summary>
public sealed class AudioDeviceFeeder(Func<ICaptureDevice> open, EncodeRing ring, int sampleRate, int channels,
    ILogger log, Action<float[], int, int, int>? push = null) : AudioRingFeeder(ring, log, push, "device-feed")
{
    private readonly Func<ICaptureDevice> _open = open;
    private readonly int _sampleRate = sampleRate;
    private readonly int _channels = channels;
    private readonly object _lock = new();
    private ICaptureDevice? _device;
    private float[] _block = [];

    /// <summary>Opens the device and keeps it open while the feeder runs.</summary>
    protected override void Loop()
    {
        string? lastError = null;
        while (_running)
        {
            if (_device is not { Running: true })
            {
                lock (_lock)
                {
                    _device?.Dispose();
                    _device = null;
                    try
                    {
                        var device = _open();
                        int channels = device.Channels > 0 ? device.Channels : _channels;
                        int rate = device.SampleRate > 0 ? device.SampleRate : _sampleRate;
                        // A device that fails to start is disposed, so its claim on the input goes with it.
                        try { device.Start((input, frames) => OnCapture(input, frames, channels, rate)); }
                        catch { device.Dispose(); throw; }
                        _device = device;
                        lastError = null;
                        _log.Information("Device feeder {Id}: capturing {Rate} Hz/{Ch} ch", _ring.ChannelId, rate, channels);
                    }
                    catch (Exception ex)
                    {
                        // Logged once per distinct reason, not on every retry.
                        if (ex.Message != lastError)
                        {
                            lastError = ex.Message;
                            _log.Warning("Device feeder {Id}: capture not open — {Error} (retrying)", _ring.ChannelId, ex.Message);
                        }
                    }
                }
            }
            for (int i = 0; i < 10 && _running; i++) Thread.Sleep(100);
        }
    }

    private void OnCapture(ReadOnlySpan<float> input, int frames, int channels, int rate)
    {
        if (frames <= 0 || !_running) return;
        int samples = Math.Min(input.Length, frames * channels);
        frames = samples / channels;
        if (_block.Length < samples) _block = new float[samples];
        input[..samples].CopyTo(_block);
        Deliver(_block, frames, channels, rate);
    }

    public override void Dispose()
    {
        base.Dispose();
        lock (_lock)
        {
            try { _device?.Dispose(); } catch { /* already gone */ }
            _device = null;
        }
    }
}
