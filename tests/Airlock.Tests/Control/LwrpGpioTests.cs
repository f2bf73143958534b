using System.Net.Http.Json;
using System.Text.Json;
using Airlock.Control;
using Airlock.Engine;
using LwrpDeviceStandIn;

namespace Airlock.Tests.Control;

/// <summary>
/// LWRP GPIO as the program joins it. A stand-in device on 127.0.0.1 is added over the
/// HTTP API; its GPI presses become channel commands and channel states drive its pins.
/// </summary>
public sealed class LwrpGpioTests : IAsyncLifetime
{
    /// <summary>
    /// The rig is shared through a static `Lazy`, so mappings made by one test stay in the program
    /// for later ones.
    /// </summary>
    private readonly ControlRig _rig = ControlRig.Shared.Value;
    /// <summary>
    /// Four GPI and four GPO ports, which the setup's count of 8 pin entries depends on.
    /// </summary>
    private readonly LwrpDevice _device = new(gpiPorts: 4, gpoPorts: 4);
    private HttpClient _http = null!;
    /// <summary>
    /// Stays empty until the device is added, which tells `DisposeAsync` whether there is anything
    /// to delete.
    /// </summary>
    private string _id = "";

    public async Task InitializeAsync()
    {
        // The device must listen before it is added, since the program connects to `_device.Port`.
        _device.Start();
        _http = await _rig.AdminAsync(ControlRig.Gpio);
        _id = (await ControlRig.JsonOf(await _http.PostAsJsonAsync("/api/lwrp/devices",
            new { name = "stand-in", ipAddress = "127.0.0.1", port = _device.Port, applyDefaultTemplate = false }))).GetProperty("id").GetString()!;
        // Both dumps are in (GPI and GPO ports alike), and the write probe went unrefused.
        await ControlRig.Until(async () =>
            (await ControlRig.JsonOf(await _http.GetAsync($"/api/lwrp/devices/{_id}/pins"))).GetArrayLength() == 8, "the GPIO dumps");
        // Assigned inside the polling lambda, so after the wait it holds the last device status
        // read.
        JsonElement status = default;
        await ControlRig.Until(async () =>
        {
            status = (await ControlRig.JsonOf(await _http.GetAsync("/api/lwrp/devices"))).EnumerateArray().Single(d => d.GetProperty("id").GetString() == _id);
            return status.GetProperty("gpiWritable").ValueKind == JsonValueKind.True;
        }, "the write probe");
        // The program saw all four of the device's GPO ports, and `capabilityMismatch` is null.
        Assert.Equal(4, status.GetProperty("gpoPortsSeen").GetInt32());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("capabilityMismatch").ValueKind);
    }

    [Fact]
    public async Task GpiFallingEdge_MappedToDump_ReachesTheAudioChannel()
    {
        const int ch = ControlRig.Gpio;
        await ControlRig.JsonOf(await _http.PostAsJsonAsync("/api/lwrp/mappings/gpi",
            new { deviceId = _id, port = 2, pinIndex = 0, channelId = ch, command = "dump" }));

        _device.SetGpi(2, 0, high: false);   // pressed: a dump
        _device.SetGpi(2, 0, high: true);    // released: nothing (falling edge only)
        _device.SetGpi(2, 1, high: false);   // an unmapped pin: nothing
        _device.SetGpi(2, 0, high: false);   // pressed again: a second dump

        List<JsonElement> dumps = [];
        // The audit principal is the device id, then the port and the pin: pin index 0 on port 2
        // shows as "2.1". Waiting for at least two entries and then asserting exactly two shows
        // that the release and the unmapped pin added none.
        await ControlRig.Until(async () => (dumps = (await ControlRig.AuditAsync(_http, ch, "AUDIO_CMD"))
            .Where(e => e.GetProperty("principal").GetString() == $"{_id}/2.1").ToList()).Count >= 2, "the GPIO dumps");
        Assert.Equal(2, dumps.Count);
        Assert.All(dumps, e =>
        {
            Assert.Equal("gpio", e.GetProperty("source").GetString());
            Assert.Contains("Dump", e.GetProperty("detail").GetString());
        });
    }

    [Fact]
    public async Task SimulatedGpi_FiresTheGpiMapping_AndTheMappingStatusFollows()
    {
        var map = (await ControlRig.JsonOf(await _http.PostAsJsonAsync("/api/lwrp/mappings/gpi",
            new { deviceId = _id, port = 1, pinIndex = 0, channelId = ControlRig.Gpio, command = "dump" }))).GetProperty("id").GetString();
        // Reads the mapping's `active` flag from the status route, returning null when the flag is
        // JSON null.
        async Task<bool?> Active() => (await ControlRig.JsonOf(await _http.GetAsync("/api/lwrp/mappings/status"))).GetProperty("gpi")
            .EnumerateArray().Single(m => m.GetProperty("id").GetString() == map).GetProperty("active") is { ValueKind: not JsonValueKind.Null } a ? a.GetBoolean() : null;
        Task Simulate(bool high) => _http.PostAsJsonAsync("/api/lwrp/gpi/set", new { deviceId = _id, port = 1, pinIndex = 0, high });

        // Before any press the flag is false, not null.
        Assert.False(await Active());
        await Simulate(high: false);
        await ControlRig.Until(async () => (await ControlRig.AuditAsync(_http, ControlRig.Gpio, "AUDIO_CMD"))
            .Any(e => e.GetProperty("principal").GetString() == $"{_id}/1.1"), "the GPI mapping's dump");
        Assert.True(await Active());
        await Simulate(high: true);
        // The flag may lag the release, so the test polls until it reads false again.
        await ControlRig.Until(async () => await Active() == false, "the mapping status back at rest");
    }

    [Fact]
    public async Task HeldGpoMapping_FollowsTheChannelState_OnTheDevice()
    {
        const int ch = ControlRig.Gpio;
        // The mapping drives pin index 1 on port 3 from the channel's in-delay state.
        await ControlRig.JsonOf(await _http.PostAsJsonAsync("/api/lwrp/mappings/gpo",
            new { deviceId = _id, port = 3, pinIndex = 1, source = "inDelay", channelId = ch }));
        // The device's port 3 reads back as five characters, all high at rest.
        Assert.Equal("hhhhh", _device.Pins("gpi", 3));   // live: resting high, nothing written
        // The mapping owns the pin: a manual write without override is refused.
        Assert.Equal(System.Net.HttpStatusCode.Conflict, (await _http.PostAsJsonAsync("/api/lwrp/gpo/set",
            new { deviceId = _id, port = 3, pinIndex = 1, high = false })).StatusCode);

        Assert.Equal(System.Net.HttpStatusCode.Accepted, (await _http.PostAsync($"/api/channels/{ch}/audio/build", null)).StatusCode);
        // After the build the second character, pin index 1, goes low, because the tally is active
        // low.
        await ControlRig.Until(() => Task.FromResult(_device.Pins("gpi", 3) == "hlhhh"), "the in-delay tally");   // active low

        Assert.Equal(System.Net.HttpStatusCode.Accepted, (await _http.PostAsync($"/api/channels/{ch}/audio/exit", null)).StatusCode);
        await ControlRig.Until(() => Task.FromResult(_device.Pins("gpi", 3) == "hhhhh"), "the tally back at rest");
    }

    [Fact]
    public async Task HeldCensorMapping_OnAVideoChannel_RaisesTheVideoCensor()
    {
        // The channel is created with only a name; the reply's `channels` value is used as its id.
        var cam = (await ControlRig.JsonOf(await _http.PostAsJsonAsync("/api/channels", new { name = "cam" }))).GetProperty("channels").GetInt32();
        // `activeOn = "held"` makes the censor follow the switch while it is held, rather than
        // firing on one edge.
        await ControlRig.JsonOf(await _http.PostAsJsonAsync("/api/lwrp/mappings/gpi",
            new { deviceId = _id, port = 4, pinIndex = 0, channelId = cam, command = "censor", activeOn = "held" }));

        _device.SetGpi(4, 0, high: false);   // switch held down: censor on
        await ControlRig.Until(async () => (await ControlRig.AuditAsync(_http, cam, "CENSORON"))
            .Any(e => e.GetProperty("principal").GetString() == $"{_id}/4.1"), "the video censor");
    }

    [Fact]
    public void StaticRelaySwitchedOnThenOff_FiredInOneSweep_LeavesTheLampOff()
    {
        // A video channel 2 s into its delay (no audio delay), on a clock of the test's own.
        const int ch = 90;
        // The relay reads the time from this variable, so the test advances it by assignment.
        long now = 0;
        var converged = 0;
        // An idle, disabled audio status, so only the 2000 ms video delay applies.
        var noAudio = new AudioDelayStatus(false, false, null, 0, false, AudioDelayState.Idle, 0, null, null, null);
        // The relay is given constant answers: every channel is `Delayed` with a 2000 ms delay.
        // The convergence callback counts its calls in `converged`.
        var relay = new GpioDelayRelay(_rig.Get<Db>(), _rig.Get<AuditService>(), _ => ChannelState.Delayed, _ => 2000,
            _ => noAudio, _ => 0, _ => { }, () => converged++, _ => { }, _rig.Get<Serilog.ILogger>(), () => now);

        // Both inputs arrive at time 0, so each becomes due 2000 ms later.
        relay.OnRelayInput(ch, "static 3", true);
        relay.OnRelayInput(ch, "static 3", false);
        // At 2500 ms both are past the 2000 ms delay, so a single sweep fires both.
        now = 2500;
        relay.SweepOnce();

        // Two convergences, one per input, and the later off leaves the static lamp off.
        Assert.Equal(2, converged);
        Assert.False(relay.StaticActive(ch, 3));
    }

    public async Task DisposeAsync()
    {
        if (_id != "") await _http.DeleteAsync($"/api/lwrp/devices/{_id}");
        await _device.DisposeAsync();
    }
}
