using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using Airlock.Control;

namespace Airlock.Tests.Control;

/// <summary>The panel display: its page at /panel and the two preview streams the page shows.</summary>
public sealed class PanelDisplayTests
{
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9];

    [Fact]
    public async Task PanelPage_ChannelPreviewSocket_AndEncoderMjpegStream()
    {
        using var app = new TestApp();
        var http = app.CreateClient();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

        var page = await http.GetAsync("/panel");
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        Assert.Contains("/api/panel-display/preview/", await page.Content.ReadAsStringAsync());

        // Without signing in: the panel's snapshot is refused, and the previews answer only while the
        // panel display is enabled.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/panel-display/snapshot")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/api/panel-display/preview/7/out")).StatusCode);
        var preview = EncodeService.PreviewPath(9107);
        Directory.CreateDirectory(Path.GetDirectoryName(preview)!);
        File.WriteAllBytes(preview, Jpeg);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/api/panel-display/venc-preview/9107")).StatusCode);
        File.Delete(preview);
        await TestApp.JsonOf(await (await app.AdminAsync()).PutAsJsonAsync("/api/settings", new { panelDisplayEnabled = true }));

        // A channel's output tap: a thumbnail published while the socket watches reaches it.
        var hub = app.Get<PreviewHub>();
        using var ws = await app.Server.CreateWebSocketClient()
            .ConnectAsync(new Uri(app.Server.BaseAddress, "/api/panel-display/preview/7/out"), cts.Token);
        await TestApp.Until(() => Task.FromResult(hub.HasSubscribers(7, "out")), "the preview subscriber");
        hub.Publish(7, "out", Jpeg);
        var buf = new byte[64];
        var got = await ws.ReceiveAsync(buf, cts.Token);
        Assert.Equal(Jpeg, buf[..got.Count]);

        // An encoder's preview: 404 until the encoder has written one, then its JPEG as an MJPEG part.
        const int encoder = 9107;
        var path = EncodeService.PreviewPath(encoder);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"/api/panel-display/venc-preview/{encoder}")).StatusCode);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Jpeg);
        try
        {
            using var resp = await http.GetAsync($"/api/panel-display/venc-preview/{encoder}",
                HttpCompletionOption.ResponseHeadersRead, cts.Token);
            Assert.Equal("multipart/x-mixed-replace", resp.Content.Headers.ContentType?.MediaType);
            var expected = Encoding.ASCII.GetBytes($"--frame\r\nContent-Type: image/jpeg\r\nContent-Length: {Jpeg.Length}\r\n\r\n")
                .Concat(Jpeg).ToArray();
            await using var body = await resp.Content.ReadAsStreamAsync(cts.Token);
            var part = new byte[expected.Length];
            await body.ReadExactlyAsync(part, cts.Token);
            Assert.Equal(expected, part);
        }
        finally { File.Delete(path); }
    }
}
