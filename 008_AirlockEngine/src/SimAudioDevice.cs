using System.Numerics;

namespace Airlock.Engine;

/// <summary>
/// A simulated audio endpoint. It renders buffers either synchronously on
/// the caller's thread (<see cref="Pump"/>) or on its own timer thread
/// (<see cref="Start"/>).
///
/// The input signal is a pure sine or, by default, a deterministic music
/// loop. The loop is a fixed 8-second score of four 2-second chords. Each
/// chord is a sustained root note plus four arpeggiated notes. The score
/// repeats with no silent gap at the wrap, because synthesis is a pure
/// function of the sample index modulo the loop length.
/// <c>LastOutputPeak</c> reports the peak of the most recent rendered
/// output buffer.
/// </summary>
public sealed class SimAudioDevice : IAudioDevice
{
    // Arpeggio cycles (MIDI note numbers), one step per 0.5 s.
    private static readonly int[][] Cycles =
    [
        [ 60, 64, 67, 71 ],
        [ 57, 60, 64, 67 ],
        [ 62, 65, 69, 72 ],
        [ 55, 59, 62, 65 ],
    ];

    // One root per 2 s chord.
    private static readonly int[] Roots = [ 48, 45, 50, 43 ];

    private readonly float _toneHz;
    private readonly float _amplitude;
    private readonly float[] _input;
    private readonly float[] _output;
    /// <summary>
    /// Score entries are (start sample within the loop, frequency in Hz, linear gain). There are 20
    /// notes, five per chord.
    /// </summary>
    private readonly (long start, float freq, float gain)[] _score;
    /// <summary>
    /// Loop length in samples. Every sample index is reduced modulo it, e.g. 384,000 at 48 kHz.
    /// </summary>
    private readonly long _loopSamples;
    private long _phase;
    private Thread? _thread;
    private volatile bool _running;
    private AudioBufferCallback? _cb;

    public SimAudioDevice(
        int sampleRate = 48_000,
        int channels = 2,
        int blockFrames = 480,
        float toneHz = 440f,
        float amplitude = 0.3f,
        bool music = true)
    {
        SampleRate = sampleRate;
        Channels = channels;
        BlockFrames = blockFrames;
        _toneHz = toneHz;
        _amplitude = amplitude;
        Music = music;
        _input = new float[BlockFrames * Channels];
        _output = new float[BlockFrames * Channels];
        _score = BuildScore(SampleRate);
        _loopSamples = 8L * SampleRate; // 4 chords x 2 s
    }

    public int SampleRate { get; }
    public int Channels { get; }
    public int BlockFrames { get; }
    public bool Running => _running;

    /// <summary>Total frames handed to the plugin as input.</summary>
    public long TotalInputFrames { get; private set; }

    /// <summary>Total frames rendered by the plugin as output.</summary>
    public long TotalOutputFrames { get; private set; }

    /// <summary>Peak sample of the most recent <b>output</b> buffer.</summary>
    public float LastOutputPeak { get; private set; }

    /// <summary>The score's (startSample, frequency, gain) notes.</summary>
    private static (long start, float freq, float gain)[] BuildScore(int sr)
    {
        // MIDI note 69 maps to 440 Hz and each step is one semitone. For example, 60 gives about
        // 261.6 Hz and 48 about 130.8 Hz.
        static float Hz(int midi) => 440f * MathF.Pow(2f, (midi - 69) / 12f);
        var notes = new List<(long, float, float)>();
        long bar = 2L * sr;
        // Integer division, so an odd rate rounds down. At 48 kHz bar is 96,000 and eighth is
        // 24,000, so chord c's arpeggio starts at c×96,000 plus 0, 24,000, 48,000 and 72,000.
        long eighth = sr / 2;
        for (int c = 0; c < 4; c++)
        {
            notes.Add((c * bar, Hz(Roots[c]), 0.13f)); // the chord's root
            for (int i = 0; i < 4; i++)
                notes.Add((c * bar + i * eighth, Hz(Cycles[c][i]), 0.17f));
        }

        return [.. notes];
    }

    /// <summary>
    /// One deterministic sample. Each note contributes an exponentially
    /// decaying fundamental plus its second and third harmonics. The notes
    /// are summed and then soft-clipped.
    /// </summary>
    private float SynthSample(long n)
    {
        long loopPos = n % _loopSamples;
        float sum = 0f;
        foreach (var (start, freq, gain) in _score)
        {
            long delta = loopPos - start;
            if (delta < 0)
                delta += _loopSamples; // same note a cycle earlier, tail still ringing
            float t = (float)delta / SampleRate;
            // Every note is cut at 1.8 s. The last arpeggio note starts at 7.5 s, so its tail runs
            // 1.3 s past the wrap into the next loop.
            if (t >= 1.8f)
                continue;
            // A 4 ms linear fade-in softens the onset, then exp(-3.2 t) decays. At the 1.8 s cut
            // the envelope is about 0.003, so the note ends well below its peak.
            float env = MathF.Min(t / 0.004f, 1f) * MathF.Exp(-3.2f * t);
            float w = 2f * MathF.PI * freq * t;
            sum += env * gain * (MathF.Sin(w) + 0.4f * MathF.Sin(2f * w) + 0.2f * MathF.Sin(3f * w));
        }

        // Soft clip: keeps the mix bounded without a filter bank.
        return MathF.Tanh(sum * 0.9f);
    }

    /// <summary>
    /// Selects the input signal: the music loop above when true (the
    /// default), otherwise a pure sine at the configured tone and amplitude.
    /// </summary>
    public bool Music { get; }

    /// <summary>
    /// Fills one input buffer and calls the plugin once. It returns when
    /// rendering has completed. Deterministic and synchronous (no thread).
    /// </summary>
    public void RenderOne(AudioBufferCallback onBuffer)
    {
        for (int f = 0; f < BlockFrames; f++)
        {
            // The index is absolute, so block boundaries never reset phase and the signal is
            // continuous across buffers.
            long n = _phase + f;
            float sample = Music
                ? SynthSample(n)
                : _amplitude * MathF.Sin(2f * MathF.PI * _toneHz * n / SampleRate);
            // The same mono sample is written to every channel.
            for (int c = 0; c < Channels; c++)
                _input[f * Channels + c] = sample;
        }

        _phase += BlockFrames;
        TotalInputFrames += BlockFrames;

        // The same two arrays are passed on every render, so a callback that keeps them sees them
        // overwritten by the next block.
        onBuffer(_input, _output, BlockFrames);
        TotalOutputFrames += BlockFrames;

        // This is the peak over all channels after the callback. _output is never cleared here, so
        // samples the callback leaves unwritten keep earlier values.
        float peak = 0f;
        foreach (float s in _output)
        {
            float a = Math.Abs(s);
            if (a > peak)
                peak = a;
        }
        LastOutputPeak = peak;
    }

    /// <summary>Renders <c>blocks</c> buffers synchronously.</summary>
    public void Pump(AudioBufferCallback onBuffer, int blocks)
    {
        for (int i = 0; i < blocks; i++)
            RenderOne(onBuffer);
    }

    /// <summary>Starts a timer thread that renders buffers in real time.</summary>
    public void Start(AudioBufferCallback onBuffer)
    {
        // A second Start while running keeps the first callback.
        if (_running)
            return;
        _cb = onBuffer;
        // Set before the thread starts so its loop sees true on the first check.
        _running = true;
        // The thread sleeps one block length between renders, e.g. 480 frames at 48 kHz is 10 ms.
        double blockMs = 1000.0 * BlockFrames / SampleRate;
        _thread = new Thread(() =>
        {
            while (_running)
            {
                RenderOne(_cb!);
                Thread.Sleep(TimeSpan.FromMilliseconds(blockMs));
            }
        })
        {
            // Background, so a running device does not keep the process alive.
            IsBackground = true,
            Name = "sim-audio-device",
        };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        // Waits at most 1 s, and the reference is dropped either way.
        _thread?.Join(1000);
        _thread = null;
    }

    public void Dispose() => Stop();
}
