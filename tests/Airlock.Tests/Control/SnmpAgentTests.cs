using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using static Airlock.Tests.Control.AlarmApp;
using static Airlock.Tests.TestApp;

namespace Airlock.Tests.Control;

/// <summary>The SNMP agent, set up through PUT /api/settings and read with Debian's snmpget (package snmp).</summary>
[Collection(nameof(AlarmApp))]
public sealed class SnmpAgentTests
{
    private const string Root = "1.3.6.1.4.1.99999.134";
    private const int Channel = 714;

    /// <summary>snmpget against the agent on 127.0.0.1; -OQv prints just the values.</summary>
    private static async Task<(int Exit, string Output)> SnmpGet(int port, string community, params string[] oids)
    {
        var psi = new ProcessStartInfo("snmpget") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "-v2c", "-c", community, "-t", "1", "-r", "0", "-OQv", $"127.0.0.1:{port}" }.Concat(oids))
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        return (p.ExitCode, (await output).Trim());
    }

    [Fact]
    public async Task Agent_serves_alarm_values_on_the_read_community_only()
    {
        var app = Shared.Value;
        var http = await app.AdminAsync();
        app.DownAudioChannel(Channel, "Talk");
        int port = FreePort(SocketType.Dgram);
        await JsonOf(await http.PutAsJsonAsync("/api/settings", new
        {
            snmp = new { enabled = true, port, bindAddress = "127.0.0.1", readCommunity = "airlock" },
        }));

        // The save restarts the listener; the first answer comes once it has bound.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        (int Exit, string Output) got;
        while ((got = await SnmpGet(port, "airlock", $"{Root}.1.0", $"{Root}.10.1.7.{Channel}")).Exit != 0 && DateTime.UtcNow < deadline) { }
        Assert.Equal(0, got.Exit);
        Assert.Equal(new[] { "1", "\"ALARM_AUDIO_DOWN\"" }, got.Output.Split('\n', StringSplitOptions.TrimEntries));

        // A wrong community gets no answer at all.
        Assert.NotEqual(0, (await SnmpGet(port, "public", $"{Root}.1.0")).Exit);
    }
}
