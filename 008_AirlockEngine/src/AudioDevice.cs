namespace Airlock.Engine;

/// <summary>
/// One duplex audio period: <paramref name="input"/> holds the captured block interleaved, the
/// callback fills <paramref name="output"/> (same layout) with what the device plays.
/// </summary>
public delegate void AudioBufferCallback(ReadOnlySpan<float> input, Span<float> output, int frames);

/// <summary>One captured block, interleaved; valid only during the call.</summary>
public delegate void AudioCaptureCallback(ReadOnlySpan<float> input, int frames);

/// <summary>Fills one playback block, interleaved; the block arrives cleared.</summary>
public delegate void AudioRenderCallback(Span<float> output, int frames);

/// <summary>Fills an extra output pair of a duplex device for this period, interleaved.</summary>
public delegate void AudioPostOutputCallback(Span<float> output, int frames);

/// <summary>
/// Duplex audio device: captures and plays in lockstep, one callback per period. The host's
/// thread calls Start/Stop; the device's own thread runs the callback.
/// </summary>
public interface IAudioDevice : IDisposable
{
    int SampleRate { get; }
    int Channels { get; }
    int BlockFrames { get; }
    bool Running { get; }
    void Start(AudioBufferCallback onBuffer);
    void Stop();
}

/// <summary>Capture-only audio device: delivers each captured block to the callback.</summary>
public interface ICaptureDevice : IDisposable
{
    int SampleRate { get; }
    int Channels { get; }
    int BlockFrames { get; }
    bool Running { get; }
    void Start(AudioCaptureCallback onCapture);
    void Stop();
}

/// <summary>Playback-only audio device: pulls each block it plays from the callback.</summary>
public interface IPlaybackDevice : IDisposable
{
    int SampleRate { get; }
    int Channels { get; }
    int BlockFrames { get; }
    bool Running { get; }
    void Start(AudioRenderCallback onRender);
    void Stop();
}
