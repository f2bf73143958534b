namespace Airlock.Engine;

/// <summary>
/// Host-simulation capture source: generates a sine tone and delivers it to a callback in fixed
/// audio-period blocks, either pumped deterministically (tests) or from a background thread at
/// real-time pace (manual smoke runs).
/// </summary>
/// <remarks>
/// The tone keys off a running frame count that advances by exactly the delivered block size,
/// so the phase stays continuous across block boundaries.
/// </remarks>
public sealed class SimCaptureDevice : ICaptureDevice
{
    readonly float[] _input;
    readonly float _toneHz;
    readonly float _amplitude;
    long _phase;                 // running frame count == tone phase (block-size-independent)
    Thread? _thread;
    volatile bool _running;
    AudioCaptureCallback? _cb;

    public SimCaptureDevice(int sampleRate = 48000, int channels = 2, int blockFrames = 480,
        float toneHz = 440f, float amplitude = 0.3f)
    {
        SampleRate = sampleRate;
        Channels = channels;
        BlockFrames = blockFrames;
        _toneHz = toneHz;
        _amplitude = amplitude;
        // One buffer is reused for every block, so a callback that keeps samples past its return
        // must copy them.
        _input = new float[BlockFrames * Channels];
    }

    public int SampleRate { get; }
    public int Channels { get; }
    public int BlockFrames { get; }
    public bool Running => _running;
    public long TotalInputFrames { get; private set; }

    /// <summary>Deliver exactly one block (deterministic tests).</summary>
    public void CaptureOne(AudioCaptureCallback onCapture)
    {
        for (int i = 0; i < BlockFrames; i++)
        {
            // Sample-exact continuous tone: phase = _phase / SampleRate, independent of how the
            // delivery is chunked.
            float sample = _amplitude * MathF.Sin(2f * MathF.PI * _toneHz * _phase / SampleRate);
            for (int c = 0; c < Channels; c++) _input[i * Channels + c] = sample;
            _phase++;
        }
        // The count is advanced before the callback runs, so the callback already sees the current
        // block included.
        TotalInputFrames += BlockFrames;
        onCapture(_input, BlockFrames);
    }

    /// <summary>Pump N blocks back-to-back without sleeping (deterministic tests).</summary>
    public void Pump(AudioCaptureCallback onCapture, int blocks)
    {
        for (int i = 0; i < blocks; i++) CaptureOne(onCapture);
    }

    public void Start(AudioCaptureCallback onCapture)
    {
        // A second Start while running is ignored and keeps the first callback.
        if (_running) return;
        _cb = onCapture;
        _running = true;
        _thread = new Thread(() =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long produced = 0;
            while (_running)
            {
                CaptureOne(_cb!);
                produced++;
                // Pace to real time so the manual smoke run behaves like hardware.
                double due = produced * 1000.0 * BlockFrames / SampleRate;
                double wait = due - sw.Elapsed.TotalMilliseconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromMilliseconds(wait));
            }
        }) { IsBackground = true, Name = "sim-capture-device" };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        // The join is bounded at 1 s. The thread is a background thread, so a stuck one cannot
        // keep the process alive.
        _thread?.Join(1000);
        _thread = null;
    }

    public void Dispose() => Stop();
}

/// <summary>Host-simulation playback sink: renders cleared blocks at real-time pace and keeps an
/// output peak meter so probes can see content reach the sink.</summary>
public sealed class SimPlaybackDevice : IPlaybackDevice
{
    readonly float[] _output;
    Thread? _thread;
    volatile bool _running;
    AudioRenderCallback? _cb;

    public SimPlaybackDevice(int sampleRate = 48000, int channels = 2, int blockFrames = 480)
    {
        SampleRate = sampleRate;
        Channels = channels;
        BlockFrames = blockFrames;
        _output = new float[BlockFrames * Channels];
    }

    public int SampleRate { get; }
    public int Channels { get; }
    public int BlockFrames { get; }
    public bool Running => _running;
    public long TotalOutputFrames { get; private set; }
    public float LastOutputPeak { get; private set; }

    public void RenderOne(AudioRenderCallback onRender)
    {
        // The block is cleared first so a callback that writes nothing renders silence with a peak
        // of 0.
        Array.Clear(_output, 0, _output.Length);
        onRender(_output, BlockFrames);
        // Unlike capture, output frames are counted only after the callback returns.
        TotalOutputFrames += BlockFrames;
        float peak = 0f;
        // The peak covers every interleaved sample of all channels in this block only, not a
        // running maximum.
        foreach (float s in _output) { float a = MathF.Abs(s); if (a > peak) peak = a; }
        LastOutputPeak = peak;
    }

    public void Pump(AudioRenderCallback onRender, int blocks)
    {
        for (int i = 0; i < blocks; i++) RenderOne(onRender);
    }

    public void Start(AudioRenderCallback onRender)
    {
        if (_running) return;
        _cb = onRender;
        _running = true;
        _thread = new Thread(() =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long produced = 0;
            while (_running)
            {
                RenderOne(_cb!);
                produced++;
                double due = produced * 1000.0 * BlockFrames / SampleRate;
                double wait = due - sw.Elapsed.TotalMilliseconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromMilliseconds(wait));
            }
        }) { IsBackground = true, Name = "sim-playback-device" };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        _thread?.Join(1000);
        _thread = null;
    }

    public void Dispose() => Stop();
}
