/*
 * Launches the audio child programs with `dotnet <dll>` and talks to them the way their parent
 * does: a saved JSON config, an `EncodeRing` file for PCM in or out, a status JSON the program
 * writes, and UDP on loopback. `Start` launches, `WaitFor` polls a condition, and `Stop` kills the
 * process tree in each test's `finally`, so a failed assertion leaves no child running. Every
 * child gets this test process's id as `--parent-pid`. The SDP/SAP round trip and the capture hub
 * test run fully in process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Airlock.Aes67;
using Airlock.AudioDecode;
using Airlock.AudioEncode;
using Airlock.AudioIo;
using Airlock.Engine;
using Airlock.Streaming.Opus;
using Airlock.Streaming.Rtp;

namespace Airlock.Tests.Audio;

/// <summary>The audio child programs, started from their dlls as Control's launchers start them.</summary>
public class AudioProgramsTests
{
    /// <summary>
    /// Launches one program and returns while it starts up; callers must pass the result to `Stop`.
    /// </summary>
    private static Process Start(string dll, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // The dll is resolved against the test assembly's base directory, so each program's dll
        // has to sit next to the test binaries.
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        // The empty handlers, together with the Begin...ReadLine calls, keep both redirected pipes
        // drained. A chatty child therefore never blocks on a full pipe, and its output is thrown
        // away.
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    private static string TempDir()
    {
        // A unique folder per call (eight hex digits of a new GUID), so parallel or repeated runs
        // never share rings, configs or status files.
        var d = Path.Combine(Path.GetTempPath(), "airlock-audio-" + Guid.NewGuid().ToString("n")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Writes <paramref name="blocks"/> 20 ms blocks of a 440 Hz stereo tone at 48 kHz, paced.</summary>
    private static void FeedTone(EncodeRing ring, int blocks, ref long index)
    {
        // 960 frames is 20 ms at 48 kHz; the buffer is interleaved stereo, 1920 floats.
        const int frames = 960;
        var pcm = new float[frames * 2];
        for (var b = 0; b < blocks; b++, index++)
        {
            for (var i = 0; i < frames; i++)
                pcm[i * 2] = pcm[i * 2 + 1] = 0.3f * MathF.Sin(2 * MathF.PI * 440 * (index * frames + i) / 48000f);
            // The float samples are reinterpreted in place as bytes: 1920 floats × 4 = 7680 bytes
            // per block.
            var bytes = MemoryMarshal.AsBytes(pcm.AsSpan());
            // The block index fills the stamp's first two fields, followed by the byte length and
            // the frame count; the metadata span is empty.
            ring.WriteFrame(new EncodeFrameStamp(index, index, 0, 0, bytes.Length, frames, 0, 0, 0, 0, 0, false), ReadOnlySpan<byte>.Empty, bytes);
            // A 5 ms sleep per 20 ms block feeds roughly four times faster than real time. The 250
            // blocks used below (5 s of audio) take a little over a second.
            Thread.Sleep(5);
        }
    }

    private static bool WaitFor(Func<bool> condition, int ms)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            // Only IOException and JsonException are swallowed, because a child may be rewriting
            // its status file mid-read; any other exception fails the test. The condition is
            // retried every 100 ms and the method returns false once `ms` has passed.
            try { if (condition()) return true; } catch (IOException) { } catch (JsonException) { }
            Thread.Sleep(100);
        }
        return false;
    }

    private static void Stop(Process p)
    {
        // `Kill(true)` ends the whole process tree. Exceptions are ignored, for example when the
        // child exits between the check and the kill.
        try { if (!p.HasExited) p.Kill(true); } catch { }
        // The wait is bounded at 5 s, so a child that ignores the kill cannot hang the test.
        p.WaitForExit(5000);
    }

    [Fact]
    public void EncoderProgram_FedThroughItsRing_WritesHlsSegmentsAndPlaylist()
    {
        var dir = TempDir();
        var hls = Path.Combine(dir, "hls");
        Directory.CreateDirectory(hls);
        // One file output named "local" receiving 1 s ADTS segments; the assertions below look for
        // that name in the status.
        var cfg = new AudioEncoderConfig
        {
            SourceSampleRate = 48000, SourceChannels = 2,
            Hls = new HlsConfig
            {
                Enabled = true, SegmentSeconds = 1, Container = "adts",
                Outputs = { new HlsOutputConfig { Kind = "file", Name = "local", Directory = hls } },
            },
        };
        cfg.Save(Path.Combine(dir, "enc1.json"));
        using var ring = EncodeRing.Create(Path.Combine(dir, "enc1.ring"), 1, 0, 2 * 4096 * 4, 8);
        var p = Start("Airlock.AudioEncode.dll", "--ring", ring.Path, "--encoder-id", "1",
            "--parent-pid", Environment.ProcessId.ToString(), "--config", Path.Combine(dir, "enc1.json"),
            "--status", Path.Combine(dir, "enc1.status.json"));
        try
        {
            long index = 0;
            // The status file's appearance is the sign the encoder is up; 15 s allows for `dotnet`
            // startup.
            Assert.True(WaitFor(() => File.Exists(Path.Combine(dir, "enc1.status.json")), 15000), "encoder never started");
            // 5 s of tone, enough for several 1 s segments.
            FeedTone(ring, 250, ref index);
            // Segments with an .aac, .ts or .m4s extension are all accepted, so the check does not
            // rest on which extension the container writes.
            Assert.True(WaitFor(() => Directory.GetFiles(hls, "*.m3u8", SearchOption.AllDirectories).Length > 0
                                      && Directory.GetFiles(hls, "*.aac", SearchOption.AllDirectories).Length
                                       + Directory.GetFiles(hls, "*.ts", SearchOption.AllDirectories).Length
                                       + Directory.GetFiles(hls, "*.m4s", SearchOption.AllDirectories).Length > 0, 10000),
                "no playlist and segments in " + hls);
            // The Web defaults read camelCase, case-insensitive property names.
            var status = JsonSerializer.Deserialize<EncoderStatus>(File.ReadAllText(Path.Combine(dir, "enc1.status.json")), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            Assert.True(status.Running);
            Assert.Contains(status.Outputs, o => o.Name == "local");
        }
        finally { Stop(p); }
    }

    [Fact]
    public void DecoderProgram_ReceivesOpusRtpOnLoopback_AndReportsAudio()
    {
        var dir = TempDir();
        // A free UDP port, so parallel runs don't collide on a fixed one.
        var port = TestApp.FreePort(SocketType.Dgram);
        // The "sim" backend needs no sound card; 40 ms is the decoder's jitter buffer.
        var cfg = new AudioDecoderConfig { ListenAddress = "127.0.0.1", ListenPort = port, Codec = "opus", JitterMs = 40, DeviceBackend = "sim" };
        cfg.Save(Path.Combine(dir, "dec1.json"));
        var statusPath = Path.Combine(dir, "dec1.status.json");
        var p = Start("Airlock.AudioDecode.dll", "--config", Path.Combine(dir, "dec1.json"), "--decoder-id", "1",
            "--parent-pid", Environment.ProcessId.ToString(), "--status", statusPath,
            "--heartbeat", Path.Combine(dir, "dec1.hb"), "--tap", Path.Combine(dir, "dec1.tap"));
        try
        {
            using var sender = new RtpSender(new RtpLegConfig("127.0.0.1", port));
            using var packager = new RtpPackager(new OpusRtpEncoder(2, 96, 20), OpusPayloadFormat.Instance, 0, 1400);
            packager.AddSink(sender);
            var pcm = new short[960 * 2];
            DecoderStatus? status = null;
            var sw = Stopwatch.StartNew();
            // Sends one 20 ms stereo block about every 20 ms for at most 15 s, leaving the loop
            // early once the status shows audio playing.
            for (var block = 0; sw.ElapsedMilliseconds < 15000; block++)
            {
                for (var i = 0; i < 960; i++)
                    pcm[i * 2] = pcm[i * 2 + 1] = (short)(9000 * Math.Sin(2 * Math.PI * 440 * (block * 960 + i) / 48000.0));
                packager.Write(pcm);
                Thread.Sleep(20);
                // The status is read on every 25th block, roughly twice a second. A failed parse
                // keeps the previous value, and after 15 s the assertions report the last status
                // read.
                if (block % 25 == 0 && File.Exists(statusPath))
                {
                    try { status = JsonSerializer.Deserialize<DecoderStatus>(File.ReadAllText(statusPath), new JsonSerializerOptions(JsonSerializerDefaults.Web)); }
                    catch (Exception) { }
                    if (status is { State: "Playing", OutputPeak: > 0.05 }) break;
                }
            }
            Assert.NotNull(status);
            Assert.Equal("Playing", status!.State);
            Assert.True(status.FramesDecoded > 0);
            Assert.True(status.OutputPeak > 0.05, $"output peak {status.OutputPeak}");
            // Exactly one path must be reported.
            Assert.Single(status.Paths);
        }
        finally { Stop(p); }
    }

    [Fact]
    public void Aes67Sdp_RoundTrips_AndSapPacket_RoundTrips()
    {
        // A 48 kHz stereo L24 stream with 1 ms packets. The built SDP must carry every field back
        // through the parser, including payload type 96, which the spec never sets.
        var sdp = Aes67SdpBuilder.Build(new Aes67SdpSpec
        {
            Name = "Studio A", OriginAddress = "127.0.0.1", GroupAddress = "127.0.0.1", Port = 5004,
            Encoding = "L24", SampleRate = 48000, Channels = 2, PtimeMs = 1,
            RefClock = "ptp=IEEE1588-2008:00-11-22-FF-FE-33-44-55:0",
        });
        var session = Aes67SdpSession.TryParse(sdp, out var error);
        Assert.Null(error);
        Assert.NotNull(session);
        Assert.Equal(("Studio A", "127.0.0.1", 5004, 96, "L24", 48000, 2, 1.0),
            (session!.SessionName, session.Address, session.Port, session.PayloadType, session.Encoding, session.SampleRate, session.Channels, session.PtimeMs));
        Assert.Equal("ptp=IEEE1588-2008:00-11-22-FF-FE-33-44-55:0", session.RefClock);

        var origin = IPAddress.Loopback;
        // Builds a SAP announcement around the SDP and parses it straight back.
        var announce = SapPacket.Parse(SapPacket.Build(origin, sdp));
        Assert.NotNull(announce);
        Assert.False(announce!.Deletion);
        Assert.Equal(sdp, announce.Sdp);
        // The hash recomputed from the SDP text must equal the one carried in the packet.
        Assert.Equal(SapPacket.MessageIdHash(sdp), announce.MessageIdHash);
        // The deletion reuses the announcement's hash, which is how the table below matches it to
        // the announced session.
        var deletion = SapPacket.Parse(SapPacket.Build(origin, sdp, deletion: true, messageIdHash: announce.MessageIdHash));
        Assert.True(deletion!.Deletion);

        // The table keeps the announced session and forgets it on the matching deletion.
        var table = new Aes67SourceTable();
        table.Apply(announce);
        Assert.Equal("Studio A", Assert.Single(table.Snapshot()).Session.SessionName);
        table.Apply(deletion);
        Assert.Empty(table.Snapshot());
    }

    [Fact]
    public void Aes67Program_TxToLoopback_IsReceivedByItsRx()
    {
        var dir = TempDir();
        var port = TestApp.FreePort(SocketType.Dgram);
        // SAP announcements are off, so only RTP travels between the two programs.
        new Aes67TxConfig { Address = "127.0.0.1", Port = port, Channels = 2, RingSampleRate = 48000, SapAnnounce = false }
            .Save(Path.Combine(dir, "tx.json"));
        new Aes67RxConfig { Address = "127.0.0.1", Port = port, Channels = 2 }.Save(Path.Combine(dir, "rx.json"));
        // The tx ring is the one the test writes into; the rx ring is the one the receiver fills.
        using var txRing = EncodeRing.Create(Path.Combine(dir, "tx.ring"), 1, 0, 2 * 4096 * 4, 8);
        using var rxRing = EncodeRing.Create(Path.Combine(dir, "rx.ring"), 2, 0, 2 * 4096 * 4, 8);
        var pid = Environment.ProcessId.ToString();
        // The receiver is launched first. Anything sent before it listens is simply lost, and the
        // loop below keeps feeding until enough arrives.
        var rx = Start("Airlock.Aes67.dll", "--mode", "rx", "--config", Path.Combine(dir, "rx.json"), "--ring", rxRing.Path,
            "--status", Path.Combine(dir, "rx.status.json"), "--parent-pid", pid);
        var tx = Start("Airlock.Aes67.dll", "--mode", "tx", "--config", Path.Combine(dir, "tx.json"), "--ring", txRing.Path,
            "--status", Path.Combine(dir, "tx.status.json"), "--parent-pid", pid);
        try
        {
            long index = 0, cursor = 0;
            var audio = new byte[rxRing.AudioCapacity];
            var received = 0L;
            var sw = Stopwatch.StartNew();
            // 4800 frames is 100 ms at 48 kHz. Each round feeds 80 ms of tone and then drains
            // whatever the receiver has written so far.
            while (received < 4800 && sw.ElapsedMilliseconds < 15000)
            {
                FeedTone(txRing, 4, ref index);
                // `cursor` carries the read position across rounds; metadata is discarded into an
                // empty span, and each stamp's sample count is summed.
                while (rxRing.TryReadFrame(ref cursor, Span<byte>.Empty, audio, out var stamp, out _))
                    received += stamp.AudioSamples;
            }
            Assert.True(received >= 4800, $"rx ring got {received} frames");
            // Read with default serializer options, unlike the Web options used for the other
            // programs' status files.
            Assert.True(WaitFor(() => JsonSerializer.Deserialize<Aes67Status>(File.ReadAllText(Path.Combine(dir, "tx.status.json")))!.State == "Sending", 5000));
        }
        finally { Stop(tx); Stop(rx); }
    }

    /// <summary>A capture device that hands over a silent 20 ms block every 20 ms.</summary>
    private sealed class TickingCapture(int channels) : ICaptureDevice
    {
        /// <summary>
        /// `Running` is derived from whether a timer exists; `Stop` disposes it and clears the
        /// field.
        /// </summary>
        private Timer? _timer;
        public int SampleRate => 48000;
        public int Channels => channels;
        public int BlockFrames => 960;
        public bool Running => _timer is not null;
        /// <summary>
        /// The timer fires at once and then every 20 ms on the thread pool, each time handing over
        /// a fresh zeroed buffer of 960 frames.
        /// </summary>
        public void Start(AudioCaptureCallback onCapture) => _timer = new Timer(_ => onCapture(new float[960 * channels], 960), null, 0, 20);
        public void Stop() { _timer?.Dispose(); _timer = null; }
        public void Dispose() => Stop();
    }

    [Fact]
    public void CaptureHub_BridgeOpenedBeforeTheLastOneLeaves_ReceivesAndStaysListed()
    {
        using var hub = new AudioCaptureHub(Serilog.Core.Logger.None);
        // The factory ignores everything but the channel count, so any device name opens a
        // `TickingCapture`.
        hub.RegisterBackend("ticking", (_, _, _, channels) => new TickingCapture(channels));
        // Two bridges are opened on the same backend and device. The first is stopped after the
        // second was opened but before it started, so the device must stay captured for the
        // second.
        var first = hub.OpenShared("ticking", "card", 48000, 0, 2);
        first.Start((_, _) => { });
        var second = hub.OpenShared("ticking", "card", 48000, 0, 2);
        first.Stop();
        var blocks = 0;
        // Callbacks run on timer threads, hence the Interlocked counter and the Volatile read.
        second.Start((_, _) => Interlocked.Increment(ref blocks));
        Assert.True(WaitFor(() => Volatile.Read(ref blocks) > 0, 3000));
        // The hub lists one shared device, and it holds one subscriber.
        Assert.Equal(1, Assert.Single(hub.Snapshot()).Subscribers);
        second.Stop();
    }
}
