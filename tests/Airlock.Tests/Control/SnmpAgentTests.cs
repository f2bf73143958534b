/*
 * Tests the SNMP agent from outside the process: each test turns it on through PUT /api/settings
 * on a fresh UDP port, then runs the net-snmp command-line tools and checks their exit codes and
 * printed values. Saving the settings restarts the listener, so the first query of each test is
 * retried until it succeeds or a 10-second deadline passes. All tests run on the shared AlarmApp
 * fixture, so channels and alarm states set here stay in its database for other tests.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Airlock.Control;
using Airlock.Engine;
using static Airlock.Tests.Control.AlarmApp;
using static Airlock.Tests.TestApp;

namespace Airlock.Tests.Control;

/// <summary>The SNMP agent, set up through PUT /api/settings and read with Debian's snmpget (package snmp).</summary>
[Collection(nameof(AlarmApp))]
public sealed class SnmpAgentTests
{
    /// <summary>
    /// OID prefix for every query: ".1.0" below it is a scalar, and
    /// ".10.1.&lt;column&gt;.&lt;channel&gt;" addresses one table cell, such as column 7 (alarm) or
    /// 12 (lock state) of a channel row.
    /// </summary>
    private const string Root = "1.3.6.1.4.1.99999.134";
    /// <summary>
    /// Channel row the first test reads after forcing it into the audio-down alarm.
    /// </summary>
    private const int Channel = 714;

    /// <summary>snmpget or snmpset against the agent on 127.0.0.1; -OQv prints just the values.</summary>
    private static async Task<(int Exit, string Output)> Snmp(string tool, int port, string community, params string[] args)
    {
        // Both streams are redirected so the tool's output can be captured and its error text kept
        // off the console.
        var psi = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        // "-t 1 -r 0" gives a one-second timeout with no retries, so an attempt against a listener
        // that has not yet bound fails fast and the polling loops below stay tight.
        foreach (var a in new[] { "-v2c", "-c", community, "-t", "1", "-r", "0", "-OQv", $"127.0.0.1:{port}" }.Concat(args))
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Reading stdout starts before stderr is drained, so neither pipe can fill and stall the
        // tool while the other is awaited; the stderr text is thrown away.
        var output = p.StandardOutput.ReadToEndAsync();
        await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        // Trimming drops the trailing newline, so splitting on '\n' yields exactly one element per
        // requested value.
        return (p.ExitCode, (await output).Trim());
    }

    [Fact]
    public async Task Agent_serves_alarm_values_on_the_read_community_only()
    {
        var app = Shared.Value;
        var http = await app.AdminAsync();
        // Raises the audio-down alarm on the channel, which the table's column 7 for that row
        // should then report.
        app.DownAudioChannel(Channel, "Talk");
        // A free UDP port is used so the agent never collides with another listener on a fixed
        // port.
        int port = FreePort(SocketType.Dgram);
        await JsonOf(await http.PutAsJsonAsync("/api/settings", new
        {
            snmp = new { enabled = true, port, bindAddress = "127.0.0.1", readCommunity = "airlock" },
        }));

        // The save restarts the listener; the first answer comes once it has bound.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        (int Exit, string Output) got;
        // The loop body is empty: each condition check is one snmpget bounded by its one-second
        // timeout, and the loop ends on the first success or when the deadline passes.
        while ((got = await Snmp("snmpget", port, "airlock", $"{Root}.1.0", $"{Root}.10.1.7.{Channel}")).Exit != 0 && DateTime.UtcNow < deadline) { }
        Assert.Equal(0, got.Exit);
        // Two OIDs were requested, so two lines come back: the scalar gives 1 and the channel's
        // alarm cell gives the quoted alarm name.
        Assert.Equal(new[] { "1", "\"ALARM_AUDIO_DOWN\"" }, got.Output.Split('\n', StringSplitOptions.TrimEntries));

        // A wrong community gets no answer at all.
        Assert.NotEqual(0, (await Snmp("snmpget", port, "public", $"{Root}.1.0")).Exit);
    }

    [Fact]
    public async Task Getbulk_interleaves_the_repeating_varbinds_per_round()
    {
        var app = Shared.Value;
        var http = await app.AdminAsync();
        // Two extra channels make sure the table has at least two rows for the two GETBULK rounds.
        foreach (var id in new[] { 717, 718 })
            app.Get<Db>().Channels.Upsert(new ChannelDoc { Id = id, Name = $"Bulk {id}" });
        int port = FreePort(SocketType.Dgram);
        await JsonOf(await http.PutAsJsonAsync("/api/settings", new
        {
            snmp = new { enabled = true, port, bindAddress = "127.0.0.1", readCommunity = "airlock" },
        }));

        // Two rounds over the name column (.1) and the lock-state column (.12): name, lock, name, lock.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        (int Exit, string Output) got;
        // "-Cn0" means no non-repeaters and "-Cr2" means two repetitions, so the two column OIDs
        // give 2 rounds × 2 varbinds = 4 values, ordered round by round.
        while ((got = await Snmp("snmpbulkget", port, "airlock", "-Cn0", "-Cr2", $"{Root}.10.1.1", $"{Root}.10.1.12")).Exit != 0 && DateTime.UtcNow < deadline) { }
        Assert.Equal(0, got.Exit);
        // Names come back as quoted strings and depend on which rows sort first in the shared
        // database, so only their position is checked; the lock-state values must be 0.
        Assert.Equal(new[] { "name", "0", "name", "0" },
            got.Output.Split('\n', StringSplitOptions.TrimEntries).Select(v => v.StartsWith('"') ? "name" : v));
    }

    [Fact]
    public async Task Set_take_then_silence_builds_then_dumps_an_audio_channel()
    {
        const int ch = 715;
        var app = Shared.Value;
        var http = await app.AdminAsync();
        // An audio channel with a 2000 ms delay and a 50% build rate gives room to build past 500
        // ms within the waits below.
        app.Get<Db>().Channels.Upsert(new ChannelDoc { Id = ch, Name = "Snmp", Kind = ChannelKind.Audio,
            Audio = new AudioDelaySettings { DelaySizeMs = 2000, BuildRatePct = 50 } });
        await app.Get<AudioDelayService>().SetEnabledAsync(ch, true);
        // The finally block turns the delay off again so the shared app does not keep processing
        // this channel for other tests.
        try
        {
            int port = FreePort(SocketType.Dgram);
            await JsonOf(await http.PutAsJsonAsync("/api/settings", new
            {
                snmp = new { enabled = true, port, bindAddress = "127.0.0.1", readCommunity = "airlock", writeCommunity = "airlock-rw" },
            }));
            // Picks this channel's status object out of the list of all audio channels on each
            // call, so every read is fresh.
            async Task<JsonElement> Status() => (await JsonOf(await http.GetAsync("/api/audio-channels"))).EnumerateArray()
                .Single(c => c.GetProperty("channelId").GetInt32() == ch).GetProperty("status");
            async Task<int> Depth() => (await Status()).GetProperty("depthMs").GetInt32();
            // Commands are only sent once the audio core reports a numeric heartbeat age under a
            // second, that is, once it is running.
            await Until(async () => (await Status()).GetProperty("heartbeatAgeSeconds") is { ValueKind: JsonValueKind.Number } age
                                    && age.GetDouble() < 1, "the audio core to beat");
            // Writing to the lock-state cell of this channel's row is the command path; it needs
            // the write community set above.
            string cmd = $"{Root}.10.1.12.{ch}";

            // Code 1 (take) builds the delay; once the agent has bound, the SET answers.
            await Until(async () => (await Snmp("snmpset", port, "airlock-rw", cmd, "i", "1")).Exit == 0, "the SET to answer");
            // Depth is kept outside the lambda so the last reading from the build wait can serve
            // as the baseline for the dump.
            int depth = 0;
            await Until(async () => (depth = await Depth()) > 500, "the delay to build");
            // Code 4 (silence) dumps it.
            Assert.Equal(0, (await Snmp("snmpset", port, "airlock-rw", cmd, "i", "4")).Exit);
            int before = depth;
            // A copy of the depth is compared, and it must drop by more than 200 ms, for example
            // from 600 to under 400.
            await Until(async () => await Depth() < before - 200, "the delay to dump");
        }
        finally { await app.Get<AudioDelayService>().SetEnabledAsync(ch, false); }
    }
}
