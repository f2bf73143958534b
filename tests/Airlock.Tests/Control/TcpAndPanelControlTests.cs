using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Airlock.Control;
using Airlock.Engine;

namespace Airlock.Tests.Control;

/// <summary>
/// The program in-process with a seeded data folder: two enabled audio channels on the simulated
/// device (started with the program) and the panel listener on 127.0.0.1. Shared by the TCP, panel
/// and LWRP tests; the program runs until the test process ends.
/// </summary>
internal sealed class ControlRig : TestApp
{
    // The host is built here, once: test classes running side by side would otherwise race to build it.
    public static readonly Lazy<ControlRig> Shared = new(() =>
    {
        var rig = new ControlRig();
        _ = rig.Services;
        return rig;
    });

    // Ids of their own: the audio cores keep their files under audio/ch<id>.* in the working
    // directory, which every program in this test process shares.
    public const int Talk = 41, Gpio = 42;

    private readonly SemaphoreSlim _tcpOnce = new(1, 1);
    private int _tcpPort;

    private ControlRig()
    {
        using var db = new Db(Path.Combine(Dir, "airlock.db"));
        foreach (var (id, name) in new[] { (Talk, "talk"), (Gpio, "gpio") })
            db.Channels.Insert(new ChannelDoc
            {
                Id = id, Name = name, Kind = ChannelKind.Audio, Enabled = true,
                Audio = new AudioDelaySettings { DeviceBackend = "sim", DelaySizeMs = 2000, BuildRatePct = 50, ExitRatePct = 50 },
            });
        var s = db.GetSettings();
        s.PanelEnabled = true;
        s.PanelPort = 0;
        s.PanelBindAddress = "127.0.0.1";
        db.Settings.Upsert(s);
    }

    /// <summary>An admin client, once the channel's audio core beats.</summary>
    public async Task<HttpClient> AdminAsync(int channel)
    {
        var http = await AdminAsync();
        await Until(async () =>
        {
            var s = await AudioStatus(http, channel);
            return s.GetProperty("running").GetBoolean() && s.GetProperty("heartbeatAgeSeconds") is { ValueKind: JsonValueKind.Number } age && age.GetDouble() < 1;
        }, $"the audio core of channel {channel}");
        return http;
    }

    /// <summary>Switches the TCP control listener on (once) through the settings route.</summary>
    public async Task<int> TcpPortAsync(HttpClient http)
    {
        await _tcpOnce.WaitAsync();
        try
        {
            if (_tcpPort != 0) return _tcpPort;
            var port = FreePort();
            await JsonOf(await http.PutAsJsonAsync("/api/settings", new { tcp = new { port, bindAddress = "127.0.0.1", allowList = new[] { "127.0.0.1" } } }));
            return _tcpPort = port;
        }
        finally { _tcpOnce.Release(); }
    }

    public static async Task<List<JsonElement>> AuditAsync(HttpClient http, int channel, string action) =>
        (await JsonOf(await http.GetAsync($"/api/audit?channel={channel}&limit=500"))).GetProperty("items").EnumerateArray()
            .Where(e => e.GetProperty("action").GetString() == action).ToList();

    public static async Task<TcpClient> ConnectAsync(int port)
    {
        for (var i = 0; ; i++)
        {
            var c = new TcpClient();
            try { await c.ConnectAsync(IPAddress.Loopback, port); return c; }
            catch (SocketException) when (i < 100) { c.Dispose(); await Task.Delay(50); }
        }
    }

    public static (StreamReader, StreamWriter) Streams(TcpClient c) =>
        (new StreamReader(c.GetStream(), Encoding.UTF8), new StreamWriter(c.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" });

    public static async Task<string?> ReadLineAsync(StreamReader reader) =>
        await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
}

/// <summary>The TCP control protocol and the panel's channel-state push.</summary>
public sealed class TcpAndPanelControlTests
{
    private readonly ControlRig _rig = ControlRig.Shared.Value;

    [Fact]
    public async Task TcpControl_DumpReachesTheAudioChannel_AndBadCommandsGetTheirErrors()
    {
        const int ch = ControlRig.Talk;
        var http = await _rig.AdminAsync(ch);
        var port = await _rig.TcpPortAsync(http);
        using var client = await ControlRig.ConnectAsync(port);
        var (reader, writer) = ControlRig.Streams(client);

        await writer.WriteLineAsync($"dump {ch}");
        Assert.Equal($"OK {ch}", await ControlRig.ReadLineAsync(reader));
        // The command went into the channel's core, under the TCP peer's name.
        var sent = Assert.Single(await ControlRig.AuditAsync(http, ch, "AUDIO_CMD"), e => e.GetProperty("source").GetString() == "tcp");
        Assert.Equal("tcp@127.0.0.1", sent.GetProperty("principal").GetString());
        Assert.Contains("Dump", sent.GetProperty("detail").GetString());

        await writer.WriteLineAsync($"FROB {ch}");
        Assert.Equal("ERR 0 BADVERB unknown verb FROB", await ControlRig.ReadLineAsync(reader));
        await writer.WriteLineAsync($"ROLLOUT {ch}");
        Assert.Equal($"ERR {ch} BADVERB ROLLOUT is not an audio channel command", await ControlRig.ReadLineAsync(reader));
        await writer.WriteLineAsync("DUMP 9");
        Assert.Equal("ERR 9 NOCH unknown channel", await ControlRig.ReadLineAsync(reader));

        // A host outside the allow list is closed at once; the listener keeps its port.
        await ControlRig.JsonOf(await http.PutAsJsonAsync("/api/settings", new { tcp = new { allowList = new[] { "192.0.2.1" } } }));
        using (var refused = await ControlRig.ConnectAsync(port))
            Assert.Null(await ControlRig.ReadLineAsync(ControlRig.Streams(refused).Item1));
        await ControlRig.JsonOf(await http.PutAsJsonAsync("/api/settings", new { tcp = new { allowList = new[] { "127.0.0.1" } } }));
    }

    [Fact]
    public async Task Panel_PushesTheChannelState_WhenItChanges()
    {
        const int ch = ControlRig.Talk;
        var http = await _rig.AdminAsync(ch);
        var token = (await ControlRig.JsonOf(await http.PostAsJsonAsync("/api/panel/tokens", new { label = "push" }))).GetProperty("token").GetString();
        var port = 0;
        await ControlRig.Until(async () =>
        {
            var panel = await ControlRig.JsonOf(await http.GetAsync("/api/panel/status"));
            return panel.GetProperty("listening").GetBoolean() && (port = panel.GetProperty("port").GetInt32()) > 0;
        }, "the panel listener");
        using var client = await ControlRig.ConnectAsync(port);
        var (reader, writer) = ControlRig.Streams(client);
        await ControlRig.ReadLineAsync(reader);   // hello
        await writer.WriteLineAsync($"{{\"type\":\"auth\",\"token\":\"{token}\",\"client\":\"push\"}}");
        Assert.True(Json(await ControlRig.ReadLineAsync(reader)).GetProperty("ok").GetBoolean());
        await writer.WriteLineAsync("{\"type\":\"subscribe\"}");
        Assert.Equal("Idle", (await NextStateAsync(reader, ch)).GetProperty("state").GetString());

        // A build started elsewhere (the REST API) reaches the subscribed panel unasked.
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsync($"/api/channels/{ch}/audio/build", null)).StatusCode);
        JsonElement pushed;
        do pushed = await NextStateAsync(reader, ch);
        while (pushed.GetProperty("state").GetString() == "Idle");
        Assert.Equal("Building", pushed.GetProperty("state").GetString());
        Assert.True(pushed.GetProperty("running").GetBoolean());

        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsync($"/api/channels/{ch}/audio/exit", null)).StatusCode);
    }

    private static JsonElement Json(string? line) => JsonDocument.Parse(line!).RootElement.Clone();

    /// <summary>The channel's entry in the next status frame that carries it.</summary>
    private static async Task<JsonElement> NextStateAsync(StreamReader reader, int ch)
    {
        while (true)
        {
            var m = Json(await ControlRig.ReadLineAsync(reader));
            if (m.GetProperty("type").GetString() != "status") continue;
            foreach (var c in m.GetProperty("channels").EnumerateArray())
                if (c.GetProperty("ch").GetInt32() == ch) return c;
        }
    }
}
