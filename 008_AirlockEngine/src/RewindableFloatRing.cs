using System;

namespace Airlock.Engine;

/// <summary>
/// Interleaved float ring with a single writer and a single reader. The reader's tail index is
/// what frees space. Capacity is the smallest power of two ≥ the requested size.
/// </summary>
public sealed class RewindableFloatRing
{
    private readonly float[] _buffer;
    private readonly int _channels;
    private readonly int _capacityFrames;
    private readonly int _mask;
    private long _head; // frames written (producer index)
    private long _tail; // frames read (consumer index)

    public RewindableFloatRing(int minCapacityFrames, int channels)
    {
        if (minCapacityFrames <= 0) throw new ArgumentOutOfRangeException(nameof(minCapacityFrames));
        if (channels is < 1 or > 2) throw new ArgumentOutOfRangeException(nameof(channels), "1 or 2 channels");
        var capacity = 1;
        while (capacity < minCapacityFrames) capacity <<= 1;
        _capacityFrames = capacity;
        _mask = capacity - 1;
        _channels = channels;
        // The float array length is capacity × channels and must fit in an int.
        if ((long)capacity * channels >= int.MaxValue) throw new ArgumentOutOfRangeException(nameof(minCapacityFrames), "ring too large");
        _buffer = new float[capacity * channels];
    }

    public int Channels => _channels;
    public int CapacityFrames => _capacityFrames;
    /// <summary>
    /// Writes are capped at FreeFrames, so _head − _tail stays within 0..capacity.
    /// </summary>
    public int Count => (int)(_head - _tail);
    public long WriteIndex => _head;
    public long ReadIndex => _tail;
    public int FreeFrames => _capacityFrames - Count;

    // Producer. Copies as many frames as fit (callers size writes to FreeFrames).
    public int Write(ReadOnlySpan<float> src, int frames)
    {
        var count = Math.Min(frames, FreeFrames);
        var start = (int)(_head & _mask);
        var first = Math.Min(count, _capacityFrames - start);
        // src must hold at least count frames of interleaved samples. Any wrapped part continues
        // at buffer index 0.
        src[..(first * _channels)].CopyTo(_buffer.AsSpan(start * _channels));
        if (count > first)
            src.Slice(first * _channels, (count - first) * _channels).CopyTo(_buffer);
        // The head moves only after the data is copied.
        _head += count;
        return count;
    }

    // Consumer.
    public int Read(Span<float> dest, int frames)
    {
        var count = Math.Min(frames, Count);
        var start = (int)(_tail & _mask);
        var first = Math.Min(count, _capacityFrames - start);
        var wrapped = _buffer.AsSpan(start * _channels, first * _channels);
        // dest must hold count × channels floats.
        wrapped.CopyTo(dest);
        if (count > first)
        {
            wrapped = _buffer.AsSpan(0, (count - first) * _channels);
            wrapped.CopyTo(dest[(first * _channels)..]);
        }
        _tail += count;
        return count;
    }

    // Drop the newest unread frames by moving the write head back (bounded by Count).
    public int AdvanceWrite(int frames)
    {
        var count = Math.Min(frames, Count);
        // Bounded by Count, so the head never falls below the tail. The dropped frames' space
        // becomes free again.
        _head -= count;
        return count;
    }

    // Consumer: skip frames without reading (bounded by Count).
    public int AdvanceRead(int frames)
    {
        var count = Math.Min(frames, Count);
        _tail += count;
        return count;
    }

    // Copy the newest <paramref name="frames"/> frames (most recent last) without consuming any,
    // bounded by Count; returns how many were copied.
    public int PeekNewest(Span<float> dest, int frames)
    {
        var count = Math.Min(frames, Count);
        var start = _head - count;
        for (var i = 0; i < count; i++)
        {
            var pos = (int)((start + i) & _mask) * _channels;
            for (var ch = 0; ch < _channels; ch++)
                dest[i * _channels + ch] = _buffer[pos + ch];
        }
        return count;
    }

    // Copy <paramref name="frames"/> frames ending <paramref name="framesBehindHead"/> frames before
    // the write head, without consuming. Frames outside the unread range come out as silence.
    public void PeekBehind(Span<float> dest, int frames, int framesBehindHead)
    {
        // Example: head 100, tail 60, frames 10, 50 behind → positions 40–49, all before the tail,
        // so all silence.
        var start = _head - framesBehindHead - frames;
        for (var i = 0; i < frames; i++)
        {
            var abs = start + i;
            var pos = (int)(abs & _mask) * _channels;
            var valid = abs >= _tail && abs < _head;
            for (var ch = 0; ch < _channels; ch++)
                dest[i * _channels + ch] = valid ? _buffer[pos + ch] : 0;
        }
    }

    // Empties the ring as seen by the reader.
    public void Clear()
    {
        // Only the tail moves, so this is a reader-side operation.
        _tail = _head;
    }
}
