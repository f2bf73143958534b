using System.Text.Json;
using LiteDB;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// Enforces the product licence: validity, licensed quotas and features, a daily
/// online re-check with an offline-failure counter, and the backup's local-control
/// window while the master is unreachable.
/// </summary>
public sealed class LicenseService : Microsoft.Extensions.Hosting.BackgroundService
{
    /// <summary>True when running as a Docker-hosted signalling instance:
    /// licence validity then derives from cloud heartbeats (set by the host
    /// assembling it), never from a server email (AIR-62).</summary>
    public bool DockerMode { get; set; }

    /// <summary>
    /// Held in memory only, so after a restart a Docker instance reads as unlicensed until the host
    /// calls MarkDockerFetch again.
    /// </summary>
    private DateTime? _lastDockerFetchUtc;

    /// <summary>Record a successful Docker cloud fetch (entitlement fetched, or
    /// unchanged 304). The heartbeat was going out anyway.</summary>
    public void MarkDockerFetch()
    {
        lock (_lock) _lastDockerFetchUtc = _now();
    }

    /// <summary>Consecutive failed daily re-checks that trigger offline mode.</summary>
    public const int MaxOfflineFailures = 30;
    /// <summary>Grace days a backup is granted with master contact lost (AIR-77).</summary>
    public const int BackupGraceDays = 14;
    /// <summary>Grace days a Docker edge will keep an unrenewed cached entitlement.</summary>
    public const int DockerGraceDays = 7;

    private readonly object _lock = new();
    private readonly ITllClient _tll;
    private readonly Db _db;
    private readonly AuditService _audit;
    private readonly AlertMailer? _mailer;
    private readonly Serilog.ILogger _log;
    private readonly Func<DateTime> _now;
    private readonly IPendingActivationStore _pendingActivation;

    private LicenseSnapshot? _license;
    private LicenseGrant _grant = LicenseGrant.None;
    private bool _valid;
    private string _reason = "not initialised";
    private string _source = "none";
    private DateTime? _lastCheckUtc;
    private string? _lastResult;
    // Non-null while the licensing server has affirmatively rejected the last serial
    // (revoked/expired/invalid) — overrides the registry-cached entitlement until a
    // later check succeeds. A connection failure (error|, DNS) is deliberately NOT
    // captured here: the cached grant is trusted while the server can't be reached,
    // so an offline box stays licensed.
    private string? _serverVerdict;
    private bool _alertedInvalid;
    private int _backupAlertStage;
    private bool _roleMismatchActive;

    public LicenseService(
        ITllClient tll,
        Db db,
        AuditService audit,
        Serilog.ILogger log,
        AlertMailer? mailer = null,
        Func<DateTime>? utcNow = null,
        IPendingActivationStore? pendingActivation = null)
    {
        _tll = tll;
        _db = db;
        _audit = audit;
        _log = log;
        _mailer = mailer;
        _now = utcNow ?? (() => DateTime.UtcNow);
        _pendingActivation = pendingActivation ?? new RegistryPendingActivationStore();
        // The first evaluation runs at construction; a valid licence at that point already
        // produces a LICENSE_VALID audit, because validity starts as false.
        Refresh();
    }

    public bool IsValid { get { lock (_lock) return _valid; } }
    /// <summary>
    /// Every quota reads 0 while the licence is invalid, whatever the grant says.
    /// </summary>
    public int LicensedVideoChannels { get { lock (_lock) return _valid ? _grant.VideoChannels : 0; } }
    public int LicensedAudioChannels { get { lock (_lock) return _valid ? _grant.AudioChannels : 0; } }
    public int LicensedVideoEncoders { get { lock (_lock) return _valid ? _grant.VideoEncoders : 0; } }
    public int LicensedAudioEncoders { get { lock (_lock) return _valid ? _grant.AudioEncoders : 0; } }
    public int LicensedAudioDecoders { get { lock (_lock) return _valid ? _grant.AudioDecoders : 0; } }
    public int LicensedVideoDecoders { get { lock (_lock) return _valid ? _grant.VideoDecoders : 0; } }
    public int LicensedAes67Endpoints { get { lock (_lock) return _valid ? _grant.Aes67Endpoints : 0; } }

    /// <summary>The AES67 seat map: the grant's AES67 count seated over AES67 inputs,
    /// enabled encoder AES67 output legs, audio channels routed to an AES67 output and
    /// audio decoders routed to an AES67 output, in that pool order; allocation lives
    /// in Aes67SeatMap.Allocate.</summary>
    public Aes67SeatMap Aes67Seats()
    {
        // Read through the locked property before the database queries, so the lock is not held
        // during them.
        var grant = LicensedAes67Endpoints;
        List<string> inputs;
        List<(int ownerId, int outIdx)> outputs;
        try
        {
            var aio = _db.AudioIo.FindAll().Where(d =>
                string.Equals(d.Backend, "aes67", StringComparison.OrdinalIgnoreCase)).ToList();
            inputs = aio.Where(d => string.Equals(d.Direction, "input",
                StringComparison.OrdinalIgnoreCase)).Select(d => d.Id).ToList();
            // Enabled AES67 encoder out-legs, in pool order ahead of the audio channels.
            outputs = _db.AudioEncoders.FindAll()
                .SelectMany(e => (e.Config?.Aes67
                    ?? new())
                    .Select((o, i) => (e.Id, i, o.Enabled)))
                .Where(t => t.Enabled)
                .Select(t => (t.Id, t.i)).ToList();
            var aes67OutIds = aio.Where(d => string.Equals(d.Direction, "output",
                StringComparison.OrdinalIgnoreCase)).Select(d => d.Id).ToHashSet();
            // Enabled audio channels routed to an AES67 output, seated after the
            // encoders' legs; keyed by the negated channel id.
            outputs.AddRange(_db.Channels.FindAll()
                .Where(c => c.Kind == ChannelKind.Audio && c.Enabled
                    && string.Equals(c.Audio.DeviceBackend, "io", StringComparison.OrdinalIgnoreCase)
                    && c.Audio.AudioIoOutId is { } cOut && aes67OutIds.Contains(cOut))
                .Select(c => (-c.Id, 0)).ToList());
            // Enabled audio decoders routed to an AES67 output; keyed 1_000_000+id.
            outputs.AddRange(_db.AudioDecoders.FindAll()
                .Where(d => d.Enabled
                    && string.Equals(d.Config?.DeviceBackend, "io",
                        StringComparison.OrdinalIgnoreCase)
                    && d.Config?.AudioIoOutId is { } dOut && aes67OutIds.Contains(dOut))
                .Select(d => (1_000_000 + d.Id, 0)).ToList());
        }
        catch
        {
            // A database error leaves both pools empty, so nothing is seated.
            inputs = new(); outputs = new();
        }
        return Aes67SeatMap.Allocate(inputs, outputs, grant);
    }
    /// <summary>The licensed video channel count.</summary>
    public int LicensedChannels => LicensedVideoChannels;
    public int LicensedEncoders => LicensedVideoEncoders;

    /// <summary>Whether the grant covers <paramref name="flag"/> (a licence flag code, case-insensitive) while valid (AIR-27).</summary>
    public bool HasFeature(string flag)
    {
        lock (_lock) return _valid && _grant.Has(flag);
    }

    /// <summary>Ids (of <paramref name="kind"/>, operator-pinned) seated by the
    /// licensed delay copies. Deterministic over the authored config only (no runner
    /// state).</summary>
    public IReadOnlySet<int> SeatedDelayChannels(ChannelKind kind)
    {
        int licence;
        lock (_lock)
        {
            // An invalid licence seats nothing, so every delay output is watermarked.
            licence = !_valid ? 0 : kind == ChannelKind.Audio ? _grant.AudioChannels : _grant.VideoChannels;
        }
        IEnumerable<int> pinned;
        try
        {
            pinned = _db.Channels.FindAll()
                .Where(c => c.Kind == kind && c.DelayLicenseAssigned)
                .Select(c => c.Id).ToList();
        }
        catch { pinned = Array.Empty<int>(); }
        return EncodeService.EffectiveSeats(pinned, licence);
    }

    /// <summary>True when this delay output must carry the burnt-in watermark: its
    /// channel is not one of the seated (pinned) channels.</summary>
    public bool DelayWatermarked(int channelId, ChannelKind kind) =>
        !SeatedDelayChannels(kind).Contains(channelId);

    public bool CanBuild(int channelId, out string? reason) => CanBuild(channelId, ResolveKind(channelId), out reason);

    public bool CanBuild(int channelId, ChannelKind kind, out string? reason)
    {
        lock (_lock)
        {
            if (!_valid) { reason = _reason; return false; }
            var quota = kind == ChannelKind.Audio ? _grant.AudioChannels : _grant.VideoChannels;
            var label = kind == ChannelKind.Audio ? "audio " : "";
            // Audio channels are counted by their ordinal among audio channels;
            // video channels by their id.
            var ordinal = kind == ChannelKind.Audio ? AudioSeatOf(channelId) : channelId;
            // Example: audio channels with ids 3, 7 and 9 and an audio quota of 2; channel 9 has
            // ordinal 3 and is refused. Video channels compare their id directly with the quota.
            if (ordinal > quota) { reason = $"{label}channel {channelId} exceeds the licensed {label}channel count ({quota})"; return false; }
            reason = ""; return true;
        }
    }

    /// <summary>1-based ordinal of an audio channel among all audio channels ordered
    /// by id; falls back to the channel id when it is not found.</summary>
    private int AudioSeatOf(int channelId)
    {
        try
        {
            var audioIds = _db.Channels.FindAll().Where(c => c.Kind == ChannelKind.Audio)
                .Select(c => c.Id).ToList();
            var i = 0;
            foreach (var id in audioIds.OrderBy(x => x))
            {
                i++;
                if (id == channelId) return i;
            }
        }
        catch { }
        // A missing channel or a database error falls back to the raw id, which is then compared
        // with the quota.
        return channelId;
    }

    private ChannelKind ResolveKind(int channelId)
    {
        try { return _db.Channels.FindById(channelId)?.Kind ?? ChannelKind.Video; }
        catch { return ChannelKind.Video; }
    }

    private string InstanceRedundancyRole()
    {
        try { return _db.Redundancy.FindById(1)?.Role ?? "standalone"; }
        catch { return "standalone"; }
    }

    /// <summary>Re-read the registry, update validity state, audit if anything changed.</summary>
    public LicenseStatus Refresh()
    {
        lock (_lock)
        {
            _license = _tll.Load();
            var state = LoadState();
            // Cleared before every evaluation so that SatisfiableRoleSwitch only offers a switch
            // while a mismatch is the current reason for invalidity.
            _roleMismatchActive = false;

            if (_license is not null)
            {
                _source = "registry";
                // Feature/quota set = grant flags, plus the trial flag policy while the
                // demo is active.
                _grant = LicenseGrant.Parse(_license.AllowedFeatures, _license.AllowedFeaturesV2,
                    trialActive: EffectiveTrial(_license), nativeMappable: !DockerMode);
                // An affirmative server rejection overrides the cached registry grant;
                // a connection failure leaves it standing.
                if (_serverVerdict is not null)
                {
                    SetValidity(false, _serverVerdict);
                }
                // Docker instances derive validity from the cloud credential, never
                // from a server email that may not exist (AIR-62).
                else if (DockerMode)
                {
                    // With no fetch recorded the instance is invalid. Validity lasts until exactly
                    // 7 days after the last fetch.
                    if (_lastDockerFetchUtc is { } last
                        && _now() <= last.AddDays(DockerGraceDays))
                        SetValidity(true, "licensed (cloud)");
                    else
                        SetValidity(false,
                            $"cloud licence not renewed for {DockerGraceDays} days — licensing server unreachable");
                }
                else if (_license.ExpirationDateEnabled &&
                    _now().Date > _license.ExpirationDate.Date)
                {
                    SetValidity(false, "license expired " + _license.ExpirationDate.ToString("yyyy-MM-dd"));
                }
                else if (state.OfflineFailures > MaxOfflineFailures)
                {
                    SetValidity(false, $"licensing server unreachable for {state.OfflineFailures} days");
                }
                else
                {
                    // A redundancy role the licence doesn't cover (e.g. a licence moved to
                    // a primary while this box is still backup) invalidates the grant;
                    // SatisfiableRoleSwitch lets the role be switched.
                    var roleMismatch = _grant.RoleMismatch(InstanceRedundancyRole());
                    if (roleMismatch is not null)
                    {
                        _roleMismatchActive = true;
                        SetValidity(false, roleMismatch + " — change the redundancy role or activate a matching licence");
                    }
                    else
                    {
                        SetValidity(true, "licensed");
                    }
                }
            }
            else
            {
                _source = "none";
                _grant = LicenseGrant.None;
                SetValidity(false, "no license registered");
            }

            return StatusLocked(state);
        }
    }
    /// <summary>When this box's redundancy role conflicts with the activated licence,
    /// the first other role (backup → primary → standalone) the grant would be
    /// satisfied with; null when there is no conflict or no such role.</summary>
    public string? SatisfiableRoleSwitch()
    {
        lock (_lock)
        {
            if (!_roleMismatchActive) return null;
            var current = InstanceRedundancyRole();
            // Roles are tried in this fixed order, and the role currently in use is skipped.
            foreach (var role in new[] { "backup", "primary", "standalone" })
            {
                if (role != current && _grant.RoleMismatch(role) is null)
                    return role;
            }
            return null;
        }
    }

    public LicenseStatus Status()
    {
        lock (_lock) return StatusLocked(LoadState());
    }

    /// <summary>Activate a license by serial; returns null on success, else the error.</summary>
    public string? Activate(string serial, string principal)
    {
        var result = _tll.ActivateSerial(serial.Trim());
        // Accepted only when a credential is actually stored and the reply is not a rejection.
        // Activate does not test for connection failures, so an unreachable reply is accepted when
        // a stored credential exists.
        var accepted = _tll.Load() is not null && !IsFailureResult(result);
        _audit.Write(0, accepted ? "LICENSE_ACTIVATED" : "LICENSE_ACTIVATE_FAILED",
            "rest", principal, JsonSerializer.Serialize(new { result }));
        if (!accepted)
            // A success result with no credentials stored is as broken as an error one
            // (e.g. a registry write that didn't take) — never report it as OK.
            return string.IsNullOrWhiteSpace(result) ? "activation failed" : result;

        // The verdict and the offline counter are cleared before Refresh, so the new credential is
        // not judged by an old rejection or by old offline days.
        lock (_lock) { _lastCheckUtc = _now(); _lastResult = result; _serverVerdict = null; ResetOfflineFailures(); }
        Refresh();
        return null;
    }

    /// <summary>Request a demo license by email; persisted like a serial activation, kept
    /// alive by the daily re-check.</summary>
    public string? ActivateTrial(string email, string principal)
    {
        var result = _tll.ActivateTrial(email.Trim());
        var accepted = _tll.Load() is not null && !IsFailureResult(result);
        _audit.Write(0, accepted ? "LICENSE_TRIAL_ACTIVATED" : "LICENSE_TRIAL_FAILED",
            "rest", principal, JsonSerializer.Serialize(new { result }));
        if (!accepted) return string.IsNullOrWhiteSpace(result) ? "trial activation failed" : result;

        lock (_lock) { _lastCheckUtc = _now(); _lastResult = result; _serverVerdict = null; ResetOfflineFailures(); }
        Refresh();
        return null;
    }

    /// <summary>Clear the registry record (admin action).</summary>
    public string? Deactivate(string principal)
    {
        var result = _tll.Deactivate();
        // Deactivation clears the verdict so the resulting state reads as unlicensed and not as
        // rejected.
        lock (_lock) _serverVerdict = null;   // UNLICENSED, not a sticky server rejection
        _audit.Write(0, "LICENSE_DEACTIVATED", "rest", principal, JsonSerializer.Serialize(new { result }));
        Refresh();
        return null;
    }

    /// <summary>The peer was seen: clears the backup's local-control window (AIR-77, T3).
    /// Called best-effort by the redundancy monitor whenever it has an answer from the
    /// other instance.</summary>
    public void NotifyMasterContact()
    {
        lock (_lock)
        {
            var state = LoadState();
            // Nothing to clear: only the in-memory alert stage is reset, with no save, audit or
            // alert.
            if (state.MasterLossUtc is null && state.BackupGraceEndUtc is null)
            {
                _backupAlertStage = 0;
                return;
            }
            // Judged with the ratcheted clock, so a rolled-back clock cannot hide a window that
            // had already expired.
            var wasLocked = state.BackupGraceEndUtc is { } end && EffectiveNow(state) > end;
            state.MasterLossUtc = null;
            state.BackupGraceEndUtc = null;
            SaveState(state);
            _backupAlertStage = 0;
            _audit.Write(0, "BACKUP_GRACE_RESET", "system", "license-service",
                "{\"wasExpired\":" + (wasLocked ? "true" : "false") + "}");
            _log.Information("Master contact restored — 14-day local-control window cleared (wasExpired={WasExpired})", wasLocked);
            Alert("Master reconnected", "Contact with the master has been restored. Control returns to the master and the 14-day local-control window has been reset.");
        }
    }

    /// <summary>The peer was unreachable (AIR-77, T3). Opens the backup's local-control
    /// window — once: already-lost leaves the original start untouched.</summary>
    public void NotifyMasterLost()
    {
        lock (_lock)
        {
            var state = LoadState();
            // A repeated loss notice keeps the original start and end, so a flapping peer never
            // extends the window.
            if (state.MasterLossUtc is not null) return;
            state.MasterLossUtc = _now();
            state.BackupGraceEndUtc = _now().AddDays(BackupGraceDays);
            SaveState(state);
            _backupAlertStage = 1;
            _audit.Write(0, "BACKUP_GRACE_STARTED", "system", "license-service",
                $"{{\"endsUtc\":\"{state.BackupGraceEndUtc:yyyy-MM-ddTHH:mm:ssZ}\"}}");
            _log.Warning("Master unreachable — local control unlocked for {Days} days (until {End:u})",
                BackupGraceDays, state.BackupGraceEndUtc);
            Alert("Master unreachable — local control unlocked",
                $"This backup has lost contact with its master. Local control is unlocked until "
                + $"{state.BackupGraceEndUtc:yyyy-MM-dd HH:mm} UTC ({BackupGraceDays} days); after that, "
                + "controls re-lock (DUMP and ROLLOUT remain available). Reconnecting to the master "
                + "resets the window.");
        }
    }

    /// <summary>UI status of the window; None when no window is running.</summary>
    public BackupGraceStatus BackupGrace()
    {
        lock (_lock)
        {
            var s = LoadState();
            if (s.MasterLossUtc is null || s.BackupGraceEndUtc is null) return BackupGraceStatus.None;
            var now = EffectiveNow(s);
            var end = s.BackupGraceEndUtc.Value;
            var expired = now > end;
            return new BackupGraceStatus(
                Active: !expired,
                EndsUtc: end,
                DaysRemaining: expired ? 0 : (int)Math.Max(0, Math.Ceiling((end - now).TotalDays)),
                Expired: expired);
        }
    }

    /// <summary>The 14-day backup-window watchdog, driven by the license service's
    /// 24-hourly tick: advances the clock ratchet, sends the countdown alerts
    /// (4 and 2 days left) and the expiry audit/alert. Internal so tests drive the
    /// injected clock step by step; a no-op outside a running window. Alert
    /// thresholds fire once per window.</summary>
    internal void BackupGraceTick()
    {
        lock (_lock)
        {
            var s = LoadState();
            if (s.MasterLossUtc is null || s.BackupGraceEndUtc is null) return;

            // Clock ratchet: moved up to a day past the highest recorded instant
            // while that is still ahead of the current clock.
            var floor = s.MaxClockSeenUtc ?? s.MasterLossUtc.Value;
            var candidate = floor.AddHours(24);
            if (candidate > _now() && (s.MaxClockSeenUtc is null || candidate > s.MaxClockSeenUtc))
                s.MaxClockSeenUtc = candidate;
            // Saved even when the ratchet did not move, because SaveState also raises
            // MaxClockSeenUtc to the current clock.
            SaveState(s);

            var now = EffectiveNow(s);
            var end = s.BackupGraceEndUtc.Value;

            if (now > end)
            {
                // The alert stage lives in memory only, so after a restart the countdown and
                // expiry alerts can fire again for the same window.
                if (_backupAlertStage >= 4) return;
                _backupAlertStage = 4;
                _audit.Write(0, "BACKUP_GRACE_EXPIRED", "system", "license-service", "{}");
                _log.Warning("14-day local-control window expired — controls re-locked (exits remain available)");
                Alert("Local controls locked — master unreachable 14+ days",
                    "This backup has been without master contact for over 14 days. Local "
                    + "controls are now locked; channels keep running and DUMP/ROLLOUT remain "
                    + "available. Reconnect the master or contact support.");
                return;
            }

            // Rounded up, so 3.2 days left becomes 4 (the 4-day alert) and 1.5 becomes 2 (the
            // 2-day alert). If the first tick already finds 2 days or fewer, the 4-day alert is
            // skipped.
            var daysLeft = (int)Math.Ceiling((end - now).TotalDays);
            if (daysLeft <= 2 && _backupAlertStage < 3)
            {
                _backupAlertStage = 3;
                Alert("Local control locks in 2 days",
                    $"This backup has been without master contact since {s.MasterLossUtc:yyyy-MM-dd}. "
                    + $"Local controls lock on {end:yyyy-MM-dd HH:mm} UTC unless the master reconnects.");
            }
            else if (daysLeft <= 4 && _backupAlertStage < 2)
            {
                _backupAlertStage = 2;
                Alert("Local control locks in 4 days",
                    $"This backup has been without master contact since {s.MasterLossUtc:yyyy-MM-dd}. "
                    + $"Local controls lock on {end:yyyy-MM-dd HH:mm} UTC unless the master reconnects.");
            }
        }
    }

    /// <summary>Consumes a pending installer-supplied serial at start, then every 24h
    /// (the first round ~60s after start) consumes it again, runs the online re-check
    /// and the backup-window tick.</summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Pending installer-supplied serial first, then the daily re-check ~60s in.
        try { ConsumePendingActivation(); }
        catch (Exception ex) { _log.Warning(ex, "Pending installer activation failed"); }
        // Start-up activation runs right away; the first re-check waits 60 seconds, and
        // cancellation during that wait ends the service.
        try { await Task.Delay(TimeSpan.FromSeconds(60), ct); }
        catch (OperationCanceledException) { return; }
        while (!ct.IsCancellationRequested)
        {
            try { ConsumePendingActivation(); }
            catch (Exception ex) { _log.Warning(ex, "Pending installer activation failed"); }
            try { OnlineRecheck(); }
            catch (Exception ex) { _log.Warning(ex, "License re-check failed"); }
            try { BackupGraceTick(); }
            catch (Exception ex) { _log.Warning(ex, "Backup grace tick failed"); }
            try { await Task.Delay(TimeSpan.FromHours(24), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Activate the pending installer-supplied serial once (AIR-88 T4):
    /// skip when already active; leave the pending record when the licensing
    /// server is unreachable; clear it otherwise. Internal so a test can drive it.</summary>
    internal void ConsumePendingActivation()
    {
        var serial = _pendingActivation.Load()?.Trim();
        if (string.IsNullOrEmpty(serial)) return;

        string? current;
        lock (_lock) current = _license?.SerialNumber;
        // The installer serial is already the active one, so the pending record is simply dropped.
        if (string.Equals(serial, current, StringComparison.OrdinalIgnoreCase))
        {
            _pendingActivation.Clear();
            return;
        }

        _log.Information("Activating installer-supplied serial {Serial}", Mask(serial));
        var err = Activate(serial, "installer");
        if (err is null) { _pendingActivation.Clear(); return; }

        // The pending record is kept, so the serial is tried again on each daily round until the
        // server answers.
        if (IsConnectionFailure(err))
        {
            _log.Warning("Installer serial activation deferred (server unreachable): {Error}", err);
            return; // no audit, no alert: the endless retry loop must not spam
        }
        _pendingActivation.Clear();
        _log.Warning("Installer-supplied serial rejected: {Error}", err);
        Alert("Installer activation failed",
            "The licence serial entered during installation was rejected: " + err
            + " Activate a valid serial from the console settings.");
    }

    // An activated demo credential counts as a trial only when it carries an expiry.
    private static bool EffectiveTrial(LicenseSnapshot lic) =>
        lic.IsDemo && lic.ExpirationDateEnabled;

    /// <summary>
    /// One online check of the current credential. A trial is checked via a fresh demo
    /// request, a serial via a serial activation. An unreachable server counts an
    /// offline failure (alerting as the threshold nears) and leaves the cached grant
    /// standing; a rejection records a sticky server verdict and alerts; any other
    /// answer clears the verdict and the offline counter.
    /// </summary>
    internal void OnlineRecheck()
    {
        // Docker: entitlement and heartbeat are one cloud call in the host.
        if (DockerMode) { Refresh(); return; }

        LicenseSnapshot? lic;
        lock (_lock) lic = _license;
        if (lic is null) { Refresh(); return; }

        // A trial is re-requested with OwnerName as the email address, which keeps the demo alive.
        var result = EffectiveTrial(lic)
            ? _tll.ActivateTrial(lic.OwnerName)
            : _tll.ActivateSerial(lic.SerialNumber);
        // Recorded for status before the result is classified, whatever the result turns out to
        // be.
        lock (_lock) { _lastCheckUtc = _now(); _lastResult = result; }
        _log.Information("License online re-check: {Result}", result);

        // Connection failure is tested before rejection, so an "error|" reply that also contains a
        // word like "invalid" counts as an offline day and not as a sticky verdict.
        if (IsConnectionFailure(result))
        {
            // The licensing server could not be reached: keep trusting the cached grant,
            // but count the day so the site can't run unnoticed; past the threshold the
            // licence turns invalid until a working reply or a re-activation resets it.
            var state = LoadState();
            state.OfflineFailures++;
            SaveState(state);
            // Days 24 to 30 send a warning each day; from day 31 each day sends the "now
            // watermarked" alert.
            if (state.OfflineFailures > MaxOfflineFailures)
                Alert("License check failing",
                    $"The licensing server has been unreachable for {state.OfflineFailures} days. "
                    + $"Channel outputs now carry watermarks and audio tones until connectivity or a manual re-activation restores the license.");
            else if (state.OfflineFailures > 23)
                Alert("License check failing",
                    $"The licensing server has been unreachable for {state.OfflineFailures} days. "
                    + $"Channel outputs will carry watermarks and audio tones after {MaxOfflineFailures} consecutive failed days.");
        }
        else if (IsFailureResult(result))
        {
            // Definitive server verdict: make it loud, and stop trusting the cached grant.
            lock (_lock) _serverVerdict = "licensing server reported: " + result;
            Alert("License invalid",
                "The licensing server reported: " + result
                + " Channel outputs carry watermarks and audio tones.");
        }
        else
        {
            // Server reachable and the credential activates: clear any sticky rejection
            // and the offline counter.
            lock (_lock) _serverVerdict = null;
            ResetOfflineFailures();
        }
        Refresh();
    }

    /// <summary>A server answer that definitively rejects the credential
    /// (AIR-89 T4): revoked, expired, or an unknown/invalid serial.</summary>
    internal static bool IsFailureResult(string result) =>
        result.Contains("revoked", StringComparison.OrdinalIgnoreCase)
        || result.Contains("expired", StringComparison.OrdinalIgnoreCase)
        || result.Contains("invalid", StringComparison.OrdinalIgnoreCase);

    /// <summary>An unreachable licence server (AIR-89 T4): an error| answer, failed
    /// name resolution, a refused connection or a timeout. Unlike a definitive
    /// rejection this leaves the last-good cached grant untouched.</summary>
    internal static bool IsConnectionFailure(string result) =>
        result.StartsWith("error|", StringComparison.OrdinalIgnoreCase)
        || result.Contains("could not be resolved", StringComparison.OrdinalIgnoreCase)
        || result.Contains("unable to connect", StringComparison.OrdinalIgnoreCase)
        || result.Contains("timed out", StringComparison.OrdinalIgnoreCase);

    private void SetValidity(bool valid, string reason)
    {
        // The reason is always updated, but the log, audit and alert only happen when validity
        // actually flips.
        var changed = _valid != valid;
        _valid = valid;
        _reason = reason;
        if (!changed) return;

        _log.Information("License validity changed: {Valid} ({Reason})", valid, reason);
        _audit.Write(0, valid ? "LICENSE_VALID" : "LICENSE_INVALID",
            "system", "license-service", JsonSerializer.Serialize(new { reason }));
        // The operator is told once per validity loss.
        if (!valid && !_alertedInvalid)
        {
            _alertedInvalid = true;
            Alert("License invalid",
                "Licensing problem: " + reason + ". Channel outputs now carry burnt-in watermarks "
                + "and periodic audio tones until a valid licence is activated; ROLLOUT and DUMP "
                + "remain available.");
        }
        // Reset on recovery so that the next loss of validity alerts again.
        if (valid) _alertedInvalid = false;
    }

    /// <summary>Clear the accumulated daily-failure counter once a re-check succeeds.</summary>
    private void ResetOfflineFailures()
    {
        var state = LoadState();
        // Skips the write, and with it a re-seal, when there is nothing to clear.
        if (state.OfflineFailures == 0) return;
        state.OfflineFailures = 0;
        SaveState(state);
    }

    private LicenseStatus StatusLocked(LicenseStateDoc state) => new(
        Valid: _valid,
        Reason: _reason,
        Source: _source,
        SerialMasked: Mask(_license?.SerialNumber),
        Owner: _license?.OwnerName,
        IsDemo: _license is not null && EffectiveTrial(_license),
        ExpiresUtc: _license is { ExpirationDateEnabled: true } ? _license.ExpirationDate : null,
        DaysRemaining: _license is { ExpirationDateEnabled: true }
            ? Math.Max(0, (int)Math.Ceiling((_license.ExpirationDate.Date - _now().Date).TotalDays))
            : null,
        Channels: _valid ? _grant.VideoChannels : 0,
        Encoders: _valid ? _grant.VideoEncoders : 0,
        AudioChannels: _valid ? _grant.AudioChannels : 0,
        AudioEncoders: _valid ? _grant.AudioEncoders : 0,
        Features: _valid ? _grant.Flags.Order().ToArray() : Array.Empty<string>(),
        LicenseRole: _license is not null ? _grant.RoleLabel : "",
        OfflineFailures: state.OfflineFailures,
        LastOnlineCheckUtc: _lastCheckUtc,
        LastOnlineResult: _lastResult,
        HardwareId: _tll.HardwareId,
        HlsDelay: _valid && _grant.Has("HLSDELAY"),
        XheAac: _valid && _grant.Has("XHEAAC"),
        Scripting: _valid && _grant.Has("SCRIPTING"));

    // ---- persistence ----

    /// <summary>Keep the first four and last two characters of a serial, bulleting the rest.</summary>
    internal static string? Mask(string? serial) => string.IsNullOrEmpty(serial)
        ? null
        : serial.Length > 6
            ? serial[..4] + new string('•', serial.Length - 6) + serial[^2..]
            : serial;

    /// <summary>
    /// Whole-second UTC text; a null time becomes "never". Both the save path and the load path
    /// must format times identically for the seals to match.
    /// </summary>
    private static string Ts(DateTime? d) => d?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss") ?? "never";

    // Integrity seal over the state record (AIR-77 §6): HMAC over the UTC strings,
    // the counters, the features and the hardware-id. A record failing it fails
    // safe (window expired) rather than granting free operation.
    private static readonly byte[] SealKey = "REPLACE_WITH_SEAL_KEY"u8.ToArray();

    private string ComputeSeal(LicenseStateDoc s)
    {
        // The field order and formatting here are part of the stored seal, so any change makes
        // every existing record fail verification and fall back to the expired window. The
        // hardware id ties the record to this machine.
        var payload = $"{Ts(s.GraceStartUtc)}|{Ts(s.GraceEndUtc)}|{s.OfflineFailures}|{s.LastKnownChannels}|{s.LastKnownEncoders}|{s.LastKnownAudioChannels}|{s.LastKnownAudioEncoders}|{string.Join(',', s.LastKnownFeatures)}|{Ts(s.MasterLossUtc)}|{Ts(s.BackupGraceEndUtc)}|{Ts(s.MaxClockSeenUtc)}|{_tll.HardwareId ?? "no-hwid"}";
        return Hmac(payload);
    }

    // Earlier canonical form without the backup-window fields. Accepted for
    // verification and replaced on the next save; no longer produced.
    private string ComputeSealPreAir108(LicenseStateDoc s)
    {
        var payload = $"{Ts(s.GraceStartUtc)}|{Ts(s.GraceEndUtc)}|{s.OfflineFailures}|{s.LastKnownChannels}|{s.LastKnownEncoders}|{s.LastKnownAudioChannels}|{s.LastKnownAudioEncoders}|{string.Join(',', s.LastKnownFeatures)}|{_tll.HardwareId ?? "no-hwid"}";
        return Hmac(payload);
    }

    // Oldest canonical form without the audio counters: accepted for verification only.
    private string ComputeSealLegacy(LicenseStateDoc s)
    {
        var payload = $"{Ts(s.GraceStartUtc)}|{Ts(s.GraceEndUtc)}|{s.OfflineFailures}|{s.LastKnownChannels}|{s.LastKnownEncoders}|{string.Join(',', s.LastKnownFeatures)}|{_tll.HardwareId ?? "no-hwid"}";
        return Hmac(payload);
    }

    private static string Hmac(string payload) =>
        Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(
            SealKey, System.Text.Encoding.UTF8.GetBytes(payload)));

    private LicenseStateDoc LoadState()
    {
        var col = _db.Database.GetCollection<LicenseStateDoc>("licenseState");
        var doc = col.FindById(1);
        if (doc is null) return new LicenseStateDoc();
        // Older records may lack the feature list; an empty list joins to an empty string in the
        // seal payload.
        doc.LastKnownFeatures ??= [];
        // Times are normalised to UTC before the seal is checked, because Ts formats whatever kind
        // of value LiteDB returns.
        doc.GraceStartUtc = doc.GraceStartUtc?.ToUniversalTime();
        doc.GraceEndUtc = doc.GraceEndUtc?.ToUniversalTime();
        doc.MasterLossUtc = doc.MasterLossUtc?.ToUniversalTime();
        doc.BackupGraceEndUtc = doc.BackupGraceEndUtc?.ToUniversalTime();
        doc.MaxClockSeenUtc = doc.MaxClockSeenUtc?.ToUniversalTime();
        // All three seal forms verify. The next SaveState always writes the current form, so older
        // records are upgraded the first time they are saved.
        var sealOk = string.Equals(doc.Seal, ComputeSeal(doc), StringComparison.OrdinalIgnoreCase)
            || string.Equals(doc.Seal, ComputeSealPreAir108(doc), StringComparison.OrdinalIgnoreCase)
            || string.Equals(doc.Seal, ComputeSealLegacy(doc), StringComparison.OrdinalIgnoreCase);
        if (!sealOk)
        {
            // An edited record's window cannot be trusted in either direction;
            // fail safe rather than grant (or withhold) a window on faith.
            _log.Warning("License state record failed its integrity check — failing safe");
            // A record that matches none of the accepted seals is replaced by one whose window
            // ended a day ago: BackupGrace reports it expired and the next tick sends the locked
            // alert. OfflineFailures comes back as 0.
            return new LicenseStateDoc
            {
                MasterLossUtc = _now().AddDays(-15),
                BackupGraceEndUtc = _now().AddDays(-1),
                MaxClockSeenUtc = _now(),
            };
        }
        return doc;
    }

    private void SaveState(LicenseStateDoc state)
    {
        var now = _now();
        // MaxClockSeenUtc only ever moves forward, and it is updated before the seal is computed
        // so that the stored seal covers the new value.
        if (state.MaxClockSeenUtc is null || now > state.MaxClockSeenUtc) state.MaxClockSeenUtc = now;
        state.Seal = ComputeSeal(state);
        _db.Database.GetCollection<LicenseStateDoc>("licenseState")
            .Upsert(state);
    }

    /// <summary>The rollback ratchet: the later of the current clock and the highest
    /// instant recorded in the state record.</summary>
    private DateTime EffectiveNow(LicenseStateDoc s) =>
        (s.MaxClockSeenUtc is { } ratchet && ratchet > _now()) ? ratchet : _now();

    private void Alert(string subject, string body) => _mailer?.QueueSystemAlert(subject, body);
}
