namespace Airlock.Aes67;

/// <summary>
/// GStreamer pipeline construction and lifetime for the AES67 transmit path.
///
/// <para>One pipeline per stream:
/// </para>
/// appsrc (F32LE) → audioconvert → audioresample → rtpL24pay → udpsink
///
/// <para>The payload element follows the configured encoding (rtpL24pay or
/// rtpL16pay). <see cref="MissingElement"/> lets the startup self-test assert that
/// every element exists — never trust that an element name you remembered is the
/// one installed.
/// </para>
/// </summary>
public static class TxPipeline
{
    /// <summary>
    /// Owns one started pipeline plus the appsrc, sink and bus references taken from it; Dispose
    /// stops the pipeline and releases all four.
    /// </summary>
    public sealed class Running : IDisposable
    {
        private long _samplesPushed;

        public required IntPtr Pipeline { get; init; }
        public required IntPtr AppSrc { get; init; }
        public required IntPtr Bus { get; init; }
        public required int SampleRate { get; init; }

        public required IntPtr Sink { get; init; }

        /// <summary>bytes udpsink reports as served, or null if there is no sink.</summary>
        public ulong? BytesServed => Sink == IntPtr.Zero
            ? null : Gst.GetUInt64Property(Sink, "bytes-served");

        // PTS is anchored near the pipeline's current running time rather than at
        // zero, so the first buffers are not already late when the pipeline runs
        // off a media clock. LeadNs adds headroom on top of that anchor.
        private ulong _anchorPtsNs = ulong.MaxValue;

        /// <summary>
        /// Push one block of interleaved float32 frames. The samples are copied
        /// into a new GStreamer buffer that is handed to the appsrc.
        /// </summary>
        public unsafe bool PushBlock(ReadOnlySpan<float> interleaved, int frames)
        {
            // An empty block is a no-op that reports success, so it never triggers a rebuild.
            if (frames <= 0)
                return true;
            // The anchor is fixed once, on the first non-empty push, and every later PTS is an
            // offset from it.
            if (_anchorPtsNs == ulong.MaxValue)
            {
                var clk = Gst.gst_element_get_clock(Pipeline);
                if (clk != IntPtr.Zero)
                {
                    ulong now = Gst.gst_clock_get_time(clk);
                    ulong bt = Gst.gst_element_get_base_time(Pipeline);
                    // If the clock reads earlier than the base time, the running time clamps to
                    // zero rather than wrapping the unsigned subtraction.
                    _anchorPtsNs = (now > bt ? now - bt : 0) + LeadNs;
                    Gst.gst_object_unref(clk);
                }
                else
                    _anchorPtsNs = LeadNs;
            }
            // Byte count covers the whole span, so the caller must pass a span of exactly frames ×
            // channels samples.
            nuint bytes = (nuint)(interleaved.Length * sizeof(float));
            IntPtr buf = Gst.gst_buffer_new_allocate(IntPtr.Zero, bytes, IntPtr.Zero);
            if (buf == IntPtr.Zero)
                return false;
            fixed (float* p = interleaved)
                Gst.gst_buffer_fill(buf, nuint.Zero, (IntPtr)p, bytes);
            // Whole seconds and the remainder are scaled separately so the product never
            // overflows. At 48000 Hz with 72000 samples pushed this gives 1 s + 24000·1e9/48000 =
            // 1.5 s past the anchor.
            ulong pts = _anchorPtsNs + (ulong)(_samplesPushed / SampleRate * 1_000_000_000L
                + _samplesPushed % SampleRate * 1_000_000_000L / SampleRate);
            // At 48000 Hz a 4096-frame block lasts 4096·1e9/48000 = 85,333,333 ns, with the
            // fraction truncated.
            ulong dur = (ulong)(frames * 1_000_000_000L / SampleRate);
            Gst.BufferSetPtsDuration(buf, pts, dur);
            _samplesPushed += frames;
            // A non-OK flow means the appsrc rejected the buffer.
            return Gst.gst_app_src_push_buffer(AppSrc, buf) == Gst.OK;
        }

        /// <summary>
        /// A timeout of zero means this only checks for an error already on the bus and does not
        /// wait.
        /// </summary>
        public string? PollError() => Gst.PollBusError(Bus, 0);

        public void Dispose()
        {
            // Setting the state to NULL comes before the unrefs so the pipeline is stopped before
            // its references are released.
            Gst.gst_element_set_state(Pipeline, Gst.NULL);
            Gst.gst_object_unref(AppSrc);
            if (Sink != IntPtr.Zero)
                Gst.gst_object_unref(Sink);
            Gst.gst_object_unref(Bus);
            Gst.gst_object_unref(Pipeline);
        }
    }


    /// <summary>Everything the pipeline references by name — checked before build.</summary>
    public static readonly string[] RequiredFactories =
        ["appsrc", "audioconvert", "audioresample", "udpsink"];

    /// <summary>
    /// Headroom added to the PTS anchor so the first buffers are never late.
    /// </summary>
    public const ulong LeadNs = 40_000_000;

    /// <summary>Resolve the payload element for the configured encoding.</summary>
    public static string PayFragment(Aes67TxConfig c) =>
        c.Encoding == "L16" ? "rtpL16pay" : "rtpL24pay";

    /// <summary>Raw sample format the payloader is fed.</summary>
    static string WireFormat(Aes67TxConfig c) =>
        c.Encoding == "L16" ? "S16BE" : "S24BE";

    /// <summary>gst_parse_launch description for the stream.</summary>
    public static string BuildLaunch(Aes67TxConfig c)
    {
        // Multicast and unicast destinations take different TTL properties on udpsink.
        bool mc = Aes67RxConfig.IsMulticast(c.Address);
        var prof = StreamProfile.Parse(c.Profile);
        string sink = $"udpsink name=usink host=\"{c.Address}\" port={c.Port} sync=true " +
            $"qos-dscp={prof.Dscp}" +
            (mc
                ? $" auto-multicast=true ttl-mc={c.Ttl}" +
                  (c.MulticastInterface.Length > 0 ? $" multicast-iface=\"{c.MulticastInterface}\"" : "")
                : $" ttl={c.Ttl}");
        // The appsrc caps describe the ring format; the capsfilter after the converters forces the
        // wire format at 48000 Hz whatever the ring rate is.
        return
            $"appsrc name=asrc is-live=true format=time caps=\"audio/x-raw,format=(string)F32LE,layout=(string)interleaved," +
            $"rate=(int){c.RingSampleRate},channels=(int){c.Channels}\"" +
            // audioconvert converts the sample format; audioresample converts the rate.
            $" ! audioconvert ! audioresample" +
            $" ! audio/x-raw,format=(string){WireFormat(c)},rate=(int)48000,channels=(int){c.Channels}" +
            // Packet-time pin: min and max ptime both come from the stream profile.
            $" ! {PayFragment(c)} name=pay pt={c.PayloadType} mtu=1452" +
            $" min-ptime={prof.PtimeNanos} max-ptime={prof.PtimeNanos}" +
            $" ! {sink}";
    }

    /// <summary>What this destination actually is, for startup/status logging.</summary>
    public static string SinkDescription(Aes67TxConfig c)
    {
        var p = StreamProfile.Parse(c.Profile);
        return $"rtp → {c.Address}:{c.Port} pt{c.PayloadType} {c.Encoding}/48000/{c.Channels} " +
            $"{p.Token} ptime {p.PacketTimeMs:0.#} ms dscp {p.Dscp}" +
            (Aes67RxConfig.IsMulticast(c.Address) ? $" (multicast ttl {c.Ttl})" : "");
    }

    /// <summary>First missing GStreamer element the pipeline needs, or null.</summary>
    public static string? MissingElement(Aes67TxConfig c)
    {
        // The payload element first, then the fixed elements.
        if (!Gst.ElementExists(PayFragment(c)))
            return PayFragment(c);
        // The payload element is checked separately because it depends on the encoding and is not
        // in this list.
        foreach (string f in RequiredFactories)
        {
            if (!Gst.ElementExists(f))
                return f;
        }
        return null;
    }

    /// <summary>
    /// A zero clock leaves the pipeline on its default clock.
    /// </summary>
    public static unsafe Running Start(Aes67TxConfig c, IntPtr clock = default)
    {
        Gst.EnsureInitialized();

        IntPtr pipeline = Gst.gst_parse_launch(BuildLaunch(c), out IntPtr err);
        // The error is checked rather than the returned pointer, because a pipeline can come back
        // together with an error; both are released.
        if (err != IntPtr.Zero)
        {
            string msg = Gst.GErrorMessage(err);
            Gst.g_error_free(err);
            if (pipeline != IntPtr.Zero)
                Gst.gst_object_unref(pipeline);
            throw new InvalidOperationException($"pipeline rejected: {msg}");
        }

        // Run the pipeline off the supplied media clock when one is given.
        if (clock != IntPtr.Zero)
            Gst.gst_pipeline_use_clock(pipeline, clock);

        IntPtr src = Gst.gst_bin_get_by_name(pipeline, "asrc");
        if (src == IntPtr.Zero)
        {
            Gst.gst_object_unref(pipeline);
            throw new InvalidOperationException("asrc not found in pipeline");
        }
        // A missing sink is allowed; Running then reports no served bytes.
        IntPtr sink = Gst.gst_bin_get_by_name(pipeline, "usink");

        // On failure the pipeline should fail HERE, loudly, not be handed off as PLAYING.
        if (Gst.gst_element_set_state(pipeline, Gst.PLAYING) == Gst.STATE_CHANGE_FAILURE)
        {
            // Every reference taken so far is released before throwing, because no Running exists
            // yet to own them.
            Gst.gst_object_unref(src);
            if (sink != IntPtr.Zero)
                Gst.gst_object_unref(sink);
            Gst.gst_element_set_state(pipeline, Gst.NULL);
            Gst.gst_object_unref(pipeline);
            throw new InvalidOperationException("pipeline failed to reach PLAYING");
        }

        // The bus is fetched only after PLAYING succeeds, so the failure paths have no bus
        // reference to release.
        return new Running
        {
            Pipeline = pipeline,
            AppSrc = src,
            Sink = sink,
            Bus = Gst.gst_element_get_bus(pipeline),
            SampleRate = c.RingSampleRate,
        };
    }
}
