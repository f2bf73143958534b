namespace Airlock.Control;

/// <summary>Outgoing mail server for alert e-mails.</summary>
public sealed class SmtpSettings
{
    public string? Host { get; set; }
    public int Port { get; set; } = 587;
    /// <summary>"none", "starttls" or "ssl".</summary>
    public string? Security { get; set; } = "starttls";
    public bool AuthEnabled { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? FromAddress { get; set; }
    public string? FromName { get; set; } = "Airlock";
}
