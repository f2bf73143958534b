using System.Security.Cryptography;

namespace Airlock.Control.Redundancy;

/// <summary>
/// The redundancy role (standalone, primary or backup), its configuration, and a backup's state:
/// syncing or synced with the primary (controls locked), disconnected (local control unlocked
/// during the licence's 14-day window), the window expired (locked except exits), or taken over
/// (this backup broadcasts the primary's NDI names until it rejoins).
/// </summary>
public sealed class RedundancyService
{
    private static readonly string[] Roles = { "standalone", "primary", "backup" };

    private readonly Db _db;
    private readonly AuditService _audit;
    private readonly Func<string, bool> _hasFeature;
    private readonly ILogger _log;
    private readonly object _lock = new();
    private volatile bool _takenOver;
    // The backup's link to the primary, as the sync client reports it; syncing until the first
    // connection attempt says otherwise.
    private RedundancyState _link = RedundancyState.BackupSyncing;

    public RedundancyService(Db db, AuditService audit, Func<string, bool> hasFeature, ILogger log)
    {
        _db = db;
        _audit = audit;
        _hasFeature = hasFeature;
        _log = log;
    }

    /// <summary>Raised after a takeover; runtimes restart under the primary's NDI names.</summary>
    public event Action? TakeoverRequested;
    /// <summary>Raised after a rejoin; runtimes restart under the backup's NDI names.</summary>
    public event Action? RejoinRequested;
    /// <summary>Raised after the configuration changed.</summary>
    public event Action? ConfigChanged;

    /// <summary>Whether the backup's local-control window has run out (set by the host).</summary>
    public Func<bool>? BackupGraceExpired { get; set; }

    public RedundancyDoc Config
    {
        get { lock (_lock) return _db.Redundancy.FindById(1) ?? new RedundancyDoc(); }
    }

    public string Role => Config.Role;

    public RedundancyState State => Config.Role switch
    {
        "primary" => RedundancyState.Primary,
        "backup" when _takenOver => RedundancyState.BackupTakenOver,
        "backup" when _link == RedundancyState.BackupDisconnected && BackupGraceExpired?.Invoke() == true
            => RedundancyState.BackupGraceExpired,
        "backup" => _link,
        _ => RedundancyState.Standalone,
    };

    public ControlLockMode LockMode => State switch
    {
        RedundancyState.BackupSyncing or RedundancyState.BackupSynced => ControlLockMode.LockedFull,
        RedundancyState.BackupGraceExpired => ControlLockMode.LockedExceptExits,
        _ => ControlLockMode.Unlocked,
    };

    public bool ControlsLocked => LockMode != ControlLockMode.Unlocked;

    /// <summary>A backup that has not taken over keeps alerts and data sends to itself.</summary>
    public bool Suppress() => Config.Role == "backup" && !_takenOver;

    /// <summary>Appended to NDI names so a backup's sources don't clash with the primary's.</summary>
    public string NdiSuffix() => Suppress() ? "-backup" : "";

    public object Status()
    {
        var c = Config;
        var state = State;
        return new
        {
            role = c.Role,
            state = state.ToString(),
            lockMode = LockMode.ToString(),
            controlsLocked = ControlsLocked,
            masterHost = c.MasterHost,
            masterPort = c.MasterPort,
            keySet = !string.IsNullOrEmpty(c.Key),
            takenOver = _takenOver,
        };
    }

    /// <summary>The sync client's view of the link to the primary: syncing, synced or disconnected.</summary>
    internal void ReportLink(RedundancyState link)
    {
        if (_link == link) return;
        _log.Information("Redundancy link to the primary: {State}", link);
        _link = link;
    }

    public string? UpdateConfig(UpdateRedundancyRequest req, string actor)
    {
        lock (_lock)
        {
            var c = _db.Redundancy.FindById(1) ?? new RedundancyDoc();
            var role = (req.Role ?? c.Role).Trim().ToLowerInvariant();
            if (!Roles.Contains(role)) return "role must be standalone, primary or backup";
            var host = req.MasterHost is null ? c.MasterHost : req.MasterHost.Trim();
            var port = req.MasterPort ?? c.MasterPort;
            var key = req.Key is null ? c.Key : req.Key.Trim();
            if (port is < 1 or > 65535) return "masterPort must be 1–65535";
            if (role == "backup" && string.IsNullOrEmpty(host)) return "a backup needs the master's host";
            if (role == "backup" && string.IsNullOrEmpty(key)) return "a backup needs the master's sync key";
            c.Role = role; c.MasterHost = host; c.MasterPort = port; c.Key = key;
            Save(c, "REDUNDANCY_CONFIG", actor);
        }
        ConfigChanged?.Invoke();
        return null;
    }

    /// <summary>Switch the role an activated licence requires; the master connection is set later.</summary>
    public string? SwitchRoleForActivation(string role, string actor)
    {
        if (!Roles.Contains(role)) return $"unknown role '{role}'";
        lock (_lock)
        {
            var c = _db.Redundancy.FindById(1) ?? new RedundancyDoc();
            c.Role = role;
            Save(c, "REDUNDANCY_ROLE_SWITCH", actor);
        }
        ConfigChanged?.Invoke();
        return null;
    }

    /// <summary>A new random sync key; backups must be given it.</summary>
    public string RegenerateKey(string actor)
    {
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        lock (_lock)
        {
            var c = _db.Redundancy.FindById(1) ?? new RedundancyDoc();
            c.Key = key;
            Save(c, "REDUNDANCY_KEY_REGENERATED", actor);
        }
        ConfigChanged?.Invoke();
        return key;
    }

    public string? Takeover(string actor)
    {
        if (Config.Role != "backup") return "only a backup can take over";
        if (_takenOver) return "already taken over";
        _takenOver = true;
        _audit.Write(0, "REDUNDANCY_TAKEOVER", "rest", actor, "{}");
        _log.Warning("Backup took over from the primary ({Actor})", actor);
        TakeoverRequested?.Invoke();
        return null;
    }

    /// <summary>Failback: hand the air back to the primary and return to backup duty.</summary>
    public string? Rejoin(string actor)
    {
        if (!_takenOver) return "not taken over";
        _takenOver = false;
        _audit.Write(0, "REDUNDANCY_REJOIN", "rest", actor, "{}");
        _log.Information("Backup rejoined the primary ({Actor})", actor);
        RejoinRequested?.Invoke();
        return null;
    }

    private void Save(RedundancyDoc c, string action, string actor)
    {
        c.Id = 1;
        _db.Redundancy.Upsert(c);
        // A role change ends a takeover.
        if (c.Role != "backup") _takenOver = false;
        _audit.Write(0, action, "rest", actor,
            $"{{\"role\":\"{c.Role}\",\"masterHost\":\"{c.MasterHost}\",\"masterPort\":{c.MasterPort}}}");
    }
}
