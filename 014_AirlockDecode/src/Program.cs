namespace Airlock.Decode;

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Airlock.Engine;

/// <summary>
/// The decode child, started by the controller's VideoDecodeService as
/// <c>--config &lt;path&gt; --decoder-id &lt;id&gt; --parent-pid &lt;pid&gt; --status &lt;path&gt; --heartbeat &lt;path&gt; [--events &lt;port&gt;]</c>.
/// Receives the configured stream, puts it out as an NDI source, and publishes the heartbeat and
/// a JSON status about twice a second until the parent goes away. Exit code 3 = config error.
/// </summary>
internal static class Program
{
    private const int BudgetMs = 100;

    public static int Main(string[] args)
    {
        string Arg(string name) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : ""; }
        DecodeConfig config;
        try { config = DecodeConfig.Load(Arg("--config")); }
        catch (Exception ex) { Console.Error.WriteLine("config unreadable: " + ex.Message); return 3; }
        if (config.Validate() is { } invalid) { Console.Error.WriteLine("config: " + invalid); return 3; }
        int.TryParse(Arg("--parent-pid"), out var parentPid);
        int.TryParse(Arg("--events"), out var eventsPort);
        var statusPath = Arg("--status");

        using var heartbeat = AudioDelayHeartbeat.CreateOrOpen(Arg("--heartbeat"));
        using var ndi = new NdiOutput(config.NdiName);
        var relay = new ScteRelay();
        var link = new TsLinkCounter();
        using var sender = new PacedSender(ndi, BudgetMs, config.Watermarked, () => config.ScteEnabled ? relay.TryTakeVancXml() : null);
        // Data-PID payloads go on to the controller's loopback events port as they arrive.
        using var events = eventsPort > 0 ? new UdpClient() : null;
        var dataPid = config.DataChannel && events != null ? new TsPesReader((ushort)config.DataPid) : null;
        var eventsTo = new IPEndPoint(IPAddress.Loopback, eventsPort);

        var status = new DecoderStatus { State = "Connecting", VideoCodec = config.VideoCodec };
        var run = DecodePipeline.Start(config);
        Console.WriteLine($"decoding {config.Transport} into NDI '{config.NdiName}'");
        var uptime = Stopwatch.StartNew();
        var tick = Stopwatch.StartNew();
        long lastFrameMs = -1, framesAtTick = 0;
        try
        {
            while (true)
            {
                while (run.PullTs(0) is { } ts)
                {
                    link.Ingest(ts);
                    if (config.ScteEnabled) relay.Ingest(ts);
                    dataPid?.Feed(ts, payload => events!.Send(payload, payload.Length, eventsTo));
                }
                if (run.TryPullVideo(20_000_000UL, out var frame))
                {
                    sender.SubmitVideo(frame);
                    (status.Width, status.Height, status.FpsNum, status.FpsDen) = (frame.Width, frame.Height, frame.FpsNum, frame.FpsDen);
                    run.UnmapVideo();
                    status.VideoFrames++;
                    lastFrameMs = uptime.ElapsedMilliseconds;
                }
                while (run.TryPullAudio(0, out var block))
                {
                    sender.SubmitAudio(block);
                    (status.AudioSampleRate, status.AudioChannels) = (block.SampleRate, block.Channels);
                    run.UnmapAudio();
                    status.AudioBlocks++;
                }
                if (tick.ElapsedMilliseconds < 500)
                    continue;

                // A pipeline error restarts the pipeline; the supervisor only sees the count.
                if (run.PollError() is { } error)
                {
                    Console.Error.WriteLine("pipeline error: " + error);
                    status.LastError = error;
                    status.PipelineRestarts++;
                    run.Dispose();
                    run = DecodePipeline.Start(config);
                }
                status.State = lastFrameMs >= 0 && uptime.ElapsedMilliseconds - lastFrameMs < 2000 ? "Receiving"
                    : lastFrameMs >= 0 || uptime.ElapsedMilliseconds > 5000 ? "StreamLost" : "Connecting";
                status.VideoFps = (status.VideoFrames - framesAtTick) * 1000.0 / tick.ElapsedMilliseconds;
                framesAtTick = status.VideoFrames;
                tick.Restart();
                WriteStatus(statusPath, status, relay, link, SrtLinkStats.Read(run.Pipeline));
                heartbeat.Beat(AudioDelayState.Idle, BudgetMs, status.VideoFrames, sender.Drops);

                if (parentPid > 0)
                {
                    try { using var _ = Process.GetProcessById(parentPid); }
                    catch (ArgumentException) { Console.WriteLine("parent gone — exiting"); return 0; }
                }
            }
        }
        finally
        {
            run.Dispose();
        }
    }

    private static readonly JsonSerializerOptions StatusJson = new(JsonSerializerDefaults.Web);

    private static void WriteStatus(string path, DecoderStatus s, ScteRelay relay, TsLinkCounter link, SrtLinkStats srt)
    {
        s.UpdatedUtc = DateTime.UtcNow;
        (s.ScteSections, s.ScteCrcErrors, s.ScteConverted, s.ScteRepeatsDropped, s.ScteSkipped, s.ScteShortPreRolls, s.ScteEmitted) =
            (relay.Sections, relay.CrcErrors, relay.Converted, relay.RepeatsDropped, relay.Skipped, relay.ShortPreRolls, relay.Emitted);
        (s.SrtLink, s.SrtRttMs, s.SrtReceiveRateMbps, s.SrtBandwidthMbps, s.SrtNegotiatedLatencyMs) =
            (srt.Present, srt.RttMs, srt.ReceiveRateMbps, srt.BandwidthMbps, srt.NegotiatedLatencyMs);
        (s.SrtPacketsReceived, s.SrtPacketsLost, s.SrtPacketsRetransmitted, s.SrtPacketsDropped) =
            (srt.PacketsReceived, srt.PacketsLost, srt.PacketsRetransmitted, srt.PacketsDropped);
        var bytes = link.Bytes;
        s.TsReceiveKbps = (bytes - _lastTsBytes) * 8 / 500.0;
        _lastTsBytes = bytes;
        (s.TsPacketsReceived, s.TsContinuityErrors) = (link.Packets, link.ContinuityErrors);
        if (path.Length == 0)
            return;
        // Written aside and moved into place, so the supervisor never reads half a file.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(s, StatusJson));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    private static long _lastTsBytes;
}
