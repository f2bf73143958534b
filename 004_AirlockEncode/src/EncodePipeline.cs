/*
 * Turns an EncodeConfig into a GStreamer launch description and runs it. BuildLaunch assembles the
 * video chain with optional watermark, audio, KLV and preview branches, and SinkFragment and
 * SrtUri pick the output. Start parses that text, retries once without the logo when that first
 * attempt throws, and returns a Running that holds references to the pipeline, its named appsrcs,
 * the mux and the bus. Probe is a separate check that runs a test pattern through the configured
 * video encoder into a fakesink and reports the first error or a timeout. Callers push timed
 * buffers through Running, then dispose it to send end-of-stream and release the references it
 * holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using Airlock.Engine;

namespace Airlock.Encode;

/// <summary>
/// Pipeline construction from configuration. The fragment is pure string building —
/// testable without a running GStreamer. Includes a negotiation probe: a short-lived pipeline
/// with raw caps and the real encoder, verified before anything publishes.
/// </summary>
public static class EncodePipeline
{
    /// <summary>
    /// These match GStreamer's values for the NULL and PLAYING states, a failed state change, the
    /// ERROR message type and GST_FLOW_OK.
    /// </summary>
    private const int GstStateNull = 1;
    private const int GstStatePlaying = 4;
    private const int GstStateChangeFailure = 0;
    private const int GstMessageError = 2;
    /// <summary>
    /// EOS (1) and ERROR (2) combined as a bitmask, so the probe wakes on whichever message arrives
    /// first.
    /// </summary>
    private const int GstMessageErrorOrEos = 3;
    private const int GstFlowOk = 0;

    /// <summary>
    /// The encode chain: video appsrc → videoconvert → watermark → encoder → MPEG-TS mux → sink,
    /// with optional audio, KLV data and preview branches. The caller stamps and pushes each buffer.
    /// </summary>
    public static string BuildLaunch(EncodeConfig c, string rawFormat, bool includeLogo = true)
    {
        // Only the exact string "on" enables deinterlacing, and the element sits after the tee, so
        // preview frames are never deinterlaced.
        var deint = c.Deinterlace == "on" ? "deinterlace ! " : "";
        // watermark overlay goes after videoconvert, before tee so it reaches the viewfinder.
        // The dim centered text mark, when set, optionally preceded by the logo.
        var textFragment = c.WatermarkText.Length == 0 ? ""
                           : (includeLogo ? WatermarkLogoOverlay(c) : "")
                             + $"textoverlay text=\"{c.WatermarkText.Replace("\"", "")}\" "
                             + $"valignment=center halignment=center font-desc=\"Sans Bold 42\" "
                             + $"color=0x66FF3030 shaded-background=false auto-resize=true ! ";
        var watermark = textFragment;
        // Audio: one appsrc → encoder → muxed beside video.
        var audioFragment = !c.AudioEnabled ? "" :
            $"appsrc name=asrc is-live=true format=time block=false max-buffers=16 leaky-type=downstream " +
            $"caps=audio/x-raw,format=F32LE,layout=interleaved,rate={c.AudioSampleRate},channels={c.AudioChannels} ! " +
            $"audioconvert ! audioresample ! {c.AudioEncoderElement.Trim()} ! aacparse ! mux.sink_{c.AudioPid} ";
        // downscaled 320-wide viewfinder frames when a preview path is set; the height follows the
        // source aspect, rounded to an even number
        var previewHeight = Math.Max(2, (int)Math.Round(320d * c.Height / Math.Max(1, c.Width)) / 2 * 2);
        // For 1920x1080 the preview height is 320*1080/1920 = 180; for 640x350 it is 175, cut down
        // to the even 174. The branch taps the tee, drops to 2 fps and keeps a single JPEG file on
        // disk.
        var previewFragment = c.PreviewPath.Length == 0 ? "" :
            $"vtee. ! queue leaky=downstream max-size-buffers=2 ! videorate ! video/x-raw,framerate=2/1 ! " +
            $"videoscale ! video/x-raw,width=320,height={previewHeight} ! videoconvert ! jpegenc quality=60 ! " +
            $"multifilesink location=\"{QuotedValue(ForwardSlashes(c.PreviewPath))}\" max-files=1 post-messages=false async=false ";
        // KLV data stream — caps declare the meta as parsed.
        var dataFragment = !c.DataChannelEnabled ? "" :
            $"appsrc name=dsrc is-live=true format=time block=false max-buffers=64 leaky-type=downstream " +
            $"caps=meta/x-klv,parsed=true ! mux.sink_{c.DataPid} ";
        // With block=false, a leaky queue and at most 8 buffers, a full queue drops buffers rather
        // than stalling the pushing caller.
        var videoSource =
            $"appsrc name=vsrc is-live=true format=time block=false max-buffers=8 leaky-type=downstream " +
            $"caps=video/x-raw,format={rawFormat},width={c.Width},height={c.Height},framerate={c.FpsNum}/{c.FpsDen} ! ";
        // Without a preview there is no tee at all; with one, the tee follows the watermark so the
        // viewfinder shows the mark, and a queue decouples the encoder branch.
        var encPart = c.PreviewPath.Length == 0
            ? $"videoconvert ! {watermark}{deint}{c.VideoEncoderElement.Trim()} ! "
            : $"videoconvert ! {watermark}tee name=vtee ! queue ! {deint}{c.VideoEncoderElement.Trim()} ! ";
        // config-interval=-1 has h264parse resend SPS/PPS with every keyframe, and the caps force
        // byte-stream, access-unit output; each branch links to a mux pad named after its PID.
        var videoMux = $"h264parse config-interval=-1 ! video/x-h264,stream-format=byte-stream,alignment=au ! mux.sink_{c.TsVideoPid} ";
        // The mux is declared after the fragments that name mux.sink_N, which works because the
        // launch parser resolves element names across the whole description; alignment=7 packs
        // seven 188-byte TS packets (1316 bytes) per output buffer.
        return string.Concat(videoSource, encPart, videoMux, audioFragment, previewFragment, dataFragment,
            "mpegtsmux name=mux alignment=7 ! ", SinkFragment(c));
    }

    public static string SinkFragment(EncodeConfig c)
    {
        // Suppressed outputs win over any transport; otherwise "udp" selects udpsink and every
        // other transport value falls through to SRT.
        if (c.SuppressOutputs)
            return "fakesink name=sink sync=false";
        if (c.Transport == "udp")
            return $"udpsink name=sink host=\"{QuotedValue(c.UdpHost)}\" port={c.UdpPort} ttl-mc={c.UdpTtl}" +
                   (c.UdpMulticastInterface.Length > 0 ? " multicast-iface=\"" + QuotedValue(c.UdpMulticastInterface) + "\"" : "");
        // pbkeylen is written only together with a passphrase, and streamid only when it is
        // non-empty.
        return $"srtsink name=sink uri=\"{QuotedValue(SrtUri(c))}\" latency={c.SrtLatencyMs} wait-for-connection=false" +
               (c.SrtPassphrase.Length > 0 ? $" passphrase=\"{QuotedValue(c.SrtPassphrase)}\" pbkeylen={c.SrtPbKeyLen}" : "") +
               (c.SrtStreamId.Length > 0 ? " streamid=\"" + QuotedValue(c.SrtStreamId) + "\"" : "");
    }

    public static string SrtUri(EncodeConfig c)
    {
        var filter = c.SrtPacketFilter.Length > 0 ? "&packetfilter=" + c.SrtPacketFilter : "";
        // Any mode other than "caller" gives a listener on all interfaces that uses only the port;
        // the packet filter text is appended as given.
        return c.SrtMode == "caller"
            ? $"srt://{c.SrtHost}:{c.SrtPort}?mode=caller{filter}"
            : $"srt://0.0.0.0:{c.SrtPort}?mode=listener{filter}";
    }

    /// <summary>
    /// The logo mark, centered horizontally above the text mark. The PNG is rendered once per size
    /// into the temp folder; any failure drops the logo.
    /// </summary>
    internal static string WatermarkLogoOverlay(EncodeConfig c)
    {
        try
        {
            // For a 1080-line frame: 1080/4 = 270, /2*2 = 270, within 32..512, so the logo is
            // 270x270.
            var size = Math.Clamp(c.Height / 4 / 2 * 2, 32, 512);
            var path = Path.Combine(Path.GetTempPath(), $"airlock-watermark-{size}.png");
            // The PNG is cached per size, so an existing file is reused and only a missing one is
            // rendered.
            if (!File.Exists(path))
                Airlock.Engine.AirlockMark.WritePng(path, Airlock.Engine.AirlockMark.RenderBgra(size), size, size);
            var offsetX = Math.Max(0, (c.Width - size) / 2);
            // For 1920x1080 with a 270 logo: x = (1920-270)/2 = 825, y = 540-270-108 = 162,
            // clamped to at least 2.
            var offsetY = Math.Max(2, c.Height / 2 - size - c.Height / 10);
            return $"gdkpixbufoverlay location=\"{ForwardSlashes(path)}\" offset-x={offsetX} offset-y={offsetY} alpha=0.4 ! ";
        }
        catch
        {
            // Any failure to render or write the PNG yields an empty fragment, so the caller emits
            // the text mark alone.
            return "";
        }
    }

    private static string ForwardSlashes(string path) => path.Replace('\\', '/');

    // values placed inside double quotes in the launch description are backslash-escaped so they
    // cannot end the quoted value and add elements of their own
    private static string QuotedValue(string value) => value.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// Runs a short test pattern through the configured encoder. Returns the error (null on success)
    /// and the elapsed milliseconds.
    /// </summary>
    public static (string?, long) Probe(EncodeConfig c, int probeFrames = 50, int timeoutSeconds = 15)
    {
        // Plugin checks run before parsing so a missing element gives a clear message and zero
        // elapsed time.
        Gst.EnsureInitialized();
        var encoder = c.EncoderFactoryName();
        if (!Gst.ElementExists(encoder))
            return ("encoder element '" + encoder + "' is not installed on this system", 0L);
        if (c.AudioEnabled && !Gst.ElementExists(c.AudioEncoderFactoryName()))
            return ("audio encoder element '" + c.AudioEncoderFactoryName() + "' is not installed on this system", 0L);

        // Uses an I420 test source at the configured size and rate, not the real raw format,
        // watermark or sink, so it only tests the encoder string.
        var launch = $"videotestsrc num-buffers={probeFrames} ! " +
                     $"video/x-raw,format=I420,width={c.Width},height={c.Height},framerate={c.FpsNum}/{c.FpsDen} ! " +
                     $"videoconvert ! {c.VideoEncoderElement.Trim()} ! h264parse ! fakesink sync=false";
        var clock = Stopwatch.StartNew();
        // gst_parse_launch can return a pipeline together with an error, so a non-null pipeline is
        // released before returning.
        var pipeline = Gst.gst_parse_launch(launch, out var parseError);
        if (parseError != IntPtr.Zero)
        {
            var message = Gst.GErrorMessage(parseError);
            Gst.g_error_free(parseError);
            if (pipeline != IntPtr.Zero)
                Gst.gst_object_unref(pipeline);
            return ("encoder probe rejected: " + message, 0L);
        }
        try
        {
            if (Gst.gst_element_set_state(pipeline, GstStatePlaying) == GstStateChangeFailure)
                return ("encoder probe failed to start", 0L);
            var bus = Gst.gst_element_get_bus(pipeline);
            try
            {
                // With the default 15 s the wait is 15_000_000_000 ns; a null result means neither
                // EOS nor an error arrived in time.
                var msg = Gst.gst_bus_timed_pop_filtered(bus, (ulong)timeoutSeconds * 1_000_000_000UL, GstMessageErrorOrEos);
                if (msg == IntPtr.Zero)
                    return ($"encoder probe timed out after {timeoutSeconds}s", clock.ElapsedMilliseconds);
                string? error = null;
                // An EOS message leaves error null, which callers read as success.
                if (Gst.MessageType(msg) == GstMessageError)
                {
                    Gst.gst_message_parse_error(msg, out var gerror, out var debug);
                    if (gerror != IntPtr.Zero)
                    {
                        error = "encoder probe failed: " + Gst.GErrorMessage(gerror);
                        Gst.g_error_free(gerror);
                    }
                    if (debug != IntPtr.Zero)
                        Gst.g_free(debug);
                }
                // The message is released here, the bus in the inner finally, and the outer
                // finally sets NULL and unrefs on every path, early returns included.
                Gst.gst_mini_object_unref(msg);
                return (error, clock.ElapsedMilliseconds);
            }
            finally
            {
                Gst.gst_object_unref(bus);
            }
        }
        finally
        {
            Gst.gst_element_set_state(pipeline, GstStateNull);
            Gst.gst_object_unref(pipeline);
        }
    }

    /// <summary>
    /// Starts the encode pipeline. If it fails with the logo overlay in place, retries once with the
    /// text watermark only.
    /// </summary>
    public static Running Start(EncodeConfig c, string rawFormat)
    {
        try
        {
            return StartOnce(c, rawFormat, includeLogo: true);
        }
        catch (InvalidOperationException) when (c.WatermarkText.Length > 0 && WatermarkLogoOverlay(c).Length > 0)
        {
            Console.Error.WriteLine("watermark logo overlay failed to start — retrying without the logo (text watermark only)");
            // The filter calls WatermarkLogoOverlay again, so the retry happens only when text is
            // set and a logo fragment would be produced; other failures, and a second failure,
            // propagate.
            return StartOnce(c, rawFormat, includeLogo: false);
        }
    }

    private static Running StartOnce(EncodeConfig c, string rawFormat, bool includeLogo)
    {
        Gst.EnsureInitialized();
        var pipeline = Gst.gst_parse_launch(BuildLaunch(c, rawFormat, includeLogo), out var parseError);
        if (parseError != IntPtr.Zero)
        {
            var message = Gst.GErrorMessage(parseError);
            Gst.g_error_free(parseError);
            if (pipeline != IntPtr.Zero)
                Gst.gst_object_unref(pipeline);
            throw new InvalidOperationException("pipeline rejected: " + message);
        }
        // gst_bin_get_by_name returns a new reference, which is why every found element is
        // released on failure or handed to Running for Dispose.
        var videoSrc = Gst.gst_bin_get_by_name(pipeline, "vsrc");
        if (videoSrc == IntPtr.Zero)
        {
            Gst.gst_object_unref(pipeline);
            throw new InvalidOperationException("appsrc not found in pipeline");
        }
        var audioSrc = c.AudioEnabled ? Gst.gst_bin_get_by_name(pipeline, "asrc") : IntPtr.Zero;
        var dataSrc = c.DataChannelEnabled ? Gst.gst_bin_get_by_name(pipeline, "dsrc") : IntPtr.Zero;
        var mux = Gst.gst_bin_get_by_name(pipeline, "mux");
        uint appliedSctePid = 0;
        // Multiplying milliseconds by 90 gives 90 kHz clock ticks, e.g. 500 ms becomes 45000.
        if (c.Scte35Enabled && mux != IntPtr.Zero)
            appliedSctePid = Gst.ConfigureScte(mux, c.Scte35Pid, c.Scte35NullIntervalMs * 90L);
        // On failure the element references go first, then the pipeline is dropped to NULL and
        // released, and the caller sees an InvalidOperationException.
        if (Gst.gst_element_set_state(pipeline, GstStatePlaying) == GstStateChangeFailure)
        {
            if (mux != IntPtr.Zero)
                Gst.gst_object_unref(mux);
            if (audioSrc != IntPtr.Zero)
                Gst.gst_object_unref(audioSrc);
            if (dataSrc != IntPtr.Zero)
                Gst.gst_object_unref(dataSrc);
            Gst.gst_object_unref(videoSrc);
            Gst.gst_element_set_state(pipeline, GstStateNull);
            Gst.gst_object_unref(pipeline);
            throw new InvalidOperationException("pipeline failed to reach PLAYING");
        }
        // The bus is a fresh reference from gst_element_get_bus and is released in Dispose.
        return new Running
        {
            Pipeline = pipeline,
            AppSrc = videoSrc,
            AppAudioSrc = audioSrc,
            AppDataSrc = dataSrc,
            Bus = Gst.gst_element_get_bus(pipeline),
            Mux = mux,
            Scte35Pid = (ushort)c.Scte35Pid,
            AppliedSctePid = appliedSctePid,
        };
    }

    /// <summary>A started encode pipeline: push timed buffers in, poll for errors, dispose to stop.</summary>
    public sealed class Running : IDisposable
    {
        /// <summary>
        /// Audio, data and mux handles are zero when absent; each non-zero handle is released once
        /// by Dispose.
        /// </summary>
        public required nint Pipeline { get; init; }
        public required nint AppSrc { get; init; }
        public required nint AppAudioSrc { get; init; }
        public required nint AppDataSrc { get; init; }
        public required nint Bus { get; init; }
        public required nint Mux { get; init; }
        public required ushort Scte35Pid { get; init; }
        public required uint AppliedSctePid { get; init; }

        /// <summary>
        /// Returns false when there is no mux; otherwise it forwards the section with the
        /// configured PID.
        /// </summary>
        public bool InjectScte35(ReadOnlySpan<byte> section) =>
            Mux != IntPtr.Zero && Gst.SendScteSection(Mux, section, Scte35Pid);

        /// <summary>
        /// The mux writes only once every sink pad holds a buffer, so the data pad, which carries
        /// only what is sent to it, is given a gap for each frame's span.
        /// </summary>
        public bool PushFrame(ReadOnlySpan<byte> data, ulong ptsNs, ulong durationNs)
        {
            // For a 25 fps frame at 2 s, the gap spans 2_000_000_000 ns for 40_000_000 ns, letting
            // the mux move past the empty data pad.
            if (AppDataSrc != IntPtr.Zero)
                Gst.gst_element_send_event(AppDataSrc, Gst.gst_event_new_gap(ptsNs, durationNs));
            return PushBuffer(AppSrc, data, ptsNs, durationNs);
        }

        /// <summary>
        /// KLV buffers carry a timestamp but zero duration.
        /// </summary>
        public bool PushData(ReadOnlySpan<byte> klv, ulong ptsNs) =>
            AppDataSrc != IntPtr.Zero && PushBuffer(AppDataSrc, klv, ptsNs, 0UL);

        public bool PushAudio(ReadOnlySpan<byte> pcm, ulong ptsNs, ulong durationNs) =>
            AppAudioSrc != IntPtr.Zero && PushBuffer(AppAudioSrc, pcm, ptsNs, durationNs);

        private static unsafe bool PushBuffer(nint source, ReadOnlySpan<byte> bytes, ulong ptsNs, ulong durationNs)
        {
            // The span is pinned and copied into a new buffer; gst_app_src_push_buffer takes
            // ownership, so it is not unreffed here.
            var buffer = Gst.gst_buffer_new_allocate(IntPtr.Zero, (nuint)bytes.Length, IntPtr.Zero);
            fixed (byte* p = bytes)
            {
                Gst.gst_buffer_fill(buffer, UIntPtr.Zero, (nint)p, (nuint)bytes.Length);
            }
            Gst.SetBufferTiming(buffer, ptsNs, durationNs);
            // Any flow result other than OK, such as flushing or end-of-stream, is reported as
            // false.
            return Gst.gst_app_src_push_buffer(source, buffer) == GstFlowOk;
        }

        /// <summary>
        /// A zero timeout makes this a non-blocking check of the bus.
        /// </summary>
        public string PollError() => Gst.PollBusError(Bus, 0UL);

        public void Dispose()
        {
            // End-of-stream goes to each appsrc before the pipeline drops to NULL, and only then
            // are the references released.
            Gst.gst_app_src_end_of_stream(AppSrc);
            if (AppAudioSrc != IntPtr.Zero)
                Gst.gst_app_src_end_of_stream(AppAudioSrc);
            if (AppDataSrc != IntPtr.Zero)
                Gst.gst_app_src_end_of_stream(AppDataSrc);
            Gst.gst_element_set_state(Pipeline, GstStateNull);
            Gst.gst_object_unref(AppSrc);
            if (AppAudioSrc != IntPtr.Zero)
                Gst.gst_object_unref(AppAudioSrc);
            if (AppDataSrc != IntPtr.Zero)
                Gst.gst_object_unref(AppDataSrc);
            if (Mux != IntPtr.Zero)
                Gst.gst_object_unref(Mux);
            Gst.gst_object_unref(Bus);
            Gst.gst_object_unref(Pipeline);
        }
    }
}
