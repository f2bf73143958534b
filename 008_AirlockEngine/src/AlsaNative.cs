/*
 * Declares the libasound.so.2 entry points the ALSA devices use: opening, closing and linking PCM
 * streams, prepare and recover, interleaved reads and writes, error strings and hardware-parameter
 * setup. It also holds the numeric constants those calls expect. Check turns a negative return
 * code into an InvalidOperationException carrying the library's error text.
 */
namespace Airlock.Engine;

/// <summary>
/// Shared <c>libasound</c> P/Invoke surface and constants for the ALSA devices.
/// Backend-internal API — never part of the swap contract.
/// </summary>
internal static class AlsaNative
{
    const string Lib = "libasound.so.2";

    /// <summary>
    /// These values must match ALSA's own numbering for stream direction, sample format and access
    /// type.
    /// </summary>
    public const int StreamPlayback = 0, StreamCapture = 1;
    public const int FormatS32Le = 10;
    public const int AccessRwInterleaved = 3;
    /// <summary>
    /// ALSA reports errors as negated errno values, so callers compare results against -EPipe.
    /// </summary>
    public const int EPipe = 32;

    [System.Runtime.InteropServices.DllImport(Lib)] public static extern int snd_pcm_open(out nint pcm, string name, int stream, int mode);
    [System.Runtime.InteropServices.DllImport(Lib)] public static extern int snd_pcm_close(nint pcm);
    [System.Runtime.InteropServices.DllImport(Lib)] public static extern int snd_pcm_link(nint a, nint b);
    [System.Runtime.InteropServices.DllImport(Lib)] public static extern int snd_pcm_prepare(nint pcm);
    [System.Runtime.InteropServices.DllImport(Lib)] public static extern int snd_pcm_recover(nint pcm, int err, int silent);
    /// <summary>
    /// Both return the number of frames transferred, or a negative error code; buf must point to
    /// memory that stays fixed during the call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(Lib)] public static extern long snd_pcm_readi(nint pcm, nint buf, ulong frames);
    [System.Runtime.InteropServices.DllImport(Lib)] public static extern long snd_pcm_writei(nint pcm, nint buf, ulong frames);
    [System.Runtime.InteropServices.DllImport(Lib)] public static extern nint snd_strerror(int err);

    /// <summary>
    /// Every malloc must be paired with snd_pcm_hw_params_free; the devices do this in a finally
    /// block.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(Lib)] public static extern int snd_pcm_hw_params_malloc(out nint hw);
    [System.Runtime.InteropServices.DllImport(Lib)] public static extern void snd_pcm_hw_params_free(nint hw);
    [System.Runtime.InteropServices.DllImport(Lib)] public static extern int snd_pcm_hw_params_any(nint pcm, nint hw);
    [System.Runtime.InteropServices.DllImport(Lib)] public static extern int snd_pcm_hw_params_set_access(nint pcm, nint hw, int access);
    [System.Runtime.InteropServices.DllImport(Lib)] public static extern int snd_pcm_hw_params_set_format(nint pcm, nint hw, int format);
    [System.Runtime.InteropServices.DllImport(Lib)] public static extern int snd_pcm_hw_params_set_channels(nint pcm, nint hw, uint channels);
    /// <summary>
    /// Rate, period and dir are passed by ref so the library can write back the values it actually
    /// chose.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(Lib)] public static extern int snd_pcm_hw_params_set_rate_near(nint pcm, nint hw, ref uint rate, ref int dir);
    [System.Runtime.InteropServices.DllImport(Lib)] public static extern int snd_pcm_hw_params_set_period_size_near(nint pcm, nint hw, ref ulong frames, ref int dir);
    [System.Runtime.InteropServices.DllImport(Lib)] public static extern int snd_pcm_hw_params_set_buffer_size_near(nint pcm, nint hw, ref ulong frames);
    [System.Runtime.InteropServices.DllImport(Lib)] public static extern int snd_pcm_hw_params(nint pcm, nint hw);

    /// <summary>
    /// Zero and positive codes pass; a negative code such as -32 throws "ALSA &lt;what&gt; failed:
    /// &lt;text&gt; (-32)".
    /// </summary>
    public static void Check(int r, string what)
    {
        if (r < 0) throw new InvalidOperationException($"ALSA {what} failed: {System.Runtime.InteropServices.Marshal.PtrToStringAnsi(snd_strerror(r))} ({r})");
    }
}
