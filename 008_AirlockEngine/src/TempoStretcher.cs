using SoundTouch;

namespace Airlock.Engine;

/// <summary>
/// Tempo time-stretch for the waiting-state playback at 25 ▸ 30 fps.
/// Pitch is preserved and the content ends exactly when the
/// clip ends — no looping, no frozen frames. SoundTouch's
/// default sequence parameters are fine for 1.2x on speech and music.
/// Mono and stereo supported.
/// <para>
/// WSOLA is variable ratio, so frames in and frames out are not 1:1:
/// <see cref="Put"/> as many source frames as were consumed and
/// <see cref="Receive"/> however many come back ready. Tempo is set as a
/// percentage change: 25 ▸ 30 fps is +20 %.
/// </para>
/// </summary>
public sealed class TempoStretcher
{
    private readonly SoundTouchProcessor _st;

    public TempoStretcher(int sampleRate, int channels)
    {
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (channels is < 1 or > 2)
            throw new ArgumentOutOfRangeException(nameof(channels), "1 or 2 channels");

        Channels = channels;
        _st = new SoundTouchProcessor
        {
            SampleRate = sampleRate,
            Channels = channels,
        };
    }

    public int Channels { get; }

    /// <summary>Tempo change in percent: 20 = 1.2x, i.e. 25 ▸ 30 fps.</summary>
    public double TempoChangePercent
    {
        get => _st.TempoChange;
        // 20 gives 1.2x, so material paced at 25 fps plays out at 30 fps.
        set => _st.TempoChange = value;
    }

    /// <summary>Frames the processor can currently output.</summary>
    public int AvailableFrames => _st.AvailableSamples;

    /// <summary>
    /// frames counts per-channel frames, so interleaved must hold frames × Channels samples.
    /// </summary>
    public void Put(ReadOnlySpan<float> interleaved, int frames) =>
        _st.PutSamples(interleaved, frames);

    /// <summary>Returns the number of frames written to <paramref name="dest"/>.</summary>
    public int Receive(Span<float> dest, int maxFrames) => _st.ReceiveSamples(dest, maxFrames);

    /// <summary>Drop all queued audio, processed and unprocessed (cue switch).</summary>
    public void Clear() => _st.Clear();

    /// <summary>Input frames queued but not yet processed.</summary>
    public int QueuedInputFrames => _st.UnprocessedSampleCount;

    /// <summary>
    /// Primes the processor with silence so its output settles into steady
    /// state, draining whole blocks as they become available, then clears
    /// all queued audio.
    /// </summary>
    public void Warm(int blockFrames)
    {
        // Capped at 2048 frames so the stack buffer stays at most 4096 floats for stereo.
        Span<float> zeros = stackalloc float[Math.Min(blockFrames, 2048) * Channels];
        float[] sink = new float[zeros.Length];
        // Never asks for more frames than sink holds, even when blockFrames exceeds 2048.
        int receiveFrames = Math.Min(blockFrames, sink.Length / Channels);
        for (int i = 0; i < 64; i++)
        {
            _st.PutSamples(zeros, zeros.Length / Channels);
            // Draining as output builds keeps the processor's output queue bounded over the 64
            // rounds.
            while (_st.AvailableSamples >= blockFrames)
                _st.ReceiveSamples(sink, receiveFrames);
        }
        // Discards the primed silence so none of it reaches the output.
        _st.Clear();
    }
}
