/*
 * Exercises the HTTP API end to end against one shared in-process app, signed in as an admin, and
 * checks the app's route table. The first two tests drive channel, settings, audio encoder and
 * audio IO routes and assert on status codes and JSON bodies. The third reads the mapped
 * endpoints, compares them with a fixed list of method, path and policy strings, and then calls
 * each listed route with and without sign-in. All three tests use the same app, so the entities
 * one test creates stay visible to the others.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Routing;
using static Airlock.Tests.TestApp;

namespace Airlock.Tests.Control;

/// <summary>Channel, settings, encoder and audio IO routes through the program's HTTP API, and its route table.</summary>
public sealed class EndpointsTests
{
    /// <summary>
    /// One app is built on first use and then serves every test in this class. Ids are therefore
    /// read from responses and never assumed to be fixed.
    /// </summary>
    private static readonly Lazy<TestApp> Shared = new(() => new TestApp());

    // Audio channels have no runtime, so they exercise the document rules alone.
    private static async Task<int> AudioChannelAsync(HttpClient http, string name) =>
        (await JsonOf(await http.PostAsJsonAsync("/api/channels", new { name, audioInputUrl = "io" }))).GetProperty("channels").GetInt32();

    /// <summary>
    /// The steps run in order, and each later check depends on the state the earlier ones leave
    /// behind.
    /// </summary>
    [Fact]
    public async Task Channel_NameLockAndDelete_FollowTheirRules()
    {
        var http = await Shared.Value.AdminAsync();
        // The `channels` property of the create response carries the new channel's number.
        int a = await AudioChannelAsync(http, "A"), b = await AudioChannelAsync(http, "B"), c = await AudioChannelAsync(http, "C");

        // A name made only of spaces is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"/api/channels/{a}/name", new { name = "   " })).StatusCode);
        // A name containing a double quote is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"/api/channels/{a}/name", new { name = "a\"b" })).StatusCode);
        // A name padded with spaces but otherwise valid is accepted, and the answer is 202 rather
        // than 200.
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{a}/name", new { name = " News 1 " })).StatusCode);

        // Locks are one level deep: no self-lock, no chain through a follower or onto a leader.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"/api/channels/{a}/lock-to", new { channelId = a })).StatusCode);
        // This lock is the one that makes the next two requests fail: b becomes a follower and a
        // becomes a leader.
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{b}/lock-to", new { channelId = a })).StatusCode);
        // c cannot lock to b because b already follows a.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"/api/channels/{c}/lock-to", new { channelId = b })).StatusCode);
        // a cannot lock to c because a is a leader.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync($"/api/channels/{a}/lock-to", new { channelId = c })).StatusCode);

        // An enabled channel is not deleted; once disabled it goes, and its follower is released.
        Assert.Equal(HttpStatusCode.Conflict, (await http.DeleteAsync($"/api/channels/{a}")).StatusCode);
        // The channel is disabled first, because the delete just above was refused with 409 while
        // it was enabled.
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{a}/enabled", new { enabled = false })).StatusCode);
        // A successful delete answers 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"/api/channels/{a}")).StatusCode);
        // This lock was refused at the start of the test. It succeeds now only because deleting a
        // released b from following it.
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{c}/lock-to", new { channelId = b })).StatusCode);

        // Aux tracks belong to video delay channels only; the monitoring list carries the audio ones.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsJsonAsync($"/api/channels/{b}/aux-tracks", Array.Empty<object>())).StatusCode);
        // The monitoring list is a JSON array with one object per audio channel.
        var monitored = await JsonOf(await http.GetAsync("/api/audio-channels"));
        // The match needs both b's number and its name, so a row carrying a stale name would fail.
        Assert.Contains(monitored.EnumerateArray(), r => r.GetProperty("channelId").GetInt32() == b && r.GetProperty("name").GetString() == "B");

        // A source name with a quote stays one value in the audit record.
        int v = (await JsonOf(await http.PostAsJsonAsync("/api/channels", new { name = "V" }))).GetProperty("channels").GetInt32();
        // V is created without an audio input URL, unlike the audio helper's channels, and then
        // takes an NDI source whose name contains quotes.
        Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsJsonAsync($"/api/channels/{v}/source", new { ndiName = "CAM \"1\"" })).StatusCode);
        // limit=1 returns only the newest audit entry for V, which is the source change. Its
        // detail is a string that itself holds JSON.
        var detail = (await JsonOf(await http.GetAsync($"/api/audit?channel={v}&limit=1"))).GetProperty("items")[0].GetProperty("detail").GetString();
        // Parsing the detail and reading back the exact name shows that the quotes were escaped
        // rather than breaking the record.
        Assert.Equal("CAM \"1\"", JsonDocument.Parse(detail!).RootElement.GetProperty("ndiName").GetString());
    }

    /// <summary>
    /// Settings, codec profiles, audio IO and the AES67 sync page are all read through the shared
    /// app.
    /// </summary>
    [Fact]
    public async Task Settings_AudioEncoders_AndAudioIo_Answer()
    {
        var http = await Shared.Value.AdminAsync();
        var settings = await JsonOf(await http.GetAsync("/api/settings"));
        // Only the other tests in this class touch the shared app, and none of them changes this
        // NDI setting, so it still has its default.
        Assert.Equal("default", settings.GetProperty("ndi").GetProperty("rudpSend").GetString());

        // Names are trimmed and must be 1–40 characters; xHE-AAC is offered only with the licence feature.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/audio-encoders", new { name = "  " })).StatusCode);
        // The create answers with the stored row, so the trimming can be seen directly.
        var row = await JsonOf(await http.PostAsJsonAsync("/api/audio-encoders", new { name = " Web " }));
        Assert.Equal("Web", row.GetProperty("name").GetString());
        var codecs = await JsonOf(await http.GetAsync("/api/audio-encoders/codec-profiles"));
        // AAC-LC is listed and usable.
        Assert.Contains(codecs.EnumerateArray(), c => c.GetProperty("codec").GetString() == "aacLc" && c.GetProperty("entitled").GetBoolean());
        // xHE-AAC is listed but marked not entitled, because the test app runs without the licence
        // feature.
        Assert.Contains(codecs.EnumerateArray(), c => c.GetProperty("codec").GetString() == "xheAac" && !c.GetProperty("entitled").GetBoolean());

        // Audio IO names are unique regardless of case; an unclaimed object can be deleted.
        object Io(string name) => new { name, direction = "input", backend = "sim", deviceName = "sim", sampleRate = 48000, channels = 2 };
        // A simulated stereo 48 kHz input is created, and the request answers 200 with a body.
        var created = await http.PostAsJsonAsync("/api/audio-io", Io("Mic A"));
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        // The id is a string, and it is used as-is in the delete path below.
        var id = (await JsonOf(created)).GetProperty("id").GetString();
        // "mic a" differs from "Mic A" only in case, so it collides with the existing name.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/audio-io", Io("mic a"))).StatusCode);
        // Deleting answers 202 rather than 204.
        Assert.Equal(HttpStatusCode.Accepted, (await http.DeleteAsync($"/api/audio-io/{id}")).StatusCode);

        // The AES67 page reports the host's PTP probe even with no streams running.
        var network = await JsonOf(await http.GetAsync("/api/aes67/sync"));
        // nics must be an array, but it may be empty on a host with no PTP-capable interface.
        Assert.Equal(JsonValueKind.Array, network.GetProperty("sync").GetProperty("nics").ValueKind);
        // Nothing in these tests starts an AES67 stream, so the endpoint list is empty.
        Assert.Equal(0, network.GetProperty("endpoints").GetArrayLength());
    }

    /// <summary>The program's own route table: method, path and policy of the routes that were lost.</summary>
    private static readonly string[] RestoredRoutes =
    [
        "DELETE /api/audio-io/{id} admin", "DELETE /api/channels/{n:int}/audio-schedule/{id} operator",
        "DELETE /api/channels/{n:int}/censor-schedule/{id} operator", "DELETE /api/channels/{n:int}/fill-schedule/{id} operator",
        "DELETE /api/panel/tokens/{id} admin", "DELETE /api/video-decoders/{id:int} admin",
        "DELETE /api/video-encoders/{id:int} admin", "GET /api/aes67/sync viewer",
        "GET /api/audio-encoders viewer", "GET /api/audio-encoders/codec-profiles viewer",
        "GET /api/audio-encoders/{id:int} admin", "GET /api/audio-encoders/{id:int}/data-inputs viewer",
        "GET /api/audio-io viewer", "GET /api/audio-io/{id}/monitor viewer",
        "GET /api/channels/{n:int}/audio-schedule viewer", "GET /api/channels/{n:int}/aux-meters viewer",
        "GET /api/channels/{n:int}/censor-schedule viewer", "GET /api/channels/{n:int}/fill-schedule viewer",
        "GET /api/channels/{n:int}/meter/{tap} viewer", "GET /api/panel/status admin",
        "GET /api/video-decoders/{id:int}/status viewer", "GET /api/video-encoders/{id:int}/config admin",
        "GET /api/video-encoders/{id:int}/data-inputs viewer", "POST /api/audio-decoders/{id:int}/stats/reset operator",
        "POST /api/audio-encoders admin", "POST /api/audio-encoders/{id:int}/stats/reset operator",
        "POST /api/audio-io admin", "POST /api/channels/{n:int}/audio-schedule operator",
        "POST /api/channels/{n:int}/audio/enabled operator", "POST /api/channels/{n:int}/audio/{action} operator",
        "POST /api/channels/{n:int}/censor-schedule operator", "POST /api/channels/{n:int}/delay-license admin",
        "POST /api/channels/{n:int}/fill-schedule operator", "POST /api/panel/tokens admin",
        "POST /api/panel/tokens/{id}/enabled admin", "POST /api/video-decoders/{id:int}/enable admin",
        "POST /api/video-decoders/{id:int}/license admin", "POST /api/video-decoders/{id:int}/stats/reset operator",
        "POST /api/video-encoders/{id:int}/enable admin", "POST /api/video-encoders/{id:int}/license admin",
        "POST /api/video-encoders/{id:int}/stats/reset operator", "PUT /api/audio-encoders/{id:int} admin",
        "PUT /api/audio-io/{id} admin", "PUT /api/channels/{n:int}/audio-config operator",
        "PUT /api/video-decoders/{id:int} admin", "PUT /api/video-encoders/{id:int}/audio-processing operator",
        "PUT /api/video-encoders/{id:int}/config admin", "POST /api/alarms/ack operator",
        "POST /api/alarms/dismiss operator",
    ];

    [Fact]
    public async Task RouteTable_IsTheProgramsOwn_AndEveryRestoredRouteAsksForSignIn()
    {
        var app = Shared.Value;
        // Each endpoint becomes one string per HTTP method, in the form "METHOD pattern policy".
        // An endpoint with no method metadata gets "*". A missing policy leaves a trailing space,
        // so such a route never equals any entry in the list. For example, the sync page yields
        // "GET /api/aes67/sync viewer".
        var mapped = app.Get<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .SelectMany(e => (e.Metadata.GetMetadata<IHttpMethodMetadata>()?.HttpMethods ?? ["*"]).Select(m =>
                $"{m} {e.RoutePattern.RawText} {e.Metadata.GetMetadata<IAuthorizeData>()?.Policy}")).ToHashSet();
        // Every listed entry must appear exactly, including its policy, so a route mapped under a
        // different policy fails here.
        Assert.All(RestoredRoutes, r => Assert.Contains(r, mapped));

        // No other version's path: /control/api and /api/v1, and the admin paths beside the program's own.
        Assert.DoesNotContain(mapped, r => r.Split(' ')[1] is var p && (p.StartsWith("/control/api") || p.StartsWith("/api/v1/")
            || Regex.IsMatch(p, @"^/api/(paneltokens|apiclients|channelstats|panel$|audio/\{|audiofills|fills/\{ch|censor/|encoders/|decoders/|datareceivers|dataroutes)")
            || (p == "/api/users/{id}/role" && !r.StartsWith("POST "))));

        // One client sends no credentials, and the other is an admin session on the same app.
        var anonymous = app.CreateClient();
        var signedIn = await app.AdminAsync();
        // Each placeholder in a pattern is replaced with "1", except {tap}, which becomes "in".
        // For example, "/api/channels/{n:int}/meter/{tap}" becomes "/api/channels/1/meter/in".
        foreach (var (method, path) in RestoredRoutes.Select(r => r.Split(' ')).Select(r => (new HttpMethod(r[0]), Regex.Replace(r[1], @"\{(\w+)[^}]*\}", m => m.Groups[1].Value == "tap" ? "in" : "1"))))
        {
            // Id 1 does not need to exist, because sign-in is refused with 401 before the id is
            // looked up. The signed-in pass that follows reads only the GET routes whose paths
            // contain no "/1/", "meter/" or "audio-io/".
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.SendAsync(new HttpRequestMessage(method, path))).StatusCode);
            // The lists and status reads answer a signed-in caller on a fresh install.
            if (method == HttpMethod.Get && !path.Contains("/1/") && !path.Contains("meter/") && !path.Contains("audio-io/"))
                await JsonOf(await signedIn.GetAsync(path));
        }
    }
}
