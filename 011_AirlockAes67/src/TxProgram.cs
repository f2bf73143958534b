/*
 * Runs the transmit process as one blocking call: it checks the command line, config and GStreamer
 * elements, attaches to the encode ring with retries, and can start a PTP client. An outer loop
 * builds one pipeline generation at a time, each with its own SAP announcer and emission watchdog.
 * An inner loop drains control records, copies ring frames into the appsrc, and checks for bus
 * errors or PTP lock. Once a second it also samples the watchdog, writes status and checks the
 * parent process. A signal or a vanished parent ends both loops, and a final Stopped status is
 * then written.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Airlock.AudioIo;
using Airlock.Engine;

namespace Airlock.Aes67;

/// <summary>
/// The isolated AES67/RTP transmit process.
///
/// <para>It reads PCM frames from the encode ring and sends them through a
/// GStreamer RTP pipeline. The pipeline is rebuilt when it reports an error,
/// when the appsrc rejects a buffer, or when PTP reaches lock so the stream can
/// move onto the media clock. A suppress record on the control ring mutes the
/// output while frames keep being consumed.
/// </para>
///
/// <para>Exit codes: 0 clean stop · 2 bad command line · 3 config error · 4 runtime
/// setup failure (ring or GStreamer).
/// </para>
/// </summary>
internal static class TxProgram
{
    public static unsafe int Run(string? configPath, string? ringPath, string? statusPath,
        int parentPid)
    {
        // Only the config and ring paths are required; a null status path turns off status files,
        // and a parent PID of zero or less turns off the parent check.
        if (configPath is null || ringPath is null)
        {
            Console.Error.WriteLine(
                "usage: Airlock.Aes67 --mode tx --config <path> --ring <path> --parent-pid <pid> --status <path>");
            return 2;
        }
        Aes67TxConfig cfg;
        // A load exception and a non-null Validate message both exit with code 3 before any ring
        // or GStreamer resource is touched.
        try { cfg = Aes67TxConfig.Load(configPath); }
        catch (Exception ex)
        { return Fail(3, $"config error: cannot read {configPath}: {ex.Message}"); }
        string? cfgErr = cfg.Validate();
        if (cfgErr is not null)
            return Fail(3, $"config error: {cfgErr}");
        // The runtime and element checks also exit with code 3, so a missing plugin is reported as
        // a configuration problem rather than a runtime failure.
        if (!Gst.Available())
            return Fail(3, "config error: GStreamer runtime not found on this machine");
        string? missing = TxPipeline.MissingElement(cfg);
        if (missing is not null)
            return Fail(3, $"config error: GStreamer element '{missing}' is not installed on this system");

        bool stopping = false;
        // Ctrl+C and SIGTERM both cancel the default termination and only raise the flag, so the
        // loops wind down, dispose the pipeline and write the final Stopped status.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopping = true; };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
        { ctx.Cancel = true; stopping = true; });

        EncodeRing? ring = null;
        // Up to 50 attach attempts 200 ms apart, roughly 10 s, ending early on a stop request;
        // every attach exception is swallowed and retried.
        for (int i = 0; ring is null && i < 50 && !stopping; i++)
        {
            try { ring = EncodeRing.Attach(ringPath); }
            catch { Thread.Sleep(200); }   // app creates it just before spawning
        }
        if (ring is null)
            return Fail(4, $"ring not available: {ringPath}");

        var status = statusPath is null ? null : new Aes67StatusWriter(statusPath);

        // Media clock. In free-run (or while PTP is still syncing) the
        // pipeline uses its default clock.
        PtpMediaClock? ptp = null;
        string? ptpError = null;
        // A PTP start failure is logged and the process continues free-run; ptpError is kept so
        // the status can report it while the clock reads unavailable.
        if (cfg.ClockMode == "ptp")
        {
            ptp = PtpMediaClock.TryCreate(cfg.PtpDomain,
                cfg.PtpInterface.Length > 0 ? cfg.PtpInterface : null, out ptpError);
            if (ptp is null)
                Fail($"PTP unavailable ({ptpError}) — running free-run");
            else
                Log($"PTP client up on domain {cfg.PtpDomain} — awaiting sync");
        }

        // Starts from the config value; only a control record carrying a different value changes
        // it.
        bool suppressed = cfg.Suppressed;     // hot-toggleable via the control ring
        long blocksEmitted = 0, framesPushed = 0, restarts = 0;
        string? lastPipelineError = null;
        Log($"{TxPipeline.SinkDescription(cfg)} ← ring '{ringPath}'" +
            $" (watermarked={cfg.Watermarked}, suppressed={suppressed}, sap={cfg.SapAnnounce})" +
            $" · GStreamer {Gst.VersionString()}");

        // The ring cursors and the drop counter sit outside the generation loop, so they carry
        // over unchanged across pipeline rebuilds.
        long cursor = 0;
        long ctrlCursor = 0;
        long dropped = 0;
        const int appCap = 4096;      // frames pushed per appsrc buffer
        var audio = new byte[ring.AudioCapacity];
        // pcm holds at most appCap frames at the configured wire channel count; the frame clamp
        // below keeps every copy inside it.
        var pcm = new float[appCap * cfg.Channels];
        var ctrlBuf = new byte[256];
        var wm = cfg.Watermarked
            ? new WatermarkTone(cfg.RingSampleRate, cfg.Channels, appCap, 0x414C4D52) : null;

        using (ring)
        using (ptp)
        {
            // Each pass is one pipeline generation; a pipeline start failure exits with code 4
            // instead of retrying.
            while (!Volatile.Read(in stopping))
            {
                // Start on the raw clock, then adopt the PTP media clock
                // the moment it reaches Synced — one rebuild.
                IntPtr clk = ptp is not null && ptp.Synced ? ptp.Handle : IntPtr.Zero;
                // Recorded at build time so the inner loop can tell that this generation still
                // runs on the default clock after PTP has synced.
                bool onPtpClock = clk != IntPtr.Zero;
                TxPipeline.Running pipeline;
                try { pipeline = TxPipeline.Start(cfg, clk); }
                catch (Exception ex) { return Fail(4, $"pipeline start failed: {ex.Message}"); }

                // One SAP announcement per pipeline generation: the record must
                // describe the current pipeline, not a frozen pre-rebuild one.
                SapAnnouncer? sap = null;
                if (cfg.SapAnnounce)
                {
                    sap = new SapAnnouncer(Aes67SdpBuilder.Build(new Aes67SdpSpec
                        {
                            Name = cfg.SourceName.Length > 0 ? cfg.SourceName : $"Airlock AES67 {cfg.SessionId}",
                            OriginAddress = cfg.OriginAddress,
                            GroupAddress = cfg.Address,
                            Port = cfg.Port,
                            PayloadType = cfg.PayloadType,
                            Encoding = cfg.Encoding,
                            SampleRate = 48000,
                            Channels = cfg.Channels,
                            PtimeMs = StreamProfile.Parse(cfg.Profile).PacketTimeMs,
                            SessionId = cfg.SessionId,
                            RefClock = onPtpClock ? ptp!.RefClockValue : "",
                        }),
                        System.Net.IPAddress.Parse(cfg.OriginAddress),
                        cfg.MulticastInterface.Length > 0 ? cfg.MulticastInterface : null,
                        30, "239.255.255.255", 9875)
                    { Suppressed = suppressed };
                    sap.Start();
                }
                var statusSw = Stopwatch.StartNew();
                var logSw = Stopwatch.StartNew();
                long lastFrameMs = 0;   // last frame read this generation; 0 = none yet
                // Base for the NoSource timer and the 10 s stale-error rule while no frame has
                // arrived in this generation.
                long generationStartMs = Environment.TickCount64;
                bool rebuild = false;
                // A fresh watchdog per generation, so a stall seen on an earlier pipeline does not
                // carry over.
                var watchdog = new TxEmissionWatchdog(3000);
                string? stallError = null;

                while (!Volatile.Read(in stopping) && !rebuild)
                {
                    // All pending control records are drained before audio on each pass; a record
                    // takes effect only when it parses and flips the current state, so repeated
                    // records neither log nor touch SAP.
                    while (ring.TryReadControl(ref ctrlCursor, ctrlBuf, out int len))
                    {
                        if (EncodeSuppressRecord.TryParse(ctrlBuf.AsSpan(0, len), out bool wantSuppress)
                            && wantSuppress != suppressed)
                        {
                            suppressed = wantSuppress;
                            if (sap is not null)
                                sap.Suppressed = wantSuppress;
                            Log(wantSuppress ? "outputs suppressed (backup locked)" : "outputs resumed");
                        }
                    }

                    bool pushedAny = false;
                    // Reads frames until the ring is empty; skipped is added to dropped, which
                    // appears only in the periodic log line.
                    while (ring.TryReadFrame(ref cursor, Span<byte>.Empty,
                               audio, out var stamp, out long skipped))
                    {
                        dropped += skipped;
                        pushedAny = true;
                        lastFrameMs = Environment.TickCount64;

                        // Clamped to appCap so the copy stays inside pcm; a zero-sample stamp is
                        // skipped but still counts as activity for pushedAny and lastFrameMs.
                        int frames = Math.Min(stamp.AudioSamples, appCap);
                        if (frames <= 0)
                            continue;
                        // Interleaved F32 sits in the ring at the mix channel count;
                        // re-expand it to the wire channel count, zero-filling extras.
                        int srcCh = stamp.AudioBytes / (stamp.AudioSamples * sizeof(float));
                        fixed (byte* src = audio)
                        fixed (float* dst = pcm)
                        {
                            float* s = (float*)src;
                            for (int i = 0; i < frames; i++)
                                for (int c = 0; c < cfg.Channels; c++)
                                    dst[i * cfg.Channels + c] = c < srcCh ? s[i * srcCh + c] : 0f;
                        }
                        // The watermark is applied after channel expansion, so it works on the
                        // wire layout.
                        wm?.Apply(pcm.AsSpan(0, frames * cfg.Channels), frames);
                        // These counters advance for every copied block, suppressed or not, so
                        // status keeps counting while output is muted.
                        Interlocked.Add(ref framesPushed, frames);
                        Interlocked.Increment(ref blocksEmitted);

                        // While suppressed the frames are consumed but not sent.
                        if (!suppressed && !pipeline.PushBlock(pcm.AsSpan(0, frames * cfg.Channels), frames))
                        {
                            // Breaking here leaves any unread frames in the ring for the next
                            // generation; the rejected block itself is not pushed again.
                            lastPipelineError = "appsrc rejected buffer — rebuilding";
                            rebuild = true;
                            break;
                        }
                    }

                    // A 2 ms pause only when nothing was read keeps the loop from spinning on an
                    // empty ring.
                    if (!pushedAny)
                        Thread.Sleep(2);

                    string? busError = pipeline.PollError();
                    if (busError is not null)
                    {
                        lastPipelineError = busError;
                        // A bus error both marks the generation for rebuild and becomes
                        // lastPipelineError for the status file.
                        Fail($"pipeline error: {busError} — rebuilding");
                        rebuild = true;
                    }
                    // Fires at most once per generation: after the rebuild, onPtpClock is true and
                    // this condition no longer holds.
                    if (ptp is not null && !onPtpClock && ptp.Synced)
                    {
                        Log($"PTP locked to {ptp.GrandmasterId} (domain {cfg.PtpDomain}) — rebuilding onto the media clock");
                        rebuild = true;
                    }

                    if (statusSw.ElapsedMilliseconds >= 1000)
                    {
                        statusSw.Restart();
                        // With no frame yet in this generation, silence is timed from the
                        // generation start; for example, 6 s after a rebuild with no input,
                        // sinceFrameMs is 6000 and the state reads NoSource.
                        long sinceFrameMs = lastFrameMs == 0
                            ? Environment.TickCount64 - generationStartMs
                            : Environment.TickCount64 - lastFrameMs;
                        // Packets are expected only when output is live and a frame arrived within
                        // the last 5 s, so a muted or idle source cannot trip the watchdog.
                        bool expectingPackets = !suppressed && lastFrameMs != 0 && sinceFrameMs <= 5000;
                        bool wasStalled = watchdog.Stalled;
                        watchdog.Sample(pipeline.BytesServed, Environment.TickCount64, expectingPackets);
                        // Only transitions are logged, so a long stall produces one warning and
                        // one recovery line.
                        if (watchdog.Stalled && !wasStalled)
                            Fail($"no packets reaching {cfg.Address}:{cfg.Port} — udpsink has served " +
                                $"no bytes for {watchdog.StalledForMs} ms while frames are flowing");
                        else if (!watchdog.Stalled && wasStalled)
                            Log($"udpsink emitting again ({watchdog.Bytes} bytes served)");
                        // Recomputed every second and placed first in LastError, so a current
                        // stall outranks older pipeline, SAP or PTP messages.
                        stallError = watchdog.Stalled
                            ? $"no packets reaching {cfg.Address}:{cfg.Port} — udpsink has served no bytes " +
                              $"for {watchdog.StalledForMs / 1000} s while frames are flowing"
                            : null;
                        // Example: a bus error triggers a rebuild; once the new generation is at
                        // least 10 s old with bytes served and no stall, the old message is
                        // dropped from status.
                        if (lastPipelineError is not null && watchdog.Bytes > 0 && !watchdog.Stalled
                            && Environment.TickCount64 - generationStartMs >= 10000)
                        {
                            Log($"clearing stale error after 10 s emitting clean: {lastPipelineError}");
                            lastPipelineError = null;
                        }
                        // With no client the clock reads unavailable in ptp mode and free-run
                        // otherwise. Synced while on the PTP clock is locked, and synced but still
                        // on the default clock is syncing until the rebuild. On the PTP clock but
                        // no longer synced is holdover.
                        string clock = ptp is null ? cfg.ClockMode == "ptp" ? "unavailable" : "free-run"
                            : ptp.Synced ? onPtpClock ? "locked" : "syncing"
                            : onPtpClock ? "holdover" : "syncing";
                        try
                        {
                            // State precedence is Suppressed, then NoSource after 5 s without
                            // frames, then Error for a stall, else Sending; a failed write is
                            // logged and the loop carries on.
                            status?.Write(new Aes67Status
                            {
                                UpdatedUtc = DateTime.UtcNow,
                                Running = true,
                                State = suppressed ? "Suppressed"
                                    : sinceFrameMs > 5000 ? "NoSource"
                                    : watchdog.Stalled ? "Error" : "Sending",
                                SampleRate = 48000,
                                Channels = cfg.Channels,
                                AudioBlocks = Interlocked.Read(in blocksEmitted),
                                RingFrames = Interlocked.Read(in framesPushed),
                                PipelineRestarts = restarts,
                                BytesServed = (long)watchdog.Bytes,
                                Clock = clock,
                                GrandmasterId = ptp?.GrandmasterId ?? "",
                                PtpDomain = cfg.ClockMode == "ptp" ? cfg.PtpDomain : 0,
                                LastError = stallError ?? lastPipelineError ?? sap?.LastError
                                    ?? (clock == "unavailable" ? ptpError : null),
                            });
                        }
                        catch (Exception ex) { Log($"status write failed: {ex.Message}"); }

                        if (parentPid > 0)
                        {
                            // GetProcessById throws ArgumentException when no process has that ID;
                            // the check runs once a second, and the stop ends both loops after
                            // this pass.
                            try { Process.GetProcessById(parentPid); }
                            catch (ArgumentException)
                            {
                                Log("parent gone — exiting");
                                stopping = true;
                            }
                        }
                    }

                    // Every 5 s a counter summary goes to stdout, including the ring drop count
                    // that status does not carry.
                    if (logSw.ElapsedMilliseconds >= 5000)
                    {
                        Log($"suppressed={suppressed} blocks={Interlocked.Read(in blocksEmitted)} " +
                            $"frames={Interlocked.Read(in framesPushed)} dropped={dropped} restarts={restarts} " +
                            $"sap={sap?.Announcements ?? 0} served={watchdog.Bytes}B");
                        logSw.Restart();
                    }
                }

                // The announcer is disposed before its pipeline, so SAP stops announcing the
                // stream before the stream itself ends.
                sap?.Dispose();
                pipeline.Dispose();
                // A rebuild waits 1 s and counts a restart; a stop skips both, and the outer loop
                // condition ends the run.
                if (rebuild && !Volatile.Read(in stopping))
                {
                    restarts++;
                    Thread.Sleep(1000);
                }
            }
        }

        // Best-effort final status; any write exception is ignored because the process is about to
        // exit with code 0.
        try { status?.Write(new Aes67Status { UpdatedUtc = DateTime.UtcNow, Running = false, State = "Stopped" }); }
        catch { }
        Log($"stopped: blocks={blocksEmitted} frames={framesPushed} restarts={restarts}");
        return 0;
    }

    /// <summary>Timestamped progress line on stdout.</summary>
    internal static void Log(string msg) =>
        Console.Out.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} aes67tx {msg}");

    /// <summary>Timestamped warning line on stderr.</summary>
    internal static void Fail(string msg) =>
        Console.Error.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} aes67tx {msg}");

    /// <summary>
    /// Writes the warning and returns the code, so callers can exit with return Fail(code,
    /// message).
    /// </summary>
    internal static int Fail(int code, string msg) { Fail(msg); return code; }
}
