/*
 * Declares the libfdk-aac decoder entry points for callers that drive it directly. The usual order
 * is: open a handle, optionally configure it with a raw AudioSpecificConfig, fill it with bytes,
 * decode frames into 16-bit PCM, read the stream info and close it. The static constructor calls
 * NativeResolver.EnsureRegistered before the first call into these imports.
 */
using System.Runtime.InteropServices;

namespace Airlock.Streaming.Aac;

/// <summary>
/// P/Invoke bindings for the libfdk-aac decoder (aacdecoder_lib.h).
/// </summary>
public static unsafe class fdkAacDecoder
{
    static fdkAacDecoder() => NativeResolver.EnsureRegistered();

    /// <summary>The leading fields of libfdk-aac's CStreamInfo.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CStreamInfo
    {
        public int SampleRate;
        public int FrameSize;
        public int NumChannels;
    }

    [DllImport(NativeResolver.FdkAac)]
    public static extern IntPtr aacDecoder_Open(Common.TRANSPORT_TYPE transportFmt, uint nrOfLayers);

    [DllImport(NativeResolver.FdkAac)]
    public static extern int aacDecoder_ConfigRaw(IntPtr self, byte** conf, uint* length);

    [DllImport(NativeResolver.FdkAac)]
    public static extern int aacDecoder_SetParam(IntPtr self, uint param, int value);

    [DllImport(NativeResolver.FdkAac)]
    public static extern int aacDecoder_Fill(IntPtr self, byte** pBuffer, uint* bufferSize, uint* bytesValid);

    [DllImport(NativeResolver.FdkAac)]
    public static extern int aacDecoder_DecodeFrame(IntPtr self, short* pTimeData, int timeDataSize, uint flags);

    /// <summary>
    /// Returns a pointer to memory the decoder owns. CStreamInfo declares only its first three
    /// fields, so read it through this pointer instead of treating the struct as the full native
    /// layout.
    /// </summary>
    [DllImport(NativeResolver.FdkAac)]
    public static extern CStreamInfo* aacDecoder_GetStreamInfo(IntPtr self);

    [DllImport(NativeResolver.FdkAac)]
    public static extern void aacDecoder_Close(IntPtr self);
}
