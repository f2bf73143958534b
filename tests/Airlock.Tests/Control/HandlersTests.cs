using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Airlock.Tests.Control;

/// <summary>LWRP mappings and audio decoders through the program's HTTP API.</summary>
public sealed class HandlersTests
{
    private static readonly Lazy<App> Shared = new(() => new App());

    private sealed class App : WebApplicationFactory<Program>
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("airlock-handlers-").FullName;

        protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder) =>
            builder.UseSetting("DataDir", _dir);

        public async Task<HttpClient> AdminAsync()
        {
            var http = CreateClient();
            var login = await http.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "airlock-change-me" });
            login.EnsureSuccessStatusCode();
            var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return http;
        }
    }

    private static async Task<JsonElement> JsonOf(HttpResponseMessage r) => await r.Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task LwrpGpoMapping_OwnsItsPin_AndGoesWithItsDevice()
    {
        var http = await Shared.Value.AdminAsync();
        var dev = await http.PostAsJsonAsync("/api/lwrp/devices", new
        {
            name = "desk", ipAddress = "127.0.0.1", port = 1, enabled = false, applyDefaultTemplate = false,
        });
        Assert.Equal(HttpStatusCode.OK, dev.StatusCode);
        var deviceId = (await JsonOf(dev)).GetProperty("id").GetString();

        object Gpo(string source, string mode) => new { deviceId, port = 2, pinIndex = 0, source, mode, pulseMs = 100, activeLevel = "low", restingLevel = "high", enabled = true };
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync("/api/lwrp/mappings/gpo", Gpo("serverAlarm", "held"))).StatusCode);
        // The pin is owned by the first enabled mapping; an event source can only pulse.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync("/api/lwrp/mappings/gpo", Gpo("serverAlarm", "held"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/lwrp/mappings/gpo", Gpo("dumped", "held"))).StatusCode);
        // A GPI mapping needs a known channel unless it runs a script, which needs a scriptId.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/lwrp/mappings/gpi",
            new { deviceId, port = 1, pinIndex = 0, channelId = 999, command = "dump" })).StatusCode);
        var noScript = await http.PostAsJsonAsync("/api/lwrp/mappings/gpi",
            new { deviceId, port = 1, pinIndex = 0, channelId = 0, command = "runscript" });
        Assert.Contains("requires scriptId", (await JsonOf(noScript)).GetProperty("error").GetString());

        // Deleting the device takes its mappings with it.
        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"/api/lwrp/devices/{deviceId}")).StatusCode);
        Assert.Equal(0, (await JsonOf(await http.GetAsync($"/api/lwrp/mappings/gpo?deviceId={deviceId}"))).GetArrayLength());
        Assert.Equal(HttpStatusCode.NotFound, (await http.DeleteAsync($"/api/lwrp/devices/{deviceId}")).StatusCode);
    }

    [Fact]
    public async Task AudioDecoder_Created_RefusedASeatItHasNot_AndDeleted()
    {
        var http = await Shared.Value.AdminAsync();
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/audio-decoders", new { name = "   " })).StatusCode);
        var created = await http.PostAsJsonAsync("/api/audio-decoders", new { name = " Studio " });
        var row = await JsonOf(created);
        Assert.Equal("Studio", row.GetProperty("name").GetString());
        var id = row.GetProperty("id").GetInt32();

        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsJsonAsync($"/api/audio-decoders/{id}", new { name = "x" })).StatusCode);
        // Without a licence there are no ADECODE seats to assign.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync($"/api/audio-decoders/{id}/license", new { assigned = true })).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await http.DeleteAsync($"/api/audio-decoders/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"/api/audio-decoders/{id}")).StatusCode);
    }
}
