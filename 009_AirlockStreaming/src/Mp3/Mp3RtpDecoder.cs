/*
 * Decodes each RTP payload, treated as one MPEG-1 Layer III frame, into interleaved float PCM with
 * the session's declared channel count. Decode loads the bytes into a reused RawMpegFrame, which
 * parses header fields and serves bit reads to NLayer's MpegFrameDecoder. The decoded floats land
 * in a scratch buffer and are then copied, duplicated or averaged into the caller's span. An empty
 * payload yields one frame of silence. Unparsable frames, frames at another sample rate and
 * decoder exceptions yield 0. The frame object and decoder keep state between calls.
 */
using System;
using System.IO;
using System.Linq;
using Airlock.Streaming.Rtp;
using NLayer;

namespace Airlock.Streaming.Mp3;

/// <summary>
/// The receiving leg's <see cref="IRtpFrameDecoder"/>: one MPEG-1 Layer III frame per RTP packet, decoded
/// by <see cref="MpegFrameDecoder" />.
/// Output is channel-conformant to the declared format: a mono-declared session that receives a stereo frame
/// average-downmixes rather than corrupting the fixed-stride stack buffer.
/// </summary>
public sealed class Mp3RtpDecoder : IRtpFrameDecoder
{
    /// <summary>
    /// Sized for a stereo frame (2304 floats) even in a mono session, because the coded frame's
    /// channel count can differ from the declared one.
    /// </summary>
    private readonly float[] _scratch;
    private readonly MpegFrameDecoder _decoder = new();
    private readonly RawMpegFrame _frame = new();

    public Mp3RtpDecoder(int sampleRate, int channels)
    {
        if (channels is < 1 or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }

        if (!Mp3Encoder.AllowedSampleRates.Contains(sampleRate))
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate), sampleRate, "MPEG-1 rates only (32/44.1/48 kHz)");
        }

        SampleRate = sampleRate;
        Channels = channels;
        _scratch = new float[FrameSamples * 2];
    }

    public int SampleRate { get; }
    public int Channels { get; }
    public int FrameSamples => 1152; // MPEG-1 Layer III

    // MP3 has no codec-level recovery.
    public bool SupportsRecoveryDecode => false;
    public int DecodeRecovery(ReadOnlySpan<byte> nextFrame, Span<float> interleavedPcm) => 0;

    public int Decode(ReadOnlySpan<byte> frame, Span<float> interleavedPcm)
    {
        if (frame.IsEmpty)
        {
            // Clears FrameSamples × Channels floats, for example 2304 in stereo, and returns the
            // per-channel count like a decoded frame.
            interleavedPcm[..(FrameSamples * Channels)].Clear(); // silence for a lost packet
            return FrameSamples;
        }

        // Fails when the header yields no frame length or the payload is shorter than that length.
        if (!_frame.Load(frame))
        {
            return 0;
        }

        if (_frame.SampleRate != SampleRate)
        {
            return 0; // never negotiated; drop rather than misplay
        }

        int n;
        try
        {
            n = _decoder.DecodeFrame(_frame, _scratch, 0);
        }
        catch (Exception)
        {
            return 0; // conceal
        }

        if (n <= 0)
        {
            return 0;
        }

        // n is total interleaved floats across the decoded channels (1152 × srcCh)
        var srcCh = _frame.ChannelMode == MpegChannelMode.Mono ? 1 : 2;
        // For example, 2304 floats from a stereo frame give 1152 samples per channel.
        var samplesPerChannel = n / srcCh;

        if (srcCh == Channels)
        {
            _scratch.AsSpan(0, n).CopyTo(interleavedPcm);
        }
        else if (srcCh == 1)
        {
            for (var i = 0; i < samplesPerChannel; i++) // mono-coded frame, stereo-declared session: duplicate L into R
            {
                interleavedPcm[i * 2] = _scratch[i];
                interleavedPcm[i * 2 + 1] = _scratch[i];
            }
        }
        else
        {
            for (var k = 0; k < samplesPerChannel; k++) // stereo-coded frame, mono-declared session
            {
                // Averages each pair, so L 0.4 and R 0.2 become 0.3.
                interleavedPcm[k] = 0.5f * (_scratch[k * 2] + _scratch[k * 2 + 1]);
            }
        }

        // Every decoding path returns samples per channel, not the total float count.
        return samplesPerChannel;
    }

    public void Dispose()
    {
    }

    // An IMpegFrame over one wire frame (header + payload).
    private sealed class RawMpegFrame : IMpegFrame
    {
        private byte[] _data = [];
        private int _length;
        private int _bitPos;

        public bool Load(ReadOnlySpan<byte> frame)
        {
            var len = Mp3FrameHeader.FrameLength(frame);
            if (len == 0 || frame.Length < len)
            {
                return false;
            }

            if (_data.Length < len)
            {
                // The buffer only grows, and its 2048-byte minimum avoids reallocating for most
                // frame sizes.
                _data = new byte[Math.Max(len, 2048)];
            }

            // Bytes past the header-derived length are ignored.
            frame[..len].CopyTo(_data);
            _length = len;
            Reset();
            return true;
        }

        public int SampleRate => Mp3FrameHeader.SampleRate(_data.AsSpan(0, _length));
        /// <summary>
        /// The sampling-frequency index is bits 3–2 of header byte 2; Version and Layer below are
        /// fixed rather than read.
        /// </summary>
        public int SampleRateIndex => (_data[2] >> 2) & 0x3;
        public int FrameLength => _length;
        public int BitRate => Mp3FrameHeader.BitrateKbps(_data.AsSpan(0, _length)) * 1000;
        public MpegVersion Version => MpegVersion.Version1;
        public MpegLayer Layer => MpegLayer.LayerIII;
        public MpegChannelMode ChannelMode => (MpegChannelMode)((_data[3] >> 6) & 0x3);
        public int ChannelModeExtension => (_data[3] >> 4) & 0x3;
        public int SampleCount => 1152;
        public int BitRateIndex => _data[2] >> 4;
        public bool IsCopyrighted => (_data[3] & 0x08) != 0;
        public bool HasCrc => (_data[1] & 0x01) == 0; // CRC bit 0 = present
        public bool IsCorrupted => false;
        /// <summary>
        /// Places the bit cursor after the 4-byte header, plus 2 CRC bytes when present: bit 32 or
        /// bit 48.
        /// </summary>
        public void Reset() => _bitPos = (4 + (HasCrc ? 2 : 0)) * 8;

        /// <summary>
        /// Reads most significant bit first, so 3 bits from 0xA0 at offset 0 give 0b101 = 5;
        /// reading past _length throws EndOfStreamException.
        /// </summary>
        public int ReadBits(int bitCount)
        {
            if (bitCount is < 1 or > 32)
            {
                throw new ArgumentOutOfRangeException(nameof(bitCount));
            }

            var result = 0;
            for (; bitCount > 0; bitCount--)
            {
                if (_bitPos >= _length * 8)
                {
                    throw new EndOfStreamException();
                }

                var byteIndex = _bitPos >> 3;
                var bitOffset = _bitPos & 7;
                var bit = (_data[byteIndex] >> (7 - bitOffset)) & 0x1;
                result = (result << 1) | bit;
                _bitPos++;
            }

            return result;
        }
    }
}
