namespace Airlock.Decode;

using System.Runtime.InteropServices;

/// <summary>
/// Pipeline construction for the receive side: one transport stream (SRT or UDP) is demuxed and
/// decoded to BGRA video and interleaved F32 audio, pulled from app sinks; a copy of the raw TS
/// is pulled beside them for the SCTE-35, data-PID and link counters. The file-playback form
/// decodes a local file the same way.
/// </summary>
public static class DecodePipeline
{
    /// <summary>One decoded BGRA frame, mapped from the sink until it is unmapped. An unset PTS is
    /// <c>ulong.MaxValue</c>.</summary>
    public readonly record struct VideoSample(nint Data, int Bytes, int Width, int Height, int FpsNum, int FpsDen, ulong PtsNs);

    /// <summary>One block of interleaved 32-bit float audio, mapped until it is unmapped.</summary>
    public readonly record struct AudioSample(nint Data, int Bytes, int SampleRate, int Channels, ulong PtsNs);

    /// <summary>The receive pipeline for a decode config.</summary>
    public static string BuildLaunch(DecodeConfig c)
    {
        var src = c.Transport == "udp"
            ? $"udpsrc name=src address=\"{(c.UdpAddress.Length > 0 ? c.UdpAddress : "0.0.0.0")}\" port={c.UdpPort}" +
              (c.UdpBufferBytes is > 0 ? $" buffer-size={c.UdpBufferBytes}" : "") +
              (c.UdpMulticastInterface.Length > 0 ? $" multicast-iface=\"{c.UdpMulticastInterface}\"" : "") +
              " caps=\"video/mpegts,systemstream=(boolean)true,packetsize=(int)188\""
            : $"srtsrc name=src uri=\"{SrtUri(c)}\" latency={c.SrtLatencyMs}" +
              (c.SrtPassphrase.Length > 0 ? $" passphrase=\"{Quoted(c.SrtPassphrase)}\" pbkeylen={c.SrtPbKeyLen}" : "") +
              (c.SrtStreamId.Length > 0 ? $" streamid=\"{Quoted(c.SrtStreamId)}\"" : "");
        var codec = c.VideoCodec == "h265" ? "h265" : "h264";
        var program = c.ProgramNumber > 0 ? $" program-number={c.ProgramNumber}" : "";
        var video = c.PreviewPath.Length == 0
            ? $"demux. ! queue ! {codec}parse ! avdec_{codec} ! videoconvert ! video/x-raw,format=BGRA ! {Sink("vsink", 8, false)} "
            : $"demux. ! queue ! {codec}parse ! avdec_{codec} ! videoconvert ! video/x-raw,format=BGRA ! tee name=vt ! queue ! {Sink("vsink", 8, false)} " +
              PreviewFragment(c.PreviewPath);
        var audio = !c.AudioEnabled ? ""
            : $"demux. ! queue ! aacparse ! avdec_aac ! audioconvert ! audio/x-raw,format=F32LE,layout=interleaved ! {Sink("asink", 32, false)} ";
        return $"{src} ! tee name=t ! queue ! tsdemux name=demux{program} {video}{audio}t. ! queue ! {Sink("tssink", 256, false)}";
    }

    private static string SrtUri(DecodeConfig c) => c.SrtMode == "caller"
        ? $"srt://{c.SrtHost}:{c.SrtPort}?mode=caller"
        : $"srt://{(c.SrtHost.Length > 0 ? c.SrtHost : "0.0.0.0")}:{c.SrtPort}?mode=listener";

    // A full sink drops its oldest buffer rather than stalling the stream thread.
    private static string Sink(string name, int buffers, bool sync) =>
        $"appsink name={name} sync={(sync ? "true" : "false")} max-buffers={buffers} drop=true";

    // 320-wide program-monitor JPEG at 2 fps, the height following the source aspect.
    private static string PreviewFragment(string path) =>
        "vt. ! queue leaky=downstream max-size-buffers=2 ! videorate ! video/x-raw,framerate=2/1 ! videoscale ! " +
        $"video/x-raw,width=320 ! videoconvert ! jpegenc quality=60 ! multifilesink location=\"{Quoted(path.Replace('\\', '/'))}\" " +
        "max-files=1 post-messages=false async=false ";

    private static string Quoted(string value) => value.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>Starts receiving and decoding the configured stream.</summary>
    public static Running Start(DecodeConfig c) => Launch(BuildLaunch(c));

    /// <summary>
    /// Starts decoding a local file, scaled to <paramref name="width"/>×<paramref name="height"/>
    /// BGRA and, when <paramref name="audio"/> is set, 48 kHz stereo F32. The sinks run on the
    /// clock, so frames come out at the file's own rate.
    /// </summary>
    public static Running StartFile(string path, int width, int height, bool audio)
    {
        var launch = $"filesrc location=\"{Quoted(path)}\" ! decodebin name=dec " +
                     $"dec. ! queue ! videoconvert ! videoscale ! video/x-raw,format=BGRA,width={width},height={height} ! appsink name=vsink sync=true max-buffers=4 drop=false " +
                     (audio ? $"dec. ! queue ! audioconvert ! audioresample ! audio/x-raw,format=F32LE,layout=interleaved,rate=48000,channels=2 ! {Sink("asink", 32, true)}" : "");
        return Launch(launch);
    }

    private static Running Launch(string launch)
    {
        Gst.EnsureInitialized();
        var pipeline = Gst.gst_parse_launch(launch, out var parseError);
        if (parseError != IntPtr.Zero)
        {
            var message = Gst.GErrorMessage(parseError);
            Gst.g_error_free(parseError);
            if (pipeline != IntPtr.Zero)
                Gst.gst_object_unref(pipeline);
            throw new InvalidOperationException("pipeline rejected: " + message);
        }
        var run = new Running(pipeline);
        if (Gst.gst_element_set_state(pipeline, Gst.StatePlaying) == Gst.StateChangeFailure)
        {
            run.Dispose();
            throw new InvalidOperationException("pipeline failed to reach PLAYING");
        }
        return run;
    }

    /// <summary>
    /// A started pipeline. A pulled video or audio sample stays mapped, and its data valid, until
    /// the matching Unmap call; dispose to stop.
    /// </summary>
    public sealed class Running : IDisposable
    {
        public nint Pipeline { get; }
        private readonly nint _bus, _video, _audio, _ts;
        private nint _videoSample, _videoBuffer, _audioSample, _audioBuffer;
        private Gst.MapInfo _videoMap, _audioMap;

        internal Running(nint pipeline)
        {
            Pipeline = pipeline;
            _bus = Gst.gst_element_get_bus(pipeline);
            _video = Gst.gst_bin_get_by_name(pipeline, "vsink");
            _audio = Gst.gst_bin_get_by_name(pipeline, "asink");
            _ts = Gst.gst_bin_get_by_name(pipeline, "tssink");
        }

        public bool TryPullVideo(ulong timeoutNs, out VideoSample frame)
        {
            frame = default;
            if (!Pull(_video, timeoutNs, out _videoSample, out _videoBuffer, ref _videoMap, out var caps))
                return false;
            Gst.gst_structure_get_int(caps, "width", out var width);
            Gst.gst_structure_get_int(caps, "height", out var height);
            if (!Gst.gst_structure_get_fraction(caps, "framerate", out var fpsNum, out var fpsDen))
                (fpsNum, fpsDen) = (0, 0);
            frame = new VideoSample(_videoMap.Data, (int)_videoMap.Size, width, height, fpsNum, fpsDen, Gst.BufferPts(_videoBuffer));
            return true;
        }

        public void UnmapVideo() => Release(ref _videoSample, _videoBuffer, ref _videoMap);

        public bool TryPullAudio(ulong timeoutNs, out AudioSample block)
        {
            block = default;
            if (!Pull(_audio, timeoutNs, out _audioSample, out _audioBuffer, ref _audioMap, out var caps))
                return false;
            Gst.gst_structure_get_int(caps, "rate", out var rate);
            Gst.gst_structure_get_int(caps, "channels", out var channels);
            block = new AudioSample(_audioMap.Data, (int)_audioMap.Size, rate, channels, Gst.BufferPts(_audioBuffer));
            return true;
        }

        public void UnmapAudio() => Release(ref _audioSample, _audioBuffer, ref _audioMap);

        /// <summary>A copy of the next buffer of the raw transport stream, or null when none came
        /// within the timeout.</summary>
        public byte[]? PullTs(ulong timeoutNs)
        {
            var map = default(Gst.MapInfo);
            if (!Pull(_ts, timeoutNs, out var sample, out var buffer, ref map, out _))
                return null;
            var bytes = new byte[(int)map.Size];
            Marshal.Copy(map.Data, bytes, 0, bytes.Length);
            Release(ref sample, buffer, ref map);
            return bytes;
        }

        private static bool Pull(nint sink, ulong timeoutNs, out nint sample, out nint buffer, ref Gst.MapInfo map, out nint caps)
        {
            buffer = caps = 0;
            sample = sink == 0 ? 0 : Gst.gst_app_sink_try_pull_sample(sink, timeoutNs);
            if (sample == 0)
                return false;
            buffer = Gst.gst_sample_get_buffer(sample);
            if (buffer == 0 || !Gst.gst_buffer_map(buffer, ref map, Gst.MapRead))
            {
                Gst.gst_mini_object_unref(sample);
                sample = 0;
                return false;
            }
            var c = Gst.gst_sample_get_caps(sample);
            caps = c == 0 ? 0 : Gst.gst_caps_get_structure(c, 0);
            return true;
        }

        private static void Release(ref nint sample, nint buffer, ref Gst.MapInfo map)
        {
            if (sample == 0)
                return;
            Gst.gst_buffer_unmap(buffer, ref map);
            Gst.gst_mini_object_unref(sample);
            sample = 0;
        }

        public bool VideoIsEos() => _video != 0 && Gst.gst_app_sink_is_eos(_video);

        public bool SeekToStart() => Gst.SeekToStart(Pipeline);

        /// <summary>The first error posted on the bus since the last poll, or null. Never blocks.</summary>
        public string? PollError() => Gst.PollBusError(_bus, 0UL);

        public void Dispose()
        {
            UnmapVideo();
            UnmapAudio();
            Gst.gst_element_set_state(Pipeline, Gst.StateNull);
            foreach (var element in new[] { _video, _audio, _ts })
                if (element != 0)
                    Gst.gst_object_unref(element);
            Gst.gst_object_unref(_bus);
            Gst.gst_object_unref(Pipeline);
        }
    }
}
