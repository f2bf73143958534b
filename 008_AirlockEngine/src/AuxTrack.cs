using System;
using System.IO;
using System.Threading;

namespace Airlock.Engine;

/// <summary>
/// Audio bed decoded fully into memory at load. This is the seamless loop the
/// aux track plays while there is no live feed: up to 180s of samples are
/// decoded ONCE, up front, and read from a circular buffer. No file handle and
/// no lazy stream state on the render thread. Frames are interleaved by the
/// writer; the renderer wants planar, so the loop deinterleaves at read time.
/// </summary>
public sealed class AuxFillLoop
{
    /// <summary>Longest loop, in seconds.</summary>
    public const int MaxSeconds = 180;

    private readonly float[] _interleaved;
    private readonly int     _channels;
    private long             _cursor;

    private AuxFillLoop(float[] interleaved, int channels)
    {
        _interleaved = interleaved;
        _channels    = channels;
    }

    public int Frames => _interleaved.Length / _channels;

    /// <summary>
    /// Raw little-endian f32 interleaved in, loop out. Capped at
    /// <see cref="MaxSeconds"/>: the loop is wallclock fill, never a recording.
    /// Null on an empty source.
    /// </summary>
    public static AuxFillLoop? Load(Stream f32le, int channels, int sampleRate)
    {
        // Byte cap for MaxSeconds of f32 audio: 180 s at 48000 Hz stereo is 180 * 48000 * 2 * 4 =
        // 69,120,000 bytes.
        long cap = (long)MaxSeconds * sampleRate * channels * 4;
        using var ms = new MemoryStream();
        var buf = new byte[64 * 1024];
        while (ms.Length < cap)
        {
            // Each read asks for no more than the bytes left under the cap, so the buffer never
            // grows past it.
            int n = f32le.Read(buf, 0, (int)Math.Min(buf.Length, cap - ms.Length));
            if (n <= 0) break;
            ms.Write(buf, 0, n);
        }
        // GetBuffer can be longer than Length, so only count * 4 bytes of it are copied below.
        byte[] b = ms.GetBuffer();
        // A trailing partial sample or partial frame is dropped: 10 bytes in stereo gives 2
        // floats, which is 1 frame.
        int count = (int)(ms.Length / 4) / channels * channels;   // whole frames only
        if (count == 0) return null;
        var samples = new float[count];
        // BlockCopy moves raw bytes, so the floats match the source only on a little-endian host.
        System.Buffer.BlockCopy(b, 0, samples, 0, count * 4);
        return new AuxFillLoop(samples, channels);
    }

    /// <summary>Already-decoded interleaved samples — the test-helper door.</summary>
    public static AuxFillLoop FromSamples(float[] interleaved, int channels) =>
        new(interleaved.AsSpan(0, interleaved.Length / channels * channels).ToArray(), channels);

    /// <summary>
    /// Writes `frames` samples per channel into a non-interleaved plane set
    /// (`planes[c * strideFloats]`), wrapping past the end.
    /// </summary>
    public unsafe void ReadInto(float* planes, int planeStrideFloats, int frames)
        => ReadInto(new Span<float>(planes, (_channels - 1) * planeStrideFloats + frames),
                    planeStrideFloats, frames);

    /// <summary>ReadInto over a span — indexing is bounds-checked; the fill's (tiny) per-call cost is accepted.</summary>
    public void ReadInto(Span<float> planes, int planeStrideFloats, int frames)
    {
        int total = Frames;
        for (int f = 0; f < frames; f++)
        {
            // The cursor stays below total, so the sum fits an int once reduced; times channels
            // gives the frame's first sample.
            int src = (int)((_cursor + f) % total) * _channels;
            for (int c = 0; c < _channels; c++)
                planes[c * planeStrideFloats + f] = _interleaved[src + c];
        }
        // The cursor is kept in [0, Frames) so it never grows without bound across calls.
        _cursor = (_cursor + frames) % total;
    }
}

/// <summary>Where a delivered trigger's audio comes from.</summary>
public enum SourceKind { Fill, Trigger, Live, Delay, HoldLast }

/// <summary>The aux bed a delivered trigger plays, and whether its start is a discontinuity.</summary>
public readonly record struct SourceDecision(SourceKind Kind, int SlotIndex, bool Discontinuity = false);

/// <summary>
/// One channel's aux-track ring: a single-producer, single-consumer buffer of
/// interleaved frames, read out as planes. Frames the reader asks for but the
/// ring lacks are padded with silence; frames the writer has no room for are
/// discarded.
/// </summary>
public sealed unsafe class AuxTrackRing
{
    // Ring capacity in frames.
    private int _capacity;
    private readonly float[] _buf;
    /// <summary>
    /// _written and _read are running frame counts that never wrap; their difference is the
    /// buffered frames and count % capacity is the slot.
    /// </summary>
    private long _written;
    private long _read;
    private long _starved;
    private long _dropped;
    // Wall-clock tick of the last write, for the UI's hasInput.
    private long _lastWriteMs;

    /// <summary>
    /// The default cap of 9600 buffered frames is a fifth of the default 48000-frame capacity.
    /// </summary>
    public AuxTrackRing(int channels, int capacityFrames = 48000, int maxBufferedFrames = 9600)
    {
        _capacity = capacityFrames;
        _buf = new float[_capacity * channels];
        Channels = channels;
        MaxBufferedFrames = maxBufferedFrames;
    }

    public int  Channels { get; }

    /// <summary>
    /// The read trims the ring down to this many frames before reading; the
    /// oldest frames beyond it are shed and counted as dropped.
    /// </summary>
    public int  MaxBufferedFrames { get; }

    /// <summary>Cumulative frames the render asked for but the ring didn't have (it padded with silence) — an under-feed.</summary>
    public long Starved  => Interlocked.Read(ref _starved);

    /// <summary>Cumulative frames the feeder wrote but the ring had no room for, or that the read trimmed — an over-feed.</summary>
    public long Dropped  => Interlocked.Read(ref _dropped);

    /// <summary>True once a write has landed within the last 1.5s — a live feed.</summary>
    public bool Receiving
    {
        get
        {
            long t = Interlocked.Read(ref _lastWriteMs);
            // Zero means no write has happened yet.
            return t != 0 && Environment.TickCount64 - t < 1500;
        }
    }

    /// <summary>Called from the producer thread.</summary>
    public void Write(ReadOnlySpan<float> interleaved, int frames)
    {
        // Stamped even when every frame is dropped, so a full ring still reports a live feed.
        Interlocked.Exchange(ref _lastWriteMs, Environment.TickCount64);
        long w = Volatile.Read(ref _written);
        int free = _capacity - (int)(w - Volatile.Read(ref _read));
        // Capacity 48000 with 45000 buffered leaves 3000 free; a 4800-frame write stores 3000 and
        // counts 1800 dropped.
        int n = Math.Min(frames, Math.Max(0, free));
        for (int f = 0; f < n; f++)
        {
            int dst = (int)((w + f) % _capacity) * Channels;
            interleaved.Slice(f * Channels, Channels).CopyTo(_buf.AsSpan(dst, Channels));
        }
        // _written is published only after the copy, so the reader never sees frames that are not
        // yet filled.
        Volatile.Write(ref _written, w + n);
        if (n < frames) Interlocked.Add(ref _dropped, frames - n);
    }

    /// <summary>Read into a non-interleaved plane set given by pointer.</summary>
    public unsafe int Read(float* planes, int planeStrideFloats, int frames)
        => Read(new Span<float>(planes, (Channels - 1) * planeStrideFloats + frames),
                planeStrideFloats, frames);

    /// <summary>
    /// Read over a span. Beyond <see cref="MaxBufferedFrames"/> the oldest frames
    /// are shed first; whatever the ring cannot supply is written as silence.
    /// Returns the number of frames actually read.
    /// </summary>
    public int Read(Span<float> planes, int planeStrideFloats, int frames)
    {
        long r = Volatile.Read(ref _read);
        int buffered = (int)(Volatile.Read(ref _written) - r);
        int floor = Math.Max(0, buffered - MaxBufferedFrames);
        // With 12000 buffered and a cap of 9600, the oldest 2400 are skipped and counted as
        // dropped.
        if (floor > 0) { r += floor; buffered -= floor; Interlocked.Add(ref _dropped, floor); }
        int n = Math.Min(frames, buffered);
        int ch    = Channels;
        for (int f = 0; f < n; f++)
        {
            int src = (int)((r + f) % _capacity) * ch;
            for (int c = 0; c < ch; c++)
                planes[c * planeStrideFloats + f] = _buf[src + c];
        }
        // _read advances only after the copy, so the writer cannot overwrite frames still being
        // read.
        Volatile.Write(ref _read, r + n);
        // The rest of the span is ZEROED, not a silent stale tail.
        for (int f = n; f < frames; f++)
            for (int c = 0; c < ch; c++)
                planes[c * planeStrideFloats + f] = 0f;
        if (n < frames) Interlocked.Add(ref _starved, frames - n);
        return n;
    }
}
