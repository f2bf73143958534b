/*
 * Turns 16-bit, 48 kHz PCM pulled from the wave provider into Ogg-paged Opus. Init checks the
 * format, builds a Concentus encoder at the fixed bitrate with constrained VBR, sizes the buffers
 * and starts a new logical stream; the Encode methods need Init first. EncodeFrame tops up any
 * bytes left over from a short read, encodes one frame and pages the packet with a running granule
 * position. EncodeBytes repeats EncodeFrame and concatenates the pages. Init and EncodeFrame share
 * one lock, so a re-init never interleaves with a frame encode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Concentus;
using Concentus.Enums;
using NAudio.Utils;
using NAudio.Wave;
using Airlock.Streaming.Aac;

namespace Airlock.Streaming.Opus
{
    // Opus-in-Ogg encoder: NAudio.Lame-shaped (SourceStream, PlaybackState, Init, SourceStream assignment occurs *within*
    // Init).
    // Drives the managed Concentus encoder at 48 kHz and emits one 20-ms packet per Ogg page, each stream being a
    // single logical bitstream with its own serial number.
    public partial class OpusOggEncoder : IAudioEncoder, IStreamHeaderSource
    {
        public const int SampleRate = 48000;
        /// <summary>
        /// 960 samples is 20 ms at 48000 Hz.
        /// </summary>
        public const int SamplesPerFrame = 960;
        private const int MaxPacketBytes = 2048;

        public IWaveProvider SourceStream
        {
            get;
            private set;
        }
        public int BitRate
        {
            get {
                return bitrateKbps * 1000;
            }
        }
        public int FrameSize
        {
            get;
            private set;
        }
        public PlaybackState PlaybackState
        {
            get;
            private set;
        }

        public event EventHandler<StoppedEventArgs> PlaybackStopped;
        public event EventHandler<DataAvailableEventArgs> DataAvailable;

        private readonly int bitrateKbps;
        private readonly object _sync = new object();

        /// <summary>
        /// Xorshift state; it never becomes zero once the constructor has run.
        /// </summary>
        private uint            _serialState;
        private IOpusEncoder?   opus;
        private OggPageWriter?  pages;
        /// <summary>
        /// Counts samples per channel since the current stream started; StartStreamLocked resets
        /// it.
        /// </summary>
        private long            _granule;

        private int         _channels;
        private byte[] _frameInputBuffer = Array.Empty<byte>();
        private short[] _pcmBuffer = Array.Empty<short>();

        /// <summary>
        /// Reused for every packet; EncodeFrame passes its length to the encoder as the packet-size
        /// limit.
        /// </summary>
        private readonly byte[] _packetBuffer = new byte[MaxPacketBytes];

        private readonly byte[] _frameOutputBuffer = new byte[OggPageWriter.PageBytes(MaxPacketBytes)];   // exactly one Opus page (≤1 packet).
        private byte[] _bytesOutputBuffer = Array.Empty<byte>();
        /// <summary>
        /// Holds bytes from a short read. Its 8192-byte capacity exceeds the largest FrameSize,
        /// 3840 bytes in stereo.
        /// </summary>
        private readonly CircularBuffer spareAudio = new CircularBuffer(8192);

        public static readonly IReadOnlyList<int> AllowedBitrates = [16, 24, 32, 48, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];

        /// <summary>
        /// Create an Opus-in-Ogg encoder at the given total bitrate (kbps, must be a <see cref="AllowedBitrates"/> entry).
        /// <paramref name="serialSeed"/> seeds the per-encoder logical-stream serial, which is xorshift-advanced on
        /// each stream start.
        /// </summary>
        public OpusOggEncoder(int bitrateKbps, int serialSeed)
        {
            if (!AllowedBitrates.Contains(bitrateKbps))
            {
                throw new ArgumentOutOfRangeException(nameof(bitrateKbps), bitrateKbps, "not an Opus streaming bitrate (16..320 table)");
            }

            this.bitrateKbps  = bitrateKbps;
            // The unchecked cast keeps negative seeds, so -1 becomes 0xFFFFFFFF.
            _serialState = unchecked((uint)serialSeed);
            if (_serialState == 0)
            {
                _serialState = 0x9E3779B9u; // Avoid the all-zero xorshift fixed point.
            }
        }

        public void Init(IWaveProvider waveProvider)
        {
            WaveFormat fmt = waveProvider.WaveFormat;
            // Only 48000 Hz is accepted because the code does no resampling.
            if (fmt.BitsPerSample != 16 || fmt.Channels is < 1 or > 2 || fmt.Encoding != WaveFormatEncoding.Pcm || fmt.SampleRate != SampleRate)
            {
                throw new FormatException("Wave Format of source not supported");
            }

            lock (_sync)
            {
                SourceStream = waveProvider;
                _channels = fmt.Channels;

                // Each Init builds a fresh encoder.
                opus = OpusCodecFactory.CreateEncoder(SampleRate, _channels, OpusApplication.OPUS_APPLICATION_AUDIO);
                opus.Bitrate = bitrateKbps * 1000;
                opus.UseVBR = true;
                opus.UseConstrainedVBR = true;
                // 960 × 2 channels × 2 bytes = 3840 bytes in stereo, or 1920 in mono.
                FrameSize = SamplesPerFrame * _channels * 2;
                _frameInputBuffer = BufferHelpers.Ensure(_frameInputBuffer, FrameSize);
                _pcmBuffer = _pcmBuffer.Length >= FrameSize / 2 ? _pcmBuffer : new short[FrameSize / 2];

                spareAudio.Reset();
                // Every Init starts a new logical stream with a fresh serial and the granule at
                // zero.
                StartStreamLocked();
            }
        }

        // Xorshift serial, advanced per logical-stream creation so re-inits get distinct serials while staying
        // deterministic per seed.
        private void StartStreamLocked()
        {
            uint serial = _serialState;
            // Shifts of 13, 17 and 5 map any non-zero value to a non-zero value, so the serial
            // sequence never stalls at zero.
            serial ^= serial << 13;
            serial ^= serial >> 17;
            serial ^= serial << 5;
            _serialState = serial;
            pages        = new OggPageWriter(serial);
            _granule     = 0;
        }

        public void Play()
        {
            PlaybackState = PlaybackState.Playing;
        }

        public void Stop()
        {
            PlaybackState = PlaybackState.Stopped;
            PlaybackStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose()
        {
            // opus is null until Init has run, hence the conditional call.
            opus?.Dispose();
            GC.SuppressFinalize(this);
        }

        public byte[] EncodeTime(TimeSpan time, ref int encodedSize)
        {
            // Converts duration to bytes, so one second of stereo is 192000 bytes.
            int byteCount = (int)(time.TotalSeconds * SourceStream.WaveFormat.AverageBytesPerSecond);
            var toc = 0;
            return EncodeBytes(byteCount, ref encodedSize, ref toc, false);
        }

        public byte[] EncodeSamples(int SampleCount, ref int encodedSize)
        {
            int byteCount = SourceStream.WaveFormat.BitsPerSample / 8 * SourceStream.WaveFormat.Channels * SampleCount;
            var toc = 0;
            return EncodeBytes(byteCount, ref encodedSize, ref toc, false);
        }

        public byte[] EncodeFrame(ref int encodedSize, ref int bytesConsumed, bool primeSegment = false)
        {
            encodedSize = 0;
            lock (_sync)
            {
                // Leftover bytes go first, so the source read only fills the rest of the frame.
                int read = spareAudio.Read(_frameInputBuffer, 0, spareAudio.Count);
                var frameLength = SourceStream.Read(_frameInputBuffer, read, FrameSize - read);

                if (frameLength + read < FrameSize)
                {
                    // Partial read at EOF; stash for the next pass, consume the bytes, emit nothing.
                    spareAudio.Write(_frameInputBuffer, 0, frameLength + read);
                    // Counts only bytes newly taken from the source, because the leftover bytes
                    // were already counted on the earlier pass.
                    bytesConsumed = frameLength;
                    return _frameOutputBuffer;
                }

                // Reinterprets byte pairs as shorts without conversion, so 3840 bytes fill 1920
                // samples.
                Buffer.BlockCopy(_frameInputBuffer, 0, _pcmBuffer, 0, FrameSize);
                int packetBytes = opus.Encode(
                    _pcmBuffer.AsSpan(0, SamplesPerFrame * _channels),
                    SamplesPerFrame,
                    _packetBuffer,
                    _packetBuffer.Length);
                bytesConsumed = FrameSize;
                // A non-positive encode result produces no page, but the frame's input still
                // counts as consumed.
                if (packetBytes <= 0)
                {
                    return _frameOutputBuffer;
                }

                _granule += SamplesPerFrame;           // 48 kHz-rate granule advance per 20 ms packet.
                encodedSize = pages!.WritePage(_packetBuffer.AsSpan(0, packetBytes), _granule, false, false, _frameOutputBuffer);
                return _frameOutputBuffer;
            }
        }

        public byte[] EncodeBytes(int ByteCount, ref int encodedSize, ref int bytesConsumed, bool primeSegments = false)
        {
            encodedSize   = 0;
            bytesConsumed = 0;
            // Two extra pages of headroom: 10000 bytes of stereo gives 10000 / 3840 = 2, plus 2 =
            // 4 pages.
            var framecount = ByteCount / FrameSize + 2;

            _bytesOutputBuffer = BufferHelpers.Ensure(_bytesOutputBuffer, framecount * _frameOutputBuffer.Length);
            while (bytesConsumed < ByteCount)
            {
                var frameEncodedSize = 0;
                var frameBytesConsumed = 0;
                var output = EncodeFrame(ref frameEncodedSize, ref frameBytesConsumed, false);
                // Stops when a pass neither produced nor consumed anything, for example when the
                // source returned 0 bytes.
                if (frameEncodedSize == 0 && frameBytesConsumed == 0)
                {
                    break;
                }

                bytesConsumed += frameBytesConsumed;
                if (frameEncodedSize > 0)
                {
                    Buffer.BlockCopy(output, 0, _bytesOutputBuffer, encodedSize, frameEncodedSize);
                    encodedSize += frameEncodedSize;
                }
            }
            // Only the first encodedSize bytes are valid, and the next call overwrites the buffer.
            return _bytesOutputBuffer;
        }
    }
}
