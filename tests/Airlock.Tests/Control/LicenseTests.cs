using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Airlock.Control;
using Airlock.Control.Redundancy;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Airlock.Tests.Control;

/// <summary>
/// One instance of the program on its own data folder, optionally on a real 127.0.0.1 port (for a
/// peer that connects to it). Used by the licence, redundancy and panel tests.
/// </summary>
internal sealed class LicensedAreaApp : TestApp
{
    public LicensedAreaApp(bool listen = false)
    {
        if (!listen) return;
        UseKestrel(o => o.Listen(IPAddress.Loopback, 0));
        StartServer();
    }

    /// <summary>The port Kestrel bound (listening instances only).</summary>
    public int Port => new Uri(Services.GetRequiredService<IServer>().Features
        .Get<IServerAddressesFeature>()!.Addresses.First()).Port;

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// <summary>Issue 9: the program with no licence, through its HTTP API and the licensing stand-in.</summary>
public sealed class LicenseTests
{
    [Fact]
    public async Task Unlicensed_StatusSaysSo_AndActivationAndTrialAreRefused()
    {
        using var app = new LicensedAreaApp();
        var http = await app.AdminAsync();

        var status = await LicensedAreaApp.JsonOf(await http.GetAsync("/api/license"));
        Assert.False(status.GetProperty("valid").GetBoolean());
        Assert.Equal("none", status.GetProperty("source").GetString());
        Assert.Equal(0, status.GetProperty("channels").GetInt32());
        Assert.Empty(status.GetProperty("features").EnumerateArray());

        // The stand-in refuses every serial and trial: the route answers 400 with its refusal,
        // audits the failure, and the server stays unlicensed.
        var act = await http.PostAsJsonAsync("/api/license/activate", new { serial = "ABCD-1234-EFGH-5678" });
        Assert.Equal(HttpStatusCode.BadRequest, act.StatusCode);
        Assert.Contains("refused", (await act.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        var trial = await http.PostAsJsonAsync("/api/license/trial", new { email = "ops@example.org" });
        Assert.Equal(HttpStatusCode.BadRequest, trial.StatusCode);
        Assert.Contains("refused", (await trial.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        Assert.False((await LicensedAreaApp.JsonOf(await http.GetAsync("/api/license"))).GetProperty("valid").GetBoolean());
        var server = await LicensedAreaApp.JsonOf(await http.GetAsync("/api/server/status"));
        Assert.False(server.GetProperty("licensed").GetBoolean());
        Assert.StartsWith("Unlicensed", server.GetProperty("licenseWarning").GetString());
        var audit = await LicensedAreaApp.JsonOf(await http.GetAsync("/api/audit"));
        var actions = audit.GetProperty("items").EnumerateArray().Select(e => e.GetProperty("action").GetString()).ToList();
        Assert.Contains("LICENSE_ACTIVATE_FAILED", actions);
        Assert.Contains("LICENSE_TRIAL_FAILED", actions);
    }

    /// <summary>
    /// The 30-minute unlicensed cap, on the program's own receivers, with the limiter's clock
    /// driven by the test: nothing stops before 30 minutes; at 30 the data receivers stop, and a
    /// receiver added later is stopped again on the next check.
    /// </summary>
    [Fact]
    public async Task UnlicensedRuntimeCap_StopsDataReceiversAt30Minutes_AndKeepsThemStopped()
    {
        using var app = new LicensedAreaApp();
        var http = await app.AdminAsync();
        var first = TestApp.FreePort();
        await AddReceiverAsync(http, first);
        await LicensedAreaApp.Until(() => Task.FromResult(Accepts(first)), "the receiver to listen");

        var clock = DateTime.UtcNow;
        var limiter = new UnlicensedRuntimeLimiter(app.Get<LicenseService>(), app.Get<Db>(), app.Get<AuditService>(),
            app.Get<Serilog.ILogger>(), app.Get<DataReceiverManager>(), app.Get<ScriptEngineService>(),
            app.Get<AlertMailer>(), app.Get<ConfigChangeBus>(), () => app.Get<RedundancyService>().ControlsLocked,
            () => clock);
        await limiter.TickAsync();
        clock += UnlicensedRuntimeLimiter.Cap - TimeSpan.FromSeconds(1);
        await limiter.TickAsync();
        Assert.False(limiter.Capped);
        Assert.True(Accepts(first));

        clock += TimeSpan.FromSeconds(1);
        await limiter.TickAsync();
        Assert.True(limiter.Capped);
        Assert.False(Accepts(first));

        // Adding a receiver reconciles the receiver manager, which starts every enabled receiver again.
        var second = TestApp.FreePort();
        await AddReceiverAsync(http, second);
        clock += TimeSpan.FromMinutes(1);
        await limiter.TickAsync();
        Assert.False(Accepts(first));
        Assert.False(Accepts(second));

        var audit = await LicensedAreaApp.JsonOf(await http.GetAsync("/api/audit"));
        Assert.Single(audit.GetProperty("items").EnumerateArray(), e => e.GetProperty("action").GetString() == "UNLICENSED_RUNTIME_CAP");
    }

    private static async Task AddReceiverAsync(HttpClient http, int port) =>
        await LicensedAreaApp.JsonOf(await http.PostAsJsonAsync("/api/receivers", new
        {
            name = "rx" + port, kind = "tcpServer", port, bindAddress = "127.0.0.1", framing = "lines",
            enabled = true, keepAliveIntervalSec = 30, host = "",
        }));

    private static bool Accepts(int port)
    {
        using var c = new TcpClient();
        try { c.Connect(IPAddress.Loopback, port); return true; }
        catch (SocketException) { return false; }
    }
}
