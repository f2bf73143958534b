using Airlock.Streaming.Rtp;
using NAudio.Wave;

namespace Airlock.Streaming.Mp3;

/// <summary>
/// Encoder seam for MP3 in RTP. Wraps an <see cref="Mp3Encoder"/> fed from an in-memory PCM provider
/// and hands back exactly one complete MP3 frame per call (or nothing while the encoder is still
/// buffering), re-synchronising on the frame header if the encoded stream does not start on one.
/// </summary>
public sealed class Mp3RtpEncoder : IRtpFrameEncoder
{
    private readonly Mp3Encoder _encoder;
    private readonly FrameFeed _feed;

    // The encoder returns whatever it has emitted — often a fraction of a frame, or 0 bytes. Accumulate
    // until one full frame is available.
    private int _streamFill;
    private byte[] _stream = new byte[8192];

    /// <param name="bitrateKbps">CBR bitrate.</param>
    public Mp3RtpEncoder(int sampleRate, int channels, int bitrateKbps)
    {
        SampleRate = sampleRate;
        Channels = channels;
        _encoder = new Mp3Encoder(bitrateKbps);
        _feed = new FrameFeed(new WaveFormat(sampleRate, 16, channels));
        _encoder.Init(_feed);
        _encoder.Play();
        // FrameSize is in bytes of 16-bit interleaved PCM, so this is samples per channel per frame.
        FrameSamples = _encoder.FrameSize / (channels * sizeof(short));
    }

    public int SampleRate { get; }
    public int Channels { get; }
    public int FrameSamples { get; }
    // An MP3 frame is at most ~1441 bytes (CBR 320k at 32 kHz), but the caller sizes its encode
    // buffer before Encode — 2048 is a safe ceiling that covers any bitrate/sample-rate combination.
    public int MaxFrameBytes => 2048;

    public int Encode(ReadOnlySpan<short> interleavedPcm, Span<byte> dst)
    {
        _feed.Load(interleavedPcm);
        // The encoder emits 0+ bytes per call; re-calling with a new feed continues the same stream.
        int need = 0, count = 0;
        var encoded = _encoder.EncodeFrame(ref need, ref count, false);
        if (need > 0)
        {
            // Grow to hold the bytes already buffered plus this call's output, so no emitted byte
            // is lost while waiting for a full frame.
            if (_stream.Length < _streamFill + need) Array.Resize(ref _stream, _streamFill + need);
            encoded.AsSpan(0, need).CopyTo(_stream.AsSpan(_streamFill));
            _streamFill += need;
        }

        ReadOnlySpan<byte> buffered = _stream.AsSpan(0, _streamFill);
        int frameLength = Mp3FrameHeader.FrameLength(buffered);
        // A zero length means the buffer does not open on a valid header. Four or fewer bytes may
        // just be a header still arriving, so re-sync waits until there is more.
        if (frameLength == 0 && _streamFill > 4)
        {
            // re-sync if the buffer does not start on a frame header
            int sync = FindSync(buffered);
            // No header at any offset, so every buffered byte is discarded rather than kept to
            // grow without bound.
            if (sync < 0) { _streamFill = 0; return 0; }   // drop the garbage, try again next tick
            // Span copies allow the source and destination to overlap, so the tail can move down
            // in place.
            buffered[sync..].CopyTo(_stream);
            _streamFill -= sync;
            frameLength = Mp3FrameHeader.FrameLength(_stream.AsSpan(0, _streamFill));
        }
        if (frameLength == 0 || _streamFill < frameLength) return 0;   // no complete frame yet

        // dst must hold frameLength bytes; callers size it from MaxFrameBytes.
        _stream.AsSpan(0, frameLength).CopyTo(dst);
        // Shift the leftover bytes (the start of the next frame) to the front so the next call
        // resumes on a header.
        _stream.AsSpan(frameLength, _streamFill - frameLength).CopyTo(_stream);
        _streamFill -= frameLength;
        return frameLength;
    }

    private static int FindSync(ReadOnlySpan<byte> data)
    {
        // Offset 0 has already failed. The loop stops once fewer than 4 bytes remain, the size of
        // a header.
        for (int i = 1; i + 4 <= data.Length; i++)
            if (Mp3FrameHeader.FrameLength(data[i..]) > 0) return i;
        return -1;
    }

    public void Dispose() => _encoder.Dispose();

    /// <summary>The IWaveProvider the encoder pulls PCM from.</summary>
    private sealed class FrameFeed : IWaveProvider
    {
        private byte[] _pending = Array.Empty<byte>();
        private int _length, _offset;

        public FrameFeed(WaveFormat format) => WaveFormat = format;
        public WaveFormat WaveFormat { get; }

        public void Load(ReadOnlySpan<short> interleavedPcm)
        {
            int need = interleavedPcm.Length * sizeof(short);
            if (_pending.Length < _length - _offset + need) Array.Resize(ref _pending, _length - _offset + need);
            // Compact the unread bytes to the front before appending. PCM the encoder did not pull
            // last time is kept, in order, ahead of the new samples.
            Buffer.BlockCopy(_pending, _offset, _pending, 0, _length - _offset);
            _length -= _offset; _offset = 0;
            System.Runtime.InteropServices.MemoryMarshal.AsBytes(interleavedPcm).CopyTo(_pending.AsSpan(_length));
            _length += need;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            // This returns fewer bytes than asked, or 0 once drained, and never blocks waiting for
            // more PCM.
            var n = Math.Min(count, _length - _offset);
            Buffer.BlockCopy(_pending, _offset, buffer, offset, n);
            _offset += n;
            return n;
        }
    }
}
