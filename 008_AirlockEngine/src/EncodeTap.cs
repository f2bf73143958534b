namespace Airlock.Engine;

/// <summary>
/// Engine-side tap that copies each aired program frame into a per-channel <see cref="EncodeRing"/>.
/// One instance per broadcast channel. It gathers the video+PCM region from the aired slot (or uses
/// the supplied overrides) and calls <see cref="EncodeRing.WriteFrame"/>.
/// </summary>
public sealed class EncodeTap : IDisposable
{
    private readonly EncodeRing _ring;
    private long _framesTapped;

    public EncodeTap(EncodeRing ring) => _ring = ring;

    public EncodeRing Ring => _ring;
    public long FramesTapped => Interlocked.Read(ref _framesTapped);

    /// <summary>Called for each aired frame after its slot is filled.</summary>
    /// <param name="pool">Source slot pool.</param>
    /// <param name="decision">The source decision; its kind is stamped into the frame record.</param>
    /// <param name="outputFrameIndex">Continuous output frame index.</param>
    /// <param name="videoOverride">When non-empty, these bytes are written instead of the pool's video.</param>
    /// <param name="audioOverride">When non-empty, these bytes are written instead of the pool's audio.</param>
    /// <param name="audioSamplesOverride">Per-frame sample count used when non-negative.</param>
    public void OnAiredFrame(FramePool pool, in SourceDecision decision, long outputFrameIndex,
        int width, int height, int fpsNum, int fpsDen,
        ReadOnlySpan<byte> videoOverride = default, ReadOnlySpan<byte> audioOverride = default,
        int audioSamplesOverride = -1)
    {
        // Without a pool slot nothing is written or counted, even when overrides are supplied.
        if (decision.SlotIndex < 0) return;
        ref var h = ref pool.Header(decision.SlotIndex);
        // An empty override falls back to the pool, so an empty payload cannot be forced this way.
        // A negative byte count in the slot header yields an empty slice.
        var video = videoOverride.IsEmpty
            ? pool.Video(decision.SlotIndex)[..Math.Max(0, h.VideoBytes)] : videoOverride;
        var audio = audioOverride.IsEmpty
            ? pool.Audio(decision.SlotIndex)[..Math.Max(0, h.AudioBytes)] : audioOverride;
        // Byte counts come from the spans actually written, so the stamp matches the payload even
        // with overrides. An override sample count of 0 is used; only a negative one falls back to
        // the slot header.
        var stamp = new EncodeFrameStamp(
            OutputFrameIndex: outputFrameIndex,
            InputFrameIndex: h.InputFrameIndex,
            Timecode: h.Timecode,
            VideoBytes: video.Length,
            AudioBytes: audio.Length,
            AudioSamples: audioSamplesOverride >= 0 ? audioSamplesOverride : h.AudioSamples,
            Width: width, Height: height, FpsNum: fpsNum, FpsDen: fpsDen,
            SourceKind: (byte)decision.Kind,
            Discontinuity: decision.Discontinuity);
        _ring.WriteFrame(stamp, video, audio);
        // A frame is counted only after WriteFrame returns. Interlocked lets FramesTapped be read
        // from another thread.
        Interlocked.Increment(ref _framesTapped);
    }

    /// <summary>
    /// The tap owns the ring: disposing it unmaps the ring and, for the creator, deletes the file.
    /// </summary>
    public void Dispose() => _ring.Dispose();
}
