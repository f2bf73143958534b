using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Airlock.Control;
using static Airlock.Tests.Control.AlarmApp;
using static Airlock.Tests.TestApp;

namespace Airlock.Tests.Control;

/// <summary>Alarms through the program: listed, acknowledged and mailed; the SMTP test route.</summary>
[Collection(nameof(AlarmApp))]
public sealed class AlarmTests
{
    private const int Channel = 714;

    private static async Task<JsonElement> AlarmRowAsync(HttpClient http) =>
        Assert.Single((await JsonOf(await http.GetAsync("/api/alarms"))).GetProperty("alarms").EnumerateArray(),
            a => a.GetProperty("channel").GetInt32() == Channel);

    [Fact]
    public async Task Channel_alarm_is_listed_acknowledged_and_mailed()
    {
        var app = Shared.Value;
        var http = await app.AdminAsync();
        using var smtp = new SmtpSink();
        using var hook = new WebhookSink();
        // Only the mail server is set: the alarm e-mail timings stay at their defaults.
        await JsonOf(await http.PutAsJsonAsync("/api/settings", new
        {
            smtp = new { host = "127.0.0.1", port = smtp.Port, security = "none", fromAddress = "airlock@example.test" },
        }));
        var group = (await JsonOf(await http.PostAsJsonAsync("/api/alert-groups", new { name = "ops", emails = new[] { "ops@example.test" }, webhookUrls = new[] { hook.Url } })))
            .GetProperty("id").GetString();
        app.DownAudioChannel(Channel, "Talk");
        Assert.Equal(HttpStatusCode.Accepted,
            (await http.PostAsJsonAsync($"/api/channels/{Channel}/alarm-alert-groups", new { groupIds = new[] { group } })).StatusCode);

        var row = await AlarmRowAsync(http);
        Assert.Equal("ALARM_AUDIO_DOWN", row.GetProperty("code").GetString());
        Assert.Equal("critical", row.GetProperty("severity").GetString());
        Assert.False(row.GetProperty("acked").GetBoolean());

        // An ack made against an older raise is refused; one against the raise shown is recorded.
        var since = row.GetProperty("sinceUtc").GetDateTime();
        object Ack(DateTime at) => new { channel = Channel, channelName = "Talk", code = "ALARM_AUDIO_DOWN", sinceUtc = at };
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync("/api/alarms/ack", Ack(since.AddSeconds(-5)))).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await http.PostAsJsonAsync("/api/alarms/ack", Ack(since))).StatusCode);
        row = await AlarmRowAsync(http);
        Assert.True(row.GetProperty("acked").GetBoolean());
        Assert.Equal("admin", row.GetProperty("ackedBy").GetString());

        // The notifier mails the alarm to the channel's group once it has been present for the
        // default 15 s holdoff (driven here with its own clock).
        var notifier = new AlarmNotifier(app.Get<ChannelManager>(), app.Get<AudioDelayService>(), app.Get<Db>(),
            app.Get<AlertMailer>(), app.Get<Serilog.ILogger>());
        notifier.Tick(1_000);
        notifier.Tick(16_000);
        var mail = await smtp.Message.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Contains("ops@example.test", mail);
        Assert.Contains("(ALARM_AUDIO_DOWN)", mail);
        Assert.Contains("State: ACTIVE", mail);

        // The group's webhook gets the alarm too, and passes the webhook test.
        async Task<string> Posted(string what)
        {
            string body;
            while (!(body = await hook.Bodies.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(15))).Contains(what)) { }
            return body;
        }
        Assert.Contains("\"active\":true", await Posted("ALARM_AUDIO_DOWN"));
        await JsonOf(await http.PostAsync($"/api/alert-groups/{group}/webhook-test", null));
        await Posted("\"type\":\"test\"");
    }

    [Fact]
    public void Chip_counts_the_visible_alarm_and_not_the_dismissed_one()
    {
        var overlay = new AlarmOverlayService();
        var since = DateTime.UtcNow;
        var alarm = new ActiveAlarm(Channel, "Talk", "ALARM_AUDIO_DOWN", "Audio down", "audio", "critical", since);

        var (rows, chip) = overlay.Apply([alarm]);
        Assert.Single(rows);
        Assert.Equal(1, chip);

        Assert.True(overlay.Dismiss(alarm, since));
        (rows, chip) = overlay.Apply([alarm]);
        Assert.Empty(rows);
        Assert.Equal(0, chip);
    }

    [Fact]
    public async Task Smtp_test_reports_a_refused_connection()
    {
        var http = await Shared.Value.AdminAsync();
        // A port that was just free: nothing listens there, so the connect is refused.
        int port = FreePort(SocketType.Stream);
        await JsonOf(await http.PutAsJsonAsync("/api/settings", new
        {
            smtp = new { host = "127.0.0.1", port, security = "none", fromAddress = "airlock@example.test" },
        }));

        var refused = await http.PostAsJsonAsync("/api/settings/smtp-test", new { toAddress = "ops@example.test" });
        Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
        Assert.Contains("SMTP test failed.", await refused.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/api/settings/smtp-test", new { toAddress = " " })).StatusCode);
    }
}
