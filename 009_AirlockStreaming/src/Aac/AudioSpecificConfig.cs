using System;
using System.Collections.Generic;

namespace Airlock.Streaming.Aac
{
    /// <summary>
    /// Builds the AudioSpecificConfig for the profiles the RTP transport carries.
    /// The SBR profiles signal an AAC-LC core at half the sample rate, followed by the
    /// explicit SBR extension (and, for HE-AAC v2, PS) signalling.
    /// </summary>
    public static class AudioSpecificConfig
    {
        private static readonly int[] FreqTable =
        {
            96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000
        };

        private static int FreqIndex(int rate)
        {
            int index = Array.IndexOf(FreqTable, rate);
            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(rate), rate, "not a standard AAC sampling frequency");
            return index;
        }

        public static byte[] Build(CodecProfile profile, int sampleRate, int channels)
        {
            if (channels < 1 || channels > 2)
                throw new ArgumentOutOfRangeException(nameof(channels));

            var bits = new BitWriter();
            if (profile is CodecProfile.AACLC or CodecProfile.AACHEv1 or CodecProfile.AACHEv2)
            {
                bool hev2 = profile == CodecProfile.AACHEv2;
                bits.Write(2, 5);                          // AOT: AAC-LC core
                // SBR profiles signal the core at half the output rate; 48000 Hz output writes the
                // 24000 Hz index.
                bits.Write(FreqIndex(sampleRate / (profile == CodecProfile.AACLC ? 1 : 2)), 4);
                // HE-AAC v2 signals one core channel because parametric stereo rebuilds stereo
                // from mono.
                bits.Write(hev2 ? 1 : channels, 4);        // PS is mono-in, stereo-out
                WriteGaSpecificConfig(bits);
                if (profile != CodecProfile.AACLC)
                {
                    // extension tail: sync 0x2b7 / AOT 5 / SBR present / extension rate, then 0x548 / PS present
                    bits.Write(0x2B7, 11);
                    bits.Write(5, 5);
                    bits.Write(1, 1);
                    bits.Write(FreqIndex(sampleRate), 4);
                    if (hev2)
                    {
                        bits.Write(0x548, 11);
                        bits.Write(1, 1);
                    }
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(profile), profile, "not an RTP-supported profile");
            }
            return bits.ToArray();
        }

        /// <summary>GASpecificConfig: frameLengthFlag(0) dependsOnCoreCoder(0) extensionFlag(0).</summary>
        private static void WriteGaSpecificConfig(BitWriter bits)
        {
            bits.Write(0, 1);
            bits.Write(0, 1);
            bits.Write(0, 1);
        }

        private sealed class BitWriter
        {
            private readonly List<byte> _bytes = [];
            private int _bitPos;

            public void Write(int value, int bits)
            {
                for (int i = bits - 1; i >= 0; i--)
                {
                    if (_bitPos % 8 == 0)
                        _bytes.Add(0);
                    // Bits are packed most significant first; a fresh zero byte is added at each
                    // byte boundary, and the final byte is zero padded.
                    if ((value & (1 << i)) != 0)
                        _bytes[^1] |= (byte)(0x80 >> (_bitPos % 8));
                    _bitPos++;
                }
            }

            public byte[] ToArray() => _bytes.ToArray();
        }
    }
}
