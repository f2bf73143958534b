/*
 * ExecuteAsync attaches the state-change handlers for its lifetime and then loops. While the port
 * is off it sleeps on the wake semaphore; otherwise it runs RunListenerAsync until that stops and
 * then rereads the settings. RunListenerAsync binds, starts WatchSettingsAsync and accepts clients
 * until a linked token is cancelled by shutdown or by the watcher. Each client runs
 * HandleClientAsync, which reads ASCII lines, answers each one through ExecuteAsync and writes the
 * reply. _sessions is shared by the client tasks, the listener's cleanup and Push, and each
 * session's WriteLock keeps replies and pushed STATUS lines from interleaving on the socket.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Airlock.Control.Panel;
using Airlock.Control.Redundancy;
using Airlock.Engine;
using Microsoft.Extensions.Hosting;

namespace Airlock.Control;

/// <summary>
/// The TCP control server: serves <see cref="TcpProtocol"/> on the settings' TCP port (off while
/// the port is 0), one task per client; a client outside the allow list is closed at once. Channel
/// verbs take the same doors as the REST API — the command gate for video channels, the audio delay
/// for audio channels — under the same redundancy and membership locks as the panel. SUBSCRIBE
/// pushes STATUS lines as channels and pipeline sub-entities change state. Rebinds itself when the
/// settings change.
/// </summary>
public sealed class TcpControlService : BackgroundService
{
    private readonly Db _db;
    private readonly ChannelManager _channels;
    private readonly ChannelCommandGate _gate;
    private readonly AudioDelayService _audioDelay;
    private readonly ChannelLockService _locks;
    private readonly RedundancyService _redundancy;
    private readonly EncodeService _encode;
    private readonly AudioEncodeService _audioEncode;
    private readonly VideoDecodeService _videoDecode;
    private readonly AudioDecodeService _audioDecode;
    private readonly ConfigChangeBus _bus;
    private readonly ILogger _log;
    /// <summary>
    /// Filled by HandleClientAsync and emptied when a listener stops; Push walks it to find
    /// subscribers.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Session> _sessions = new();

    public TcpControlService(Db db, ChannelManager channels, ChannelCommandGate gate, AudioDelayService audioDelay,
        ChannelLockService locks, RedundancyService redundancy, EncodeService encode, AudioEncodeService audioEncode,
        VideoDecodeService videoDecode, AudioDecodeService audioDecode, ConfigChangeBus bus, ILogger log)
    {
        _db = db; _channels = channels; _gate = gate; _audioDelay = audioDelay; _locks = locks;
        _redundancy = redundancy; _encode = encode; _audioEncode = audioEncode; _videoDecode = videoDecode;
        _audioDecode = audioDecode; _bus = bus; _log = log;
    }

    /// <summary>Port actually bound (null while not listening).</summary>
    public int? BoundPort { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Released once per "settings" change, whatever field changed. ExecuteAsync, the bind
        // retry and WatchSettingsAsync all wait on it, and each release wakes only one of them.
        var wake = new SemaphoreSlim(0);
        void OnCollection(string collection) { if (collection == "settings") wake.Release(); }
        // The notification itself is ignored and the channel's current state is read instead; an
        // empty string is pushed when the channel has no runtime.
        void OnChannel(int id, ChannelNotification n) =>
            Push(TcpProtocol.SubEntity.Channel, id, _channels.Get(id)?.ActiveCore.State.ToString() ?? "");
        // Audio delay states go out under the Channel entity, so a channel subscriber hears both
        // audio and video channels.
        void OnAudio(int id, AudioDelayState state) => Push(TcpProtocol.SubEntity.Channel, id, state.ToString());
        void OnVenc(int id, string state) => Push(TcpProtocol.SubEntity.VideoEncoder, id, state);
        void OnAenc(int id, string state) => Push(TcpProtocol.SubEntity.AudioEncoder, id, state);
        void OnVdec(int id, string state) => Push(TcpProtocol.SubEntity.VideoDecoder, id, state);
        void OnAdec(int id, string state) => Push(TcpProtocol.SubEntity.AudioDecoder, id, state);
        // Handlers are attached before the loop and removed in finally, so no STATUS push can
        // start after the service stops.
        _bus.CollectionChanged += OnCollection;
        _channels.RuntimeNotification += OnChannel;
        _audioDelay.StateChanged += OnAudio;
        _encode.StateChanged += OnVenc;
        _audioEncode.StateChanged += OnAenc;
        _videoDecode.StateChanged += OnVdec;
        _audioDecode.StateChanged += OnAdec;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var s = _db.GetSettings();
                if (s.TcpPort <= 0) { await wake.WaitAsync(ct); continue; }   // off until settings change
                // Returns when the listener stops or the bind fails; the loop then reads fresh
                // settings.
                await RunListenerAsync(s.TcpPort, s.TcpBindAddress ?? "", wake, ct);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            _bus.CollectionChanged -= OnCollection;
            _channels.RuntimeNotification -= OnChannel;
            _audioDelay.StateChanged -= OnAudio;
            _encode.StateChanged -= OnVenc;
            _audioEncode.StateChanged -= OnAenc;
            _videoDecode.StateChanged -= OnVdec;
            _audioDecode.StateChanged -= OnAdec;
        }
    }

    private async Task RunListenerAsync(int port, string bind, SemaphoreSlim wake, CancellationToken outerCt)
    {
        TcpListener listener;
        try
        {
            // A blank bind address listens on every IPv4 interface; an unparsable address, an
            // out-of-range port or a port already in use lands in the catch below.
            listener = new TcpListener(string.IsNullOrWhiteSpace(bind) ? IPAddress.Any : IPAddress.Parse(bind), port);
            listener.Start();
        }
        catch (Exception ex) when (ex is SocketException or FormatException or ArgumentOutOfRangeException)
        {
            _log.Error(ex, "TCP control bind {Bind}:{Port} unavailable (retrying)", string.IsNullOrWhiteSpace(bind) ? "*" : bind, port);
            // Waits up to 30 seconds or for the next settings change, then returns so the outer
            // loop retries with whatever the settings say at that point.
            await wake.WaitAsync(TimeSpan.FromSeconds(30), outerCt);
            return;
        }
        BoundPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        _log.Information("TCP control listening on {Port}", BoundPort);

        // Cancelled by host shutdown or by the watcher. The same token goes to every client, so a
        // rebind also ends all current sessions.
        using var rebind = CancellationTokenSource.CreateLinkedTokenSource(outerCt);
        var watcher = WatchSettingsAsync(port, bind, wake, rebind);
        try
        {
            while (!rebind.Token.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(rebind.Token);
                // Not awaited: each client runs on its own and handles its own errors, so a slow
                // client does not hold up accepting.
                _ = HandleClientAsync(client, rebind.Token);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Cleanup runs in this order: cancel the token so the watcher and the client reads
            // stop, stop accepting, close every open socket, then wait for the watcher to finish.
            BoundPort = null;
            rebind.Cancel();
            listener.Stop();
            foreach (var session in _sessions.Values)
                try { session.Client.Close(); } catch { }
            // Client tasks that are still finishing find their entries gone, and their TryRemove
            // does nothing.
            _sessions.Clear();
            try { await watcher; } catch { }
            _log.Information("TCP control listener on {Port} stopped", port);
        }
    }

    /// <summary>Ends the listener when the port or bind address changes (the loop above rebinds).</summary>
    private async Task WatchSettingsAsync(int port, string bind, SemaphoreSlim wake, CancellationTokenSource rebind)
    {
        try
        {
            while (!rebind.Token.IsCancellationRequested)
            {
                // While the listener runs, this loop takes the settings signals. A change of port
                // or bind address ends the listener, and any other change is ignored here. For
                // example, moving from port 5000 to 5001 rebinds, while an allow-list edit keeps
                // the listener because the list is read per connection.
                await wake.WaitAsync(rebind.Token);
                var s = _db.GetSettings();
                if (s.TcpPort != port || (s.TcpBindAddress ?? "") != bind) { rebind.Cancel(); return; }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        var remote = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
        // An IPv4 peer on a dual-stack socket appears as ::ffff:a.b.c.d; mapping it back lets
        // plain IPv4 entries match.
        if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
        // The allow list is read at connect time, so edits affect only later connections.
        if (!Allowed(remote, _db.GetSettings().TcpAllowList))
        {
            _log.Warning("TCP control connection from {Peer} refused: not in the allow list", remote);
            client.Close();
            return;
        }
        // The principal "tcp@<address>" is passed as the actor for every command on this
        // connection.
        var session = new Session { Client = client, Stream = client.GetStream(), Principal = "tcp@" + remote };
        _sessions[session.Id] = session;
        try
        {
            // leaveOpen keeps the stream alive after the reader is disposed; client.Close in
            // finally releases the socket.
            using var reader = new StreamReader(session.Stream, Encoding.ASCII, leaveOpen: true);
            // Commands on one connection are handled strictly one at a time: each reply is written
            // before the next line is read, and end of stream ends the loop.
            while (await reader.ReadLineAsync(ct) is { } line)
                await SendAsync(session, await ExecuteAsync(session, TcpProtocol.Parse(line)), ct);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            _sessions.TryRemove(session.Id, out _);
            client.Close();
        }
    }

    /// <summary>An empty list, "*" or "0.0.0.0/0" allows every host; otherwise the peer must be listed.</summary>
    private static bool Allowed(IPAddress peer, IEnumerable<string>? allowList)
    {
        // Entries are parsed as single addresses; apart from the two wildcard forms, an entry that
        // is not a plain address matches no peer.
        var list = allowList?.ToList() ?? new List<string>();
        return list.Count == 0 || list.Any(a => a is "*" or "0.0.0.0/0"
            || (IPAddress.TryParse(a, out var ip) && ip.Equals(peer)));
    }

    /// <summary>
    /// Checks run in this order: parse errors, then verbs that need no channel (PING, SUBSCRIBE,
    /// ENABLE/DISABLE and sub-entity STATE), then the channel lookup and channel STATE, and only
    /// then the redundancy and channel locks before dispatch to audio or video. Anything answered
    /// before the locks still works while controls are locked.
    /// </summary>
    private async Task<string> ExecuteAsync(Session session, TcpProtocol.Command cmd)
    {
        if (cmd.Error is { } error)
        {
            // The error text is "<CODE> <reason>".
            int sp = error.IndexOf(' ');
            // For example, "BADARGS missing template" yields code BADARGS with reason "missing
            // template"; text without a space becomes the whole code with an empty reason.
            return TcpProtocol.Err(cmd.Channel, sp < 0 ? error : error[..sp], sp < 0 ? "" : error[(sp + 1)..]);
        }
        switch (cmd.Verb)
        {
            case TcpProtocol.Verb.Ping:
                return TcpProtocol.Ok(0, "PONG");
            case TcpProtocol.Verb.Subscribe:
                // Locked because Push reads the set from other threads; a repeated subscription is
                // absorbed by the set.
                lock (session.Subs) session.Subs.Add(cmd.Sub!.Value);
                return TcpProtocol.Ok(cmd.Channel);
            case TcpProtocol.Verb.Enable or TcpProtocol.Verb.Disable:
                return await SetSubEntityAsync(cmd.Sub!.Value, cmd.Verb == TcpProtocol.Verb.Enable);
            // Only STATE aimed at a sub-entity other than Channel is answered here; channel STATE
            // falls through to the lookup.
            case TcpProtocol.Verb.State when cmd.Sub is { Entity: not TcpProtocol.SubEntity.Channel } sub:
                return TcpProtocol.Ok(sub.Id, SubEntityRunning(sub) ? "RUN" : "STOP");
        }

        int ch = cmd.Channel;
        var doc = _db.Channels.FindById(ch);
        if (doc == null) return TcpProtocol.Err(ch, "NOCH", "unknown channel");
        var isAudio = doc.Kind == ChannelKind.Audio;

        // Video channels without a runtime report "STOPPED"; every state is upper-cased.
        if (cmd.Verb == TcpProtocol.Verb.State)
            return TcpProtocol.Ok(ch, (isAudio ? _audioDelay.Status(ch).State.ToString()
                : _channels.Get(ch)?.ActiveCore.State.ToString() ?? "Stopped").ToUpperInvariant());

        // LockedFull refuses every command; LockedExceptExits lets through only what
        // PanelProtocol.IsExitAction accepts for this verb name and channel kind.
        var locked = _redundancy.LockMode switch
        {
            ControlLockMode.LockedFull => true,
            ControlLockMode.LockedExceptExits => !PanelProtocol.IsExitAction(isAudio, cmd.Verb.ToString()),
            _ => false,
        };
        if (locked) return TcpProtocol.Err(ch, "LOCKED", "controls locked (backup synced to master)");
        // A channel locked to another channel refuses commands and names its leader in the reply.
        if (_locks.LeaderOf(ch) is { } leader) return TcpProtocol.Err(ch, "LOCKED", $"channel locked to channel {leader}");

        if (isAudio)
        {
            // Only these six verbs apply to audio; ROLLOUT, TRIGGER and the slate verbs receive
            // BADVERB.
            AudioCommandKind? kind = cmd.Verb switch
            {
                TcpProtocol.Verb.Build => AudioCommandKind.Build,
                TcpProtocol.Verb.Dump => AudioCommandKind.Dump,
                TcpProtocol.Verb.DumpAll => AudioCommandKind.DumpAll,
                TcpProtocol.Verb.Exit => AudioCommandKind.Exit,
                TcpProtocol.Verb.Cough => AudioCommandKind.Cough,
                TcpProtocol.Verb.Censor => AudioCommandKind.Censor,
                _ => null,
            };
            if (kind is null) return TcpProtocol.Err(ch, "BADVERB", $"{cmd.Verb.ToString().ToUpperInvariant()} is not an audio channel command");
            // A false result from SendCommand is reported as the delay not running.
            return _audioDelay.SendCommand(ch, kind.Value, "tcp", session.Principal)
                ? TcpProtocol.Ok(ch)
                : TcpProtocol.Err(ch, "NOTRUNNING", "audio delay not running");
        }

        switch (cmd.Verb)
        {
            case TcpProtocol.Verb.Build or TcpProtocol.Verb.Rollout or TcpProtocol.Verb.Dump:
                var kind = cmd.Verb switch
                {
                    TcpProtocol.Verb.Build => CommandKind.Build,
                    TcpProtocol.Verb.Rollout => CommandKind.Rollout,
                    _ => CommandKind.Dump,
                };
                // The gate's reason text, when it gives one, becomes the error message through
                // Reply.
                return Reply(ch, _gate.Enqueue(ch, kind, "tcp", session.Principal, out _, out var reason), reason);
            case TcpProtocol.Verb.Trigger:
                // Trigger provides no reason, so Reply falls back to its default messages.
                return Reply(ch, _gate.Trigger(ch, cmd.Template!, cmd.Overrides, "tcp", session.Principal), null);
            case TcpProtocol.Verb.Censor or TcpProtocol.Verb.SlateOn or TcpProtocol.Verb.SlateOff:
                // Censor and slate act directly on the running channel without going through the
                // command gate.
                var rt = _channels.Get(ch);
                if (rt == null) return TcpProtocol.Err(ch, "NOTRUNNING", "channel not running");
                if (cmd.Verb == TcpProtocol.Verb.Censor) rt.EnqueueCensor(FrameCensorCommand.Censor);
                else rt.SetSlateActive(cmd.Verb == TcpProtocol.Verb.SlateOn);
                return TcpProtocol.Ok(ch);
            default:
                return TcpProtocol.Err(ch, "BADVERB", $"{cmd.Verb.ToString().ToUpperInvariant()} is not a video channel command");
        }
    }

    /// <summary>
    /// Any outcome not listed becomes STATE, with the gate's reason or a default text.
    /// </summary>
    private static string Reply(int ch, ChannelCommandGate.Outcome outcome, string? reason) => outcome switch
    {
        ChannelCommandGate.Outcome.Accepted => TcpProtocol.Ok(ch),
        ChannelCommandGate.Outcome.NotFound => TcpProtocol.Err(ch, "NOTRUNNING", "channel not running"),
        ChannelCommandGate.Outcome.UnknownTemplate => TcpProtocol.Err(ch, "BADARGS", "unknown template"),
        ChannelCommandGate.Outcome.Locked => TcpProtocol.Err(ch, "LOCKED", reason ?? "channel locked"),
        ChannelCommandGate.Outcome.LicenseDenied => TcpProtocol.Err(ch, "LICENSE", reason ?? "licence refused"),
        _ => TcpProtocol.Err(ch, "STATE", reason ?? "not legal in the current state"),
    };

    /// <summary>
    /// The audio decoder arm is the default, so it receives every entity other than the first three
    /// that reaches here.
    /// </summary>
    private bool SubEntityRunning(TcpProtocol.SubTarget sub) => sub.Entity switch
    {
        TcpProtocol.SubEntity.VideoEncoder => _encode.Running(sub.Id),
        TcpProtocol.SubEntity.AudioEncoder => _audioEncode.Running(sub.Id),
        TcpProtocol.SubEntity.VideoDecoder => _videoDecode.Running(sub.Id),
        _ => _audioDecode.Running(sub.Id),
    };

    /// <summary>ENABLE/DISABLE: starts or stops the sub-entity's pipeline (the operator state bit;
    /// the stored configuration is left as it is).</summary>
    private async Task<string> SetSubEntityAsync(TcpProtocol.SubTarget sub, bool enable)
    {
        try
        {
            switch (sub.Entity)
            {
                case TcpProtocol.SubEntity.VideoEncoder: if (enable) _encode.Enable(sub.Id); else await _encode.DisableAsync(sub.Id); break;
                case TcpProtocol.SubEntity.AudioEncoder: if (enable) _audioEncode.Enable(sub.Id); else await _audioEncode.DisableAsync(sub.Id); break;
                case TcpProtocol.SubEntity.VideoDecoder: if (enable) _videoDecode.Enable(sub.Id); else await _videoDecode.DisableAsync(sub.Id); break;
                default: if (enable) _audioDecode.Enable(sub.Id); else await _audioDecode.DisableAsync(sub.Id); break;
            }
            return TcpProtocol.Ok(sub.Id);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException becomes NOTFOUND; other exceptions leave the method.
            return TcpProtocol.Err(sub.Id, "NOTFOUND", ex.Message);
        }
    }

    /// <summary>A STATUS line to every session subscribed to ALL or to this entity.</summary>
    private void Push(TcpProtocol.SubEntity entity, int id, string state)
    {
        var line = TcpProtocol.Status(entity, id, state.ToUpperInvariant());
        foreach (var session in _sessions.Values)
        {
            bool wanted;
            lock (session.Subs)
                wanted = session.Subs.Contains(new TcpProtocol.SubTarget(TcpProtocol.SubEntity.All, 0))
                    || session.Subs.Contains(new TcpProtocol.SubTarget(entity, id));
            // Sent without awaiting and without a token, so a push never waits on a slow client;
            // the session's WriteLock still orders it against replies.
            if (wanted) _ = SendAsync(session, line, CancellationToken.None);
        }
    }

    private async Task SendAsync(Session session, string line, CancellationToken ct)
    {
        try
        {
            // Serialises writes to one stream from the reply path and from Push.
            await session.WriteLock.WaitAsync(ct);
            try { await session.Stream.WriteAsync(Encoding.ASCII.GetBytes(line), ct); }
            finally { session.WriteLock.Release(); }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
        {
            // TryRemove lets only the first failing writer close the socket, and closing it also
            // ends that session's pending read and its loop.
            if (_sessions.TryRemove(session.Id, out _))
                try { session.Client.Close(); } catch { }
        }
    }

    /// <summary>
    /// Per-connection state: Subs is guarded by lock(Subs) and writes to Stream by WriteLock; Id is
    /// the key in _sessions.
    /// </summary>
    private sealed class Session
    {
        public required TcpClient Client;
        public required NetworkStream Stream;
        public required string Principal;
        public readonly Guid Id = Guid.NewGuid();
        public readonly SemaphoreSlim WriteLock = new(1, 1);
        public readonly HashSet<TcpProtocol.SubTarget> Subs = new();
    }
}
