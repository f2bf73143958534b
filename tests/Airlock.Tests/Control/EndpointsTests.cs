using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static Airlock.Tests.TestApp;

namespace Airlock.Tests.Control;

/// <summary>Channel, settings, encoder and audio IO routes through the program's HTTP API.</summary>
public sealed class EndpointsTests
{
    private static readonly Lazy<TestApp> Shared = new(() => new TestApp());

    // Audio channels have no runtime, so they exercise the document rules alone.
    private static async Task<int> AudioChannelAsync(HttpClient http, string name) =>
        (await JsonOf(await http.PostAsJsonAsync("/api/channels", new { name, audioInputUrl = "io" }))).GetProperty("channels").GetInt32();

    [Fact]
    public async Task Channel_NameLockAndDelete_FollowTheirRules()
    {
        var http = await Shared.Value.AdminAsync();
        int a = await AudioChannelAsync(http, "A"), b = await AudioChannelAsync(http, "B"), c = await AudioChannelAsync(http, "C");

        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"/api/channels/{a}/name", new { name = "   " })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"/api/channels/{a}/name", new { name = "a\"b" })).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{a}/name", new { name = " News 1 " })).StatusCode);

        // Locks are one level deep: no self-lock, no chain through a follower or onto a leader.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"/api/channels/{a}/lock-to", new { channelId = a })).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{b}/lock-to", new { channelId = a })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"/api/channels/{c}/lock-to", new { channelId = b })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"/api/channels/{a}/lock-to", new { channelId = c })).StatusCode);

        // An enabled channel is not deleted; once disabled it goes, and its follower is released.
        Assert.Equal(HttpStatusCode.Conflict, (await http.DeleteAsync($"/api/channels/{a}")).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{a}/enabled", new { enabled = false })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"/api/channels/{a}")).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{c}/lock-to", new { channelId = b })).StatusCode);

        // Aux tracks belong to video delay channels only; the monitoring list carries the audio ones.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsJsonAsync($"/api/channels/{b}/aux-tracks", Array.Empty<object>())).StatusCode);
        var monitored = await JsonOf(await http.GetAsync("/api/v1/monitoring/audio-delay"));
        Assert.Contains(monitored.EnumerateArray(), r => r.GetProperty("channelId").GetInt32() == b && !r.GetProperty("showAlarm").GetBoolean());
        var status = await JsonOf(await http.GetAsync($"/api/v1/channels/{b}/audio-delay"));
        Assert.Equal("B", status.GetProperty("name").GetString());
    }

    [Fact]
    public async Task Settings_AudioEncoders_AndAudioIo_Answer()
    {
        var http = await Shared.Value.AdminAsync();
        var settings = await JsonOf(await http.GetAsync("/api/settings"));
        Assert.Equal("default", settings.GetProperty("ndi").GetProperty("rudpSend").GetString());

        // Names are trimmed and must be 1–40 characters; xHE-AAC is offered only with the licence feature.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/control/api/audio-encoders", new { name = "  " })).StatusCode);
        var row = await JsonOf(await http.PostAsJsonAsync("/control/api/audio-encoders", new { name = " Web " }));
        Assert.Equal("Web", row.GetProperty("name").GetString());
        var codecs = await JsonOf(await http.GetAsync("/control/api/audio-encoders/codecs"));
        Assert.Contains(codecs.EnumerateArray(), c => c.GetProperty("codec").GetString() == "aacLc" && c.GetProperty("entitled").GetBoolean());
        Assert.Contains(codecs.EnumerateArray(), c => c.GetProperty("codec").GetString() == "xheAac" && !c.GetProperty("entitled").GetBoolean());

        // Audio IO names are unique regardless of case; an unclaimed object can be deleted.
        object Io(string name) => new { name, direction = "input", backend = "sim", deviceName = "sim", sampleRate = 48000, channels = 2 };
        var created = await http.PostAsJsonAsync("/api/v1/audio-io", Io("Mic A"));
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        var id = (await JsonOf(created)).GetProperty("id").GetString();
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/v1/audio-io", Io("mic a"))).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await http.DeleteAsync($"/api/v1/audio-io/{id}")).StatusCode);

        // The AES67 page reports the host's PTP probe even with no streams running.
        var network = await JsonOf(await http.GetAsync("/api/v1/aes67/network"));
        Assert.Equal(JsonValueKind.Array, network.GetProperty("sync").GetProperty("nics").ValueKind);
        Assert.Equal(0, network.GetProperty("endpoints").GetArrayLength());
    }
}
