/*
 * Drives one shared program instance through its HTTP API with a single signed-in admin client,
 * covering audio and video delay channels, fills, censoring, triggers and channel locks. A module
 * initializer gives NDI one folder per test process before any test runs. Each test creates
 * channels with unique names, polls status, meter and audit routes with `Until`, and reads video
 * outputs through NDI receivers with `Capture` and `Lag`. Every enable a test makes is recorded in
 * `_switchOff` and undone in `DisposeAsync`.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Airlock.Interop;
using static Airlock.Tests.TestApp;

namespace Airlock.Tests.Control;

/// <summary>
/// Delay channels through the program's HTTP API: an audio channel on the simulated device, a video
/// channel on the built-in test pattern read back at its NDI output, triggers and channel locks.
/// </summary>
public sealed class DelayChannelTests : IAsyncLifetime
{
    /// <summary>
    /// The native libc call updates the environment native code reads, while
    /// `Environment.SetEnvironmentVariable` below updates .NET's own view. Both are set so native
    /// and .NET readers agree.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// The NDI stand-in registers senders in $NDI_STUB_DIR, read natively on every lookup: one folder
    /// for this test process (set before any test starts, for in-process and child senders alike)
    /// keeps its "Airlock Test Pattern" apart from any other process's.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateNdi()
    {
        // The folder is named by process id; overwrite = 1 replaces any value inherited from a
        // parent.
        var dir = Path.Combine(Path.GetTempPath(), $"airlock-ndi-{Environment.ProcessId}");
        Directory.CreateDirectory(dir);
        setenv("NDI_STUB_DIR", dir, 1);
        Environment.SetEnvironmentVariable("NDI_STUB_DIR", dir);
    }

    // One program for these tests, shared through a static field.
    private static readonly Lazy<App> Shared = new(() => new App());

    /// <summary>
    /// Caches its admin client, so all tests share one sign-in.
    /// </summary>
    private sealed class App : TestApp
    {
        private HttpClient? _admin;

        /// <summary>One signed-in client for every test: sign-ins are rate limited.</summary>
        public new async Task<HttpClient> AdminAsync() => _admin ??= await base.AdminAsync();
    }

    /// <summary>
    /// xUnit builds a new class instance for each test. All of them get the same `App`, created on
    /// the first access to `Shared`.
    /// </summary>
    private readonly App _app = Shared.Value;

    /// <summary>What a test switched on, switched off after it ({enabled:false} posted to each), so
    /// its cores and NDI senders don't run on through the rest of the suite.</summary>
    private readonly List<string> _switchOff = new();

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Each recorded URL is posted `{enabled:false}`. Responses are not checked, so a failed
    /// switch-off does not fail the test.
    /// </summary>
    public async Task DisposeAsync()
    {
        var http = await _app.AdminAsync();
        foreach (var url in _switchOff) await http.PostAsJsonAsync(url, new { enabled = false });
    }

    /// <summary>
    /// Polls every 100 ms. `done` runs at least once before any timeout check, and `what` is
    /// evaluated only on failure, so the message shows the last value the condition captured.
    /// </summary>
    private static async Task Until(Func<Task<bool>> done, int timeoutMs, Func<string> what)
    {
        var sw = Stopwatch.StartNew();
        while (!await done())
        {
            Assert.True(sw.ElapsedMilliseconds < timeoutMs, what());
            await Task.Delay(100);
        }
    }

    private async Task<int> CreateChannelAsync(HttpClient http, string name, bool audio)
    {
        // Audio channels are created with the "sim" input. The response's "channels" property is
        // read as the new channel's id.
        int n = (await JsonOf(await http.PostAsJsonAsync("/api/channels", audio ? new { name, audioInputUrl = "sim" } : (object)new { name })))
            .GetProperty("channels").GetInt32();
        // Audio channels are switched off at their audio route, video channels at their channel
        // route.
        _switchOff.Add(audio ? $"/api/channels/{n}/audio/enabled" : $"/api/channels/{n}/enabled");
        return n;
    }

    private async Task TestPatternAsync(HttpClient http)
    {
        await JsonOf(await http.PostAsJsonAsync("/api/test-pattern", new { enabled = true }));
        _switchOff.Add("/api/test-pattern");
    }

    /// <summary>An enabled audio channel on the simulated device whose core beats.</summary>
    private async Task<int> AudioChannelAsync(HttpClient http, string name)
    {
        int n = await CreateChannelAsync(http, name, audio: true);
        // A 2000 ms delay with a build rate of 50.
        await JsonOf(await http.PutAsJsonAsync($"/api/channels/{n}/audio-config",
            new { deviceBackend = "sim", delaySizeMs = 2000, buildRatePct = 50 }));
        await JsonOf(await http.PostAsJsonAsync($"/api/channels/{n}/audio/enabled", new { enabled = true }));
        JsonElement s = default;
        // Waits up to 20 s for the core to run and beat. `heartbeatAgeSeconds` is checked for a
        // number before `GetDouble`, so a non-numeric value before the first beat keeps the wait
        // going instead of throwing.
        await Until(async () => (s = await AudioStatus(http, n)).GetProperty("running").GetBoolean()
                                && s.GetProperty("heartbeatAgeSeconds").ValueKind == JsonValueKind.Number
                                && s.GetProperty("heartbeatAgeSeconds").GetDouble() < 1,
            20000, () => $"audio core of ch{n} never beat: {s}");
        return n;
    }

    private static async Task<int> AudioDepth(HttpClient http, int n) =>
        (await AudioStatus(http, n)).GetProperty("depthMs").GetInt32();

    /// <summary>
    /// `Single` throws unless exactly one listed channel has the id.
    /// </summary>
    private static async Task<JsonElement> ChannelStatus(HttpClient http, int n) =>
        (await JsonOf(await http.GetAsync("/api/channels"))).EnumerateArray().Single(c => c.GetProperty("id").GetInt32() == n);

    /// <summary>
    /// Returns the action names of up to 500 audit entries for the channel.
    /// </summary>
    private static async Task<List<string>> AuditActions(HttpClient http, int n) =>
        (await JsonOf(await http.GetAsync($"/api/audit?channel={n}&limit=500"))).GetProperty("items").EnumerateArray()
            .Select(e => e.GetProperty("action").GetString()!).ToList();

    [Fact]
    public async Task AudioChannel_BuildThenDump_DepthFallsInStatus_AndItIsListedAndMonitored()
    {
        var http = await _app.AdminAsync();
        int n = await AudioChannelAsync(http, "Audio " + Guid.NewGuid().ToString("N")[..6]);

        // 202 Accepted: the build is a command to the core, and its effect shows in the status
        // later.
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsync($"/api/channels/{n}/audio/build", null)).StatusCode);
        int depth = 0;
        // Depth must pass 500 ms within 10 s.
        await Until(async () => (depth = await AudioDepth(http, n)) > 500, 10000, () => $"no depth built: {depth} ms");
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsync($"/api/channels/{n}/audio/dump", null)).StatusCode);
        int before = depth;
        // The dump must cut at least 200 ms from the last depth read during the build, within 5 s.
        await Until(async () => (depth = await AudioDepth(http, n)) < before - 200, 5000, () => $"dump left {depth} of {before} ms");

        // The audio channel list and the channel's monitor stream (ADTS AAC frames, sync word 0xFFF).
        var list = await JsonOf(await http.GetAsync("/api/audio-channels"));
        Assert.Contains(list.EnumerateArray(), c => c.GetProperty("channelId").GetInt32() == n && c.GetProperty("status").GetProperty("running").GetBoolean());
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // ResponseHeadersRead returns once headers arrive, so the endless stream is never
        // buffered. The 10 s token bounds both the request and the read.
        using var resp = await http.GetAsync($"/api/channels/{n}/audio", HttpCompletionOption.ResponseHeadersRead, cts.Token);
        Assert.Equal("audio/aac", resp.Content.Headers.ContentType?.MediaType);
        await using var body = await resp.Content.ReadAsStreamAsync(cts.Token);
        var head = new byte[2];
        await body.ReadExactlyAsync(head, cts.Token);
        // 0xFF plus a high nibble of 0xF in the second byte make the 12-bit sync word.
        Assert.True(head[0] == 0xFF && (head[1] & 0xF0) == 0xF0, $"not ADTS: {head[0]:X2} {head[1]:X2}");
    }

    [Fact]
    public async Task AudioFill_Uploaded_IsListed_AndDeleted()
    {
        var http = await _app.AdminAsync();
        using var form = new MultipartFormDataContent();
        // 4096 zero bytes under a .wav name; the test checks only that the upload is stored,
        // listed and deleted.
        form.Add(new ByteArrayContent(new byte[4096]), "file", "bed.wav");
        form.Add(new StringContent("Bed"), "name");
        var fill = await JsonOf(await http.PostAsync("/api/audio-fills", form));
        string id = fill.GetProperty("id").GetString()!;
        // The returned path is checked on disk, which works because the program runs on this
        // machine.
        Assert.True(File.Exists(fill.GetProperty("path").GetString()));
        Assert.Contains((await JsonOf(await http.GetAsync("/api/audio-fills"))).EnumerateArray(), f => f.GetProperty("id").GetString() == id && f.GetProperty("name").GetString() == "Bed");
        // A successful delete answers 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"/api/audio-fills/{id}")).StatusCode);
    }

    /// <summary>One second of a 1 kHz sine at <paramref name="amp"/>: a 48 kHz mono 16-bit WAV.</summary>
    private static byte[] SineWav(double amp)
    {
        const int rate = 48000;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The RIFF size is 36 header bytes plus the data: 36 + 96000 = 96036.
        w.Write("RIFF"u8); w.Write(36 + rate * 2); w.Write("WAVEfmt "u8);
        // The fmt chunk is 16 bytes: PCM (1), mono (1), 48000 Hz, 96000 bytes per second, 2-byte
        // frames, 16 bits.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(rate * 2);
        // An amplitude of 0.9 peaks near 29490, about -0.9 dBFS.
        for (int i = 0; i < rate; i++) w.Write((short)(amp * short.MaxValue * Math.Sin(2 * Math.PI * 1000 * i / rate)));
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>The audio channel's output peak in dBFS (held over the meter's window), read through
    /// the levels route: the one place the test reads the output meter.</summary>
    private static async Task<double> OutPeakDb(HttpClient http, int n) =>
        (await JsonOf(await http.GetAsync($"/api/channels/{n}/meter/out"))).GetProperty("peakDb").EnumerateArray().Max(p => p.GetDouble());

    [Fact]
    public async Task AudioChannel_CensoringWithAnUploadedFile_PlaysThatFileAtItsOutput()
    {
        var http = await _app.AdminAsync();
        using var form = new MultipartFormDataContent();
        form.Add(new ByteArrayContent(SineWav(0.9)), "file", "cue.wav");
        // A 0.9-amplitude sine is uploaded as the censor file, peaking at about -0.9 dBFS.
        string cue = (await JsonOf(await http.PostAsync("/api/audio-fills", form))).GetProperty("id").GetString()!;
        int n = await AudioChannelAsync(http, "Censor " + Guid.NewGuid().ToString("N")[..6]);
        // Rewritten while the core runs: it reloads its settings and reads the file they name.
        await JsonOf(await http.PutAsJsonAsync($"/api/channels/{n}/audio-config",
            new { deviceBackend = "sim", delaySizeMs = 2000, buildRatePct = 50, censorStrategy = "file", censorFileId = cue }));
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsync($"/api/channels/{n}/audio/build", null)).StatusCode);
        int depth = 0;
        // Waits until depth passes 1500 of the configured 2000 ms, so delayed audio is on the
        // output before peaks are judged.
        await Until(async () => (depth = await AudioDepth(http, n)) > 1500, 10000, () => $"no depth built: {depth} ms");

        // The simulated music peaks near -10 dBFS and the censor tone at -6: only the file (-1) reaches -3.
        double peak = await OutPeakDb(http, n);
        // The -3 dBFS threshold separates the file from both the music and the censor tone.
        Assert.True(peak < -3, $"output peaks at {peak:F1} dBFS before the censor");
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsync($"/api/channels/{n}/audio/censoron", null)).StatusCode);
        // Once censored, the peak must land between -3 and 0 dBFS, which only the uploaded file
        // reaches.
        await Until(async () => (peak = await OutPeakDb(http, n)) is > -3 and < 0, 10000, () => $"censored output peaks at {peak:F1} dBFS");
    }

    /// <summary>An NDI receiver on <paramref name="name"/>, UYVY frames as sent.</summary>
    private static IntPtr Receiver(string name)
    {
        // The name is copied to unmanaged UTF-8 and freed as soon as the receiver is created.
        var namePtr = Marshal.StringToCoTaskMemUTF8(name);
        var rc = new recv_create_v3_t
        {
            source_to_connect_to = new source_t { p_ndi_name = namePtr },
            color_format = recv_color_format_e.recv_color_format_UYVY_BGRA,
            bandwidth = recv_bandwidth_e.recv_bandwidth_highest,
        };
        var recv = Ndi.recv_create_v3(ref rc);
        Marshal.FreeCoTaskMem(namePtr);
        // A zero handle means no receiver was created.
        Assert.NotEqual(IntPtr.Zero, recv);
        return recv;
    }

    /// <summary>What a receiver got over <paramref name="ms"/>: its last video frame's timecode and mean
    /// luma (UYVY), the metadata frames, and how many different pictures it saw.</summary>
    private static unsafe (long Timecode, double Luma, List<string> Metadata, int Pictures) Capture(IntPtr recv, int ms)
    {
        var v = new video_frame_v2_t();
        var a = new audio_frame_v3_t();
        var m = new metadata_frame_t();
        long tc = -1;
        double luma = -1;
        var meta = new List<string>();
        var pictures = new HashSet<int>();
        // Each capture waits at most 10 ms, so the loop ends close to `ms`.
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms;)
        {
            // Every captured frame is released with its type's matching free call, including audio
            // frames that are otherwise ignored.
            switch (Ndi.recv_capture_v3(recv, ref v, ref a, ref m, 10))
            {
                case frame_type_e.frame_type_video:
                    tc = v.timecode;
                    if (v.FourCC == FourCC_video_type_e.FourCC_video_type_UYVY)
                    {
                        long sum = 0;
                        for (int y = 0; y < v.yres; y++)
                        {
                            var row = (byte*)v.p_data + (long)y * v.line_stride_in_bytes;
                            // UYVY packs U Y V Y bytes, so each row's odd offsets up to `xres * 2`
                            // are the luma samples; a 320×180 frame gives 57600 of them.
                            for (int x = 1; x < v.xres * 2; x += 2) sum += row[x];
                        }
                        // The mean luma over `xres * yres` samples of the last UYVY frame.
                        luma = (double)sum / (v.xres * v.yres);
                        var hash = new HashCode();
                        // Hashes the whole frame, row padding included. Distinct hashes count
                        // distinct pictures; a repeated picture adds nothing.
                        hash.AddBytes(new ReadOnlySpan<byte>((void*)v.p_data, v.yres * v.line_stride_in_bytes));
                        pictures.Add(hash.ToHashCode());
                    }
                    Ndi.recv_free_video_v2(recv, ref v);
                    break;
                case frame_type_e.frame_type_audio:
                    Ndi.recv_free_audio_v3(recv, ref a);
                    break;
                case frame_type_e.frame_type_metadata:
                    meta.Add(Marshal.PtrToStringUTF8(m.p_data) ?? "");
                    Ndi.recv_free_metadata(recv, ref m);
                    break;
            }
        }
        // The timecode and luma stay -1 when no video frame arrived; luma also stays -1 if frames
        // were not UYVY.
        return (tc, luma, meta, pictures.Count);
    }

    /// <summary>Seconds the output runs behind the test pattern, both read side by side: the pattern's
    /// clock is each frame's timecode, carried through the delay. Null until both have frames.</summary>
    private static double? Lag(IntPtr input, IntPtr output)
    {
        // Alternates 10 ms captures on input and output for 300 ms, keeping the latest positive
        // timecode from each.
        long tin = -1, tout = -1;
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 300;)
        {
            if (Capture(input, 10).Timecode is > 0 and var i) tin = i;
            if (Capture(output, 10).Timecode is > 0 and var o) tout = o;
        }
        // The division by 1e7 reads timecodes as 100 ns units: a difference of 15,000,000 is a 1.5
        // s lag.
        return tin > 0 && tout > 0 ? (tin - tout) / 1e7 : null;
    }

    [Fact]
    public async Task VideoChannel_OnTestPattern_DelayedByItsDepth_DumpedAndCensored()
    {
        var http = await _app.AdminAsync();
        await TestPatternAsync(http);
        // Created after start: the heartbeat file must already hold the slot it writes.
        string name = "V" + Guid.NewGuid().ToString("N")[..6];
        int n = await CreateChannelAsync(http, name, audio: false);
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{n}/source", new { ndiName = "Airlock Test Pattern" })).StatusCode);
        // Receivers on the pattern itself and on the channel's output, named "Airlock " plus the
        // channel name.
        var input = Receiver("Airlock Test Pattern");
        var output = Receiver($"Airlock {name}");
        try
        {
            double? lag = null;
            // A null lag compares as false against 0.3, so the wait continues until both sides
            // have frames and the output is live.
            await Until(() => Task.FromResult((lag = Lag(input, output)) < 0.3), 20000, () => $"live output lags {lag:F2} s");

            Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsync($"/api/channels/{n}/build", null)).StatusCode);
            JsonElement st = default;
            // Allows up to 20 s to reach Delayed.
            await Until(async () => (st = await ChannelStatus(http, n)).GetProperty("state").GetString() == "Delayed", 20000, () => $"never delayed: {st}");
            // The output lags by the depth the status reports around it. A jittery source makes
            // that approximate: an output deadline without an input frame drains one frame of
            // depth, and an input frame superseded before it airs is never recorded, so the
            // recorded frames span more time than their count.
            double before = 0, after = 0;
            // Depth is read before and after the lag sample to bracket the time the lag was
            // measured.
            await Until(async () =>
            {
                before = (await ChannelStatus(http, n)).GetProperty("depthSeconds").GetDouble();
                lag = Lag(input, output);
                after = (await ChannelStatus(http, n)).GetProperty("depthSeconds").GetDouble();
                return lag is not null;
            }, 3000, () => "no frames while delayed");
            // The lag must exceed 0.5 s and fall between the later depth minus 0.3 s and the
            // earlier depth plus 1.5 s.
            Assert.True(lag > 0.5 && lag >= after - 0.3 && lag <= before + 1.5, $"lag {lag:F2} s against depth {before:F2}..{after:F2} s");

            // A video dump must carry `confirm: true`.
            Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{n}/dump", new { confirm = true })).StatusCode);
            // After the dump the output must return to under 0.3 s behind the pattern within 5 s.
            await Until(() => Task.FromResult((lag = Lag(input, output)) < 0.3), 5000, () => $"dumped output lags {lag:F2} s");
            Assert.Equal("Live", (await ChannelStatus(http, n)).GetProperty("state").GetString());

            // Censoring covers the picture in black.
            Assert.True(Capture(output, 300).Luma > 40);
            // Both pre and post censor video are set to black.
            Assert.Equal(HttpStatusCode.Accepted, (await http.PutAsJsonAsync($"/api/channels/{n}/censor-config", new { preVideo = "black", postVideo = "black" })).StatusCode);
            Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsync($"/api/channels/{n}/censor/censoron", null)).StatusCode);
            double luma = 255;
            // The check requires a real frame (luma ≥ 0) that is dark (under 24).
            await Until(() => Task.FromResult((luma = Capture(output, 200).Luma) is >= 0 and < 24), 5000, () => $"censored luma {luma:F0}");

            // A rollout from Live is refused by the core and audited; the dump was audited.
            Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsync($"/api/channels/{n}/rollout", null)).StatusCode);
            // The rollout is still accepted with 202; the core's refusal only shows in the audit
            // as ERR_INVALID_STATE.
            List<string> actions = [];
            await Until(async () => (actions = await AuditActions(http, n)).Contains("ERR_INVALID_STATE"), 5000, () => string.Join(",", actions));
            Assert.Contains("DUMP", actions);
        }
        finally
        {
            // Receivers are destroyed even when an assertion fails.
            Ndi.recv_destroy(input);
            Ndi.recv_destroy(output);
        }
    }

    [Fact]
    public async Task VideoFill_UploadedProbed_AirsMovingOnBuild_AndTheDumpClipServesVideoAndAudio()
    {
        var http = await _app.AdminAsync();
        // A 320x180 25 fps fill with a tone, made by ffmpeg itself.
        async Task<JsonElement> UploadFill(string size, int seconds)
        {
            // A fresh temporary folder per upload; ffmpeg must be on the PATH.
            var file = Path.Combine(Directory.CreateTempSubdirectory("airlock-fill-").FullName, "fill.mp4");
            // Builds a test picture at the given size and 25 fps with a 440 Hz tone, cut to the
            // shorter stream.
            using (var ff = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", $"testsrc=size={size}:rate=25:duration={seconds}",
                       "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}", "-pix_fmt", "yuv420p", "-shortest", file])!)
                await ff.WaitForExitAsync();
            using var form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(await File.ReadAllBytesAsync(file)), "file", "fill.mp4");
            return await JsonOf(await http.PostAsync("/api/fills", form));
        }
        var fill = await UploadFill("320x180", 2);
        string fillId = fill.GetProperty("id").GetString()!;
        // 2 s at 25 fps gives the expected 50 frames.
        Assert.Equal(("ready", 320, 180, 50), (fill.GetProperty("status").GetString(), fill.GetProperty("w").GetInt32(),
            fill.GetProperty("h").GetInt32(), fill.GetProperty("frames").GetInt32()));
        // The probed duration is allowed ±0.1 s around 2 s.
        Assert.InRange(fill.GetProperty("durationSeconds").GetDouble(), 1.9, 2.1);

        await TestPatternAsync(http);
        string name = "F" + Guid.NewGuid().ToString("N")[..6];
        int n = await CreateChannelAsync(http, name, audio: false);
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{n}/source", new { ndiName = "Airlock Test Pattern" })).StatusCode);
        var output = Receiver($"Airlock {name}");
        try
        {
            // Output frames must be flowing before the fill is set.
            await Until(() => Task.FromResult(Capture(output, 100).Timecode > 0), 20000, () => "no output");
            // The fill is accepted while the channel is Live.
            Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{n}/fill", new { fillId })).StatusCode);
            // A fill longer than the channel's 30 s depth is refused.
            var longFill = await UploadFill("64x36", 61);
            Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"/api/channels/{n}/fill", new { fillId = longFill.GetProperty("id").GetString() })).StatusCode);
            await Until(() => Task.FromResult(Capture(output, 100).Timecode > 0), 20000, () => "no output with the fill");

            // Building airs the fill (its 100 frames at the pattern's 25 fps): moving pictures, not one.
            Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsync($"/api/channels/{n}/build", null)).StatusCode);
            string? state = null;
            // The channel must reach Building within 5 s.
            await Until(async () => (state = (await ChannelStatus(http, n)).GetProperty("state").GetString()) == "Building", 5000, () => $"never building: {state}");
            // 1.5 s at 25 fps is about 37 frames, of which more than 20 must differ.
            int pictures = Capture(output, 1500).Pictures;
            // Still Building after the capture, so the pictures counted all came from the fill.
            Assert.Equal("Building", (await ChannelStatus(http, n)).GetProperty("state").GetString());
            Assert.True(pictures > 20, $"{pictures} different pictures in 1.5 s of fill");
            // The fill changes only while Live.
            Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync($"/api/channels/{n}/fill", new { fillId })).StatusCode);

            // Dumped once delayed, the dump is a clip whose video and audio are served.
            await Until(async () => (state = (await ChannelStatus(http, n)).GetProperty("state").GetString()) == "Delayed", 20000, () => $"never delayed: {state}");
            Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{n}/dump", new { confirm = true })).StatusCode);
            JsonElement clips = default;
            // Waits up to 20 s for any clip of this channel to be ready.
            await Until(async () => (clips = await JsonOf(await http.GetAsync($"/api/clips?ch={n}"))).EnumerateArray()
                .Any(c => c.GetProperty("status").GetString() == "ready"), 20000, () => $"no ready clip: {clips}");
            // The video and audio routes are read for the first listed clip.
            string clip = clips[0].GetProperty("id").GetString()!;
            var video = await http.GetAsync($"/api/clips/{clip}/video");
            var audio = await http.GetAsync($"/api/clips/{clip}/audio");
            Assert.Equal((HttpStatusCode.OK, "video/mp4"), (video.StatusCode, video.Content.Headers.ContentType?.MediaType));
            Assert.Equal((HttpStatusCode.OK, "audio/wav"), (audio.StatusCode, audio.Content.Headers.ContentType?.MediaType));

            // The fill stays in the channel's stored document when the source is set again.
            Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{n}/source", new { ndiName = "Airlock Test Pattern" })).StatusCode);
            // Disabling the channel must keep its stored fill id, which the listing below reads
            // back.
            Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{n}/enabled", new { enabled = false })).StatusCode);
            Assert.Equal(fillId, (await JsonOf(await http.GetAsync("/api/channels"))).EnumerateArray()
                .First(c => c.GetProperty("id").GetInt32() == n).GetProperty("fillId").GetString());
        }
        finally
        {
            Ndi.recv_destroy(output);
        }
    }

    [Fact]
    public async Task TriggerTemplate_FiredAtChannel_CarriesItsSpliceOnTheOutput_AndIsAudited()
    {
        var http = await _app.AdminAsync();
        await TestPatternAsync(http);
        string name = "T" + Guid.NewGuid().ToString("N")[..6];
        int n = await CreateChannelAsync(http, name, audio: false);
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{n}/source", new { ndiName = "Airlock Test Pattern" })).StatusCode);
        // A spliceStartNormal template with 4000 ms pre-roll and a 30 s break.
        string template = (await JsonOf(await http.PostAsJsonAsync("/api/trigger-templates",
            new { name = "break", operation = "spliceStartNormal", preRollMs = 4000, breakDurationSeconds = 30 }))).GetProperty("id").GetString()!;
        // An unknown template name answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.PostAsJsonAsync($"/api/channels/{n}/trigger", new { template = "none" })).StatusCode);

        var output = Receiver($"Airlock {name}");
        try
        {
            await Until(() => Task.FromResult(Capture(output, 100).Timecode > 0), 20000, () => "no output");
            Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{n}/trigger", new { template })).StatusCode);
            string? vanc = null;
            // Looks within 5 s for a metadata frame with that DID/SDID pair.
            await Until(() => Task.FromResult((vanc = Capture(output, 100).Metadata.FirstOrDefault(x => x.Contains("did=\"65\" sdid=\"7\""))) is not null),
                5000, () => "no SCTE-104 metadata on the output");
            var message = new byte[256];
            // The user data is pulled from the metadata text into `message`, with `len` bytes
            // written.
            Assert.True(Airlock.Engine.VancReader.TryReadUserData(System.Text.Encoding.UTF8.GetBytes(vanc!), message, out int len));
            var cue = Airlock.Engine.Scte104Decoder.Decode(message.AsSpan(0, len));
            Assert.True(cue.IsBreakStart, vanc);
            // 30 s is carried as 300 tenths.
            Assert.Equal((4000, 300), (cue.Splice.PreRollMs, cue.Splice.BreakDurationTenths));
            Assert.Contains("TRIGGER", await AuditActions(http, n));
        }
        finally
        {
            Ndi.recv_destroy(output);
        }
    }

    [Fact]
    public async Task AudioFollower_TakesItsLeadersBuild_AndRefusesItsOwnCommands()
    {
        var http = await _app.AdminAsync();
        // The leader is created first; both channels are enabled audio channels whose cores beat.
        var (a, b) = (await AudioChannelAsync(http, "Leader"), await AudioChannelAsync(http, "Follower"));
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{b}/lock-to", new { channelId = a })).StatusCode);

        // A locked follower refuses its own build with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsync($"/api/channels/{b}/audio/build", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsync($"/api/channels/{a}/audio/build", null)).StatusCode);
        int depth = 0;
        // The leader's build alone must take the follower's depth past 300 ms.
        await Until(async () => (depth = await AudioDepth(http, b)) > 300, 10000, () => $"follower depth {depth} ms");
    }

    [Fact]
    public async Task VideoFollower_TakesItsLeadersBuildAndDump()
    {
        var http = await _app.AdminAsync();
        // Neither channel has a source; only their state machines are exercised.
        int leader = await CreateChannelAsync(http, "Lead" + Guid.NewGuid().ToString("N")[..6], audio: false);
        int follower = await CreateChannelAsync(http, "Follow" + Guid.NewGuid().ToString("N")[..6], audio: false);
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{follower}/lock-to", new { channelId = leader })).StatusCode);

        Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsync($"/api/channels/{follower}/build", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsync($"/api/channels/{leader}/build", null)).StatusCode);
        string? state = null;
        // The leader's build must put the follower in Building within 5 s.
        await Until(async () => (state = (await ChannelStatus(http, follower)).GetProperty("state").GetString()) == "Building", 5000, () => $"follower {state}");
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{leader}/dump", new { confirm = true })).StatusCode);
        // The leader's dump must bring the follower back to Live within 5 s.
        await Until(async () => (state = (await ChannelStatus(http, follower)).GetProperty("state").GetString()) == "Live", 5000, () => $"follower {state}");
    }
}
