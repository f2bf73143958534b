/*
 * Drives LWRP device mappings and audio decoders through the program's HTTP API, signed in as
 * admin. Both tests share one program started on first use. One test checks GPO pin ownership and
 * source rules, GPI checks, and that deleting a device removes its mappings. The other checks
 * decoder name handling, licence seat refusal and deletion.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static Airlock.Tests.TestApp;

namespace Airlock.Tests.Control;

/// <summary>LWRP mappings and audio decoders through the program's HTTP API.</summary>
public sealed class HandlersTests
{
    /// <summary>
    /// Started on first use and shared by both tests.
    /// </summary>
    private static readonly Lazy<TestApp> Shared = new(() => new TestApp());

    [Fact]
    public async Task LwrpGpoMapping_OwnsItsPin_AndGoesWithItsDevice()
    {
        var http = await Shared.Value.AdminAsync();
        // The device is created disabled, pointing at port 1 on the loopback address.
        var dev = await http.PostAsJsonAsync("/api/lwrp/devices", new
        {
            name = "desk", ipAddress = "127.0.0.1", port = 1, enabled = false, applyDefaultTemplate = false,
        });
        Assert.Equal(HttpStatusCode.OK, dev.StatusCode);
        var deviceId = (await JsonOf(dev)).GetProperty("id").GetString();

        // Builds a GPO mapping on port 2, pin 0, for this device; only the source and mode vary.
        object Gpo(string source, string mode) => new { deviceId, port = 2, pinIndex = 0, source, mode, pulseMs = 100, activeLevel = "low", restingLevel = "high", enabled = true };
        // The first enabled mapping on the pin is accepted.
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync("/api/lwrp/mappings/gpo", Gpo("serverAlarm", "held"))).StatusCode);
        // The pin is owned by the first enabled mapping; an event source can only pulse.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync("/api/lwrp/mappings/gpo", Gpo("serverAlarm", "held"))).StatusCode);
        // The dumped source is refused in held mode, since event sources can only pulse.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/lwrp/mappings/gpo", Gpo("dumped", "held"))).StatusCode);
        // A GPI mapping needs a known channel unless it runs a script, which needs a scriptId.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/lwrp/mappings/gpi",
            new { deviceId, port = 1, pinIndex = 0, channelId = 999, command = "dump" })).StatusCode);
        // The runscript command with no scriptId is refused, and its error text names the missing
        // field.
        var noScript = await http.PostAsJsonAsync("/api/lwrp/mappings/gpi",
            new { deviceId, port = 1, pinIndex = 0, channelId = 0, command = "runscript" });
        Assert.Contains("requires scriptId", (await noScript.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        // Deleting the device takes its mappings with it.
        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"/api/lwrp/devices/{deviceId}")).StatusCode);
        // After the device is deleted, listing its GPO mappings returns an empty array.
        Assert.Equal(0, (await JsonOf(await http.GetAsync($"/api/lwrp/mappings/gpo?deviceId={deviceId}"))).GetArrayLength());
        // A second delete of the same device answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.DeleteAsync($"/api/lwrp/devices/{deviceId}")).StatusCode);
    }

    [Fact]
    public async Task AudioDecoder_Created_RefusedASeatItHasNot_AndDeleted()
    {
        var http = await Shared.Value.AdminAsync();
        // A name of only spaces is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/audio-decoders", new { name = "   " })).StatusCode);
        // Surrounding spaces are trimmed from the stored name, as the next check shows.
        var created = await http.PostAsJsonAsync("/api/audio-decoders", new { name = " Studio " });
        var row = await JsonOf(created);
        Assert.Equal("Studio", row.GetProperty("name").GetString());
        var id = row.GetProperty("id").GetInt32();

        // A PUT naming only "x" is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsJsonAsync($"/api/audio-decoders/{id}", new { name = "x" })).StatusCode);
        // Without a licence there are no ADECODE seats to assign.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync($"/api/audio-decoders/{id}/license", new { assigned = true })).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await http.DeleteAsync($"/api/audio-decoders/{id}")).StatusCode);
        // After deletion the decoder is no longer found.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"/api/audio-decoders/{id}")).StatusCode);
    }
}
