namespace Airlock.Decode;

using System.Runtime.InteropServices;
using Airlock.Interop;

/// <summary>
/// Thin NDI sender wrapper (video + audio) via libNdi's sender API: the fields of
/// <see cref="DecodePipeline.VideoSample"/> and <see cref="DecodePipeline.AudioSample"/> map
/// directly onto NDIlib_video_frame_v2_t/NDIlib_audio_frame_v3_t.
/// </summary>
public sealed class NdiOutput : IDisposable
{
    private readonly nint _send;
    private readonly nint _namePtr;

    /// <param name="name">NDI sender name as it appears in discovery.</param>
    public NdiOutput(string name)
    {
        // The name is kept allocated for the sender's lifetime and freed only in Dispose, or right
        // away if creation fails.
        _namePtr = Marshal.StringToHGlobalAnsi(name);
        var createDesc = new send_create_t
        {
            p_ndi_name = _namePtr,
            clock_video = false, // push-driven, not clocked out — the caller paces its own loop
            clock_audio = false,
        };
        _send = Ndi.send_create(ref createDesc);
        if (_send == 0)
        {
            Marshal.FreeHGlobal(_namePtr);
            throw new InvalidOperationException("NDIlib_send_create failed");
        }
    }

    /// <summary>
    /// Send one BGRA frame. <paramref name="metadataXml"/> (UTF-8, nul-terminated) is attached
    /// as this frame's metadata when non-null.
    /// </summary>
    public void SendVideo(in DecodePipeline.VideoSample f, string? metadataXml = null)
    {
        // Metadata memory only needs to live for the duration of the send call, so it is freed in
        // finally, including when sending throws.
        nint metaPtr = metadataXml is not null ? Marshal.StringToCoTaskMemUTF8(metadataXml) : 0;
        try
        {
            var frame = new video_frame_v2_t
            {
                xres = f.Width,
                yres = f.Height,
                FourCC = FourCC_video_type_e.FourCC_video_type_BGRA,
                frame_rate_N = f.FpsNum,
                frame_rate_D = f.FpsDen,
                picture_aspect_ratio = f.Height > 0 ? (float)f.Width / f.Height : 0,
                frame_format_type = frame_format_type_e.frame_format_type_progressive,
                timecode = TimecodeOf(f.PtsNs),
                p_data = f.Data,
                line_stride_in_bytes = f.Width * 4,
                p_metadata = metaPtr,
            };
            Ndi.send_send_video_v2(_send, ref frame);
        }
        finally
        {
            if (metaPtr != 0)
                Marshal.FreeCoTaskMem(metaPtr);
        }
    }

    private float[] _planarScratch = Array.Empty<float>();

    /// <summary>
    /// Converts interleaved F32 samples to the planar 32-bit float layout NDI expects and sends them.
    /// </summary>
    public unsafe void SendAudio(in DecodePipeline.AudioSample a)
    {
        // Samples per channel from byte count, e.g. 7680 bytes of stereo F32 is 7680 / 4 / 2 = 960
        // samples.
        int n = a.Bytes / 4 / a.Channels;
        if (n <= 0)
            return;
        int total = n * a.Channels;
        // The scratch buffer only grows and is reused across calls, so steady block sizes allocate
        // once.
        if (_planarScratch.Length < total)
            _planarScratch = new float[total];
        var src = (float*)a.Data;
        for (int c = 0; c < a.Channels; c++)
        {
            // Each channel fills one contiguous run of n floats: channel c starts at c * n.
            var dst = _planarScratch.AsSpan(c * n, n);
            for (int i = 0; i < n; i++)
                dst[i] = src[i * a.Channels + c];
        }
        // The array is pinned only while the send call runs.
        fixed (float* p = _planarScratch)
        {
            var frame = new audio_frame_v3_t
            {
                sample_rate = a.SampleRate,
                no_channels = a.Channels,
                no_samples = n,
                timecode = TimecodeOf(a.PtsNs),
                p_data = (nint)p,
                channel_stride_in_bytes = n * 4,
            };
            Ndi.send_send_audio_v3(_send, ref frame);
        }
    }

    /// <summary>
    /// An unset PTS maps to timecode 0; otherwise 40 ms = 40,000,000 ns becomes 400,000 ticks.
    /// </summary>
    private static long TimecodeOf(ulong ptsNs) => ptsNs == ulong.MaxValue ? 0 : (long)(ptsNs / 100); // ns → 100ns ticks

    private bool _disposed;

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        Ndi.send_destroy(_send);
        Marshal.FreeHGlobal(_namePtr);
    }
}
