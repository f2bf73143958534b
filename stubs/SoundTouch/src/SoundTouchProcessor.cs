// Stand-in for the SoundTouch library's SoundTouchProcessor (no registry serves it): only the
// members Airlock's TempoStretcher calls, doing a real tempo change (pitch kept) by WSOLA —
// Hann-windowed frames overlap-added at a fixed output hop, each taken from the input near its
// nominal position at the offset that best continues the previous frame.

namespace SoundTouch;

public sealed class SoundTouchProcessor
{
    private const int FrameMs = 20;    // analysis/synthesis frame
    private const int SeekMs = 5;      // ± search around the nominal input position
    private const int CoarseStep = 4;  // coarse search stride before the fine pass

    private int _sampleRate = 44100;
    private int _channels = 2;
    private double _tempoChange;

    // Derived sizes (frames).
    private int _frame, _hop, _seek;
    private float[] _window = [];

    // Input queue: interleaved, _inBase = absolute frame index of _in[0], _inCount frames held.
    private float[] _in = [];
    private long _inBase;
    private int _inCount;

    // Output: overlap-add accumulator (one frame long) and the ready queue.
    private float[] _ola = [];
    private float[] _out = [];
    private int _outCount;

    private double _nominal;       // absolute input frame the next frame should start near
    private long _prevPos = -1;    // input position chosen for the previous frame
    private bool _dirty = true;

    public int SampleRate
    {
        get => _sampleRate;
        set { _sampleRate = value; _dirty = true; }
    }

    public int Channels
    {
        get => _channels;
        set { _channels = value; _dirty = true; }
    }

    /// <summary>Tempo change in percent: +20 plays 1.2x as fast, −50 at half speed.</summary>
    public double TempoChange
    {
        get => _tempoChange;
        set => _tempoChange = value;
    }

    private double Tempo => Math.Max(0.01, 1.0 + _tempoChange / 100.0);

    /// <summary>Processed frames ready to be received.</summary>
    public int AvailableSamples => _outCount;

    /// <summary>Input frames put but not yet consumed by the stretch.</summary>
    public int UnprocessedSampleCount
    {
        get
        {
            long consumed = Math.Max(_inBase, (long)_nominal);
            return (int)Math.Max(0, _inBase + _inCount - consumed);
        }
    }

    public void PutSamples(ReadOnlySpan<float> samples, int numSamples)
    {
        if (_dirty) Setup();
        int n = numSamples * _channels;
        EnsureCapacity(ref _in, (_inCount + numSamples) * _channels);
        samples[..n].CopyTo(_in.AsSpan(_inCount * _channels));
        _inCount += numSamples;
        Process();
    }

    public int ReceiveSamples(Span<float> outBuffer, int maxSamples)
    {
        int n = Math.Min(maxSamples, _outCount);
        if (n <= 0) return 0;
        _out.AsSpan(0, n * _channels).CopyTo(outBuffer);
        _out.AsSpan(n * _channels, (_outCount - n) * _channels).CopyTo(_out);
        _outCount -= n;
        return n;
    }

    public void Clear()
    {
        _inBase = 0;
        _inCount = 0;
        _outCount = 0;
        _nominal = 0;
        _prevPos = -1;
        Array.Clear(_ola);
    }

    private void Setup()
    {
        _frame = Math.Max(16, _sampleRate * FrameMs / 1000) & ~1;
        _hop = _frame / 2;
        _seek = Math.Max(1, _sampleRate * SeekMs / 1000);
        // Periodic Hann: at 50 % overlap the windows sum to exactly one.
        _window = new float[_frame];
        for (int i = 0; i < _frame; i++)
            _window[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / _frame));
        _ola = new float[_frame * _channels];
        _dirty = false;
        Clear();
    }

    private void Process()
    {
        while (true)
        {
            long inEnd = _inBase + _inCount;
            long nominal = (long)_nominal;
            long pos;
            if (_prevPos < 0)
            {
                if (nominal + _frame > inEnd) return;
                pos = nominal;
            }
            else
            {
                long natural = _prevPos + _hop;
                if (nominal + _seek + _frame > inEnd || natural + _frame > inEnd) return;
                pos = BestOffset(Math.Max(_inBase, nominal - _seek), nominal + _seek, natural);
            }

            // Overlap-add the windowed frame; the first hop of the accumulator is then final.
            int baseIdx = (int)(pos - _inBase) * _channels;
            for (int i = 0; i < _frame; i++)
            {
                float w = _window[i];
                for (int c = 0; c < _channels; c++)
                    _ola[i * _channels + c] += w * _in[baseIdx + i * _channels + c];
            }
            int hopSamples = _hop * _channels;
            EnsureCapacity(ref _out, (_outCount + _hop) * _channels);
            _ola.AsSpan(0, hopSamples).CopyTo(_out.AsSpan(_outCount * _channels));
            _outCount += _hop;
            _ola.AsSpan(hopSamples).CopyTo(_ola);
            _ola.AsSpan(_ola.Length - hopSamples).Clear();

            _prevPos = pos;
            _nominal += _hop * Tempo;
            Trim();
        }
    }

    /// <summary>Start in [from, to] whose first half best matches the natural continuation.</summary>
    private long BestOffset(long from, long to, long natural)
    {
        long best = from;
        double bestScore = double.NegativeInfinity;
        for (long p = from; p <= to; p += CoarseStep)
        {
            double s = Similarity(p, natural, CoarseStep);
            if (s > bestScore) { bestScore = s; best = p; }
        }
        long lo = Math.Max(from, best - CoarseStep + 1), hi = Math.Min(to, best + CoarseStep - 1);
        for (long p = lo; p <= hi; p++)
        {
            double s = Similarity(p, natural, 1);
            if (s > bestScore) { bestScore = s; best = p; }
        }
        return best;
    }

    /// <summary>Normalised cross-correlation of the channel sums over the overlap (one hop).</summary>
    private double Similarity(long candidate, long natural, int step)
    {
        int a = (int)(candidate - _inBase) * _channels, b = (int)(natural - _inBase) * _channels;
        double dot = 0, energy = 1e-9;
        for (int i = 0; i < _hop; i += step)
        {
            float x = 0, y = 0;
            for (int c = 0; c < _channels; c++)
            {
                x += _in[a + i * _channels + c];
                y += _in[b + i * _channels + c];
            }
            dot += x * y;
            energy += x * x;
        }
        return dot / Math.Sqrt(energy);
    }

    /// <summary>Drops input no later frame can reach.</summary>
    private void Trim()
    {
        long keepFrom = Math.Min((long)_nominal - _seek, _prevPos + _hop);
        int drop = (int)Math.Clamp(keepFrom - _inBase, 0, _inCount);
        if (drop == 0) return;
        _in.AsSpan(drop * _channels, (_inCount - drop) * _channels).CopyTo(_in);
        _inCount -= drop;
        _inBase += drop;
    }

    private static void EnsureCapacity(ref float[] buf, int needed)
    {
        if (buf.Length >= needed) return;
        Array.Resize(ref buf, Math.Max(needed, buf.Length * 2));
    }
}
