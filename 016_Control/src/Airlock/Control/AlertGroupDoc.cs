namespace Airlock.Control;

/// <summary>
/// A group of alert recipients (collection "alertGroups"): e-mail addresses and webhooks, and the
/// alarm categories it is told about.
/// </summary>
public class AlertGroupDoc
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Emails { get; set; } = new();
    public List<string> AlarmCategories { get; set; } = new();
    public bool NotifyActive { get; set; } = true;
    public bool NotifyRestored { get; set; } = true;
    public string? WebhookUrl { get; set; }
    public List<string> WebhookUrls { get; set; } = new();
    public string? WebhookSecret { get; set; }

    /// <summary>Every webhook URL the group holds, in either field, each once.</summary>
    public IEnumerable<string> AllWebhookUrls() =>
        (WebhookUrls ?? new()).Prepend(WebhookUrl ?? "").Where(u => !string.IsNullOrWhiteSpace(u)).Distinct();
}
