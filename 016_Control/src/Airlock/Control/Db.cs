using Airlock.AudioIo;
using LiteDB;

namespace Airlock.Control;

/// <summary>
/// The controller's configuration store: one LiteDB file (<c>Db:Path</c>, default
/// <c>airlock.db</c> in the data folder). Each collection is named as the sync journal names it
/// (see <see cref="Data.SyncCollections"/>); settings are a single document with id 1.
/// </summary>
public sealed class Db : IDisposable
{
    /// <summary>Media-container sub-folders the media sync serves files from.</summary>
    public const string MediaContainerFillsSubdirectory = "fills";
    public const string MediaContainerSlatesSubdirectory = "slates";
    public const string MediaContainerFillsAudioSubdirectory = "fillsaudio";

    /// <summary>
    /// Photosensitive-epilepsy flash limit (flashes per second) the web UI applies to its own
    /// animations.
    /// </summary>
    public const int EpilepsyLimit = 3;

    /// <summary>
    /// Factory-reset categories and the collections each one clears. "everything" (or an empty
    /// list) clears every collection but the node-local ones.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> ResetCategories = new Dictionary<string, string[]>
    {
        ["channels"] = new[] { "channels", "audioFillSchedules", "censorSchedules", "videoFillSchedules", "clips" },
        ["encoders"] = new[] { "videoEncoders", "audioEncoders" },
        ["decoders"] = new[] { "audioDecoders", "videoDecoders" },
        ["fills"] = new[] { "fills", "audioFills" },
        ["data"] = new[] { "dataReceivers", "dataRoutes" },
        ["lwrp"] = new[] { "lwrpDevices", "lwrpGpiMappings", "lwrpGpoMappings", "lwrpRoutingRules" },
        ["scripts"] = new[] { "scripts", "scriptVersions", "scriptVars" },
        ["alerts"] = new[] { "alertGroups" },
        ["triggers"] = new[] { "triggerTemplates" },
        ["audioio"] = new[] { "audioIo" },
        ["users"] = new[] { "users", "apiClients", "panelTokens" },
        ["settings"] = new[] { "settings" },
        ["audit"] = new[] { "audit" },
    };

    private readonly string _path;

    public Db(string path)
    {
        _path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Each database maps its documents with its own mapper: the shared global one is built
        // lazily and is not safe while two databases in one process map the same type.
        Database = new LiteDatabase(new ConnectionString { Filename = _path, Connection = ConnectionType.Direct }, new BsonMapper());

        Channels = Database.GetCollection<ChannelDoc>("channels");
        Users = Database.GetCollection<UserDoc>("users");
        AlertGroups = Database.GetCollection<AlertGroupDoc>("alertGroups");
        AudioIo = Database.GetCollection<AudioIoDoc>("audioIo");
        Fills = Database.GetCollection<FillDoc>("fills");
        AudioFills = Database.GetCollection<AudioFillDoc>("audioFills");
        TriggerTemplates = Database.GetCollection<TriggerTemplateDoc>("triggerTemplates");
        AudioFillSchedules = Database.GetCollection<AudioFillScheduleDoc>("audioFillSchedules");
        CensorSchedules = Database.GetCollection<CensorScheduleDoc>("censorSchedules");
        VideoFillSchedules = Database.GetCollection<VideoFillScheduleDoc>("videoFillSchedules");
        VideoEncoders = Database.GetCollection<VideoEncoderDoc>("videoEncoders");
        AudioEncoders = Database.GetCollection<AudioEncoderDoc>("audioEncoders");
        AudioDecoders = Database.GetCollection<AudioDecoderDoc>("audioDecoders");
        VideoDecoders = Database.GetCollection<VideoDecoderDoc>("videoDecoders");
        DataReceivers = Database.GetCollection<DataReceiverDoc>("dataReceivers");
        DataRoutes = Database.GetCollection<DataRouteDoc>("dataRoutes");
        LwrpDevices = Database.GetCollection<LwrpDeviceDoc>("lwrpDevices");
        LwrpGpiMappings = Database.GetCollection<LwrpGpiMappingDoc>("lwrpGpiMappings");
        LwrpGpoMappings = Database.GetCollection<LwrpGpoMappingDoc>("lwrpGpoMappings");
        LwrpRoutingRules = Database.GetCollection<LwrpRoutingRuleDoc>("lwrpRoutingRules");
        Scripts = Database.GetCollection<ScriptDoc>("scripts");
        ScriptVersions = Database.GetCollection<ScriptVersionDoc>("scriptVersions");
        ScriptVars = Database.GetCollection<ScriptVarDoc>("scriptVars");
        PanelTokens = Database.GetCollection<PanelTokenDoc>("panelTokens");
        Settings = Database.GetCollection<SettingsDoc>("settings");
        Redundancy = Database.GetCollection<RedundancyDoc>("redundancy");
        Clips = Database.GetCollection<ClipDoc>("clips");

        Users.EnsureIndex(u => u.Username, true);
        ScriptVersions.EnsureIndex(v => v.ScriptId);

        BootstrapAdminCreated = AuthService.EnsureBootstrapAdmin(this);
    }

    /// <summary>The LiteDB file itself, for collections other services keep (audit, API clients,
    /// licence state) and for raw BSON access by the sync applier.</summary>
    public LiteDatabase Database { get; }

    /// <summary>True when this start found no users and created the bootstrap admin.</summary>
    public bool BootstrapAdminCreated { get; }

    public ILiteCollection<ChannelDoc> Channels { get; }
    public ILiteCollection<UserDoc> Users { get; }
    public ILiteCollection<AlertGroupDoc> AlertGroups { get; }
    public ILiteCollection<AudioIoDoc> AudioIo { get; }
    public ILiteCollection<FillDoc> Fills { get; }
    public ILiteCollection<AudioFillDoc> AudioFills { get; }
    public ILiteCollection<TriggerTemplateDoc> TriggerTemplates { get; }
    public ILiteCollection<AudioFillScheduleDoc> AudioFillSchedules { get; }
    public ILiteCollection<CensorScheduleDoc> CensorSchedules { get; }
    public ILiteCollection<VideoFillScheduleDoc> VideoFillSchedules { get; }
    public ILiteCollection<VideoEncoderDoc> VideoEncoders { get; }
    public ILiteCollection<AudioEncoderDoc> AudioEncoders { get; }
    public ILiteCollection<AudioDecoderDoc> AudioDecoders { get; }
    public ILiteCollection<VideoDecoderDoc> VideoDecoders { get; }
    public ILiteCollection<DataReceiverDoc> DataReceivers { get; }
    public ILiteCollection<DataRouteDoc> DataRoutes { get; }
    public ILiteCollection<LwrpDeviceDoc> LwrpDevices { get; }
    public ILiteCollection<LwrpGpiMappingDoc> LwrpGpiMappings { get; }
    public ILiteCollection<LwrpGpoMappingDoc> LwrpGpoMappings { get; }
    public ILiteCollection<LwrpRoutingRuleDoc> LwrpRoutingRules { get; }
    public ILiteCollection<ScriptDoc> Scripts { get; }
    public ILiteCollection<ScriptVersionDoc> ScriptVersions { get; }
    public ILiteCollection<ScriptVarDoc> ScriptVars { get; }
    public ILiteCollection<PanelTokenDoc> PanelTokens { get; }
    public ILiteCollection<SettingsDoc> Settings { get; }
    public ILiteCollection<RedundancyDoc> Redundancy { get; }
    public ILiteCollection<ClipDoc> Clips { get; }

    /// <summary>The settings document; a fresh database gets the defaults, stored on first read.</summary>
    public SettingsDoc GetSettings()
    {
        var s = Settings.FindById(SettingsDoc.SingletonId);
        if (s is not null) return s;
        s = new SettingsDoc();
        Settings.Upsert(s);
        return s;
    }

    // --- channels ---

    public void SetChannelEnabled(int channel, bool enabled, long userId) =>
        UpdateChannel(channel, c => c.Enabled = enabled);

    public void SetChannelName(int channel, string name, long userId) =>
        UpdateChannel(channel, c => c.Name = name);

    public void SetSlateSettings(int channel, SlateSettings slate) =>
        UpdateChannel(channel, c => c.Slate = slate);

    public void SetAuxAudioTracks(int channel, List<AuxAudioTrack> tracks) =>
        UpdateChannel(channel, c => c.AuxAudioTracks = tracks);

    public List<NdiAudioTrackPolicy> GetNdiAudioTrackPolicies(int channel) =>
        Channels.FindById(channel)?.AudioTrackPolicies ?? new List<NdiAudioTrackPolicy>();

    public void SetNdiAudioTrackPolicies(int channel, List<NdiAudioTrackPolicy> policies) =>
        UpdateChannel(channel, c => c.AudioTrackPolicies = policies);

    private bool UpdateChannel(int channel, Action<ChannelDoc> change)
    {
        var doc = Channels.FindById(channel);
        if (doc is null) return false;
        change(doc);
        return Channels.Update(doc);
    }

    // --- alert groups ---

    public List<AlertGroupDoc> GetAlertGroups() => AlertGroups.FindAll().OrderBy(g => g.Name).ToList();

    /// <summary>Inserts (a blank id gets a new one) or replaces the group.</summary>
    public AlertGroupDoc SaveAlertGroup(AlertGroupDoc doc)
    {
        if (string.IsNullOrWhiteSpace(doc.Id)) doc.Id = NewId();
        AlertGroups.Upsert(doc);
        return doc;
    }

    public DbResult DeleteAlertGroup(string id) => DbResult.From(AlertGroups.Delete(id));

    // --- trigger templates ---

    public List<TriggerTemplateDoc> GetTriggerTemplates() => TriggerTemplates.FindAll().OrderBy(t => t.Name).ToList();

    public TriggerTemplateDoc SaveTriggerTemplate(TriggerTemplateDoc doc)
    {
        if (string.IsNullOrWhiteSpace(doc.Id)) doc.Id = NewId();
        TriggerTemplates.Upsert(doc);
        return doc;
    }

    public DbResult DeleteTriggerTemplate(string id) => DbResult.From(TriggerTemplates.Delete(id));

    // --- per-channel schedules ---

    public AudioFillScheduleDoc SaveAudioFillScheduleDraft(int channel, AudioFillScheduleDoc doc) =>
        SaveSchedule(AudioFillSchedules, channel, doc);

    public VideoFillScheduleDoc SaveVideoFillScheduleDraft(int channel, VideoFillScheduleDoc doc) =>
        SaveSchedule(VideoFillSchedules, channel, doc);

    public CensorScheduleDoc SaveCensorScheduleDraft(int channel, CensorScheduleDoc doc) =>
        SaveSchedule(CensorSchedules, channel, doc);

    public DbResult DeleteAudioFillScheduleDraft(int channel, string id) => DeleteSchedule(AudioFillSchedules, channel, id);
    public DbResult DeleteVideoFillScheduleDraft(int channel, string id) => DeleteSchedule(VideoFillSchedules, channel, id);
    public DbResult DeleteCensorScheduleDraft(int channel, string id) => DeleteSchedule(CensorSchedules, channel, id);

    private static T SaveSchedule<T>(ILiteCollection<T> col, int channel, T doc) where T : ScheduleDoc
    {
        doc.ChannelId = channel;
        if (string.IsNullOrEmpty(doc.Id)) doc.Id = NewId();
        col.Upsert(doc);
        return doc;
    }

    /// <summary>Only a row of that channel is deleted.</summary>
    private static DbResult DeleteSchedule<T>(ILiteCollection<T> col, int channel, string id) where T : ScheduleDoc =>
        DbResult.From(col.FindById(id) is { } row && row.ChannelId == channel && col.Delete(id));

    // --- setup, controller settings ---

    public void MarkSetupComplete() => SetSetupCompleted(true);
    public void MarkSetupIncomplete() => SetSetupCompleted(false);

    private void SetSetupCompleted(bool done)
    {
        var s = GetSettings();
        s.SetupCompleted = done;
        Settings.Upsert(s);
    }

    public void SetLockoutMessage(string? message)
    {
        var s = GetSettings();
        s.LockoutMessage = message;
        Settings.Upsert(s);
    }

    /// <summary>
    /// Stores the controller-wide settings a PUT /api/settings carries. Every check runs before the
    /// one write, so a refused request changes nothing; the result says which live parts changed.
    /// </summary>
    public Task<ControllerSettingsSaveResult> SetControllerSettingsAsync(UpdateSettingsRequest req)
    {
        try
        {
            if (SettingsRequestError(req) is { } error)
                return Task.FromResult(new ControllerSettingsSaveResult(false, error, Array.Empty<int>()));
            var s = GetSettings();
            var old = System.Text.Json.JsonSerializer.Deserialize<SettingsDoc>(System.Text.Json.JsonSerializer.Serialize(s))!;
            if (req.MaxDelayCapSeconds is { } cap) s.MaxDelayCapSeconds = cap;
            if (req.PublicBaseUrl is not null) s.PublicBaseUrl = req.PublicBaseUrl.Trim();
            if (req.PanelDisplayEnabled is { } display) s.PanelDisplayEnabled = display;
            if (!string.IsNullOrWhiteSpace(req.DataLogDirectory)) s.DataLogDirectory = req.DataLogDirectory.Trim();
            if (req.DataLogRetentionDays is { } days) s.DataLogRetentionDays = days;
            if (req.NdiAdapters is not null) s.NdiAdapters = req.NdiAdapters.Select(a => a.Trim()).Where(a => a.Length > 0).Distinct().ToList();
            if (req.Ndi is not null) s.Ndi = req.Ndi;
            if (req.Aes67Ptp is not null) s.Aes67Ptp = req.Aes67Ptp;
            if (req.LivewireClock is not null) s.LivewireClock = req.LivewireClock;
            if (req.Smtp is { } smtp)
            {
                if (string.IsNullOrEmpty(smtp.Password)) smtp.Password = s.Smtp.Password;
                s.Smtp = smtp;
            }
            if (req.AlarmEmail is not null) s.AlarmEmail = req.AlarmEmail;
            if (req.Tcp is { } tcp)
            {
                if (tcp.Port is { } port) s.TcpPort = port;
                if (tcp.BindAddress is not null) s.TcpBindAddress = tcp.BindAddress.Trim();
                if (tcp.AllowList is not null) s.TcpAllowList = tcp.AllowList.Select(a => a.Trim()).Where(a => a.Length > 0).Distinct().ToArray();
            }
            if (req.Snmp is not null) s.Snmp = req.Snmp;
            if (req.Panel is { } panel)
            {
                s.PanelEnabled = panel.Enabled ?? s.PanelEnabled;
                if (panel.Port is { } port) s.PanelPort = port;
                if (panel.BindAddress is not null) s.PanelBindAddress = panel.BindAddress.Trim();
            }
            if (req.Ldap is { } ldap)
            {
                if (string.IsNullOrEmpty(ldap.BindPassword)) ldap.BindPassword = s.Ldap?.BindPassword ?? "";
                s.Ldap = ldap;
            }
            if (req.Oidc is { } oidc)
            {
                if (string.IsNullOrEmpty(oidc.ClientSecret)) oidc.ClientSecret = s.Oidc?.ClientSecret ?? "";
                s.Oidc = oidc;
            }
            Settings.Upsert(s);

            bool Changed(Func<SettingsDoc, object?> part) =>
                System.Text.Json.JsonSerializer.Serialize(part(old)) != System.Text.Json.JsonSerializer.Serialize(part(s));
            bool aes67 = Changed(x => new { x.Aes67Ptp, x.LivewireClock });
            return Task.FromResult(new ControllerSettingsSaveResult(true, null, Array.Empty<int>())
            {
                BasicChanged = Changed(x => new { x.MaxDelayCapSeconds, x.PublicBaseUrl, x.PanelDisplayEnabled, x.DataLogDirectory, x.DataLogRetentionDays, x.Smtp, x.Ldap, x.Oidc }),
                ControlTimingChanged = Changed(x => x.AlarmEmail),
                ProtocolListenerFactsChanged = Changed(x => new { x.TcpPort, x.TcpBindAddress, x.TcpAllowList }),
                RestartNotice = Changed(x => new { x.NdiAdapters, x.Ndi }) && NdiConfig.RestartRequired(s) ? "NDI (applies after a restart)" : null,
                SnmpListenerChanged = Changed(x => x.Snmp),
                RemoteReceiverFacts = aes67 ? new { s.Aes67Ptp, s.LivewireClock } : null,
                ControlPanelChanged = Changed(x => new { x.PanelEnabled, x.PanelPort, x.PanelBindAddress }),
            });
        }
        catch (LiteException ex)
        {
            return Task.FromResult(new ControllerSettingsSaveResult(false, ex.Message, Array.Empty<int>()));
        }
    }

    /// <summary>Why a settings request is refused; null when every value sent is in range.</summary>
    private static string? SettingsRequestError(UpdateSettingsRequest req)
    {
        static bool BadBind(string? a) =>
            !string.IsNullOrWhiteSpace(a) && !System.Net.IPAddress.TryParse(a.Trim(), out _);
        static bool BadPort(int? p) => p is < 1 or > 65535;
        if (req.MaxDelayCapSeconds is < 1 or > 300) return "maxDelayCapSeconds must be 1..300";
        if (req.Smtp?.Security is not (null or "starttls" or "ssl" or "none")) return "smtp.security must be starttls | ssl | none";
        if (req.Smtp is { } smtp && BadPort(smtp.Port)) return "smtp.port must be 1..65535";
        if (req.AlarmEmail is { ActiveHoldoffSeconds: < 0 or > 600 }) return "alarmEmail.activeHoldoffSeconds must be 0..600";
        if (req.AlarmEmail is { RestoredStableSeconds: < 0 or > 3600 }) return "alarmEmail.restoredStableSeconds must be 0..3600";
        if (req.AlarmEmail is { CooldownSeconds: < 0 or > 86400 }) return "alarmEmail.cooldownSeconds must be 0..86400";
        if (req.Snmp is { } snmp && (BadPort(snmp.Port) || BadBind(snmp.BindAddress))) return "snmp.port must be 1..65535 and snmp.bindAddress a local IPv4 address (empty = all adapters)";
        if (req.Tcp is { } tcp && (tcp.Port is { } tp && BadPort(tp) || BadBind(tcp.BindAddress))) return "tcp.port must be 1..65535 and tcp.bindAddress a local IPv4 address (empty = all adapters)";
        if (req.Panel is { } panel && (panel.Port is { } pp && BadPort(pp) || BadBind(panel.BindAddress))) return "panel.port must be 1..65535 and panel.bindAddress a local IPv4 address (empty = all adapters)";
        return null;
    }

    // --- backup, reset ---

    /// <summary>Writes a consistent copy of the whole database to <paramref name="target"/>.</summary>
    public void WriteBackupTo(string target)
    {
        Database.Checkpoint();
        lock (_backupLock)
        {
            using var src = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var dst = File.Create(target);
            src.CopyTo(dst);
        }
    }

    private readonly object _backupLock = new();

    /// <summary>Checkpoints the database into a backup file beside it and returns that file's path.</summary>
    public string CheckpointToBackup()
    {
        string dir = Path.Combine(Path.GetDirectoryName(_path)!, "backups");
        Directory.CreateDirectory(dir);
        string target = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(_path)}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.db");
        WriteBackupTo(target);
        return target;
    }

    /// <summary>Clears the named categories (none = everything). The node's own redundancy
    /// configuration and licence state are kept.</summary>
    public void FactoryReset(IReadOnlyCollection<string> categories)
    {
        var names = categories.Count == 0 || categories.Contains("everything")
            ? ResetCategories.Values.SelectMany(c => c)
            : categories.SelectMany(c => ResetCategories[c]);
        foreach (var name in names.Distinct()) Database.DropCollection(name);
        if (!Users.Exists(Query.All())) AuthService.EnsureBootstrapAdmin(this);
    }

    /// <summary>Factory reset of everything, guarded by the literal confirmation "RESET".</summary>
    public DbResult FactoryReset(string? confirm)
    {
        if (confirm != "RESET") return new DbResult(false, "confirm must be the literal string RESET");
        FactoryReset(Array.Empty<string>());
        return new DbResult(true, null);
    }

    // --- schema upgrades ---

    /// <summary>Channels stored before channel kinds were kept (no Kind in the document) were
    /// all video channels.</summary>
    public void MigrateAudioChannelKind(ILogger log)
    {
        var col = Database.GetCollection("channels");
        int n = 0;
        foreach (var raw in col.FindAll().ToList())
        {
            if (raw.ContainsKey("Kind") && !raw["Kind"].IsNull) continue;
            raw["Kind"] = ChannelKind.Video.ToString();
            col.Update(raw);
            n++;
        }
        if (n > 0) log.Information("Migrated {Count} channel(s) without a kind to video", n);
    }

    /// <summary>Video encoders stored before DataInputs existed get an empty list, so the sync
    /// applier's change check does not see a difference that is none.</summary>
    public void MigrateVideoEncoders(ILogger log)
    {
        var col = Database.GetCollection("videoEncoders");
        int n = 0;
        foreach (var raw in col.FindAll().ToList())
        {
            if (raw.ContainsKey("DataInputs") && raw["DataInputs"].IsArray) continue;
            raw["DataInputs"] = new BsonArray();
            col.Update(raw);
            n++;
        }
        if (n > 0) log.Information("Migrated {Count} video encoder(s) to the data-input layout", n);
    }

    /// <summary>Audio I/O rows kept in the retired "audio_io_devices" collection move once into
    /// "audioIo"; the old collection is then dropped.</summary>
    public void MigrateAudioIoObjects(ILogger log)
    {
        const string legacy = "audio_io_devices";
        if (!Database.CollectionExists(legacy)) return;
        var old = Database.GetCollection(legacy);
        var target = Database.GetCollection("audioIo");
        int n = 0;
        foreach (var raw in old.FindAll().ToList())
        {
            if (target.FindById(raw["_id"]) is null) { target.Insert(raw); n++; }
        }
        Database.DropCollection(legacy);
        log.Information("Migrated {Count} legacy audio I/O device(s)", n);
    }

    private static string NewId() => Guid.NewGuid().ToString("n")[..8];

    public void Dispose() => Database.Dispose();
}

/// <summary>Outcome of a store operation that can find nothing to act on.</summary>
public sealed record DbResult(bool Success, string? Error)
{
    public bool IsSuccess => Success;
    public static DbResult From(bool ok) => new(ok, ok ? null : "not found");
}

/// <summary>Outcome of <see cref="Db.SetControllerSettingsAsync"/>; AppliedExpandedControllers
/// lists the control nodes a controller-local migration was applied for. The flags say which live
/// parts the saved change touches, so PUT /api/settings applies just those.</summary>
public sealed record ControllerSettingsSaveResult(bool Success, string? Error, IReadOnlyList<int> AppliedExpandedControllers)
{
    /// <summary>The node the settings were saved for; 0 is this control node.</summary>
    public int ControllerNodeId { get; init; }
    public bool BasicChanged { get; init; }
    /// <summary>Controller relationships (redundancy) are saved by PUT /api/redundancy, not here.</summary>
    public bool RelationshipFactsChanged { get; init; }
    /// <summary>The alarm e-mail timings.</summary>
    public bool ControlTimingChanged { get; init; }
    /// <summary>What applies only after a restart; null = nothing.</summary>
    public string? RestartNotice { get; init; }
    /// <summary>SCTE policy is per channel (PUT /api/channels/{n}/scte-policy); a settings save leaves it.</summary>
    public bool SctePolicyChanged { get; init; }
    public bool SctePolicyRuntimeChanged { get; init; }
    public int SctePolicyRebuiltChannelCount { get; init; }
    /// <summary>The TCP control listener.</summary>
    public bool ProtocolListenerFactsChanged { get; init; }
    public bool SnmpListenerChanged { get; init; }
    /// <summary>The new AES67 PTP / Livewire clock settings when they changed; null otherwise.</summary>
    public object? RemoteReceiverFacts { get; init; }
    /// <summary>The hardware control panel listener.</summary>
    public bool ControlPanelChanged { get; init; }
}
