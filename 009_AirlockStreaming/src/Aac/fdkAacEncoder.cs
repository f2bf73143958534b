/*
 * Wraps one libfdk-aac encoder handle, opened by the constructor and closed by Dispose. The caller
 * sets Mode, BitRate, TransportMux, Channels and SampleRate, then calls Prime. Prime pushes these
 * settings to the library, initialises it and reads back the frame length and AudioSpecificConfig.
 * Each Encode call then passes a block of 16-bit PCM, plus any queued ancillary bytes, and returns
 * the shared output buffer together with the counts of bytes produced and samples taken.
 */
using System.Runtime.InteropServices;

namespace Airlock.Streaming.Aac;

/// <summary>
/// An AAC encoder over libfdk-aac (aacenc_lib.h). Settings are applied by <see cref="Prime"/>,
/// which also reads back the frame length and the AudioSpecificConfig.
/// </summary>
public sealed unsafe class fdkAacEncoder : IDisposable
{
    /// <summary>Encoder modules to allocate (aacEncOpen encModules; 0 = all).</summary>
    public enum Modules : uint
    {
        All = 0,
    }

    /// <summary>What aacEncInfo reports after priming.</summary>
    public sealed class EncoderInfo
    {
        public uint maxOutBufBytes;
        public uint frameLength;
        public byte[]? confBuf;
        public uint confSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AACENC_BufDesc
    {
        public int numBufs;
        public void** bufs;
        public int* bufferIdentifiers;
        public int* bufSizes;
        public int* bufElSizes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AACENC_InArgs
    {
        public int numInSamples;
        public int numAncBytes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AACENC_OutArgs
    {
        public int numOutBytes;
        public int numInSamples;
        public int numAncBytes;
        public int bitResState;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AACENC_InfoStruct
    {
        public uint maxOutBufBytes;
        public uint maxAncBytes;
        public uint inBufFillLevel;
        public uint inputChannels;
        public uint frameLength;
        public uint nDelay;
        public uint nDelayCore;
        /// <summary>
        /// The library fills only the first confSize bytes of this fixed buffer, and Prime copies
        /// exactly that many out.
        /// </summary>
        public fixed byte confBuf[64];
        public uint confSize;
    }

    /// <summary>
    /// These identifiers tell the library which role each buffer in an AACENC_BufDesc plays.
    /// </summary>
    private const int IN_AUDIO_DATA = 0;
    private const int IN_ANCILLRY_DATA = 1;
    private const int OUT_BITSTREAM_DATA = 3;

    [DllImport(NativeResolver.FdkAac)] private static extern int aacEncOpen(IntPtr* phAacEncoder, uint encModules, uint maxChannels);
    [DllImport(NativeResolver.FdkAac)] private static extern int aacEncClose(IntPtr* phAacEncoder);
    [DllImport(NativeResolver.FdkAac)] private static extern int aacEncoder_SetParam(IntPtr hAacEncoder, Common.AACENC_PARAM param, uint value);
    [DllImport(NativeResolver.FdkAac)] private static extern int aacEncEncode(IntPtr hAacEncoder, AACENC_BufDesc* inBufDesc, AACENC_BufDesc* outBufDesc, AACENC_InArgs* inargs, AACENC_OutArgs* outargs);
    [DllImport(NativeResolver.FdkAac)] private static extern int aacEncInfo(IntPtr hAacEncoder, AACENC_InfoStruct* pInfo);

    static fdkAacEncoder() => NativeResolver.EnsureRegistered();

    private IntPtr handle;
    private readonly uint channelOrder;
    /// <summary>
    /// Starts at 8192 bytes; Prime enlarges it when the primed encoder reports a larger
    /// maxOutBufBytes, and nothing ever shrinks it.
    /// </summary>
    private byte[] output = new byte[8192];
    /// <summary>
    /// An empty array means no ancillary data is pending. WriteAncillaryData and Encode both test
    /// this emptiness.
    /// </summary>
    private byte[] ancillary = [];

    /// <param name="modules">Modules to allocate.</param>
    /// <param name="maxChannels">Most channels the instance serves (0 = all).</param>
    /// <param name="channelOrder">Input channel order: 0 = MPEG, 1 = WAV.</param>
    public fdkAacEncoder(Modules modules, int maxChannels, int channelOrder)
    {
        this.channelOrder = (uint)channelOrder;
        IntPtr h;
        // A nonzero result throws before the handle field is set, so no instance exists that could
        // need disposing.
        int err = aacEncOpen(&h, (uint)modules, (uint)maxChannels);
        if (err != 0) throw new InvalidOperationException($"aacEncOpen failed: 0x{err:X}");
        handle = h;
    }

    public AACModes Mode { get; set; } = AACModes.AACLC;
    public int BitRate { get; set; }
    public TransportMux TransportMux { get; set; } = TransportMux.Adts;
    public int Channels { get; set; }
    public int SampleRate { get; set; }

    /// <summary>PCM bytes of one encoder frame (16-bit interleaved); -1 until primed.</summary>
    public int FrameSize { get; private set; } = -1;

    public EncoderInfo Info { get; private set; } = new();

    /// <summary>Applies the settings and initialises the encoder.</summary>
    public void Prime()
    {
        Set(Common.AACENC_PARAM.AACENC_AOT, (uint)Common.AACAOTMap[Mode]);
        Set(Common.AACENC_PARAM.AACENC_SAMPLERATE, (uint)SampleRate);
        Set(Common.AACENC_PARAM.AACENC_CHANNELMODE, (uint)Channels);
        Set(Common.AACENC_PARAM.AACENC_CHANNELORDER, channelOrder);
        Set(Common.AACENC_PARAM.AACENC_BITRATE, (uint)BitRate);
        Set(Common.AACENC_PARAM.AACENC_TRANSMUX, (uint)TransportMux);
        Set(Common.AACENC_PARAM.AACENC_AFTERBURNER, 1);
        // An encode call with every argument null makes the library apply the parameters set above
        // and initialise, so all the Set calls must come before it.
        int err = aacEncEncode(handle, null, null, null, null);
        if (err != 0) throw new InvalidOperationException($"aacEncEncode (initialise) failed: 0x{err:X}");

        AACENC_InfoStruct info;
        err = aacEncInfo(handle, &info);
        if (err != 0) throw new InvalidOperationException($"aacEncInfo failed: 0x{err:X}");
        var conf = new byte[info.confSize];
        for (int i = 0; i < conf.Length; i++) conf[i] = info.confBuf[i];
        Info = new EncoderInfo { maxOutBufBytes = info.maxOutBufBytes, frameLength = info.frameLength, confBuf = conf, confSize = info.confSize };
        // For example, an AAC-LC frameLength of 1024 samples with 2 channels gives 1024 × 2 × 2 =
        // 4096 PCM bytes per frame.
        FrameSize = (int)info.frameLength * Channels * sizeof(short);
        if (output.Length < info.maxOutBufBytes) output = new byte[info.maxOutBufBytes];
    }

    private void Set(Common.AACENC_PARAM param, uint value)
    {
        int err = aacEncoder_SetParam(handle, param, value);
        if (err != 0) throw new InvalidOperationException($"aacEncoder_SetParam({param}, {value}) failed: 0x{err:X}");
    }

    /// <summary>
    /// Queues ancillary bytes to ride in the next encoded frame.
    /// </summary>
    public void WriteAncillaryData(byte[] data, int offset, int length)
    {
        // The ancillary bit rate is set only when nothing is pending. For example, 16 bytes at
        // 48000 Hz with frameLength 1024 gives 16 × 8 × 48000 / 1024 = 6000 bit/s. Math.Max keeps
        // the divisor at 1 before Prime, while frameLength is still 0.
        if (ancillary.Length == 0) Set(Common.AACENC_PARAM.AACENC_ANCILLARY_BITRATE, (uint)(length * 8 * SampleRate / Math.Max(1, (int)Info.frameLength)));
        // The bytes are copied, so the caller may reuse its array. Data that is still pending is
        // replaced, not appended to.
        ancillary = data.AsSpan(offset, length).ToArray();
    }

    /// <summary>
    /// Encodes <paramref name="length"/> bytes of 16-bit PCM. <paramref name="encoded"/> receives
    /// the output bytes (0 while the encoder is still filling) and <paramref name="consumedSamples"/>
    /// the 16-bit samples it took. The returned buffer is reused by the next call.
    /// </summary>
    public byte[] Encode(byte[] input, int offset, int length, ref int encoded, ref int consumedSamples)
    {
        fixed (byte* pIn = &input[offset])
        fixed (byte* pOut = output)
        fixed (byte* pAnc = ancillary)
        {
            // Fixing an empty ancillary array yields a null pointer. numBufs is then 1, so the
            // library reads only the audio entry.
            void** inBufs = stackalloc void*[2] { pIn, pAnc };
            int* inIds = stackalloc int[2] { IN_AUDIO_DATA, IN_ANCILLRY_DATA };
            int* inSizes = stackalloc int[2] { length, ancillary.Length };
            int* inElSizes = stackalloc int[2] { sizeof(short), 1 };
            var inDesc = new AACENC_BufDesc { numBufs = ancillary.Length > 0 ? 2 : 1, bufs = inBufs, bufferIdentifiers = inIds, bufSizes = inSizes, bufElSizes = inElSizes };

            void** outBufs = stackalloc void*[1] { pOut };
            int* outIds = stackalloc int[1] { OUT_BITSTREAM_DATA };
            int* outSizes = stackalloc int[1] { output.Length };
            int* outElSizes = stackalloc int[1] { 1 };
            var outDesc = new AACENC_BufDesc { numBufs = 1, bufs = outBufs, bufferIdentifiers = outIds, bufSizes = outSizes, bufElSizes = outElSizes };

            // Counts 16-bit samples across all channels, not frames. For example, 4096 bytes gives
            // 2048 samples.
            var inArgs = new AACENC_InArgs { numInSamples = length / sizeof(short), numAncBytes = ancillary.Length };
            AACENC_OutArgs outArgs;
            int err = aacEncEncode(handle, &inDesc, &outDesc, &inArgs, &outArgs);
            if (err != 0) throw new InvalidOperationException($"aacEncEncode failed: 0x{err:X}");
            // Pending ancillary data is dropped only once the library reports that it took some.
            // Otherwise the data rides along on the next call.
            if (outArgs.numAncBytes > 0) ancillary = [];
            encoded = outArgs.numOutBytes;
            consumedSamples = outArgs.numInSamples;
        }
        // This is the same array on every call, so the caller must use or copy the first encoded
        // bytes before calling Encode again.
        return output;
    }

    public void Dispose()
    {
        // A second Dispose returns here. aacEncClose takes the handle's address, so the handle is
        // passed through a local and the field is cleared afterwards.
        if (handle == IntPtr.Zero) return;
        IntPtr h = handle;
        aacEncClose(&h);
        handle = IntPtr.Zero;
    }
}
