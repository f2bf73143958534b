/*
 * Decodes raw AAC access units into interleaved float PCM through libfdk-aac's native API. The
 * constructor opens a raw-transport decoder, configures it from an AudioSpecificConfig built for
 * the profile, rate and channel count, and fixes output channels to that count. A config failure
 * closes the handle and throws. Decode feeds one unit, decodes it into a reusable 16-bit buffer
 * and scales the result to floats, returning 0 on every error. Dispose zeroes the handle, so later
 * calls do nothing.
 */
using System;

namespace Airlock.Streaming.Aac
{
    /// <summary>
    /// Decodes raw (RTP) AAC access units with libfdk-aac directly. The decoder transport is
    /// configured from an AudioSpecificConfig rather than left to guess it from the first frame.
    /// Output is interleaved float PCM, one access unit per <see cref="Decode"/> call
    /// (1024 samples for AAC-LC, 2048 for the SBR profiles).
    /// </summary>
    public sealed class AacRtpDecoder : Rtp.IRtpFrameDecoder, IDisposable
    {
        private IntPtr _handle;
        private readonly short[] _pcm16;
        private readonly int _frameSamples;

        public AacRtpDecoder(CodecProfile profile, int sampleRate, int channels)
        {
            if (channels < 1 || channels > 2)
                throw new ArgumentOutOfRangeException(nameof(channels));
            SampleRate = sampleRate;
            Channels = channels;
            // Samples per channel per access unit; this is also the upper bound Decode accepts
            // from the decoder.
            _frameSamples = profile == CodecProfile.AACLC ? 1024 : 2048;

            _handle = fdkAacDecoder.aacDecoder_Open(Common.TRANSPORT_TYPE.TT_MP4_RAW, 1);
            if (_handle == IntPtr.Zero)
                throw new InvalidOperationException("aacDecoder_Open failed");

            var asc = AudioSpecificConfig.Build(profile, sampleRate, channels);
            unsafe
            {
                fixed (byte* config = asc)
                {
                    // The config call takes arrays of buffer pointers and lengths, so
                    // single-element arrays wrap the one config.
                    var pconf = stackalloc byte*[1] { config };
                    var pLength = stackalloc uint[1] { (uint)asc.Length };
                    var err = fdkAacDecoder.aacDecoder_ConfigRaw(_handle, pconf, pLength);
                    if (err != 0)
                    {
                        fdkAacDecoder.aacDecoder_Close(_handle);
                        _handle = IntPtr.Zero;
                        throw new InvalidOperationException($"aacDecoder_ConfigRaw failed: 0x{err:X}");
                    }
                }
            }
            fdkAacDecoder.aacDecoder_SetParam(_handle, (uint)Common.AACDEC_PARAM.AAC_CONCEAL_METHOD, 1);
            fdkAacDecoder.aacDecoder_SetParam(_handle, (uint)Common.AACDEC_PARAM.AAC_PCM_MIN_OUTPUT_CHANNELS, channels);
            fdkAacDecoder.aacDecoder_SetParam(_handle, (uint)Common.AACDEC_PARAM.AAC_PCM_MAX_OUTPUT_CHANNELS, channels);
            _pcm16 = new short[_frameSamples * channels];
        }

        public int SampleRate { get; }
        public int Channels { get; }
        public int FrameSamples => _frameSamples;
        public bool SupportsRecoveryDecode => false;

        public int DecodeRecovery(ReadOnlySpan<byte> nextFrame, Span<float> interleavedPcm) => 0;

        public unsafe int Decode(ReadOnlySpan<byte> frame, Span<float> interleavedPcm)
        {
            if (_handle == IntPtr.Zero) return 0;

            int err;
            // An empty frame skips Fill and decodes with flag 1 instead of handing the decoder new
            // bytes.
            if (frame.IsEmpty)
            {
                fixed (short* pOut = _pcm16)
                    err = fdkAacDecoder.aacDecoder_DecodeFrame(_handle, pOut, _pcm16.Length, 1);
            }
            else
            {
                fixed (byte* pBytes = &frame.GetPinnableReference())
                {
                    var pBytesArr = stackalloc byte*[1] { pBytes };
                    var pLength = stackalloc uint[1] { (uint)frame.Length };
                    var pValid = stackalloc uint[1] { (uint)frame.Length };
                    err = fdkAacDecoder.aacDecoder_Fill(_handle, pBytesArr, pLength, pValid);
                    if (err != 0) return 0;
                }
                fixed (short* pOut = _pcm16)
                    err = fdkAacDecoder.aacDecoder_DecodeFrame(_handle, pOut, _pcm16.Length, 0);
            }
            if (err != 0) return 0;

            var info = fdkAacDecoder.aacDecoder_GetStreamInfo(_handle);
            // Without stream info, the configured frame size and channel count are assumed.
            int produced = info == null ? _frameSamples : info->FrameSize;
            int ch = info == null ? Channels : info->NumChannels;
            // Output with a channel count other than the configured one, or with more samples than
            // _pcm16 was sized for, is dropped as 0.
            if (ch != Channels || produced <= 0 || produced > _frameSamples) return 0;

            int n = produced * Channels;
            // Scales by 1/32768 into [-1, 1): 16384 becomes 0.5 and -32768 becomes -1.
            // interleavedPcm must hold produced * Channels values.
            for (int i = 0; i < n; i++)
                interleavedPcm[i] = _pcm16[i] / 32768f;
            return produced;
        }

        public void Dispose()
        {
            // Repeat calls return early because the handle is cleared after closing.
            if (_handle == IntPtr.Zero) return;
            fdkAacDecoder.aacDecoder_Close(_handle);
            _handle = IntPtr.Zero;
        }
    }
}
