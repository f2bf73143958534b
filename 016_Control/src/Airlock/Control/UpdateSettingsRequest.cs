namespace Airlock.Control;

/// <summary>
/// Body of PUT /api/settings: every field is optional and a missing one keeps the stored value
/// (LockoutMessage is stored as sent). A section that is sent replaces the stored one, except for
/// its secrets (SMTP password, LDAP bind password, OIDC client secret), which a blank value keeps,
/// since GET never returns them.
/// </summary>
public record UpdateSettingsRequest(
    string? LockoutMessage = null,
    int? SctePolicyNode = null,
    int? MaxDelayCapSeconds = null,
    string? PublicBaseUrl = null,
    bool? PanelDisplayEnabled = null,
    string? DataLogDirectory = null,
    int? DataLogRetentionDays = null,
    List<string>? NdiAdapters = null,
    NdiSettings? Ndi = null,
    Aes67PtpSettings? Aes67Ptp = null,
    LivewireClockSettings? LivewireClock = null,
    SmtpSettings? Smtp = null,
    AlarmEmailSettings? AlarmEmail = null,
    TcpListenerRequest? Tcp = null,
    SnmpSettings? Snmp = null,
    PanelListenerRequest? Panel = null,
    LdapSettings? Ldap = null,
    OidcSettings? Oidc = null);

/// <summary>The legacy TCP control listener part of <see cref="UpdateSettingsRequest"/>.</summary>
public record TcpListenerRequest(int? Port = null, string? BindAddress = null, string[]? AllowList = null);

/// <summary>The hardware control panel listener part of <see cref="UpdateSettingsRequest"/>.</summary>
public record PanelListenerRequest(bool? Enabled = null, int? Port = null, string? BindAddress = null);
