using System;

namespace Airlock.Aes67;

/// <summary>
/// The RX media path as a GStreamer launch description: UDP source, jitter
/// buffer, depayloader and an appsink delivering interleaved F32LE audio.
/// </summary>
public static class RxPipeline
{
    // Elements every receive pipeline needs besides the depayloader.
    public static readonly string[] RequiredFactories =
        { "udpsrc", "rtpjitterbuffer", "audioconvert" };

    /// <summary>The depayloader element matching the stream's encoding.</summary>
    public static string DepayFragment(Aes67RxConfig c) =>
        c.Encoding == "L16" ? "rtpL16depay" : "rtpL24depay";

    /// <summary>
    /// Human-readable stream description: address, port, payload type and format.
    /// </summary>
    public static string SourceDescription(Aes67RxConfig c)
    {
        var head = $"rtp {(c.Address.Length > 0 ? c.Address : "*")}:{c.Port}";
        head += $" pt{c.PayloadType} {c.Encoding}/{c.SampleRate}/{c.Channels}";
        return head + (Aes67RxConfig.IsMulticast(c.Address) ? " (multicast)" : "");
    }

    /// <summary>
    /// The missing element name, or null when every element this pipeline needs is
    /// present, so a start can be refused with a precise message.
    /// </summary>
    public static string? MissingElement(Aes67RxConfig c)
    {
        // The depayloader is checked first. Any encoding other than "L16" needs rtpL24depay.
        if (!Gst.ElementExists(DepayFragment(c))) return DepayFragment(c);
        foreach (var f in RequiredFactories)
            if (!Gst.ElementExists(f)) return f;
        return null;
    }

    /// <summary>
    /// A clock of 0 leaves clock selection to the pipeline.
    /// </summary>
    public static Running Start(Aes67RxConfig c, nint clock = 0) =>
        StartFromLaunch(BuildLaunch(c), clock);

    /// <summary>
    /// The address, multicast interface and buffer size are left out when empty or zero, so udpsrc
    /// keeps its own defaults. The appsink keeps at most 64 blocks and drops old ones when the
    /// reader falls behind.
    /// </summary>
    public static string BuildLaunch(Aes67RxConfig c) =>
        $"udpsrc name=src port={c.Port}" +
        (c.Address.Length > 0 ? $" address=\"{c.Address}\"" : "") +
        (c.MulticastInterface.Length > 0 ? $" multicast-iface=\"{c.MulticastInterface}\"" : "") +
        // Co-resident senders share the port.
        " reuse=true" +
        (c.BufferBytes > 0 ? $" buffer-size={c.BufferBytes}" : "") +
        $" caps=\"application/x-rtp,media=(string)audio,clock-rate=(int){c.SampleRate}," +
        $"encoding-name=(string){c.Encoding},channels=(int){c.Channels},payload=(int){c.PayloadType}\"" +
        // latency is the receive buffer.
        $" ! rtpjitterbuffer name=jbuf latency={c.LinkOffsetMs}" +
        $" ! {DepayFragment(c)} ! audioconvert ! audio/x-raw,format=F32LE,layout=interleaved" +
        " ! appsink name=asink max-buffers=64 drop=true sync=false async=false";

    public static Running StartFromLaunch(string launch, nint clock = 0)
    {
        Gst.EnsureInitialized();

        // The clock is applied before the error check. On an error, the pipeline is released below
        // anyway.
        nint pipeline = Gst.gst_parse_launch(launch, out IntPtr err);
        // With a clock supplied the pipeline runs against it.
        if (pipeline != IntPtr.Zero && clock != IntPtr.Zero)
            Gst.gst_pipeline_use_clock(pipeline, clock);
        // Parsing can return a pipeline and an error together. Both are freed here, so a partly
        // built pipeline is never returned.
        if (err != IntPtr.Zero)
        {
            var msg = Gst.GErrorMessage(err);
            Gst.g_error_free(err);
            if (pipeline != IntPtr.Zero) Gst.gst_object_unref(pipeline);
            throw new InvalidOperationException("pipeline rejected: " + msg);
        }

        // This returns a new reference. It is released on the failure path below or in Dispose.
        nint sink = Gst.gst_bin_get_by_name(pipeline, "asink");
        if (sink == IntPtr.Zero)
        {
            Gst.gst_object_unref(pipeline);
            throw new InvalidOperationException("asink not found in pipeline");
        }

        if (Gst.gst_element_set_state(pipeline, Gst.GST_STATE_PLAYING) == Gst.GST_STATE_CHANGE_FAILURE)
        {
            Gst.gst_object_unref(sink);
            Gst.gst_element_set_state(pipeline, Gst.GST_STATE_NULL);
            Gst.gst_object_unref(pipeline);
            throw new InvalidOperationException("pipeline failed to reach PLAYING");
        }

        // Running owns the bus and jitterbuffer references from here on. JitterBuffer may be zero,
        // and ReadStats and Dispose both allow for that.
        return new Running
        {
            Pipeline = pipeline,
            AudioSink = sink,
            Bus = Gst.gst_element_get_bus(pipeline),

            JitterBuffer = Gst.gst_bin_get_by_name(pipeline, "jbuf"),
        };
    }


    // ---------------------------------------------------------------------
    // Types

    /// <summary>
    /// One decoded block: a borrowed <c>F32LE</c> interleaved span plus the
    /// format the decoder resolved for it. The span belongs to
    /// <see cref="Running"/> and stays valid until
    /// <see cref="Running.UnmapAudio"/>.
    /// </summary>
    public readonly record struct AudioSample(
        nint Data, int Bytes, int SampleRate, int Channels);

    /// <summary>Transport counters of the running pipeline, read without stopping it.</summary>
    public readonly record struct RxStats(
        long Received, long Lost, long Late, long Duplicated, int FillPercent);

    /// <summary>
    /// A pipeline in flight: owns the GStreamer objects until <see cref="Dispose"/>.
    /// </summary>
    public sealed class Running : IDisposable
    {
        public required nint Pipeline { get; init; }
        public required nint AudioSink { get; init; }
        public required nint Bus { get; init; }

        /// <summary>
        /// The rtpjitterbuffer element, for transport accounting.
        /// </summary>
        public nint JitterBuffer { get; init; }

        /// <summary>
        /// Transport counters read from the live jitterbuffer's stats structure.
        /// </summary>
        public RxStats ReadStats()
        {
            // Without a jitterbuffer, every counter reads as zero.
            if (JitterBuffer == IntPtr.Zero) return default;
            // The stats pointer is only valid until the value is unset, so every field is read
            // inside the try.
            nint stats = Gst.GetStructureProperty(JitterBuffer, "stats", out var value);
            try
            {
                // Received counts packets the jitterbuffer pushed downstream.
                return new RxStats(
                    Count("num-pushed"),
                    Count("num-lost"),
                    Count("num-late"),
                    Count("num-duplicates"),
                    Gst.GetIntProperty(JitterBuffer, "percent"));
            }
            finally
            {
                Gst.GValueUnset(ref value);
            }

            // The jitterbuffer stores these counters as guint64, so they are
            // read as uint64; a missing field counts as 0.
            long Count(string field) =>
                stats != IntPtr.Zero && Gst.gst_structure_get_uint64(stats, field, out var v)
                    ? (long)v : 0;
        }

        /// <summary>Rate/channels of the current caps, refreshed only when the format moved.</summary>
        int _rate = 48_000, _channels = 2;
        /// <summary>
        /// Compared by pointer only. A null caps keeps the last rate and channels, which start at
        /// 48000/2.
        /// </summary>
        nint _aCaps;

        nint _aSample;
        Gst.MapInfo _aMap;

        /// <summary>
        /// Pulls the next decoded block and maps it. False when no block arrived
        /// inside the timeout or the sample carried no mappable buffer. The
        /// mapped block stays valid until <see cref="UnmapAudio"/>.
        /// </summary>
        public bool TryPullAudio(ulong timeoutNs, out AudioSample block)
        {
            // Call UnmapAudio before the next pull, because a successful pull replaces the held
            // sample.
            block = default;
            // Zero means the timeout passed with no block.
            nint sample = Gst.gst_app_sink_try_pull_sample(AudioSink, timeoutNs);
            if (sample == IntPtr.Zero)
                return false;

            var caps = Gst.gst_sample_get_caps(sample);
            if (caps != _aCaps && caps != IntPtr.Zero)
            {
                var st = Gst.gst_caps_get_structure(caps, 0);
                Gst.gst_structure_get_int(st, "rate", out _rate);
                Gst.gst_structure_get_int(st, "channels", out _channels);
                _aCaps = caps;
            }

            var buf = Gst.gst_sample_get_buffer(sample);
            var map = default(Gst.MapInfo);
            if (buf == IntPtr.Zero || !Gst.gst_buffer_map(buf, ref map, Gst.GST_MAP_READ))
            {
                // Nothing holds this sample, so it is released here.
                Gst.gst_mini_object_unref(sample);
                return false;
            }

            // The sample stays referenced so the mapped memory remains valid until UnmapAudio.
            _aSample = sample;
            _aMap = map;
            // Bytes is frames × channels × 4. For example, 1 ms at 48 kHz stereo is 48 × 2 × 4 =
            // 384.
            block = new AudioSample(map.Data, (int)map.Size, _rate, _channels);
            return true;
        }

        public void Dispose()
        {
            // The held block is released first. The pipeline then goes to NULL before its
            // references are dropped.
            UnmapAudio();
            Gst.gst_element_set_state(Pipeline, Gst.GST_STATE_NULL);
            if (JitterBuffer != IntPtr.Zero) Gst.gst_object_unref(JitterBuffer);
            Gst.gst_object_unref(AudioSink);
            Gst.gst_object_unref(Bus);
            Gst.gst_object_unref(Pipeline);
        }

        /// <summary>
        /// Releases the block mapped by the last successful pull, if any.
        /// </summary>
        public void UnmapAudio()
        {
            // Does nothing when no block is held, so repeated calls have no effect.
            if (_aSample == IntPtr.Zero) return;
            Gst.gst_buffer_unmap(Gst.gst_sample_get_buffer(_aSample), ref _aMap);
            Gst.gst_mini_object_unref(_aSample);
            _aSample = IntPtr.Zero;
        }

        /// <summary>First pending error off the bus, as text, or null.</summary>
        public string? PollError() => Gst.PollBusError(Bus, 0);
    }
}
