/*
 * Runs a TCP control server for panels. A hosted loop reads the settings and binds a listener
 * while the panel is enabled. It tears the listener down and rebinds whenever a settings change
 * alters the enable flag, port or bind address. Each accepted socket gets its own session task,
 * which sends a hello, requires a token auth within a time limit, then handles ping, subscribe and
 * command lines. One shared ticker builds channel, server-state and per-channel status lines and
 * pushes them only to subscribed sessions, sending changed entries plus a periodic full frame. All
 * sessions live in one concurrent registry; the listener, revocation, send failures and session
 * exit remove from it, and a successful removal decides who closes the socket.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Airlock.Control.Redundancy;
using Airlock.Engine;
using LiteDB;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Airlock.Control.Panel;

/// <summary>
/// The panel TCP listener. A background service that owns a port listener and one task per panel client.
/// The port, bind address and enable flag live in the settings document (<see cref="SettingsDoc"/>).
/// Rebinds itself when settings change.
///
/// Licensing: serving status is ungated. Commands require the `PANEL` feature.
/// </summary>
public sealed class PanelControlService : BackgroundService
{
    /// <summary>
    /// Checked on every command and reported to clients in serverState and authResult; status
    /// streaming and subscribe do not consult it.
    /// </summary>
    public const string LicenseFlag = "PANEL";

    /// <summary>
    /// Ticks with no subscribed session skip all building and sending.
    /// </summary>
    private const int TickMs = 250;                // ~4 Hz status diff
    /// <summary>
    /// At 250 ms per tick, 20 ticks is 5 s, but only ticks with a subscriber are counted, so the
    /// real interval can be longer.
    /// </summary>
    private const int FullFrameEveryTicks = 20;    // drift guard: full status frame every ~5 s
    /// <summary>
    /// Counts every registered session, including ones still waiting to authenticate.
    /// </summary>
    private const int MaxSessions = 16;
    /// <summary>
    /// Measured from the start of the session, not per line, so a client that keeps sending lines
    /// without a valid auth is still dropped after 10 s.
    /// </summary>
    private const int AuthTimeoutSeconds = 10;

    private readonly ChannelManager _channels;
    private readonly AudioDelayService _audioDelay;
    private readonly ChannelCommandGate _gate;
    private readonly Db _db;
    private readonly AuditService _audit;
    private readonly PanelTokenService _tokens;
    private readonly RedundancyService _redundancy;
    private readonly ConfigChangeBus _bus;
    private readonly ChannelLockService _locks;
    /// <summary>
    /// Invoked on each use rather than cached, so licence changes show up at the next command, auth
    /// or tick.
    /// </summary>
    private readonly Func<string, bool> _hasFeature;
    private readonly Func<bool> _licenseValid;
    private readonly ILogger _log;
    /// <summary>
    /// Keyed by Session.Id. Every remover uses TryRemove, so only one path wins for a given
    /// session.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Session> _sessions = new();

    /// <summary>Port actually bound (null until listening / after stopping).</summary>
    public int? BoundPort { get; private set; }

    /// <summary>
    /// True only between a successful listener Start and the start of that listener's teardown.
    /// </summary>
    public bool Listening { get; private set; }

    public PanelControlService(ChannelManager channels, AudioDelayService audioDelay, ChannelCommandGate gate, Db db,
        AuditService audit, PanelTokenService tokens, RedundancyService redundancy, ConfigChangeBus bus,
        ChannelLockService locks, Func<string, bool> hasFeature, Func<bool> licenseValid, ILogger log)
    {
        _channels = channels; _audioDelay = audioDelay; _gate = gate; _db = db; _audit = audit;
        _tokens = tokens; _redundancy = redundancy; _bus = bus; _locks = locks;
        _hasFeature = hasFeature; _licenseValid = licenseValid; _log = log;
    }

    // ---------- status (UI reads this — not license-gated) ----------

    public PanelSnapshot Snapshot() => new(Listening, BoundPort,
        _sessions.Values.Where(s => s.Authed).Select(s => new PanelConnection(
            s.Peer, s.ClientName, s.ClientVersion, s.ConnectedAt, s.TokenLabel))
            .OrderBy(c => c.ConnectedAt).ToList());

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Starts at zero and is released once per settings-collection change. It is shared by the
        // idle wait here, the bind-retry wait and WatchSettingsAsync, so a leftover release only
        // causes an extra settings reread.
        var wake = new SemaphoreSlim(0);
        void OnCollection(string collection) { if (collection == "settings") wake.Release(); }
        _bus.CollectionChanged += OnCollection;
        // Hooked before the loop so revocations kick sessions under whichever listener is
        // currently bound.
        _tokens.TokenRevoked += KickToken;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var s = _db.GetSettings();
                if (!s.PanelEnabled) { await wake.WaitAsync(ct); continue; }   // idle until settings change

                // Returns on bind failure, a relevant settings change or shutdown; the loop then
                // rereads settings, so a disabled panel goes idle and a new port is bound on the
                // next pass. A null bind address becomes "" to match the comparison in
                // WatchSettingsAsync.
                await RunListenerAsync(s.PanelPort, s.PanelBindAddress ?? "", wake, ct);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Unhooked in finally so a stopped service no longer reacts to settings or revocation
            // events.
            _bus.CollectionChanged -= OnCollection;
            _tokens.TokenRevoked -= KickToken;
        }
    }

    /// <summary>
    /// A token was revoked: every live session that authed with it is disconnected — a revoked token
    /// cannot keep an existing connection.
    /// </summary>
    private void KickToken(string tokenId)
    {
        // Each kick is started without awaiting, so one slow socket write does not delay the
        // others or the revoking caller.
        foreach (var session in _sessions.Values.Where(s => s.Authed && s.TokenId == tokenId))
            _ = KickAsync(session);
    }

    private async Task KickAsync(Session session)
    {
        _log.Information("Panel client {Client} from {Peer} disconnected: token revoked",
            session.ClientName, session.Peer);
        // Best-effort notice. If this write fails, SendRawAsync has already removed and closed the
        // session, and the TryRemove below then returns false.
        try { await SendAsync(session, new { type = "error", error = "ERR_AUTH",
            message = "token revoked" }, CancellationToken.None); } catch { }
        // removing from the registry is the race guard — only the winner closes the socket
        if (_sessions.TryRemove(session.Id, out _))
        {
            try { session.Client.Close(); } catch { }
        }
    }

    private async Task RunListenerAsync(int configuredPort, string configuredBind, SemaphoreSlim wake,
        CancellationToken outerCt)
    {
        TcpListener listener;
        try
        {
            // An empty or whitespace bind means IPAddress.Any. An unparseable address
            // (FormatException) or out-of-range port (ArgumentOutOfRangeException) is handled
            // below, like a socket bind failure.
            var address = string.IsNullOrWhiteSpace(configuredBind) ? IPAddress.Any : IPAddress.Parse(configuredBind);
            listener = new TcpListener(address, configuredPort);
            listener.Start();
        }
        catch (Exception ex) when (ex is SocketException or FormatException or ArgumentOutOfRangeException)
        {
            _log.Error(ex, "Panel control bind {Bind}:{Port} unavailable — panel control offline (retrying)",
                string.IsNullOrWhiteSpace(configuredBind) ? "*" : configuredBind, configuredPort);
            // Waits up to 30 s or until the next settings change. Returning makes ExecuteAsync
            // reread settings and retry, so a corrected address or port is tried without waiting
            // the full 30 s.
            await wake.WaitAsync(TimeSpan.FromSeconds(30), outerCt);
            return;
        }

        // Read from the live endpoint, so a configured port of 0, which lets the OS choose,
        // reports the port actually in use.
        BoundPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        Listening = true;
        _log.Information("Panel control listening on {Port}", BoundPort);

        // Cancelled by the watcher on a relevant change, or through outerCt on shutdown. Its token
        // ends the accept loop, the ticker and every session started by this listener.
        using var rebind = CancellationTokenSource.CreateLinkedTokenSource(outerCt);

        // Rebind when the panel is disabled or its port or bind address changes
        var watcher = WatchSettingsAsync(configuredPort, configuredBind, wake, rebind);
        var ticker = TickLoopAsync(rebind.Token);

        try
        {
            while (!rebind.Token.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(rebind.Token);
                // Not awaited, so accepting continues while each client runs on its own task and
                // cleans up in its own finally.
                _ = HandleSessionAsync(client, rebind.Token);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Teardown order: clear the published status, then cancel so the ticker, watcher and
            // sessions stop. Next stop accepting, close every socket so blocked reads return, and
            // empty the registry. Last, wait for both background tasks before the outer loop may
            // bind again.
            Listening = false;
            BoundPort = null;
            rebind.Cancel();
            listener.Stop();
            foreach (var session in _sessions.Values)
                try { session.Client.Close(); } catch { }
            // Sessions' own finally blocks then find their entries gone, and their TryRemove
            // simply returns false.
            _sessions.Clear();
            try { await ticker; } catch { }
            try { await watcher; } catch { }
            _log.Information("Panel control listener on {Port} stopped", configuredPort);
        }
    }

    private async Task WatchSettingsAsync(int configuredPort, string configuredBind, SemaphoreSlim wake,
        CancellationTokenSource rebind)
    {
        try
        {
            while (!rebind.Token.IsCancellationRequested)
            {
                // Woken by any settings-collection change, not just panel fields. The comparison
                // below decides whether to rebind; unrelated edits loop back to waiting.
                await wake.WaitAsync(rebind.Token);
                var s = _db.GetSettings();
                if (!s.PanelEnabled || s.PanelPort != configuredPort
                    || (s.PanelBindAddress ?? "") != configuredBind) { rebind.Cancel(); return; }
            }
        }
        catch (OperationCanceledException) { }
    }

    // ---------- status push ----------

    private async Task TickLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(TickMs));
        // Last broadcast body per channel key, shared by all subscribers, so diffs are against the
        // last broadcast rather than per client.
        var lastStatus = new Dictionary<string, string>();
        string lastChannels = null, lastServerState = null;
        var tick = 0;

        try
        {
            // The inner try makes one failed tick log and continue with the next; cancellation of
            // the timer wait reaches the outer catch and ends the loop.
            while (await timer.WaitForNextTickAsync(ct))
            try
            {
                // With no subscriber nothing is built and tick does not advance.
                if (!_sessions.Values.Any(s => s.Subscribed)) continue;
                tick++;

                // channel list + lock-policy change notifications (cheap string compares)
                var channelsJson = BuildChannelsMessage();
                // Broadcast only when the serialised text differs from the last one sent, such as
                // after a rename, an enable toggle or a lock-mode change.
                if (channelsJson != lastChannels) { lastChannels = channelsJson; Broadcast(channelsJson, ct); }
                var serverState = BuildServerStateMessage();
                if (serverState != lastServerState) { lastServerState = serverState; Broadcast(serverState, ct); }

                // status: diff 4 Hz, full frame every ~5 s as drift guard
                var statusJsons = BuildStatusJsons();
                // Example: ticks 20, 40 and 60 send full frames, and so does the first counted
                // tick because lastStatus starts empty. Ticks in between send only entries whose
                // key is new or whose body changed.
                var isFull = tick % FullFrameEveryTicks == 0 || lastStatus.Count == 0;
                var toSend = isFull ? statusJsons.Select(kv => kv.Value).ToList()
                    : statusJsons.Where(kv => !lastStatus.TryGetValue(kv.Key, out var prev) || prev != kv.Value)
                        .Select(kv => kv.Value).ToList();
                // Replaced wholesale, so a channel that disappears drops out of the state and is
                // simply absent from the next full frame.
                lastStatus = statusJsons.ToDictionary(kv => kv.Key, kv => kv.Value);

                // A diff tick with no changes sends nothing at all.
                if (toSend.Count > 0) Broadcast(ComposeStatusFrame(toSend, isFull), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { _log.Debug(ex, "panel tick failed"); }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log.Debug(ex, "panel tick failed"); }
    }

    /// <summary>
    /// Writes are started, not awaited, so a slow client cannot stall the ticker. Each session's
    /// WriteLock keeps lines whole, and a failed write removes that session.
    /// </summary>
    private void Broadcast(string line, CancellationToken ct)
    {
        foreach (var session in _sessions.Values)
            if (session.Subscribed) _ = SendRawAsync(session, line, ct);
    }

    /// <summary>One status message body per channel, keyed for diffing — "v{id}" video / "a{id}" audio.</summary>
    private List<KeyValuePair<string, string>> BuildStatusJsons()
    {
        var list = new List<KeyValuePair<string, string>>();
        // Video entries come only from channel runtimes in the channel manager, ordered by id.
        foreach (var rt in _channels.Channels.Values.OrderBy(c => c.Id))
        {
            var c = rt.ActiveCore;
            // Depth divided by EffectiveFps, rounded to two places; for example, Depth 150 at 25
            // fps gives 6. A non-positive fps reports 0 instead of dividing.
            var seconds = rt.EffectiveFps > 0 ? Math.Round(c.Depth / rt.EffectiveFps, 2) : 0;
            // The "v" and "a" prefixes keep a video and an audio channel with the same id from
            // colliding as diff keys.
            list.Add(new KeyValuePair<string, string>("v" + rt.Id, PanelProtocol.ToJson(new
            {
                ch = rt.Id, kind = "video", state = c.State.ToString(), depth = c.Depth, seconds,
                maxSeconds = rt.EffectiveMaxDepthSeconds, censor = rt.ActiveCensor.CensorActive,
                postCensorHeld = rt.ActiveCensor.PostCensorHeld, alarms = rt.VisibleAlarms,
                lockedTo = rt.LockedToChannelId, slate = rt.SlateActive,
            })));
        }
        // Audio entries come from each audio channel document in the database, without checking
        // whether it is running; the live fields come from _audioDelay.Status.
        foreach (var doc in _db.Channels.Find(d => d.Kind == ChannelKind.Audio).OrderBy(d => d.Id))
        {
            var s = _audioDelay.Status(doc.Id);
            list.Add(new KeyValuePair<string, string>("a" + doc.Id, PanelProtocol.ToJson(new
            {
                ch = doc.Id, kind = "audio", state = s.State.ToString(), depth = s.DepthMs, running = s.Running,
                alarm = s.Alarm, cough = s.CoughActive, censor = s.CensorActive,
                postCough = s.PostCoughActive, postCensor = s.PostCensorActive, lockedTo = doc.LockToChannelId,
            })));
        }
        return list;
    }

    /// <summary>
    /// Built by hand to splice already-serialised channel bodies into one line. It ends in a
    /// newline, matching the line splitting the session reader uses.
    /// </summary>
    private static string ComposeStatusFrame(IEnumerable<string> channelJsons, bool full) =>
        "{\"type\":\"status\",\"full\":" + (full ? "true" : "false") + ",\"channels\":["
        + string.Join(',', channelJsons) + "]}\n";

    /// <summary>
    /// The ticker compares this text to its last broadcast, so any change to a channel's id, name,
    /// kind or enabled flag triggers a resend.
    /// </summary>
    private string BuildChannelsMessage() => PanelProtocol.Line(new
    {
        type = "channels",
        channels = _db.Channels.FindAll().OrderBy(d => d.Id)
            .Select(d => new { id = d.Id, name = d.Name, kind = d.Kind == ChannelKind.Audio ? "audio" : "video", enabled = d.Enabled })
            .ToList(),
    });

    /// <summary>
    /// Also string-compared by the ticker, so a lock-mode or licence change reaches subscribers on
    /// the next tick.
    /// </summary>
    private string BuildServerStateMessage() => PanelProtocol.Line(new
    {
        type = "serverState", lockedMode = _redundancy.LockMode.ToString(),
        licenseValid = _licenseValid(), panelFeature = _hasFeature(LicenseFlag),
    });

    // ---------- sessions ----------

    private async Task HandleSessionAsync(TcpClient client, CancellationToken ct)
    {
        var remote = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
        // IPv4 clients on a dual-stack socket appear as IPv4-mapped IPv6 addresses. Mapping them
        // back keeps Peer in plain IPv4 form for token verification, logs, audit and Principal.
        var peerStr = (remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote).ToString();

        // Checked before registering, so a refused connection never enters the registry or the
        // count.
        if (_sessions.Count >= MaxSessions)
        {
            try
            {
                var busyLine = PanelProtocol.Line(new
                {
                    type = "error",
                    error = "ERR_BUSY",
                    message = "too many connections"
                });
                // Written directly because no Session exists yet. Failures are ignored since the
                // socket is closed next anyway.
                await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes(busyLine), ct);
            }
            catch { }
            client.Close();
            return;
        }

        var session = new Session { Client = client, Stream = client.GetStream(), Peer = peerStr };
        // Registered before the hello, so listener teardown closes it even while it is still
        // waiting for auth.
        _sessions[session.Id] = session;

        try
        {
            // hello goes out before the client's first parse
            await SendAsync(session, new
            {
                type = "hello", protocol = 1, organization = "Airlock",
                softwareVersion = typeof(PanelControlService).Assembly.GetName().Version?.ToString(3) ?? "dev",
                authRequired = true,
            }, ct);

            // leaveOpen lets disposing the reader leave the stream alone; client.Close in finally
            // closes it.
            using var reader = new StreamReader(session.Stream, Encoding.UTF8, leaveOpen: true);
            using var authDeadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One deadline for the whole pre-auth phase, also cancelled when the listener token is
            // cancelled.
            authDeadline.CancelAfter(TimeSpan.FromSeconds(AuthTimeoutSeconds));

            while (!ct.IsCancellationRequested)
            {
                string line;
                try
                {
                    // Until auth succeeds, reads use the deadline token. Afterwards a read ends
                    // only on listener cancellation, EOF or a socket error.
                    line = await reader.ReadLineAsync(session.Authed ? ct : authDeadline.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested && !session.Authed)
                {
                    // The filter separates an auth timeout from shutdown. A listener cancellation
                    // passes through to the outer catch instead.
                    _log.Debug("Panel connection from {Peer} closed: no auth within {Timeout}s", peerStr, AuthTimeoutSeconds);
                    return;
                }

                if (line == null) break;                 // clean remote EOF
                // Blank lines are skipped without a reply.
                if (line.Length == 0) continue;

                var msg = PanelProtocol.Parse(line);
                // An unparseable line gets an error but leaves the connection open.
                if (msg == null) { await SendAsync(session, new { type = "error", error = "ERR_PROTO", message = "unparseable line" }, ct); continue; }

                var keep = await DispatchAsync(session, msg, ct);
                // Only a failed auth makes DispatchAsync return false.
                if (!keep) break;
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            // Runs on every exit path. TryRemove returns false when a kick, a send failure or
            // listener teardown already removed the entry.
            _sessions.TryRemove(session.Id, out _);
            client.Close();
        }
    }

    // Returns false to hang up after sending.
    private async Task<bool> DispatchAsync(Session session, PanelClientMessage msg, CancellationToken ct)
    {
        // The type match ignores case. A null type falls to default and is reported with an empty
        // name.
        switch (msg.Type?.ToLowerInvariant())
        {
            // Answered with or without auth.
            case "ping":
                await SendAsync(session, new { type = "pong" }, ct);
                return true;

            case "auth":
            {
                // A null record means the token was refused for this token and peer.
                var record = _tokens.Verify(msg.Token, session.Peer);
                if (record == null)
                {
                    // Audited with channel 0 and the peer. The connection then closes, even for a
                    // session that was already authed.
                    _audit.Write(0, "PANEL_AUTH_FAILED", "panel", session.Peer);
                    await SendAsync(session, new { type = "authResult", ok = false, error = "ERR_AUTH" }, ct);
                    return false;                        // close after an unsuccessful auth
                }
                // Overwritten on each successful auth, so a second auth line replaces the
                // session's token identity; a blank client name becomes "panel".
                session.ClientName = string.IsNullOrWhiteSpace(msg.Client) ? "panel" : msg.Client.Trim();
                session.ClientVersion = msg.ClientVersion?.Trim() ?? "";
                session.TokenId = record.Id;
                session.TokenLabel = record.Label;
                // Set after the identity fields. The volatile write ensures threads that read
                // Authed as true, such as Snapshot and KickToken, also see those fields.
                session.Authed = true;
                _log.Information("Panel client {Client} {Version} connected from {Peer} (token {Token})",
                    session.ClientName, session.ClientVersion, session.Peer, record.Label);

                // Tells the client whether commands will be accepted; status works either way.
                var licensed = _hasFeature(LicenseFlag);
                await SendAsync(session, new
                {
                    type = "authResult", ok = true, protocol = 1,
                    licensed, licenseValid = _licenseValid(), lockedMode = _redundancy.LockMode.ToString(),
                    serverName = Environment.MachineName,
                }, ct);
                return true;
            }

            case "subscribe":
                if (!session.Authed) { await SendAsync(session, new { type = "error", error = "ERR_NOT_AUTHED", message = "auth first" }, ct); return true; }
                // full snapshot, then the stream
                await SendRawAsync(session, BuildChannelsMessage(), ct);
                await SendRawAsync(session, BuildServerStateMessage(), ct);
                await SendRawAsync(session, ComposeStatusFrame(BuildStatusJsons().Select(kv => kv.Value), full: true), ct);
                // Set only after the snapshot writes finish, so ticker broadcasts cannot reach
                // this session before its full snapshot. Later ticks send diffs against the shared
                // last state.
                session.Subscribed = true;
                return true;

            case "command":
                if (!session.Authed) { await SendAsync(session, new { type = "error", error = "ERR_NOT_AUTHED", message = "auth first" }, ct); return true; }
                // ExecuteCommand is synchronous and always returns a commandResult, whether it
                // succeeds or fails.
                await SendAsync(session, ExecuteCommand(session, msg), ct);
                return true;

            default:
                await SendAsync(session, new { type = "error", error = "ERR_PROTO", message = $"unknown type '{msg.Type}'" }, ct);
                return true;
        }
    }

    private object ExecuteCommand(Session session, PanelClientMessage msg)
    {
        // The licence is checked first, so an unlicensed install answers ERR_UNLICENSED even for
        // malformed commands.
        if (!_hasFeature(LicenseFlag))
            return CommandResult(msg.Id, false, "ERR_UNLICENSED", "panel control is not licensed — status only");

        // The pattern binds chId only when ChannelId has a value; a missing id or a blank action
        // is refused.
        if (msg.ChannelId is not { } chId || string.IsNullOrWhiteSpace(msg.Action))
            return CommandResult(msg.Id, false, "ERR_NO_CHANNEL", "channelId and action required");
        var action = msg.Action.Trim();

        // Existence is checked against the database here; whether the channel is running is
        // checked per command type later. LastChannel is stored before the lock checks, so refused
        // commands update it too.
        var doc = _db.Channels.FindById(chId);
        if (doc == null) return CommandResult(msg.Id, false, "ERR_NO_CHANNEL", $"unknown channel {chId}");
        // The token's last channel is what the token list shows.
        if (_db.PanelTokens.FindById(session.TokenId) is { } token) { token.LastChannel = chId; _db.PanelTokens.Update(token); }
        var isAudio = doc.Kind == ChannelKind.Audio;

        // ---- redundancy lock ----
        var locked = _redundancy.LockMode switch
        {
            ControlLockMode.LockedFull => true,
            ControlLockMode.LockedExceptExits => !PanelProtocol.IsExitAction(isAudio, action),
            _ => false,
        };
        // LockedFull refuses every action. LockedExceptExits refuses everything except actions
        // IsExitAction accepts for this channel kind. Any other mode allows all actions.
        if (locked) return CommandResult(msg.Id, false, "ERR_LOCKED",
            "controls locked (backup synced to master)");

        // ---- membership lock ----
        if (_locks.LeaderOf(chId) is { } leader)
        {
            // A channel whose LeaderOf returns a leader refuses direct commands. The refusal is
            // audited with the attempted action and the leader id.
            _audit.Write(chId, "CMD_REFUSED_LOCKED", "panel", session.Principal,
                PanelProtocol.ToJson(new { command = action, leader }));
            return CommandResult(msg.Id, false, "ERR_LOCKED", $"channel locked to channel {leader}");
        }

        // ---- dispatch ----
        if (isAudio)
        {
            // Audio channels accept only actions TryMapAudio maps; anything else, including video
            // actions, gets ERR_BAD_ACTION.
            if (!PanelProtocol.TryMapAudio(action, out var audioCmd))
                return CommandResult(msg.Id, false, "ERR_BAD_ACTION", $"'{action}' is not an audio channel action");
            // A false return from SendCommand is reported as the audio delay not running.
            return _audioDelay.SendCommand(chId, audioCmd, "panel", session.Principal)
                ? CommandResult(msg.Id, true)
                : CommandResult(msg.Id, false, "ERR_NOT_RUNNING", "audio delay not running");
        }

        // Video actions are tried in order: gated commands, then censor, then slate. The first
        // mapper that accepts the action handles it.
        if (PanelProtocol.TryMapVideo(action, out var videoCmd))
        {
            // The gate judges legality against the channel's current state. current and reason
            // fill the error text for InvalidState and LicenseDenied.
            var outcome = _gate.Enqueue(chId, videoCmd, "panel", session.Principal, out var current, out var reason);
            return outcome switch
            {
                ChannelCommandGate.Outcome.Accepted => CommandResult(msg.Id, true),
                ChannelCommandGate.Outcome.NotFound => CommandResult(msg.Id, false, "ERR_NO_CHANNEL", "channel not running"),
                ChannelCommandGate.Outcome.InvalidState => CommandResult(msg.Id, false, "ERR_INVALID_STATE",
                    $"{action.ToUpperInvariant()} not legal from {current}"),
                ChannelCommandGate.Outcome.LicenseDenied => CommandResult(msg.Id, false, "ERR_LICENSE", reason ?? "licence refused"),
                _ => CommandResult(msg.Id, false, "ERR_BAD_ACTION", "unsupported command"),
            };
        }

        if (PanelProtocol.TryMapVideoCensor(action, out var censorCmd))
        {
            // Censor and slate actions bypass the gate but still need a running runtime, and each
            // is audited before being handed to it.
            var rt = _channels.Get(chId);
            if (rt == null) return CommandResult(msg.Id, false, "ERR_NO_CHANNEL", "channel not running");
            _audit.Write(chId, "CENSOR_" + action.ToUpperInvariant(), "panel", session.Principal);
            rt.EnqueueCensor(censorCmd);
            return CommandResult(msg.Id, true);
        }

        if (PanelProtocol.TryMapVideoSlate(action, out var slateOn))
        {
            var rt = _channels.Get(chId);
            if (rt == null) return CommandResult(msg.Id, false, "ERR_NO_CHANNEL", "channel not running");
            _audit.Write(chId, slateOn ? "SLATE_ON" : "SLATE_OFF", "panel", session.Principal);
            rt.SetSlateActive(slateOn);
            return CommandResult(msg.Id, true);
        }

        return CommandResult(msg.Id, false, "ERR_BAD_ACTION", $"'{action}' is not a video channel action");
    }

    // ---------- send ----------

    private Task SendAsync(Session session, object message, CancellationToken ct)
        => SendRawAsync(session, PanelProtocol.Line(message), ct);

    /// <summary>
    /// Serialises writes per session. Any write failure means the connection is gone — tear the session down
    /// instead of leaving a dead TcpClient in the registry until its read loop notices.
    /// </summary>
    private async Task SendRawAsync(Session session, string line, CancellationToken ct)
    {
        // Encoded before taking the lock, keeping the locked section to the write itself.
        var bytes = Encoding.UTF8.GetBytes(line);
        try
        {
            // Inside the try, so a cancelled wait, as at listener shutdown, also removes and
            // closes the session.
            await session.WriteLock.WaitAsync(ct);
            try { await session.Stream.WriteAsync(bytes, ct); }
            finally { session.WriteLock.Release(); }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
        {
            // Only the caller whose TryRemove succeeds closes the client, so concurrent failing
            // writes or a kick close it once.
            if (_sessions.TryRemove(session.Id, out _))
            {
                try { session.Client.Close(); } catch { }
            }
        }
    }

    /// <summary>
    /// id echoes the client's message id so the client can match replies to commands.
    /// </summary>
    private static object CommandResult(long? id, bool ok, string? error = null, string? message = null)
        => new { type = "commandResult", id, ok, error, message };

    private sealed class Session
    {
        public required TcpClient Client;
        public required NetworkStream Stream;
        public required string Peer;
        /// <summary>
        /// The registry key for this session.
        /// </summary>
        public readonly Guid Id = Guid.NewGuid();
        /// <summary>Held across a complete line write; NetworkStream is not safe for concurrent writers.</summary>
        public readonly SemaphoreSlim WriteLock = new(1, 1);
        public readonly DateTime ConnectedAt = DateTime.UtcNow;
        /// <summary>
        /// Filled in by a successful auth; until then Snapshot and KickToken skip the session via
        /// Authed.
        /// </summary>
        public string ClientName = "unknown", ClientVersion = "", TokenId = "", TokenLabel = "";
        /// <summary>
        /// Volatile because the ticker, KickToken and Snapshot read these flags from threads other
        /// than the session loop that sets them.
        /// </summary>
        public volatile bool Authed, Subscribed;
        /// <summary>
        /// Client name and peer joined with "@"; this is the identity recorded with audited and
        /// gated commands.
        /// </summary>
        public string Principal => ClientName + "@" + Peer;
    }

}
