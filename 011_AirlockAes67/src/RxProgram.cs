using System.Diagnostics;
using System.Runtime.InteropServices;
using Airlock.Engine;

namespace Airlock.Aes67;

/// <summary>
/// The isolated AES67/RTP receive process: runs the <see cref="RxPipeline"/> and writes each
/// decoded block (interleaved float) as one frame into the ring named by <c>--ring</c>, which the
/// consumer created. The pipeline is rebuilt after a bus error.
/// Exit codes as <see cref="TxProgram"/>: 0 clean stop · 2 bad command line · 3 config error ·
/// 4 runtime setup failure.
/// </summary>
internal static class RxProgram
{
    public static unsafe int Run(string? configPath, string? ringPath, string? statusPath, int parentPid)
    {
        if (configPath is null || ringPath is null)
        {
            Console.Error.WriteLine(
                "usage: Airlock.Aes67 --mode rx --config <path> --ring <path> --parent-pid <pid> --status <path>");
            return 2;
        }
        Aes67RxConfig cfg;
        try { cfg = Aes67RxConfig.Load(configPath); }
        catch (Exception ex) { return Fail(3, $"config error: cannot read {configPath}: {ex.Message}"); }
        if (cfg.Validate() is { } cfgErr) return Fail(3, $"config error: {cfgErr}");
        if (!Gst.Available()) return Fail(3, "config error: GStreamer runtime not found on this machine");
        if (RxPipeline.MissingElement(cfg) is { } missing)
            return Fail(3, $"config error: GStreamer element '{missing}' is not installed on this system");

        bool stopping = false;
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopping = true; };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; stopping = true; });

        EncodeRing? ring = null;
        for (int i = 0; ring is null && i < 50 && !stopping; i++)
        {
            try { ring = EncodeRing.Attach(ringPath); }
            catch { Thread.Sleep(200); }
        }
        if (ring is null) return Fail(4, $"ring not available: {ringPath}");

        var status = statusPath is null ? null : new Aes67StatusWriter(statusPath);
        long blocks = 0, frames = 0, restarts = 0;
        string? lastError = null;
        var audio = new byte[ring.AudioCapacity];
        Log($"{RxPipeline.SourceDescription(cfg)} → ring '{ringPath}' · GStreamer {Gst.VersionString()}");

        using (ring)
        {
            while (!Volatile.Read(in stopping))
            {
                RxPipeline.Running pipeline;
                try { pipeline = RxPipeline.Start(cfg); }
                catch (Exception ex) { return Fail(4, $"pipeline start failed: {ex.Message}"); }
                var statusSw = Stopwatch.StartNew();
                long lastBlockMs = 0;
                bool rebuild = false;
                while (!Volatile.Read(in stopping) && !rebuild)
                {
                    if (pipeline.TryPullAudio(20_000_000, out var block))
                    {
                        // Whole frames that fit one ring record; the rest of a larger block is dropped.
                        int frameBytes = block.Channels * sizeof(float);
                        int n = Math.Min(block.Bytes, audio.Length) / frameBytes;
                        new ReadOnlySpan<byte>((void*)block.Data, n * frameBytes).CopyTo(audio);
                        pipeline.UnmapAudio();
                        if (n > 0)
                        {
                            ring.WriteFrame(new EncodeFrameStamp(blocks, blocks, 0, 0, n * frameBytes, n, 0, 0, 0, 0, 0, false),
                                ReadOnlySpan<byte>.Empty, audio.AsSpan(0, n * frameBytes));
                            blocks++;
                            frames += n;
                            lastBlockMs = Environment.TickCount64;
                        }
                    }
                    if (pipeline.PollError() is { } busError)
                    {
                        lastError = busError;
                        Fail($"pipeline error: {busError} — rebuilding");
                        rebuild = true;
                    }
                    if (statusSw.ElapsedMilliseconds >= 1000)
                    {
                        statusSw.Restart();
                        var stats = pipeline.ReadStats();
                        try
                        {
                            status?.Write(new Aes67Status
                            {
                                UpdatedUtc = DateTime.UtcNow,
                                Running = true,
                                State = lastBlockMs != 0 && Environment.TickCount64 - lastBlockMs < 1000 ? "Receiving" : "NoSignal",
                                SampleRate = cfg.SampleRate,
                                Channels = cfg.Channels,
                                AudioBlocks = blocks,
                                RingFrames = frames,
                                PipelineRestarts = restarts,
                                Clock = "free-run",
                                PacketsReceived = stats.Received,
                                PacketsLost = stats.Lost,
                                PacketsLate = stats.Late,
                                PacketsDuplicated = stats.Duplicated,
                                JitterBufferFillPercent = stats.FillPercent,
                                LastError = lastError,
                            });
                        }
                        catch (Exception ex) { Log($"status write failed: {ex.Message}"); }
                        if (parentPid > 0)
                        {
                            try { Process.GetProcessById(parentPid); }
                            catch (ArgumentException) { Log("parent gone — exiting"); stopping = true; }
                        }
                    }
                }
                pipeline.Dispose();
                if (rebuild && !Volatile.Read(in stopping))
                {
                    restarts++;
                    Thread.Sleep(1000);
                }
            }
        }
        try { status?.Write(new Aes67Status { UpdatedUtc = DateTime.UtcNow, Running = false, State = "Stopped" }); }
        catch { }
        Log($"stopped: blocks={blocks} frames={frames} restarts={restarts}");
        return 0;
    }

    private static void Log(string msg) => Console.Out.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} aes67rx {msg}");

    private static void Fail(string msg) => Console.Error.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} aes67rx {msg}");

    private static int Fail(int code, string msg) { Fail(msg); return code; }
}
