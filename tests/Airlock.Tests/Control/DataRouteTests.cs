/*
 * Tests data receivers and routes end to end: a receiver is created over the HTTP API, a route
 * with a post offset forwards its messages to a UDP socket the test owns, and the arrival is timed
 * with a stopwatch. One test ties a route to an audio channel to show that a dump cancels a held
 * message. Another drives `DataChannelEndpoints` directly to rebind an input. All sockets are on
 * 127.0.0.1.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Airlock.Control;
using Airlock.Engine;

namespace Airlock.Tests.Control;

/// <summary>
/// Data receivers and routes through the program's HTTP API, with the receivers' and senders'
/// sockets on 127.0.0.1.
/// </summary>
public sealed class DataRouteTests
{
    // One program for these tests, shared through a static field; it runs until the test process ends.
    private static readonly Lazy<TestApp> Shared = new(() => new TestApp());

    /// <summary>
    /// Every test uses the same program instance, so the receivers and routes they create
    /// accumulate in it.
    /// </summary>
    private readonly TestApp _app = Shared.Value;

    /// <summary>
    /// Posts `body` and returns the `id` of the created item. `JsonOf` is given the response first,
    /// so a failing request fails here.
    /// </summary>
    private static async Task<string> AddAsync(HttpClient http, string url, object body) =>
        (await TestApp.JsonOf(await http.PostAsJsonAsync(url, body))).GetProperty("id").GetString()!;

    /// <summary>A route (with no channel unless one is given) and a UDP send to a socket of the test's own.</summary>
    private static Task<string> AddRouteAsync(HttpClient http, string receiverId, int offsetMs, int udpPort, int? channelId = null) =>
        AddAsync(http, "/api/data-routes", new
        {
            receiverId, channelId, postOffsetMs = offsetMs, enabled = true,
            sends = new[] { new { kind = "udpOut", host = "127.0.0.1", port = udpPort, appendNewline = true, enabled = true } },
        });

    /// <summary>
    /// Waits at most 5 s for one datagram and returns its UTF-8 text with the stopwatch's elapsed
    /// milliseconds at arrival. On timeout the cancellation surfaces as an exception.
    /// </summary>
    private static async Task<(string Text, long ElapsedMs)> ReceiveAsync(UdpClient sink, Stopwatch sw)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var r = await sink.ReceiveAsync(cts.Token);
        return (Encoding.UTF8.GetString(r.Buffer), sw.ElapsedMilliseconds);
    }

    [Fact]
    public async Task TcpServerReceiverLine_RoutedToUdpSender_AfterOffset()
    {
        var http = await _app.AdminAsync();
        // Binding to port 0 lets the OS choose the sink's port, which is then read from
        // `LocalEndPoint`.
        using var sink = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = TestApp.FreePort(SocketType.Stream);
        var rx = await AddAsync(http, "/api/receivers", new
        {
            name = "tcp in", kind = "tcpServer", port, bindAddress = "127.0.0.1", framing = "lines",
            enabled = true, keepAliveIntervalSec = 30, host = "",
        });
        // The route holds each message for 300 ms before sending it.
        await AddRouteAsync(http, rx, 300, ((IPEndPoint)sink.Client.LocalEndPoint!).Port);

        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        var sw = Stopwatch.StartNew();
        // The stopwatch starts just before the write, so the elapsed time covers framing, the 300
        // ms hold and the UDP send.
        await tcp.GetStream().WriteAsync(Encoding.UTF8.GetBytes("SCTE cue 1\r\n"));

        var (text, elapsed) = await ReceiveAsync(sink, sw);
        // Line framing drops the CRLF, and the send's `appendNewline` adds a bare "\n".
        Assert.Equal("SCTE cue 1\n", text);
        // The lower bound allows 20 ms of timer slack under the 300 ms offset. The upper bound
        // stays under the 5 s receive timeout.
        Assert.InRange(elapsed, 280, 3000);
    }

    [Fact]
    public async Task UdpReceiverMessage_NoChannel_ReleasedAfterOffsetAlone()
    {
        var http = await _app.AdminAsync();
        using var sink = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // A datagram port is asked for because this receiver is a UDP server.
        var port = TestApp.FreePort(SocketType.Dgram);
        var rx = await AddAsync(http, "/api/receivers", new
        {
            name = "udp in", kind = "udpServer", port, bindAddress = "127.0.0.1", framing = "raw",
            enabled = true, keepAliveIntervalSec = 30, host = "",
        });
        await AddRouteAsync(http, rx, 600, ((IPEndPoint)sink.Client.LocalEndPoint!).Port);

        using var src = new UdpClient();
        var sw = Stopwatch.StartNew();
        await src.SendAsync(Encoding.UTF8.GetBytes("text line"), new IPEndPoint(IPAddress.Loopback, port));

        var (text, elapsed) = await ReceiveAsync(sink, sw);
        Assert.Equal("text line\n", text);
        // The same 20 ms slack applies to the 600 ms offset. With no channel, the offset is the
        // only hold.
        Assert.InRange(elapsed, 580, 3000);
    }

    [Fact]
    public async Task AudioDump_CancelsTheMessageHeldAtDepthPlusPostCensorOffset()
    {
        const int ch = 716;
        var http = await _app.AdminAsync();
        // The channel is written straight into the database: a 2000 ms delay size, a 50 % build
        // rate and a 3000 ms post-censor offset.
        _app.Get<Db>().Channels.Upsert(new ChannelDoc { Id = ch, Name = "data", Kind = ChannelKind.Audio,
            Audio = new AudioDelaySettings { DelaySizeMs = 2000, BuildRatePct = 50, PostCensorOffsetMs = 3000 } });
        // The channel is disabled again in `finally`, so a failed assertion does not leave its
        // delay running.
        await _app.Get<AudioDelayService>().SetEnabledAsync(ch, true);
        try
        {
            using var sink = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var port = TestApp.FreePort(SocketType.Dgram);
            var rx = await AddAsync(http, "/api/receivers", new
            {
                name = "cue in", kind = "udpServer", port, bindAddress = "127.0.0.1", framing = "raw",
                enabled = true, keepAliveIntervalSec = 30, host = "",
            });
            // The route has a zero offset but is tied to the channel, so the channel decides how
            // long the message is held.
            var route = await AddRouteAsync(http, rx, 0, ((IPEndPoint)sink.Client.LocalEndPoint!).Port, ch);
            async Task<JsonElement> Route() => (await TestApp.JsonOf(await http.GetAsync("/api/data-routes"))).EnumerateArray()
                .Single(r => r.GetProperty("id").GetString() == route);
            async Task<int> Status(string field) => (await TestApp.AudioStatus(http, ch)).GetProperty(field).GetInt32();
            // Waits until the audio core's heartbeat is under 1 s old. A non-numeric
            // `heartbeatAgeSeconds` counts as not yet beating.
            await TestApp.Until(async () => (await TestApp.AudioStatus(http, ch)).GetProperty("heartbeatAgeSeconds") is { ValueKind: JsonValueKind.Number } age
                                            && age.GetDouble() < 1, "the audio core to beat");
            Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsync($"/api/channels/{ch}/audio/build", null)).StatusCode);
            // The build is started only once the core beats. The test then waits until the
            // reported state is `Building`.
            await TestApp.Until(async () => await Status("state") == (int)AudioDelayState.Building, "the build to start");

            // A message early in the build is held for the depth plus the 3 s post-censor offset;
            // the dump's span ends at that point too, so the message is cancelled, not released.
            using var src = new UdpClient();
            await src.SendAsync(Encoding.UTF8.GetBytes("cue"), new IPEndPoint(IPAddress.Loopback, port));
            // The message must sit in the route's queue before the dump, or the dump would have
            // nothing to cancel.
            await TestApp.Until(async () => (await Route()).GetProperty("queuedCount").GetInt32() == 1, "the message to be held");
            // Waits until more than 400 ms of delay has built, so the dump has a span to discard.
            await TestApp.Until(async () => await Status("depthMs") > 400, "the delay to build");
            Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsync($"/api/channels/{ch}/audio/dump", null)).StatusCode);
            await TestApp.Until(async () => (await Route()).GetProperty("queuedCount").GetInt32() == 0, "the message to leave the queue");
            var done = await Route();
            // The held message ends up cancelled once and released zero times.
            Assert.Equal((1L, 0L), (done.GetProperty("cancelledCount").GetInt64(), done.GetProperty("releasedCount").GetInt64()));
        }
        finally { await _app.Get<AudioDelayService>().SetEnabledAsync(ch, false); }
    }

    [Fact]
    public async Task DataInputFramingChange_RebindsTheSamePort()
    {
        // `await using` disposes the endpoints, which shuts down the listening input at the end.
        await using var endpoints = new DataChannelEndpoints("test", _app.Get<Serilog.ILogger>());
        var port = TestApp.FreePort(SocketType.Dgram);
        // Each call builds a fresh input doc with the same id and port; only the framing varies.
        DataChannelInputDoc Input(string framing) =>
            new() { Id = "in", Kind = "udpServer", Port = port, BindAddress = "127.0.0.1", Framing = framing };

        endpoints.ReconcileInputs([Input("raw")]);
        // `InputStatuses` reports the input as "Listening" once it is bound.
        Assert.Equal("Listening", endpoints.InputStatuses([Input("raw")]).Single().State);
        // A reload that changes only the framing restarts the input on the same port.
        endpoints.ReconcileInputs([Input("lines")]);
        // If the old socket were still bound, the new input could not reach "Listening" on the
        // same port.
        Assert.Equal("Listening", endpoints.InputStatuses([Input("lines")]).Single().State);
    }

    [Fact]
    public async Task BadReceiverRequest_Refused()
    {
        var http = await _app.AdminAsync();
        async Task<string> ErrorOf(object body)
        {
            var r = await http.PostAsJsonAsync("/api/receivers", body);
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            return (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()!;
        }

        // A whitespace-only name counts as missing.
        Assert.Equal("name required", await ErrorOf(new { name = " ", kind = "tcpServer", port = 5000, host = "" }));
        // Only the start of the kind error is checked, because the rest lists the accepted kinds.
        Assert.StartsWith("kind must be", await ErrorOf(new { name = "x", kind = "serial", port = 5000, host = "" }));
        // Port 0 is refused for a receiver, although the tests elsewhere use it to let the OS
        // choose.
        Assert.Equal("invalid port", await ErrorOf(new { name = "x", kind = "udpServer", port = 0, host = "" }));
    }
}
