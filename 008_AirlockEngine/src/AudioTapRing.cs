using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;

namespace Airlock.Engine;

/// <summary>
/// Cross-process capture of float32 mix waveforms. The producer writes an
/// input lane and a rendered-output lane into a single-producer ring that
/// is backed by a memory-mapped file. Another process attaches the same
/// file by path and polls it.
///
/// File layout (little-endian):
/// [0   ] 8 magic ("ATAP1\0\0\0")
/// [8   ] 4 sampleRate, [12] 4 channels, [16] 4 capacityFrames
/// [24  ] 8 in-seq (monotonic frames written), [32] 8 out-seq
/// [40  ] 8 creationId (ticks at create)
/// [64.. ] in-lane then out-lane, each capacity × channels interleaved float32
/// </summary>
public sealed class AudioTapRing : IDisposable
{
    /// <summary>
    /// Stored at offset 0. Attach rejects any file whose first 8 bytes differ.
    /// </summary>
    private const long Magic = 0x0000_0031_5041_5441; // "ATAP1" + 3 pad
    /// <summary>
    /// Header fields end at byte 48. Bytes up to 64 are unused and the lanes start at 64.
    /// </summary>
    private const int HeaderBytes = 64;

    private readonly MemoryMappedFile _mmf;
    private readonly MemoryMappedViewAccessor _view;
    private unsafe byte* _base;
    private readonly unsafe float* _inLane;
    private readonly unsafe float* _outLane;

    private long _inRead, _outRead; // attach-side cursors (single reader)

    public int SampleRate { get; }
    public int Channels { get; }
    public int CapacityFrames { get; }
    public string Path { get; }

    /// <summary>File creation id, written when the file is created.</summary>
    public long CreationId { get; }

    private unsafe AudioTapRing(MemoryMappedFile mmf, MemoryMappedViewAccessor view, int sampleRate, int channels, int capacityFrames, string path)
    {
        _mmf = mmf;
        _view = view;
        SampleRate = sampleRate;
        Channels = channels;
        CapacityFrames = capacityFrames;
        Path = path;
        CreationId = view.ReadInt64(40);
        // Pins the view's memory for the raw lane pointers. Dispose releases it.
        view.SafeMemoryMappedViewHandle.AcquirePointer(ref _base);

        // Lane length in floats. For example, 48,000 frames × 2 channels is 96,000 floats (384,000
        // bytes) per lane.
        var lane = capacityFrames * channels;
        _inLane = (float*)(_base + HeaderBytes);
        _outLane = _inLane + lane;
    }

    /// <summary>
    /// For example, 64 + 2 × 48,000 × 2 × 4 = 768,064 bytes.
    /// </summary>
    private static long TotalBytes(int capacityFrames, int channels) =>
        HeaderBytes + 2L * capacityFrames * channels * sizeof(float);

    /// <summary>Producer side: creates (truncates) the file + zeroed ring.</summary>
    public static AudioTapRing Create(string path, int sampleRate, int channels, int capacityFrames)
    {
        long total = TotalBytes(capacityFrames, channels);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        // FileMode.Create truncates any existing file. The share flags let another process open
        // the same file read-write while it is mapped.
        var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete);
        stream.SetLength(total);
        var mmf = MemoryMappedFile.CreateFromFile(stream, null, total, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, leaveOpen: false);
        var view = mmf.CreateViewAccessor(0, total);
        view.Write(0, Magic);
        view.Write(8, sampleRate);
        view.Write(12, channels);
        view.Write(16, capacityFrames);
        view.Write(24, 0L);
        view.Write(32, 0L);
        // A new value on every create lets a reader tell that the file at the same path was
        // recreated.
        view.Write(40, DateTime.UtcNow.Ticks);
        return new AudioTapRing(mmf, view, sampleRate, channels, capacityFrames, path);
    }

    /// <summary>
    /// Attach side: opens an existing file and checks its magic.
    /// </summary>
    public static AudioTapRing Attach(string path)
    {
        var mmf = MemoryMappedFile.CreateFromFile(
            new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete),
            null, 0, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, leaveOpen: false);
        // A size of 0 maps the whole file.
        var view = mmf.CreateViewAccessor(0, 0);
        if (view.ReadInt64(0) != Magic)
        {
            view.Dispose();
            mmf.Dispose();
            throw new InvalidOperationException("not an AudioTapRing");
        }

        var sr = view.ReadInt32(8);
        var ch = view.ReadInt32(12);
        var cap = view.ReadInt32(16);
        // The product must fit an int because the constructor computes lane length in int. The
        // size check keeps both lanes inside the mapping.
        if (ch <= 0 || cap <= 0 || (long)cap * ch > int.MaxValue || TotalBytes(cap, ch) > view.Capacity)
        {
            view.Dispose();
            mmf.Dispose();
            throw new InvalidOperationException("AudioTapRing header does not match the file size");
        }

        return new AudioTapRing(mmf, view, sr, ch, cap, path);
    }

    private long InSeq
    {
        get => _view.ReadInt64(24);
        set => _view.Write(24, value);
    }

    private long OutSeq
    {
        get => _view.ReadInt64(32);
        set => _view.Write(32, value);
    }

    /// <summary>Append interleaved float32 frames to the input lane.</summary>
    public unsafe void WriteIn(ReadOnlySpan<float> interleaved, int frames) => Write(_inLane, isIn: true, interleaved, frames);

    /// <summary>Append interleaved float32 frames to the rendered output lane.</summary>
    public unsafe void WriteOut(ReadOnlySpan<float> interleaved, int frames) => Write(_outLane, isIn: false, interleaved, frames);

    private unsafe void Write(float* lane, bool isIn, ReadOnlySpan<float> src, int frames)
    {
        // Single producer: read the committed seq straight off the view,
        // write the data, then publish the new seq.
        long seq = isIn ? InSeq : OutSeq;
        int cap = CapacityFrames;
        for (int f = 0; f < frames; f++)
        {
            // The double modulo keeps the slot non-negative even if the seq read from the file is
            // negative. For example, cap 480 and seq 1000 put frame 0 at slot frame 40.
            int slot = (int)(((seq + f) % cap + cap) % cap) * Channels;
            for (int c = 0; c < Channels; c++)
                lane[slot + c] = src[f * Channels + c];
        }

        // The seq counts frames, not slots, and is written only after the data. A reader more than
        // CapacityFrames behind finds its frames overwritten.
        if (isIn) InSeq = seq + frames; else OutSeq = seq + frames;
    }

    /// <summary>
    /// Reader: copies up to <paramref name="maxFrames"/> frames of the "in" or "out" lane written
    /// since this reader's last call (interleaved) and returns the count. The first read starts at
    /// the live position; a reader more than a ring behind skips to the oldest frames still held.
    /// </summary>
    public unsafe int Read(string lane, float[] dst, int maxFrames)
    {
        bool isIn = lane == "in";
        long seq = isIn ? InSeq : OutSeq;
        ref long cursor = ref isIn ? ref _inRead : ref _outRead;
        if (cursor == 0 || cursor > seq) cursor = seq;
        if (seq - cursor > CapacityFrames) cursor = seq - CapacityFrames;
        int frames = (int)Math.Min(seq - cursor, Math.Min(maxFrames, dst.Length / Channels));
        float* src = isIn ? _inLane : _outLane;
        for (int f = 0; f < frames; f++)
        {
            int slot = (int)((cursor + f) % CapacityFrames) * Channels;
            for (int c = 0; c < Channels; c++)
                dst[f * Channels + c] = src[slot + c];
        }
        cursor += frames;
        return frames;
    }

    /// <summary>The creation id of the tap file at <paramref name="path"/>, read without mapping it.</summary>
    public static long PeekCreationId(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        Span<byte> header = stackalloc byte[48];
        stream.ReadExactly(header);
        return System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(header[40..]);
    }

    public unsafe void Dispose()
    {
        // The null check makes sure ReleasePointer runs only once.
        if (_base != null)
        {
            _view.SafeMemoryMappedViewHandle.ReleasePointer();
            _base = null;
        }

        _view.Dispose();
        _mmf.Dispose();
    }
}
