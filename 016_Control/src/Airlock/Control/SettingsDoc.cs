namespace Airlock.Control;

/// <summary>
/// Controller-wide settings (collection "settings", a single document with id 1). Sections that
/// may be absent in an older database are nullable; readers fall back to their defaults.
/// </summary>
public class SettingsDoc
{
    public const int SingletonId = 1;

    public int Id { get; set; } = SingletonId;

    /// <summary>Delay depth no channel may exceed, in seconds.</summary>
    public int MaxDelayCapSeconds { get; set; } = 30;
    /// <summary>Folder dumped clips are written to.</summary>
    public string ClipDirectory { get; set; } = "clips";
    /// <summary>Memory-mapped heartbeat file the channel watchdog shares.</summary>
    public string HeartbeatPath { get; set; } = "airlock.heartbeat";
    public string? PublicBaseUrl { get; set; }
    public bool SetupCompleted { get; set; }
    /// <summary>Message shown while this node is locked out (a backup in standby).</summary>
    public string? LockoutMessage { get; set; }

    public string? DataLogDirectory { get; set; }
    /// <summary>Days data logs and audit entries are kept; null = forever.</summary>
    public int? DataLogRetentionDays { get; set; }

    public List<string>? NdiAdapters { get; set; }
    public NdiSettings? Ndi { get; set; }
    public Aes67PtpSettings? Aes67Ptp { get; set; }
    public LivewireClockSettings? LivewireClock { get; set; }

    public SmtpSettings Smtp { get; set; } = new();
    public AlarmEmailSettings? AlarmEmail { get; set; }
    public SnmpSettings? Snmp { get; set; }

    /// <summary>Legacy TCP control protocol listener.</summary>
    public int TcpPort { get; set; }
    public string? TcpBindAddress { get; set; }
    public string[]? TcpAllowList { get; set; }

    /// <summary>Hardware control panel listener.</summary>
    public bool PanelEnabled { get; set; }
    public int PanelPort { get; set; }
    public string? PanelBindAddress { get; set; }
    public bool PanelDisplayEnabled { get; set; }
    /// <summary>Legacy single panel token; moved into the panel-token collection on start.</summary>
    public string PanelTokenHash { get; set; } = "";

    public LdapSettings? Ldap { get; set; }
    public OidcSettings? Oidc { get; set; }
}
