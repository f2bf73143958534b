/*
 * Adapts AacEncoder to per-frame RTP encoding with raw access units. The constructor feeds the
 * encoder from an in-memory FrameBufferProvider, so Init validates the requested format and Play
 * primes the encoder before use. Each Encode loads one block of PCM and asks for a single frame.
 */
using System;
using System.Runtime.InteropServices;
using Airlock.Streaming.Rtp;
using NAudio.Wave;

namespace Airlock.Streaming.Aac
{
    /// <summary>
    /// Plain RTP transport for the AAC encoder: raw access units plus the encoder's
    /// AudioSpecificConfig.
    /// </summary>
    public sealed class AacRtpEncoder : IRtpFrameEncoder, IDisposable
    {
        private readonly AacEncoder _encoder;
        private readonly FrameBufferProvider _feed;

        public AacRtpEncoder(CodecProfile profile, int sampleRate, int channels, int bitrateKbps)
        {
            SampleRate = sampleRate;
            Channels = channels;
            _encoder = new AacEncoder(AacProfiles.ProfileToFDKMode(profile), bitrateKbps * 1000)
            {
                TransportMux = TransportMux.RAW
            };
            _feed = new FrameBufferProvider(new WaveFormat(sampleRate, 16, channels));
            _encoder.Init(_feed);

            _encoder.Play();

            // FrameSize counts input bytes per frame. Dividing by 2 bytes per 16-bit sample times
            // channels gives samples per channel; for example, 4096 bytes of stereo is 1024.
            FrameSamples = _encoder.FrameSize / (channels * 2);
        }

        public byte[] AudioSpecificConfig => _encoder.AudioSpecificConfig;

        public int SampleRate { get; }
        public int Channels { get; }
        public int FrameSamples { get; }
        public int MaxFrameBytes => 8192;

        public int Encode(ReadOnlySpan<short> interleavedPcm, Span<byte> dst)
        {
            _feed.Load(interleavedPcm);
            int encodedSize = 0, samplesRead = 0;
            var frame = _encoder.EncodeFrame(ref encodedSize, ref samplesRead);
            // A block shorter than a frame is held in AacEncoder's spare buffer and yields 0 bytes
            // until later input completes it.
            if (encodedSize <= 0) return 0;
            // dst must hold encodedSize bytes; Span.CopyTo throws when it is shorter.
            frame.AsSpan(0, encodedSize).CopyTo(dst);
            return encodedSize;
        }

        public void Dispose() => _encoder.Dispose();

        /// <summary>Serves bytes to the encoder from PCM loaded per frame, keeping any
        /// unread tail for the next read.</summary>
        private sealed class FrameBufferProvider : IWaveProvider
        {
            private byte[] _pending;
            private int _length, _offset;

            public FrameBufferProvider(WaveFormat format)
            {
                _pending = [];
                WaveFormat = format;
            }

            public WaveFormat WaveFormat { get; }

            public void Load(ReadOnlySpan<short> interleavedPcm)
            {
                int byteLength = interleavedPcm.Length * sizeof(short);
                // Grows the array to fit the unread bytes plus the new block; for example, 96
                // unread bytes and 2048 new samples need 96 + 4096 = 4192.
                if (_pending.Length < _length - _offset + byteLength)
                    Array.Resize(ref _pending, _length - _offset + byteLength);

                // Moves the unread tail to the front so pending data stays contiguous from index
                // 0, then resets _offset.
                Buffer.BlockCopy(_pending, _offset, _pending, 0, _length - _offset);
                _length -= _offset;
                _offset = 0;

                MemoryMarshal.AsBytes(interleavedPcm).CopyTo(_pending.AsSpan(_length));
                _length += byteLength;
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                // Returns fewer bytes than requested, down to 0, once the loaded data runs out.
                int n = Math.Min(count, _length - _offset);
                Buffer.BlockCopy(_pending, _offset, buffer, offset, n);
                _offset += n;
                return n;
            }
        }
    }
}
