/*
 * Runs the program as a separate dotnet process and drives its encoder and decoder REST endpoints
 * end to end. ControlHost is a class fixture shared by every test in EncodersDecodersApiTests.
 * InitializeAsync starts the process on a free port and polls the login until the bootstrap admin
 * token comes back; every later Send carries that token as a bearer header. Each test creates its
 * items with POST, configures them with PUT, enables them, and then polls status endpoints with
 * Eventually until frames, levels, segments or connections show up. Because the fixture is shared,
 * items one test creates stay in the program while the others run.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Airlock.AudioIo;
using Airlock.Engine;

namespace Airlock.Tests.EncodeDecode;

/// <summary>Starts the program (Airlock.Control.dll next to the tests) on 127.0.0.1 with its own
/// data folder and signs in as the bootstrap admin. The children it spawns land in the same folder.</summary>
public sealed class ControlHost : IAsyncLifetime
{
    /// <summary>
    /// Used as both the process's working directory and its DataDir, so test output folders placed
    /// under it are removed by DisposeAsync along with the program's data.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("airlock-encdec-").FullName;
    /// <summary>
    /// Set only by InitializeAsync; it is null until the fixture has started.
    /// </summary>
    public HttpClient Http = null!;
    private Process? _proc;

    public async Task InitializeAsync()
    {
        // The program binds this port through --urls, and the HttpClient below is pointed at the
        // same number.
        int port = TestApp.FreePort();
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
        // Each argument goes into ArgumentList separately, so a path with spaces stays one
        // argument. The --DataDir and --Aes67:SapGroup keys set the same settings that TestApp
        // applies with UseSetting.
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Airlock.Control.dll"), "--urls", $"http://127.0.0.1:{port}",
                     "--DataDir", Dir, "--Aes67:SapGroup", "127.0.0.1" })
            psi.ArgumentList.Add(a);
        _proc = Process.Start(psi)!;
        // The empty handlers, together with BeginOutputReadLine and BeginErrorReadLine, keep
        // draining the redirected pipes so the child never blocks on a full output buffer.
        _proc.OutputDataReceived += (_, _) => { };
        _proc.ErrorDataReceived += (_, _) => { };
        _proc.BeginOutputReadLine();
        _proc.BeginErrorReadLine();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        // Retries every 250 ms for up to 60 s while the program starts up.
        for (var until = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(250))
        {
            try
            {
                // A non-success status just leads to another attempt. A refused connection throws
                // HttpRequestException, which is swallowed only until the deadline; after that the
                // catch filter is false and the exception propagates.
                var login = await Http.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "airlock-change-me" });
                if (login.IsSuccessStatusCode)
                {
                    var token = (await login.Content.ReadFromJsonAsync<JsonObject>())!["token"]!.GetValue<string>();
                    Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    return;
                }
            }
            catch (HttpRequestException) when (DateTime.UtcNow < until) { }
            // Also stops early if the process has already exited, instead of waiting out the full
            // minute.
            if (DateTime.UtcNow > until || _proc.HasExited) throw new InvalidOperationException("the program did not come up");
        }
    }

    public Task DisposeAsync()
    {
        // Kills the whole process tree, since the program spawns child processes. Errors are
        // ignored so that the client and the folder are still cleaned up.
        try { _proc?.Kill(entireProcessTree: true); _proc?.WaitForExit(5000); } catch { }
        Http.Dispose();
        // Deletion may fail while files are still held open; the failure is ignored.
        try { Directory.Delete(Dir, true); } catch { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asserts that the status is exactly expect and puts the body in the failure message. Only a
    /// body starting with '{' is parsed; an empty body, such as from a 204, comes back as an empty
    /// JsonObject.
    /// </summary>
    public async Task<JsonObject> Send(HttpMethod method, string url, object? body = null, HttpStatusCode expect = HttpStatusCode.OK)
    {
        using var req = new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) };
        using var res = await Http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        Assert.True(res.StatusCode == expect, $"{method} {url}: {(int)res.StatusCode} {text}");
        return text.Length > 0 && text.TrimStart().StartsWith('{') ? JsonNode.Parse(text)!.AsObject() : new JsonObject();
    }

    /// <summary>Polls until the check passes (or fails the test after the timeout).</summary>
    public static async Task Eventually(Func<Task<bool>> check, int seconds, string what)
    {
        // The check runs before each deadline test, every 500 ms. A check that first passes just
        // after the deadline therefore still counts, because the assertion only fails on the round
        // after it.
        for (var until = DateTime.UtcNow.AddSeconds(seconds); ; await Task.Delay(500))
        {
            if (await check()) return;
            Assert.True(DateTime.UtcNow < until, "timed out waiting: " + what);
        }
    }
}

/// <summary>
/// Each test needs external tools (GStreamer elements such as x264enc, icecast2, and /proc for the
/// AES67 test) on the machine running the tests.
/// </summary>
public sealed class EncodersDecodersApiTests(ControlHost host) : IClassFixture<ControlHost>
{
    /// <summary>A "sim" audio-IO input: the in-process 440 Hz tone the audio encoders capture.</summary>
    private async Task<string> SimInput(string name) =>
        (await host.Send(HttpMethod.Post, "/api/audio-io", new { name, direction = "input", backend = "sim", channels = 2, sampleRate = 48000 }))["id"]!.GetValue<string>();

    /// <summary>
    /// Creates the encoder, stores its config, then enables it, so the encoder starts with the
    /// config already in place. Returns the new id.
    /// </summary>
    private async Task<int> AudioEncoder(string name, object config)
    {
        int id = (await host.Send(HttpMethod.Post, "/api/audio-encoders", new { name }))["id"]!.GetValue<int>();
        await host.Send(HttpMethod.Put, $"/api/audio-encoders/{id}", new { name, config });
        await host.Send(HttpMethod.Post, $"/api/audio-encoders/{id}/enable", new { enabled = true });
        return id;
    }

    /// <summary>
    /// The test pattern's NDI source feeds a video encoder that sends MPEG-TS over UDP to a
    /// loopback port on which a video decoder listens. The decoder is configured and enabled before
    /// the encoder.
    /// </summary>
    [Fact]
    public async Task VideoEncoderOnTestPattern_StreamsTsOverUdp_AndVideoDecoderReportsFrames()
    {
        int port = TestApp.FreePort(SocketType.Dgram);
        // The response names the pattern's NDI source; the encoder selects it by that name.
        var source = (await host.Send(HttpMethod.Post, "/api/test-pattern", new { enabled = true }))["source"]!.ToString();

        int dec = (await host.Send(HttpMethod.Post, "/api/video-decoders", new { name = "vdec" }))["id"]!.GetValue<int>();
        await host.Send(HttpMethod.Put, $"/api/video-decoders/{dec}", new
        {
            name = "vdec",
            config = new { ndiName = "vdec", transport = "udp", udpAddress = "127.0.0.1", udpPort = port, videoCodec = "h264" },
        });
        await host.Send(HttpMethod.Post, $"/api/video-decoders/{dec}/enable", new { enabled = true });

        int enc = (await host.Send(HttpMethod.Post, "/api/video-encoders", new { name = "venc" }))["id"]!.GetValue<int>();
        await host.Send(HttpMethod.Put, $"/api/video-encoders/{enc}/config", new
        {
            name = "venc",
            config = new
            {
                sourceKind = "ndi", ndiSourceName = source, transport = "udp", udpHost = "127.0.0.1", udpPort = port,
                videoEncoderElement = "x264enc tune=zerolatency speed-preset=ultrafast bitrate=2000 key-int-max=25",
            },
        });
        await host.Send(HttpMethod.Post, $"/api/video-encoders/{enc}/enable", new { enabled = true });

        await ControlHost.Eventually(async () =>
            (await host.Send(HttpMethod.Get, $"/api/video-encoders/{enc}"))["framesConsumed"]!.GetValue<long>() > 0, 60, "encoder consuming frames");
        // stats or videoFrames may be missing before the decoder starts. The ?. then yields null,
        // and null > 0 is false, so polling simply continues.
        await ControlHost.Eventually(async () =>
            (await host.Send(HttpMethod.Get, $"/api/video-decoders/{dec}/status"))["stats"]?["videoFrames"]?.GetValue<long>() > 0, 60, "decoder frames");
    }

    /// <summary>
    /// A channel fed by the test pattern, with SCTE conversion on, feeds a video encoder. A channel
    /// trigger must then appear in the encoder's TS as a splice_insert on PID 500, carrying the
    /// same event id that the audit log records.
    /// </summary>
    [Fact]
    public async Task ChannelTrigger_WithConvertToScte35_IsASpliceInsertOnTheVideoEncodersScte35Pid_AndCounted()
    {
        int port = TestApp.FreePort(SocketType.Dgram);
        // The test binds the UDP port itself and reads the encoder's TS from it directly.
        using var listen = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        await host.Send(HttpMethod.Post, "/api/test-pattern", new { enabled = true });
        int n = (await host.Send(HttpMethod.Post, "/api/channels", new { name = "scte" }))["channels"]!.GetValue<int>();
        // The channel endpoints return 202 Accepted rather than 200.
        await host.Send(HttpMethod.Post, $"/api/channels/{n}/source", new { ndiName = "Airlock Test Pattern" }, HttpStatusCode.Accepted);
        await host.Send(HttpMethod.Put, $"/api/channels/{n}/scte-policy", new { convertToScte35 = true }, HttpStatusCode.Accepted);

        int enc = (await host.Send(HttpMethod.Post, "/api/video-encoders", new { name = "scte-enc" }))["id"]!.GetValue<int>();
        await host.Send(HttpMethod.Put, $"/api/video-encoders/{enc}/config", new
        {
            name = "scte-enc",
            config = new
            {
                sourceKind = "channel", sourceChannel = n, transport = "udp", udpHost = "127.0.0.1", udpPort = port, scte35Pid = 500,
                videoEncoderElement = "x264enc tune=zerolatency speed-preset=ultrafast bitrate=1000 key-int-max=25",
            },
        });
        await host.Send(HttpMethod.Post, $"/api/video-encoders/{enc}/enable", new { enabled = true });
        // Triggering waits until the encoder is consuming the channel, so the splice lands in a
        // stream that is already running.
        await ControlHost.Eventually(async () =>
            (await host.Send(HttpMethod.Get, $"/api/video-encoders/{enc}"))["framesConsumed"]!.GetValue<long>() > 0, 60, "encoder consuming the channel");

        // A 30 s break; at 90 kHz that is 30 × 90,000 = 2,700,000 ticks, the BreakDuration90k
        // asserted below.
        var template = (await host.Send(HttpMethod.Post, "/api/trigger-templates",
            new { name = "break", operation = "spliceStartNormal", preRollMs = 4000, breakDurationSeconds = 30 }))["id"]!.ToString();
        await host.Send(HttpMethod.Post, $"/api/channels/{n}/trigger", new { template }, HttpStatusCode.Accepted);

        // The encoder's TS: the first splice_insert section on its SCTE-35 PID.
        var reader = new TsReader();
        Scte35Section splice = default;
        // Each receive is bounded by whatever remains of the 30 s. Once that time runs out, the
        // wait throws and the test fails.
        for (var until = DateTime.UtcNow.AddSeconds(30); splice.SpliceInsert is null;)
            TsReader.Feed(reader, (await listen.ReceiveAsync().WaitAsync(until - DateTime.UtcNow)).Buffer, s =>
            {
                // Sections on other PIDs, and SCTE-35 sections without a splice_insert, are
                // ignored.
                if (s.Pid == 500 && Scte35Decoder.Decode(s.Bytes) is { SpliceInsert: not null } d) splice = d;
            });
        // The channel's audit log must hold exactly one TRIGGER entry. Its detail is a JSON
        // string, parsed again to read eventId.
        var trigger = (await host.Send(HttpMethod.Get, $"/api/audit?channel={n}"))["items"]!.AsArray().Single(e => e!["action"]!.ToString() == "TRIGGER");
        uint eventId = JsonNode.Parse(trigger!["detail"]!.ToString())!["eventId"]!.GetValue<uint>();
        Assert.True(splice.CrcOk);
        // out_of_network is true for a break start, and the event id ties the TS section to the
        // audited trigger.
        Assert.Equal((eventId, true, 2_700_000UL), (splice.SpliceInsert!.Value.SpliceEventId, splice.SpliceInsert.Value.OutOfNetwork, splice.SpliceInsert.Value.BreakDuration90k!.Value));

        var status = await host.Send(HttpMethod.Get, $"/api/video-encoders/{enc}");
        // The encoder counts exactly one emitted SCTE-35 section and reports the same event id as
        // the last one.
        Assert.Equal((1L, (long)eventId), (status["scte35Emitted"]!.GetValue<long>(), status["lastSpliceEventId"]!.GetValue<long>()));
    }

    [Fact]
    public async Task AudioEncoder_WritesHlsSegmentsToAFolder()
    {
        var io = await SimInput("hls-in");
        var folder = Path.Combine(host.Dir, "hls-out");
        // A single file output with 1 s segments, so segments appear quickly in a folder under
        // host.Dir.
        await AudioEncoder("hls", new
        {
            sourceKind = "device", audioIoId = io, channels = 2,
            hls = new { enabled = true, segmentSeconds = 1, outputs = new[] { new { kind = "file", name = "local", directory = folder } } },
        });
        // Any .m4s, .ts or .aac file at any depth counts, so the test does not depend on the
        // segment format or folder layout.
        await ControlHost.Eventually(() => Task.FromResult(Directory.Exists(folder)
            && Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any(f => f.EndsWith(".m4s") || f.EndsWith(".ts") || f.EndsWith(".aac"))),
            30, "HLS segments in " + folder);
    }

    [Fact]
    public async Task AudioEncoder_SendsToIcecast()
    {
        int port = TestApp.FreePort();
        var dir = Directory.CreateDirectory(Path.Combine(host.Dir, "icecast")).FullName;
        // icecast2 drops root to nobody (changeowner) and logs to stderr.
        File.SetUnixFileMode(dir, (UnixFileMode)0x1FF);
        File.WriteAllText(Path.Combine(dir, "icecast.xml"), $"""
            <icecast><limits><sources>2</sources></limits>
            <authentication><source-password>hackme</source-password><admin-user>admin</admin-user><admin-password>hackme</admin-password></authentication>
            <listen-socket><port>{port}</port><bind-address>127.0.0.1</bind-address></listen-socket>
            <paths><logdir>{dir}</logdir><webroot>/usr/share/icecast2/web</webroot><adminroot>/usr/share/icecast2/admin</adminroot></paths>
            <logging><errorlog>-</errorlog><accesslog>-</accesslog><loglevel>1</loglevel></logging>
            <security><chroot>0</chroot><changeowner><user>nobody</user><group>nogroup</group></changeowner></security></icecast>
            """);
        // Killed in the finally block, so the server does not outlive the test when an assertion
        // fails.
        using var icecast = Process.Start(new ProcessStartInfo("icecast2", $"-c {Path.Combine(dir, "icecast.xml")}") { RedirectStandardOutput = true, RedirectStandardError = true })!;
        try
        {
            var io = await SimInput("ice-in");
            int id = await AudioEncoder("ice", new
            {
                sourceKind = "device", audioIoId = io, channels = 2,
                icecast = new[] { new { name = "local", codec = "mp3", host = "127.0.0.1", port, mount = "/airlock.mp3", password = "hackme", bitrateKbps = 128, sampleRate = 44100 } },
            });
            // Waits for the encoder to report its icecast output as connected before a listener
            // asks for the mount.
            await ControlHost.Eventually(async () =>
            {
                var outputs = (await host.Send(HttpMethod.Get, $"/api/audio-encoders/{id}/status"))["outputs"]!.AsArray();
                return outputs.Any(o => o!["kind"]!.ToString() == "icecast" && o["connected"]!.GetValue<bool>());
            }, 30, "icecast output connected");
            using var listener = new HttpClient();
            // The mount is an endless stream, so ResponseHeadersRead returns as soon as the
            // headers arrive; the test then needs only one non-empty read.
            using var stream = await listener.GetAsync($"http://127.0.0.1:{port}/airlock.mp3", HttpCompletionOption.ResponseHeadersRead);
            Assert.Equal(HttpStatusCode.OK, stream.StatusCode);
            var buf = new byte[4096];
            Assert.True(await (await stream.Content.ReadAsStreamAsync()).ReadAsync(buf) > 0);
        }
        finally { icecast.Kill(); }
    }

    /// <summary>
    /// An audio decoder listens for Opus RTP on a loopback port and plays to a "sim" device. An
    /// encoder on a sim input sends the tone there. The test passes once the decoder reports
    /// Playing with a peak above 0.05.
    /// </summary>
    [Fact]
    public async Task AudioDecoder_ReceivesRtpFromAnAudioEncoder_AndReportsLevel()
    {
        int port = TestApp.FreePort(SocketType.Dgram);
        int dec = (await host.Send(HttpMethod.Post, "/api/audio-decoders", new { name = "adec" }))["id"]!.GetValue<int>();
        await host.Send(HttpMethod.Put, $"/api/audio-decoders/{dec}", new
        {
            name = "adec",
            config = new { codec = "opus", listenAddress = "127.0.0.1", listenPort = port, sampleRate = 48000, channels = 2, deviceBackend = "sim" },
        });
        await host.Send(HttpMethod.Post, $"/api/audio-decoders/{dec}/enable", new { enabled = true });

        var io = await SimInput("rtp-in");
        await AudioEncoder("rtp", new
        {
            sourceKind = "device", audioIoId = io, channels = 2,
            rtp = new[] { new { name = "to-decoder", host = "127.0.0.1", port, codec = "opus", sampleRate = 48000 } },
        });

        await ControlHost.Eventually(async () =>
        {
            var stats = (await host.Send(HttpMethod.Get, $"/api/audio-decoders/{dec}/status"))["stats"];
            return stats?["state"]?.ToString() == "Playing" && stats["outputPeak"]!.GetValue<double>() > 0.05;
        }, 30, "decoder playing with level");
    }

    /// <summary>
    /// One encoder sends the sim tone as AES67 to a loopback port with SAP off. The test writes its
    /// own SDP for that stream and creates an aes67 input from it. A second encoder then uses that
    /// input, and the test checks the input's level, the rx child process, and that the child goes
    /// away after deletion.
    /// </summary>
    [Fact]
    public async Task Aes67Input_OnTheProgramsOwnLoopbackStream_ShowsItsLevel_FeedsAnEncoder_AndItsRxChildStops()
    {
        int port = TestApp.FreePort(SocketType.Dgram);
        await AudioEncoder("aes67-tx", new
        {
            sourceKind = "device", audioIoId = await SimInput("aes67-src"), channels = 2,
            aes67 = new[] { new { address = "127.0.0.1", port, channels = 2, sapAnnounce = false } },
        });
        // The SDP describes the stream sent above; its group and origin are the loopback address
        // and port that the first encoder sends to.
        var sdp = Aes67SdpBuilder.Build(new Aes67SdpSpec { Name = "aes67-tx", OriginAddress = "127.0.0.1", GroupAddress = "127.0.0.1", Port = port });
        var io = (await host.Send(HttpMethod.Post, "/api/audio-io", new { name = "aes67-in", direction = "input", backend = "aes67", channels = 2, sampleRate = 48000, aes67Sdp = sdp }))["id"]!.GetValue<string>();
        int rx = await AudioEncoder("aes67-rx", new { sourceKind = "device", audioIoId = io, channels = 2 });

        await ControlHost.Eventually(async () =>
        {
            // Both channels must show a peak above -20 dB. A missing snapshot gives a null Count,
            // so the check fails and polling continues.
            var peaks = (await host.Send(HttpMethod.Get, $"/api/audio-io/{io}/monitor"))["snapshot"]?["peakDb"]?.AsArray();
            return peaks?.Count == 2 && peaks.All(p => p!.GetValue<double>() > -20);
        }, 60, "the encoder on the aes67 input carrying the tone");
        // Scans the cmdline of every process under /proc for the input's aes67-{io}.json. A
        // process that exits mid-scan, or cannot be read, counts as no match.
        bool RxChild() => Directory.EnumerateDirectories("/proc").Any(d =>
        {
            try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains($"aes67-{io}.json"); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        });
        Assert.True(RxChild(), "no rx child for the input");

        // The encoder on the input is deleted first (204), then the input itself (202). After that
        // the rx child must be gone within 15 s.
        await host.Send(HttpMethod.Delete, $"/api/audio-encoders/{rx}", expect: HttpStatusCode.NoContent);
        await host.Send(HttpMethod.Delete, $"/api/audio-io/{io}", expect: HttpStatusCode.Accepted);
        await ControlHost.Eventually(() => Task.FromResult(!RxChild()), 15, "the rx child gone");
    }

    [Fact]
    public async Task BadConfigs_AreRefusedWithTheCodesError()
    {
        // Assert.StartsWith takes the expected prefix first, so only the start of the server's
        // error text is compared.
        async Task Refused(HttpMethod m, string url, object body, string error) =>
            Assert.StartsWith(error, (await host.Send(m, url, body, HttpStatusCode.BadRequest))["error"]!.ToString());

        // A whitespace-only name is refused the same way as an empty one.
        await Refused(HttpMethod.Post, "/api/video-encoders", new { name = "  " }, "name must be 1–40 characters");
        await Refused(HttpMethod.Post, "/api/video-decoders", new { name = "" }, "name must be 1..64 characters");

        int enc = (await host.Send(HttpMethod.Post, "/api/audio-encoders", new { name = "bad" }))["id"]!.GetValue<int>();
        await Refused(HttpMethod.Put, $"/api/audio-encoders/{enc}",
            new { name = "bad", config = new { rtp = new[] { new { host = "127.0.0.1", port = 5004, codec = "flac" } } } },
            "rtp[0]: codec must be opus|aac|mp3");

        int dec = (await host.Send(HttpMethod.Post, "/api/audio-decoders", new { name = "bad" }))["id"]!.GetValue<int>();
        // Only the common prefix is checked here, not the list of allowed codecs.
        await Refused(HttpMethod.Put, $"/api/audio-decoders/{dec}",
            new { name = "bad", config = new { codec = "flac", listenPort = 5004 } }, "codec must be ");

        int venc = (await host.Send(HttpMethod.Post, "/api/video-encoders", new { name = "bad" }))["id"]!.GetValue<int>();
        // The ndi source passes validation, so the refusal comes from the transport "rist".
        await Refused(HttpMethod.Put, $"/api/video-encoders/{venc}/config",
            new { name = "bad", config = new { sourceKind = "ndi", ndiSourceName = "x", transport = "rist" } }, "transport must be srt|udp");
    }
}
