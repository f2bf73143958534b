using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Airlock.Engine;
using Airlock.Interop;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// Control-plane NDI receiver on a program-mix source, feeding the already-bound
/// encode ring directly.
///
/// Ring contract: UYVY422 video (FourCC "UYVY"), audio planar float, one channel
/// stride per ring channel. The first captured frame binds the format; frames
/// whose raster differs from the ring geometry are dropped. Non-UYVY video
/// FourCC is skipped until a UYVY frame arrives.
/// </summary>
public sealed class EncodeNdiFeeder : IDisposable
{
    // Up to 16 audio channels are carried; the audio capacity is
    // channels × 16384 bytes.
    public const int MaxAudioChannels = 16;
    public const int MaxAudioSamplesPerFrame = 4096;
    public const int AudioChannelStrideBytes = 16384;   // >= 4096 × 4 floats per channel

    private readonly string _sourceName;
    private readonly EncodeRing _ring;
    private readonly int _width, _height;
    private readonly ILogger _log;
    private readonly Action<BoundVideoFormat> _onFormatLocked;
    private Thread? _thread;
    private volatile bool _running;
    private long _framesWritten;
    private long _lastFrameMs;        // Environment.TickCount64 of last received video frame (0 = never)

    public EncodeNdiFeeder(string sourceName, EncodeRing ring, int width, int height,
        ILogger log, Action<BoundVideoFormat> onFormatLocked)
    {
        _sourceName = sourceName;
        _ring = ring;
        _width = width;
        _height = height;
        _log = log;
        _onFormatLocked = onFormatLocked;
    }

    /// Fixed by the ring layout (16 KiB × channels) — the caller sizes the
    /// EncodeRing with this so the layout contract holds on both sides.
    public static int AudioCapacityBytes => MaxAudioChannels * AudioChannelStrideBytes;

    public BoundVideoFormat? Bound { get; private set; }
    public long FramesWritten => Interlocked.Read(ref _framesWritten);

    /// True while video frames keep arriving (last one within 1.5 s).
    public bool SourceAlive
    {
        get
        {
            var t = Interlocked.Read(ref _lastFrameMs);
            return t != 0 && Environment.TickCount64 - t < 1500;
        }
    }

    public void Start()
    {
        _running = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = $"encode-feed-ch{_ring.ChannelId}" };
        _thread.Start();
    }

    private void Loop()
    {
        IntPtr name = Marshal.StringToCoTaskMemUTF8(_sourceName);
        IntPtr recv = 0;
        // Sized from the ring, so a frame of _width × _height × 2 bytes must fit in VideoCapacity.
        var videoBuf = new byte[_ring.VideoCapacity];       // UYVY, height rows × _width*2
        var audioAccum = new float[MaxAudioChannels * MaxAudioSamplesPerFrame];
        // Rate starts at 48000 and only changes when an audio frame carries a positive sample
        // rate.
        int accumSamples = 0, channels = 0, rate = 48000;
        long frameIndex = 0;
        bool warnedFormat = false;
        try
        {
            var create = new recv_create_v3_t
            {
                source_to_connect_to = new source_t { p_ndi_name = name },
                // UYVY video (BGRA when alpha is present); bandwidth HIGHEST = full quality.
                color_format = recv_color_format_e.recv_color_format_UYVY_BGRA,
                bandwidth = recv_bandwidth_e.recv_bandwidth_highest,
                allow_video_fields = false,
            };
            recv = Ndi.recv_create_v3(ref create);
            if (recv == 0)
            {
                _log.Error("Encode feeder ch{Ch}: NDI receiver create failed for '{Src}'",
                    _ring.ChannelId, _sourceName);
                return;
            }

            var video = new video_frame_v2_t { };
            var audio = new audio_frame_v3_t { };
            var meta = new metadata_frame_t { };
            while (_running)
            {
                var t = Ndi.recv_capture_v3(recv, ref video, ref audio, ref meta, 100);
                switch (t)
                {
                    case frame_type_e.frame_type_audio:
                        AccumulateAudio(ref audio, audioAccum, ref accumSamples, ref channels, ref rate);
                        Ndi.recv_free_audio_v3(recv, ref audio);
                        break;
                    case frame_type_e.frame_type_metadata:
                        Ndi.recv_free_metadata(recv, ref meta);   // source metadata not carried
                        break;
                    case frame_type_e.frame_type_video:
                        Interlocked.Exchange(ref _lastFrameMs, Environment.TickCount64);
                        // Binding happens before the FourCC and raster checks, so a skipped frame
                        // can still lock the format.
                        if (Bound == null)
                        {
                            // First frame binds the format (geometry and
                            // rate from the source frame).
                            Bound = new BoundVideoFormat(video.xres, video.yres,
                                video.frame_rate_N > 0 ? video.frame_rate_N : 50,
                                video.frame_rate_D > 0 ? video.frame_rate_D : 1, "", 0f, true);
                            _onFormatLocked(Bound);
                            _log.Information("Encode feeder ch{Ch}: locked '{Src}' {W}x{H}@{N}/{D}",
                                _ring.ChannelId, _sourceName, Bound.Width, Bound.Height,
                                Bound.FpsNum, Bound.FpsDen);
                        }
                        if (video.FourCC != FourCC_video_type_e.FourCC_video_type_UYVY)
                        {
                            // One flag covers both warnings, so only the first format or raster
                            // mismatch is logged per run.
                            if (!warnedFormat) { warnedFormat = true;
                                _log.Warning("Encode feeder ch{Ch}: source '{Src}' delivers {FourCC}, not UYVY — frames skipped",
                                    _ring.ChannelId, _sourceName, video.FourCC); }
                            Ndi.recv_free_video_v2(recv, ref video);
                            continue;
                        }
                        // Raster must match the ring geometry; a raster change
                        // here just drops the frame.
                        if (video.xres != _width || video.yres != _height)
                        {
                            if (!warnedFormat) { warnedFormat = true;
                                _log.Information("Encode feeder ch{Ch}: source raster {W}x{H} ≠ ring {RW}x{RH} — waiting for reconfigure",
                                    _ring.ChannelId, video.xres, video.yres, _width, _height); }
                            Ndi.recv_free_video_v2(recv, ref video);
                            continue;
                        }
                        WriteVideoFrame(ref video, videoBuf, audioAccum, accumSamples, channels, ++frameIndex);
                        // Audio gathered since the last written video frame goes out with this
                        // frame; audio that arrived before a dropped video frame keeps
                        // accumulating.
                        accumSamples = 0;   // audio rides with this frame, NDI-style
                        Ndi.recv_free_video_v2(recv, ref video);
                        break;
                }
            }
        }
        catch (Exception e)
        {
            _log.Error(e, "Encode feeder crashed for channel {Ch}", _ring.ChannelId);
        }
        finally
        {
            // The receiver and the UTF-8 name are released on every exit path, including a failed
            // create.
            if (recv != 0) Ndi.recv_destroy(recv);
            Marshal.FreeCoTaskMem(name);
        }
    }

    [ExcludeFromCodeCoverage]   // hardware capture path — runtime-only
    private unsafe void WriteVideoFrame(ref video_frame_v2_t v, byte[] videoBuf,
        float[] audioAccum, int samples, int channels, long frameIndex)
    {
        int rowBytes = _width * 2;   // UYVY422, two bytes per pixel
        // A stride of zero or less is treated as tightly packed rows.
        int stride = v.line_stride_in_bytes > 0 ? v.line_stride_in_bytes : rowBytes;
        int videoBytes = rowBytes * _height;
        fixed (byte* dst = videoBuf)
        {
            byte* src = (byte*)v.p_data;
            if (stride == rowBytes)
            {
                // Packed rows allow a single copy; the destination size limit throws if videoBytes
                // exceeds videoBuf.
                Buffer.MemoryCopy(src, dst, videoBuf.Length, videoBytes);
            }
            else
            {
                for (int y = 0; y < _height; y++)   // drop NDI line padding
                    Buffer.MemoryCopy(src + (long)y * stride, dst + (long)y * rowBytes,
                        rowBytes, rowBytes);
            }
        }

        int n = Math.Min(samples, MaxAudioSamplesPerFrame);
        // Audio bytes cover the full per-channel stride, not just n samples; e.g. 2 channels give
        // 2 × 16384 = 32768 bytes, of which 2 × n × 4 hold new samples.
        int audioBytes = n > 0 && channels > 0 ? channels * AudioChannelStrideBytes : 0;
        var stamp = new EncodeFrameStamp(frameIndex, frameIndex, v.timecode,
            videoBytes, audioBytes, n, _width, _height,
            v.frame_rate_N > 0 ? v.frame_rate_N : 50,
            v.frame_rate_D > 0 ? v.frame_rate_D : 1);
        _ring.WriteFrame(ref stamp,
            videoBuf.AsSpan(0, videoBytes),
            MemoryMarshal.AsBytes(audioAccum.AsSpan(0, audioBytes / sizeof(float))));
        Interlocked.Increment(ref _framesWritten);
    }

    /// v3 audio arrives as planar float (one channel stride apart) at the
    /// source rate/count — concatenate across frames until a video frame
    /// carries them.
    private static unsafe void AccumulateAudio(ref audio_frame_v3_t a, float[] accum,
        ref int accumSamples, ref int channels, ref int rate)
    {
        if (a.p_data == 0 || a.no_channels <= 0 || a.no_samples <= 0) return;
        // Channels above 16 are dropped; the last audio frame's count wins for the whole
        // accumulated block.
        channels = Math.Min(a.no_channels, MaxAudioChannels);
        rate = a.sample_rate > 0 ? a.sample_rate : rate;
        // Samples beyond 4096 per video frame are discarded; e.g. 3000 accumulated plus a
        // 2000-sample frame keeps only 1096.
        int n = Math.Min(a.no_samples, MaxAudioSamplesPerFrame - accumSamples);
        if (n <= 0) return;
        byte* src = (byte*)a.p_data;
        fixed (float* dst = accum)
        {
            for (int c = 0; c < channels; c++)
            {
                // Each channel lands at c × 4096 floats, matching the 16384-byte ring stride per
                // channel.
                Buffer.MemoryCopy(src + (long)c * a.channel_stride_in_bytes,
                    dst + (c * MaxAudioSamplesPerFrame + accumSamples),
                    (MaxAudioSamplesPerFrame - accumSamples) * 4, n * 4);
            }
        }
        accumSamples += n;
    }

    public void Dispose()
    {
        _running = false;
        _thread?.Join(2000);
        // The ring is disposed even if the thread hasn't stopped within 2 s.
        _ring.Dispose();
    }
}
