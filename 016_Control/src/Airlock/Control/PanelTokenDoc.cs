namespace Airlock.Control;

/// <summary>
/// One named panel API token (collection "panelTokens"). Only the PBKDF2 hash of the token is
/// stored; LastUsed is set on each successful check.
/// </summary>
public class PanelTokenDoc
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string SecretHash { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime? LastUsed { get; set; }
    /// <summary>The channel of the token's last panel command; null until one is sent.</summary>
    public int? LastChannel { get; set; }
    /// <summary>The peer address of the token's last successful auth.</summary>
    public string? LastIp { get; set; }
}
