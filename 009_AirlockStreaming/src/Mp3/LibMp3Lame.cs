/*
 * Wraps one native libmp3lame encoding context in a disposable object. The constructor allocates
 * the context, and the property setters configure it. InitParams then fixes that configuration,
 * after which Write and Flush encode 16-bit PCM into caller buffers. Every setter goes through one
 * helper that turns a non-zero native status into an exception naming the call and the value. The
 * context is released once, by Dispose or by the finalizer.
 */
using System;
using System.Runtime.InteropServices;

namespace Airlock.Streaming.Mp3;

internal sealed class LibMp3Lame : IDisposable
{
    // lame_init returns NULL on allocation failure.
    private nint context;

    /// <summary>
    /// Runs before the type is first used, so the resolver call precedes every native call in this
    /// class.
    /// </summary>
    static LibMp3Lame() => NativeResolver.EnsureRegistered();

    public LibMp3Lame()
    {
        context = NativeMethods.lame_init();
        if (context == IntPtr.Zero)
        {
            throw new InvalidOperationException("libmp3lame: lame_init() failed");
        }
    }

    /// <summary>
    /// Fallback release when Dispose was never called.
    /// </summary>
    ~LibMp3Lame() => DisposeContext();

    public void Dispose()
    {
        DisposeContext();
        GC.SuppressFinalize(this);
    }

    private void DisposeContext()
    {
        if (context != IntPtr.Zero)
        {
            NativeMethods.lame_close(context);
            // Zeroing makes a second release, from Dispose followed by the finalizer, a no-op.
            context = IntPtr.Zero;
        }
    }

    public static string LameVersion => Marshal.PtrToStringAnsi(NativeMethods.get_lame_version());

    private delegate int SetFunc<in T>(nint p, T val);

    // Throws when a liblame setter returns a non-zero error code.
    private void Setter<T>(SetFunc<T> f, T value, string name = null)
    {
        // Without a name, the message uses the delegate's method name, so setting BitRate to 500
        // reports lame_set_brate(500).
        var result = f(context, value);
        if (result != 0)
        {
            throw new InvalidOperationException($"libmp3lame: {name ?? f.Method.Name}({value}) returned error code: {result}");
        }
    }

    public int InputSampleRate
    {
        get => NativeMethods.lame_get_in_samplerate(context);
        set => Setter(NativeMethods.lame_set_in_samplerate, value);
    }

    public int OutputSampleRate
    {
        get => NativeMethods.lame_get_out_samplerate(context);
        set => Setter(NativeMethods.lame_set_out_samplerate, value);
    }

    public int NumChannels
    {
        get => NativeMethods.lame_get_num_channels(context);
        set => Setter(NativeMethods.lame_set_num_channels, value);
    }

    public int BitRate
    {
        get => NativeMethods.lame_get_brate(context);
        set => Setter(NativeMethods.lame_set_brate, value);
    }

    public MPEGMode Mode
    {
        get => NativeMethods.lame_get_mode(context);
        set => Setter(NativeMethods.lame_set_mode, value);
    }

    public VBRMode VBR
    {
        get => NativeMethods.lame_get_VBR(context);
        set => Setter(NativeMethods.lame_set_VBR, value);
    }

    public bool WriteVBRTag
    {
        get => NativeMethods.lame_get_bWriteVbrTag(context);
        set => Setter(NativeMethods.lame_set_bWriteVbrTag, value);
    }

    public MPEGVersion Version => NativeMethods.lame_get_version(context);

    public bool InitParams()
    {
        // A disposed instance has a zero context, so this also rejects calls after Dispose.
        if (context == IntPtr.Zero)
        {
            throw new InvalidOperationException("InitParams called without initializing context");
        }

        return NativeMethods.lame_init_params(context) == 0;
    }

    // Mono passes the same buffer in both channel slots; interleaved stereo passes samples per channel.
    public int Write(short[] samples, int nSamples, byte[] output, int outputSize, bool mono)
    {
        // lame_encode_buffer_interleaved takes samples per channel, so 2304 interleaved shorts
        // become 1152; the mono path passes nSamples unchanged.
        var written = mono
            ? NativeMethods.lame_encode_buffer(context, samples, samples, nSamples, output, outputSize)
            : NativeMethods.lame_encode_buffer_interleaved(context, samples, nSamples / 2, output, outputSize);
        if (written < 0)
        {
            throw new InvalidOperationException($"libmp3lame: lame_encode_buffer returned error code: {written}");
        }

        return written;
    }

    /// <summary>
    /// Negative native results are clamped, so a failed flush reports zero bytes instead of
    /// throwing.
    /// </summary>
    public int Flush(byte[] output, int outputSize) => Math.Max(0, NativeMethods.lame_encode_flush(context, output, outputSize));
}
