/*
 * Binds the libmp3lame entry points that create an encoder context, set and read its parameters,
 * encode 16-bit PCM, flush and free it. Each call except get_lame_version takes the nint handle
 * from lame_init, and lame_close releases it. Library loading goes through NativeResolver's name
 * mapping once its EnsureRegistered has run.
 */
using System.Runtime.InteropServices;

namespace Airlock.Streaming.Mp3;

/// <summary>
/// P/Invoke bindings for libmp3lame (lame.h).
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Short library name that NativeResolver maps to the platform's file names.
    /// </summary>
    private const string Lib = NativeResolver.Lame;

    [DllImport(Lib)] public static extern nint lame_init();
    [DllImport(Lib)] public static extern int lame_close(nint context);
    [DllImport(Lib)] public static extern nint get_lame_version();
    [DllImport(Lib)] public static extern int lame_init_params(nint context);

    [DllImport(Lib)] public static extern int lame_set_in_samplerate(nint context, int value);
    [DllImport(Lib)] public static extern int lame_get_in_samplerate(nint context);
    [DllImport(Lib)] public static extern int lame_set_out_samplerate(nint context, int value);
    [DllImport(Lib)] public static extern int lame_get_out_samplerate(nint context);
    [DllImport(Lib)] public static extern int lame_set_num_channels(nint context, int value);
    [DllImport(Lib)] public static extern int lame_get_num_channels(nint context);
    [DllImport(Lib)] public static extern int lame_set_brate(nint context, int value);
    [DllImport(Lib)] public static extern int lame_get_brate(nint context);
    [DllImport(Lib)] public static extern int lame_set_mode(nint context, MPEGMode value);
    [DllImport(Lib)] public static extern MPEGMode lame_get_mode(nint context);
    [DllImport(Lib)] public static extern int lame_set_VBR(nint context, VBRMode value);
    [DllImport(Lib)] public static extern VBRMode lame_get_VBR(nint context);
    [DllImport(Lib)] public static extern int lame_set_bWriteVbrTag(nint context, bool value);
    [DllImport(Lib)] public static extern bool lame_get_bWriteVbrTag(nint context);
    [DllImport(Lib)] public static extern MPEGVersion lame_get_version(nint context);

    /// <summary>
    /// Takes separate left and right arrays of nsamples each. Returns the number of MP3 bytes
    /// written to mp3buf, or a negative error code.
    /// </summary>
    [DllImport(Lib)]
    public static extern int lame_encode_buffer(nint context, short[] bufferLeft, short[] bufferRight, int nsamples, [Out] byte[] mp3buf, int mp3bufSize);

    /// <summary>
    /// pcm holds nsamples frames with the channels interleaved, so its length is nsamples times the
    /// channel count.
    /// </summary>
    [DllImport(Lib)]
    public static extern int lame_encode_buffer_interleaved(nint context, short[] pcm, int nsamples, [Out] byte[] mp3buf, int mp3bufSize);

    /// <summary>
    /// Writes out the frames still buffered inside the encoder at end of stream and returns the
    /// byte count.
    /// </summary>
    [DllImport(Lib)]
    public static extern int lame_encode_flush(nint context, [Out] byte[] mp3buf, int size);
}
