using Concentus;
using Concentus.Enums;

namespace Airlock.Control;

/// <summary>
/// One monitor tap's audio as a mono 48 kHz Opus stream: blocks are downmixed, brought to 48 kHz,
/// cut into 20 ms packets and published to the <see cref="AudioStreamHub"/> under (key, tap). While
/// nobody listens the audio is dropped unencoded. One feeding thread at a time.
/// </summary>
public sealed class OpusTapStreamer : IDisposable
{
    private const int Rate = 48000;
    /// <summary>20 ms at 48 kHz.</summary>
    private const int FrameSamples = 960;

    private readonly AudioStreamHub _hub;
    private readonly int _key;
    private readonly string _tap;
    private readonly object _lock = new();
    private IOpusEncoder? _encoder;
    private readonly float[] _pending = new float[FrameSamples];
    private int _pendingCount;
    private readonly byte[] _packet = new byte[4000];
    private float[] _mono = [];
    /// <summary>Resampler phase: the position of the next output sample in input samples.</summary>
    private double _resamplePos;
    private float _lastSample;
    private bool _disposed;

    public OpusTapStreamer(AudioStreamHub hub, int key, string tap)
    {
        _hub = hub;
        _key = key;
        _tap = tap;
    }

    /// <summary>Mono samples at <paramref name="sampleRate"/>.</summary>
    public void PushMono(ReadOnlySpan<float> samples, int sampleRate)
    {
        if (samples.IsEmpty || !_hub.HasSubscribers(_key, _tap)) return;
        lock (_lock)
        {
            if (_disposed) return;
            if (sampleRate == Rate)
            {
                foreach (var s in samples) Add(s);
                return;
            }
            // Linear interpolation between neighbouring input samples; the last sample of the
            // previous block bridges the block boundary.
            double step = (double)sampleRate / Rate;
            while (_resamplePos < samples.Length)
            {
                int i = (int)Math.Floor(_resamplePos);
                double frac = _resamplePos - i;
                float a = i - 1 < 0 ? _lastSample : samples[i - 1];
                float b = samples[i];
                Add((float)(a + (b - a) * frac));
                _resamplePos += step;
            }
            _resamplePos -= samples.Length;
            _lastSample = samples[^1];
        }
    }

    /// <summary>Planar float32 block: <paramref name="channels"/> planes <paramref name="channelStrideBytes"/> apart.</summary>
    public unsafe void PushPlanar(nint basePtr, int channelStrideBytes, int channels, int samples, int sampleRate)
    {
        if (basePtr == 0 || channels <= 0 || samples <= 0 || !_hub.HasSubscribers(_key, _tap)) return;
        if (_mono.Length < samples) _mono = new float[samples];
        for (int i = 0; i < samples; i++)
        {
            float sum = 0;
            for (int c = 0; c < channels; c++)
                sum += ((float*)(basePtr + (nint)c * channelStrideBytes))[i];
            _mono[i] = sum / channels;
        }
        PushMono(_mono.AsSpan(0, samples), sampleRate);
    }

    private void Add(float s)
    {
        _pending[_pendingCount++] = s;
        if (_pendingCount < FrameSamples) return;
        _pendingCount = 0;
        _encoder ??= OpusCodecFactory.CreateEncoder(Rate, 1, OpusApplication.OPUS_APPLICATION_AUDIO);
        int len = _encoder.Encode(_pending, FrameSamples, _packet, _packet.Length);
        if (len > 0) _hub.Publish(_key, _tap, _packet.AsSpan(0, len).ToArray());
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            _encoder?.Dispose();
            _encoder = null;
        }
    }
}
