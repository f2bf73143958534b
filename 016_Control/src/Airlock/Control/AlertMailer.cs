using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Hosting;
using MimeKit;

namespace Airlock.Control;

/// <summary>
/// Notifications: e-mail through the SMTP server in the settings (MailKit) and webhooks (JSON POST,
/// signed with the group's secret) to alert groups. Alarm, dump and system alerts are queued by their
/// producers and sent in the background, so a slow or dead mail server never stalls a channel; the test
/// sends run at once so the caller sees the outcome. While <see cref="Suppress"/> says so (a backup that
/// has not taken over) nothing is queued.
/// </summary>
public sealed class AlertMailer : BackgroundService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly Db _db;
    private readonly ILogger _log;
    private readonly Channel<Outgoing> _queue = Channel.CreateUnbounded<Outgoing>();

    private sealed record Outgoing(string Subject, string Body, List<AlertGroupDoc> Groups, object Payload);

    public AlertMailer(Db db, ILogger log)
    {
        _db = db;
        _log = log;
    }

    /// <summary>True while alerts must not go out (redundancy backup).</summary>
    public Func<bool>? Suppress { get; set; }

    /// <summary>
    /// An alarm assert or restore, to the channel's alarm alert groups (channel-less encode/decode/IO
    /// alarms: every group), each group filtered by its alarm categories (none = all) and its
    /// NotifyActive/NotifyRestored choice.
    /// </summary>
    public void QueueAlarmAlert(AlarmAlert a)
    {
        var doc = _db.Channels.FindById(a.Channel);
        var groups = (doc != null ? Groups(doc.AlarmAlertGroupIds) : _db.AlertGroups.FindAll().ToList())
            .Where(g => g.AlarmCategories == null || g.AlarmCategories.Count == 0 || g.AlarmCategories.Contains(a.Category))
            .Where(g => a.Active ? g.NotifyActive : g.NotifyRestored)
            .ToList();
        var state = a.Active ? "ACTIVE" : "RESTORED";
        var body = new StringBuilder()
            .AppendLine($"Channel: {a.ChannelName} ({a.Channel})")
            .AppendLine($"Alarm: {a.FriendlyName} ({a.Code})")
            .AppendLine($"Category: {a.Category}")
            .AppendLine($"Severity: {a.Severity}")
            .AppendLine($"State: {state}")
            .AppendLine($"Time (UTC): {a.WhenUtc:yyyy-MM-dd HH:mm:ss}");
        if (a.ActiveDurationSeconds is double d) body.AppendLine($"Active for: {TimeSpan.FromSeconds(d):g}");
        Enqueue($"[{a.Severity}] {a.ChannelName}: {a.FriendlyName} {state}", body.ToString(), groups,
            new { type = "alarm", a.Channel, a.ChannelName, a.Code, a.FriendlyName, a.Category, a.Severity, a.Active, a.WhenUtc, a.ActiveDurationSeconds });
    }

    /// <summary>A dump on a channel, to the channel's alert groups.</summary>
    public void QueueDumpAlert(DumpAlert a)
    {
        var doc = _db.Channels.FindById(a.Channel);
        var groups = doc != null ? Groups(doc.AlertGroupIds) : new List<AlertGroupDoc>();
        var body = $"Channel: {a.ChannelName} ({a.Channel})\nBy: {a.Principal} via {a.SourceInterface}\n" +
                   $"Dumped: {a.Frames} frames ({a.DurationSeconds:0.##} s)\nTime (UTC): {a.WhenUtc:yyyy-MM-dd HH:mm:ss}\nClip: {a.ClipId}\n";
        Enqueue($"Dump on {a.ChannelName}", body, groups, new { type = "dump", a.Channel, a.ChannelName, a.Principal, a.SourceInterface, a.Frames, a.DurationSeconds, a.WhenUtc, a.ClipId });
    }

    /// <summary>A system notice (licence, runtime limits), to every alert group.</summary>
    public void QueueSystemAlert(string subject, string body)
    {
        var a = new SystemAlert(subject, body);
        Enqueue(a.Subject, a.Text, _db.AlertGroups.FindAll().ToList(), new { type = "system", a.Subject, a.Text });
    }

    /// <summary>Sends a test mail now; null on success, else the error text.</summary>
    public async Task<string?> SendTestAsync(string toAddress)
    {
        try
        {
            await SendMailAsync("Airlock SMTP test", "This is a test message from Airlock.", new[] { toAddress }, CancellationToken.None);
            return null;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "smtp test to {To} failed", toAddress);
            return ex.Message;
        }
    }

    /// <summary>Posts a test payload to each of the group's webhooks now; null on success, else the first error text.</summary>
    public async Task<string?> SendWebhookTestAsync(string groupId)
    {
        var group = _db.AlertGroups.FindById(groupId);
        if (group == null) return "alert group not found";
        return await SendWebhookTestAsync(group);
    }

    public async Task<string?> SendWebhookTestAsync(AlertGroupDoc group)
    {
        if (!group.AllWebhookUrls().Any()) return "group has no webhook URL";
        try
        {
            foreach (var url in group.AllWebhookUrls())
                await PostWebhookAsync(group, url, new { type = "test", group = group.Name, whenUtc = DateTime.UtcNow }, CancellationToken.None);
            return null;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "webhook test for group {Group} failed", group.Name);
            return ex.Message;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var o in _queue.Reader.ReadAllAsync(ct))
            {
                var emails = o.Groups.SelectMany(g => g.Emails ?? new List<string>())
                    .Where(e => !string.IsNullOrWhiteSpace(e)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (emails.Count > 0)
                {
                    try { await SendMailAsync(o.Subject, o.Body, emails, ct); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { _log.Warning(ex, "alert mail '{Subject}' failed", o.Subject); }
                }
                foreach (var (g, url) in o.Groups.SelectMany(g => g.AllWebhookUrls().Select(u => (g, u))))
                {
                    try { await PostWebhookAsync(g, url, o.Payload, ct); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { _log.Warning(ex, "alert webhook for group {Group} failed", g.Name); }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private List<AlertGroupDoc> Groups(List<string>? ids) =>
        (ids ?? new List<string>()).Distinct().Select(id => _db.AlertGroups.FindById(id)).Where(g => g != null).ToList();

    private void Enqueue(string subject, string body, List<AlertGroupDoc> groups, object payload)
    {
        if (Suppress?.Invoke() == true || groups.Count == 0) return;
        _queue.Writer.TryWrite(new Outgoing(subject, body, groups, payload));
    }

    private async Task SendMailAsync(string subject, string body, IEnumerable<string> to, CancellationToken ct)
    {
        var smtp = _db.GetSettings().Smtp;
        if (string.IsNullOrWhiteSpace(smtp.Host)) throw new InvalidOperationException("SMTP host not configured");
        var msg = new MimeMessage();
        msg.From.Add(new MailboxAddress(smtp.FromName ?? "Airlock", smtp.FromAddress ?? ""));
        foreach (var addr in to) msg.To.Add(MailboxAddress.Parse(addr));
        msg.Subject = subject;
        msg.Body = new TextPart("plain") { Text = body };

        var security = (smtp.Security ?? "starttls").ToLowerInvariant() switch
        {
            "ssl" => SecureSocketOptions.SslOnConnect,
            "none" => SecureSocketOptions.None,
            _ => SecureSocketOptions.StartTls,
        };
        using var client = new SmtpClient { Timeout = 15000 };
        await client.ConnectAsync(smtp.Host, smtp.Port, security, ct);
        if (smtp.AuthEnabled) await client.AuthenticateAsync(smtp.Username ?? "", smtp.Password ?? "", ct);
        await client.SendAsync(msg, ct);
        await client.DisconnectAsync(true, ct);
    }

    /// <summary>JSON POST; with a secret, X-Airlock-Signature carries sha256=HMAC(secret, body) in hex.</summary>
    private static async Task PostWebhookAsync(AlertGroupDoc group, string url, object payload, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(payload, JsonSerializerOptions.Web);
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        if (!string.IsNullOrEmpty(group.WebhookSecret))
            req.Headers.Add("X-Airlock-Signature", "sha256=" + Convert.ToHexStringLower(
                HMACSHA256.HashData(Encoding.UTF8.GetBytes(group.WebhookSecret), Encoding.UTF8.GetBytes(json))));
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }
}
