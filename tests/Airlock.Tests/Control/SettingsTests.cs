/*
 * Exercises the settings and server routes over HTTP against the shared app reached through
 * Shared, except the panel change, which runs its own program. The Collection attribute puts these
 * tests in one xUnit collection with the other AlarmApp tests, so they don't run in parallel with
 * each other. Settings go in with PUT /api/settings, sometimes as partial sections, and are
 * checked with one GET, so the read-back shows the combined effect of several saves and one
 * refusal.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.Extensions.Hosting;
using static Airlock.Tests.Control.AlarmApp;
using static Airlock.Tests.TestApp;

namespace Airlock.Tests.Control;

/// <summary>Controller settings and the server routes through the program's HTTP API.</summary>
[Collection(nameof(AlarmApp))]
public sealed class SettingsTests
{

    [Fact]
    public async Task Settings_written_read_back_and_a_refused_save_changes_nothing()
    {
        var http = await Shared.Value.AdminAsync();
        // The TCP section needs a port that FreePort reports free, and the read-back below expects
        // that same number.
        int tcpPort = FreePort(SocketType.Stream);
        await JsonOf(await http.PutAsJsonAsync("/api/settings", new
        {
            maxDelayCapSeconds = 45,
            publicBaseUrl = " http://127.0.0.1:5080 ",
            smtp = new { host = "127.0.0.1", port = 2525, security = "none", password = "s3cret", fromAddress = "airlock@example.test" },
            alarmEmail = new { activeHoldoffSeconds = 5, restoredStableSeconds = 10, cooldownSeconds = 60 },
            tcp = new { port = tcpPort, bindAddress = "127.0.0.1", allowList = new[] { " 127.0.0.1 ", "" } },
        }));
        // A section sent again without its secret keeps the stored one.
        await JsonOf(await http.PutAsJsonAsync("/api/settings", new { smtp = new { host = "127.0.0.1", port = 2526, security = "none" } }));
        // An out-of-range value refuses the whole request.
        Assert.Equal(HttpStatusCode.InternalServerError,
            (await http.PutAsJsonAsync("/api/settings", new { maxDelayCapSeconds = 20, alarmEmail = new { activeHoldoffSeconds = -1 } })).StatusCode);

        // The read-back reflects all three saves: the cap stays 45 and the holdoff stays 5 because
        // the refused request changed neither, while the SMTP port is 2526 from the second save.
        var s = await JsonOf(await http.GetAsync("/api/settings"));
        Assert.Equal(45, s.GetProperty("maxDelayCapSeconds").GetInt32());
        Assert.Equal("http://127.0.0.1:5080", s.GetProperty("publicBaseUrl").GetString());
        var smtp = s.GetProperty("smtp");
        Assert.Equal(2526, smtp.GetProperty("port").GetInt32());
        // The password is checked only through passwordSet; it is still true after the second save
        // omitted it.
        Assert.True(smtp.GetProperty("passwordSet").GetBoolean());
        Assert.Equal(5, s.GetProperty("alarmEmail").GetProperty("activeHoldoffSeconds").GetInt32());
        Assert.Equal(tcpPort, s.GetProperty("tcp").GetProperty("port").GetInt32());
        Assert.Equal(new[] { "127.0.0.1" }, s.GetProperty("tcp").GetProperty("allowList").EnumerateArray().Select(a => a.GetString()));
    }

    [Fact]
    public async Task A_control_panel_change_is_answered_and_then_stops_the_program()
    {
        // A separate program, disposed by await using, because this change stops the program, and
        // the shared one must keep serving the other tests.
        await using var app = new TestApp();
        var http = await app.AdminAsync();
        // The stopping token is taken before the save, so a stop that happens right after the
        // response is still seen.
        var stopping = app.Get<IHostApplicationLifetime>().ApplicationStopping;
        await JsonOf(await http.PutAsJsonAsync("/api/settings", new { panel = new { port = FreePort() } }));
        await Until(() => Task.FromResult(stopping.IsCancellationRequested), "the program to stop");
    }

    [Fact]
    public async Task Server_interfaces_metrics_and_audit_routes_answer()
    {
        var http = await Shared.Value.AdminAsync();
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/api/server/status")).StatusCode);
        // At least one reported interface must list the loopback address 127.0.0.1.
        Assert.Contains((await JsonOf(await http.GetAsync("/api/system/network-interfaces"))).EnumerateArray(),
            n => n.GetProperty("addresses").EnumerateArray().Any(a => a.GetString() == "127.0.0.1"));
        var metrics = await http.GetAsync("/api/metrics");
        Assert.Equal("text/plain", metrics.Content.Headers.ContentType?.MediaType);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/api/audit?limit=5")).StatusCode);
        // The backup download only has to be non-empty.
        Assert.True((await http.GetByteArrayAsync("/api/server/backup")).Length > 0);
    }
}
