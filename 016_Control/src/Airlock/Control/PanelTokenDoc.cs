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
}
