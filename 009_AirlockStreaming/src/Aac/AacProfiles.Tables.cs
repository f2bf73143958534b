/*
 * Lookup tables that turn an AAC profile into encoder settings: TryParse reads a profile token,
 * ProfileToFDKMode picks the encoder mode, GetSupportedSampleRates lists the legal rates, and
 * GetAllowedBitrates lists the legal bitrates for a profile at one rate. GetAllowedBitrates calls
 * GetSupportedSampleRates first, so a rate must be added to both tables before it can be used.
 * XheAac takes its rates and bitrates from XheAacEncoder, while the other three profiles use
 * literal arrays. Every unsupported profile or combination throws rather than returning an empty
 * result.
 */
using System;
using System.Linq;
using Airlock.Streaming.Xhe;

namespace Airlock.Streaming.Aac
{
    public static partial class AacProfiles
    {
        /// <summary>
        /// Only the three classic profiles map to an encoder mode; undefined and any other value
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        public static AACModes ProfileToFDKMode(CodecProfile profile)
        {
            switch (profile)
            {
                // XheAac has no mode here and falls through to the exception.
                case CodecProfile.AACHEv1:
                    return AACModes.AACHE;
                case CodecProfile.AACHEv2:
                    return AACModes.AACHE2;
                case CodecProfile.AACLC:
                    return AACModes.AACLC;
                default:
                    throw new ArgumentOutOfRangeException("Invalid Profile selected");
            }
        }

        /// <summary>
        /// Matching is case sensitive; unknown strings yield undefined and false.
        /// </summary>
        public static bool TryParse(string value, out CodecProfile profile)
        {
            // A null value matches no case and lands in the default branch, so profile is always
            // assigned before the method returns.
            switch (value)
            {
                case "aacLc":
                    profile = CodecProfile.AACLC;
                    return true;
                case "heV1":
                    profile = CodecProfile.AACHEv1;
                    return true;
                case "heV2":
                    profile = CodecProfile.AACHEv2;
                    return true;
                case "xheAac":
                    profile = CodecProfile.XheAac;
                    return true;
                default:
                    profile = CodecProfile.undefined;
                    return false;
            }
        }

        /// <summary>
        /// Each call builds a new array, so callers may sort or change the result without touching
        /// the tables; the XheAac case copies XheAacEncoder.AllowedSampleRates into a fresh array
        /// for the same reason.
        /// </summary>
        public static int[] GetSupportedSampleRates(CodecProfile profile)
        {
            switch (profile)
            {
                case CodecProfile.AACHEv1:
                    return [32000, 44100, 48000, 96000];
                case CodecProfile.AACHEv2:
                    return [22050, 24000, 32000, 44100, 48000];
                case CodecProfile.AACLC:
                    return [8000, 12000, 16000, 22050, 24000, 32000, 44100, 48000, 88200, 96000];
                case CodecProfile.XheAac:
                    return [.. XheAacEncoder.AllowedSampleRates];
                default:
                    throw new ArgumentOutOfRangeException("Invalid Profile selected");
            }
        }

        /// <summary>
        /// Both arguments are checked together: AACHEv2 at 44100 passes the rate check and returns
        /// 20000 to 64000 bit/s, while AACHEv2 at 16000 fails it and throws ArgumentException
        /// before any table is read.
        /// </summary>
        public static int[] GetAllowedBitrates(CodecProfile profile, int sampleRate)
        {
            // The rate must be listed for the profile before any bitrate table is chosen.
            if (!GetSupportedSampleRates(profile).Contains(sampleRate))
                throw new ArgumentException("Sample rate not supported for profile");
            switch (profile)
            {
                case CodecProfile.XheAac:
                    // The xHE table is in kbit/s and is scaled to bit/s to match the other tables.
                    return [.. XheAacEncoder.AllowedBitrates(sampleRate).Select(k => k*1000)]; 
                // AACHEv1 at 44100 stops at 96000 bit/s, while 32000 and 48000 go on to 128000; at
                // 96000 the table starts at 96000 bit/s.
                case CodecProfile.AACHEv1:
                    // Each case returns every allowed bitrate in bit/s.
                    switch (sampleRate)
                    {
                        case 32000:
                            return [16000, 24000, 32000, 40000, 48000, 56000, 64000, 72000, 80000, 88000, 96000, 104000, 112000, 120000, 128000];
                        case 44100:
                            return [16000, 24000, 32000, 40000, 48000, 56000, 64000, 72000, 80000, 88000, 96000];
                        case 48000:
                            return [16000, 24000, 32000, 40000, 48000, 56000, 64000, 72000, 80000, 88000, 96000, 104000, 112000, 120000, 128000];
                        case 96000:
                            return [96000, 104000, 112000, 120000, 128000];
                    }
                    break;
                // AACHEv2 has the lowest ceilings: the two lowest rates allow only 8000 and 12000
                // bit/s, and the highest tables stop at 64000 bit/s.
                case CodecProfile.AACHEv2:
                    switch (sampleRate)
                    {
                        case 22050:
                            return [8000, 12000];
                        case 24000:
                            return [8000, 12000];
                        case 32000:
                            return [12000, 16000, 20000, 24000, 32000, 40000, 48000, 56000, 64000];
                        case 44100:
                            return [20000, 24000, 32000, 40000, 48000, 56000, 64000];
                        case 48000:
                            return [20000, 24000, 32000, 40000, 48000, 56000, 64000];
                    }
                    break;
                // Rows are in ascending order and the longer ones step by 8000 bit/s; for example
                // 48000 Hz runs from 64000 to 576000, which gives (576000 − 64000) / 8000 + 1 = 65
                // entries.
                case CodecProfile.AACLC:
                    switch (sampleRate)
                    {
                        // The two lowest rates, 8000 and 12000, share the same pair of bitrates.
                        case 8000:
                            return [16000, 20000];
                        case 12000:
                            return [16000, 20000];
                        case 16000:
                            return [16000, 32000];
                        case 22050:
                            return [32000];
                        case 24000:
                            return [32000];
                        // At 32000 Hz the row runs from 40000 to 384000 in 8000 steps, 44 entries.
                        case 32000:
                            return [40000, 48000, 56000, 64000, 72000, 80000, 88000, 96000, 104000, 112000, 120000, 128000, 136000, 144000, 152000, 160000, 168000, 176000, 184000, 192000, 200000, 208000, 216000, 224000, 232000, 240000, 248000, 256000, 264000, 272000, 280000, 288000, 296000, 304000, 312000, 320000, 328000, 336000, 344000, 352000, 360000, 368000, 376000, 384000];
                        // At 44100 Hz the row runs from 96000 to 512000 in 8000 steps, 53 entries.
                        case 44100:
                            return [96000, 104000, 112000, 120000, 128000, 136000, 144000, 152000, 160000, 168000, 176000, 184000, 192000, 200000, 208000, 216000, 224000, 232000, 240000, 248000, 256000, 264000, 272000, 280000, 288000, 296000, 304000, 312000, 320000, 328000, 336000, 344000, 352000, 360000, 368000, 376000, 384000, 392000, 400000, 408000, 416000, 424000, 432000, 440000, 448000, 456000, 464000, 472000, 480000, 488000, 496000, 504000, 512000];
                        case 48000:
                            return [64000, 72000, 80000, 88000, 96000, 104000, 112000, 120000, 128000, 136000, 144000, 152000, 160000, 168000, 176000, 184000, 192000, 200000, 208000, 216000, 224000, 232000, 240000, 248000, 256000, 264000, 272000, 280000, 288000, 296000, 304000, 312000, 320000, 328000, 336000, 344000, 352000, 360000, 368000, 376000, 384000, 392000, 400000, 408000, 416000, 424000, 432000, 440000, 448000, 456000, 464000, 472000, 480000, 488000, 496000, 504000, 512000, 520000, 528000, 536000, 544000, 552000, 560000, 568000, 576000];
                        // At 88200 Hz the only allowed bitrate is 576000.
                        case 88200:
                            return [576000];
                        case 96000:
                            return [256000, 264000, 272000, 280000, 288000, 296000, 304000, 312000, 320000, 328000, 336000, 344000, 352000, 360000, 368000, 376000, 384000, 392000, 400000, 408000, 416000, 424000, 432000, 440000, 448000, 456000, 464000, 472000, 480000, 488000, 496000, 504000, 512000, 520000, 528000, 536000, 544000, 552000, 560000, 568000, 576000];
                    }

                    break;
            }

            // Reached only when a profile passes the rate check but has no table for that rate.
            throw new ArgumentOutOfRangeException("No bitrate table for profile/sample rate");
        }
    }
}
