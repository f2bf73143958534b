/*
 * Creates a channel and a panel token over the HTTP API, enables the panel listener through the
 * settings, and then speaks the panel's newline-delimited JSON protocol over TCP. An
 * unauthenticated subscribe is refused, a valid token is accepted, and subscribing streams
 * channel, server-state and status frames. Commands are refused because the program is unlicensed,
 * and a wrong token gets one refusal before the connection closes. `Streams`, `ReadAsync` and
 * `ReadUntilAsync` frame the protocol as one JSON object per line.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Airlock.Control;
using Airlock.Control.Redundancy;

namespace Airlock.Tests.Control;

/// <summary>A panel token made over the HTTP API signs a client into the panel protocol (TCP).</summary>
public sealed class PanelTests
{
    [Fact]
    public async Task PanelToken_AuthenticatesThePanelProtocol_WhichStreamsChannelState()
    {
        // The program is disposed at the end of the test, so its panel listener goes with it.
        using var app = new LicensedAreaApp();
        var http = await app.AdminAsync();
        await LicensedAreaApp.JsonOf(await http.PostAsJsonAsync("/api/channels", new { name = "talk", audioInputUrl = "alsa:null" }));
        var token = (await LicensedAreaApp.JsonOf(await http.PostAsJsonAsync("/api/panel/tokens", new { label = "desk" })))
            .GetProperty("token").GetString();

        // The panel listener follows the settings (enabled, port, bind address) and rebinds when
        // they change; port 0 lets it pick one, which GET /api/panel/status reports.
        var db = app.Get<Db>();
        // The settings are changed in the database directly. The `"settings"` publish is what
        // makes the listener re-read them.
        var s = db.GetSettings();
        s.PanelEnabled = true;
        s.PanelPort = 0;
        s.PanelBindAddress = "127.0.0.1";
        db.Settings.Upsert(s);
        app.Get<ConfigChangeBus>().Publish("settings");
        var port = 0;
        await LicensedAreaApp.Until(async () =>
        {
            var panel = await http.GetFromJsonAsync<JsonElement>("/api/panel/status");
            // Polling continues while the listener is down or `port` is not yet a number; only
            // then is the chosen port kept.
            if (!panel.GetProperty("listening").GetBoolean() || panel.GetProperty("port").ValueKind != JsonValueKind.Number) return false;
            port = panel.GetProperty("port").GetInt32();
            return true;
        }, "the panel listener");

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var (reader, writer) = Streams(client);
        // The first frame, sent before any request, announces that authentication is required.
        Assert.True((await ReadAsync(reader)).GetProperty("authRequired").GetBoolean());
        await writer.WriteLineAsync("{\"type\":\"subscribe\"}");
        // A subscribe sent before auth gets `ERR_NOT_AUTHED`, and the connection stays usable for
        // the auth that follows.
        Assert.Equal("ERR_NOT_AUTHED", (await ReadAsync(reader)).GetProperty("error").GetString());
        await writer.WriteLineAsync($"{{\"type\":\"auth\",\"token\":\"{token}\",\"client\":\"test panel\"}}");
        var auth = await ReadAsync(reader);
        Assert.True(auth.GetProperty("ok").GetBoolean());
        // Authentication succeeds even though the program is unlicensed, and the reply says so.
        Assert.False(auth.GetProperty("licensed").GetBoolean());

        await writer.WriteLineAsync("{\"type\":\"subscribe\"}");
        // After subscribing, frames arrive in this order: channels, then `serverState`, then
        // `status`.
        var channels = await ReadAsync(reader);
        Assert.Equal("channels", channels.GetProperty("type").GetString());
        Assert.Equal("talk", channels.GetProperty("channels")[0].GetProperty("name").GetString());
        Assert.Equal("serverState", (await ReadAsync(reader)).GetProperty("type").GetString());
        var status = await ReadAsync(reader);
        Assert.Equal("status", status.GetProperty("type").GetString());
        var ch = status.GetProperty("channels")[0];
        Assert.Equal("audio", ch.GetProperty("kind").GetString());
        Assert.False(ch.GetProperty("running").GetBoolean());

        // Unlicensed, the panel shows status only: commands are refused.
        await writer.WriteLineAsync("{\"type\":\"command\",\"id\":7,\"channelId\":1,\"action\":\"dump\"}");
        // Status frames keep streaming, so the reply is found by its type and matched by the
        // command id 7.
        var result = await ReadUntilAsync(reader, "commandResult");
        Assert.Equal(7, result.GetProperty("id").GetInt32());
        Assert.Equal("ERR_UNLICENSED", result.GetProperty("error").GetString());
        var listed = await http.GetFromJsonAsync<JsonElement>("/api/panel/status");
        // The connection is listed under the token's label, "desk".
        Assert.Equal("desk", listed.GetProperty("connections")[0].GetProperty("token").GetString());

        // A wrong token gets one refusal, then the connection closes.
        using var bad = new TcpClient();
        await bad.ConnectAsync(IPAddress.Loopback, port);
        var (badReader, badWriter) = Streams(bad);
        await ReadAsync(badReader);
        await badWriter.WriteLineAsync("{\"type\":\"auth\",\"token\":\"pt_wrong\"}");
        Assert.False((await ReadAsync(badReader)).GetProperty("ok").GetBoolean());
        // A null line means the server closed the connection; the 5 s bound keeps the test from
        // hanging.
        Assert.Null(await badReader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)));
    }

    /// <summary>
    /// The writer has no byte-order mark, flushes on every write and ends lines with "\n", so each
    /// `WriteLineAsync` is one complete frame.
    /// </summary>
    private static (StreamReader, StreamWriter) Streams(TcpClient c) =>
        (new StreamReader(c.GetStream(), Encoding.UTF8), new StreamWriter(c.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" });

    private static async Task<JsonElement> ReadAsync(StreamReader reader)
    {
        // Each frame read is bounded by 5 s. A closed connection gives a null line, which fails
        // the test here.
        var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.NotNull(line);
        return JsonDocument.Parse(line).RootElement;
    }

    // The status stream keeps running once subscribed; skip its frames.
    private static async Task<JsonElement> ReadUntilAsync(StreamReader reader, string type)
    {
        // Loops until a frame of the given type arrives. It never ends on its own, but each read's
        // 5 s bound fails the test if frames stop.
        while (true)
        {
            var m = await ReadAsync(reader);
            if (m.GetProperty("type").GetString() == type) return m;
        }
    }
}
