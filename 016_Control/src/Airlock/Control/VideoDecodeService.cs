/*
 * Keeps one supervised decode child per enabled decoder id in a lock-guarded map of Dec records.
 * Enable writes the child's config file and starts a monitor task, and DisableAsync and
 * ShutdownAsync tear both down. The monitor task spawns the child, polls its heartbeat file and
 * status file every 500 ms, raises or clears the down and stream alarms, and restarts the child
 * after it exits. The Dec fields that the monitor writes are read by Status, ChildState, Running
 * and ActiveAlarms from other threads. StartAsync must run before Enable so that each decoder's
 * stop token is linked to the service-wide token that StopAsync cancels.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Airlock.Decode;
using Airlock.Engine;
using LiteDB;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// Supervises one Airlock.Decode child per enabled <see cref="VideoDecoderDoc"/> — spawn with
/// `--config &lt;path&gt; --decoder-id &lt;id&gt; --parent-pid &lt;pid&gt; --status &lt;path&gt; --heartbeat &lt;path&gt;
/// [--events &lt;port&gt;]`, watch its heartbeat every 500 ms, kill it if the heartbeat stops for 15 s, and
/// restart it with capped exponential backoff (1, 2, 4, 8 … capped at 30 s). The output is watermarked
/// while the decoder holds no licence seat. When the decoder's data channel is enabled, a loopback UDP
/// "events" port is opened, passed to the child with `--events &lt;port&gt;`, and a receive loop reassembles
/// inbound datagrams via <see cref="TsDataChannel.TryRead"/> and raises <see cref="DataEventReceived"/>.
/// </summary>
public sealed class VideoDecodeService : IHostedService, IDisposable
{
    private readonly Db _db;
    private readonly LicenseService _license;
    private readonly AuditService _audit;
    private readonly Serilog.ILogger _log;

    /// <summary>
    /// Stays raised from Enable until the first fresh heartbeat, because Dec.DownAlarm starts true.
    /// It is raised again when the heartbeat goes stale or the child exits.
    /// </summary>
    public const string Alarm = "ALARM_VDECODE_DOWN";

    /// <summary>Raised while a healthy child reports that its stream is lost.</summary>
    public const string StreamAlarm = "ALARM_VDECODE_STREAM";

    /// <summary>
    /// The heartbeat must be younger than 3 s to count as beating. The stall kill happens after 15
    /// s with no beat, and the restart delay is capped at 30 s.
    /// </summary>
    private const int HealthyHeartbeatSeconds = 3;
    private const int StallKillSeconds = 15;
    private const int MaxBackoffSeconds = 30;

    /// <summary>
    /// Holds only enabled decoders, keyed by decoder id, and is guarded by _lock. Fields inside
    /// each Dec are mostly written by that decoder's monitor task without the lock.
    /// </summary>
    private readonly Dictionary<int, Dec> _decoders = new();
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;

    public VideoDecodeService(Db db, LicenseService license, AuditService audit, Serilog.ILogger log)
    {
        _db = db;
        _license = license;
        _audit = audit;
        _log = log;
    }

    public event Action<int, string>? StateChanged;
    public event Action<int, byte, byte, byte[]>? DataEventReceived;

    /// <summary>
    /// Does nothing if the id is already running, so its config file is not rewritten in that case.
    /// An id missing from the database throws InvalidOperationException.
    /// </summary>
    public void Enable(int id)
    {
        var doc = _db.VideoDecoders.FindById(id) ?? throw new InvalidOperationException($"unknown video decoder {id}");
        // Computed outside the lock because Seated queries the database.
        var watermarked = !Seated(id);
        lock (_lock)
        {
            if (_decoders.ContainsKey(id)) return;
            var config = doc.Config ?? new DecodeConfig();
            config.Normalize();
            // Linked to the service token, so StopAsync's cancel also stops this decoder's monitor
            // and events loop. The fallback to None applies only when StartAsync has not run yet.
            var stop = CancellationTokenSource.CreateLinkedTokenSource(_cts?.Token ?? CancellationToken.None);
            config.Watermarked = watermarked;
            config.PreviewPath = PreviewPath(id);
            Directory.CreateDirectory(BaseDir);
            // The config must be on disk before the child starts, because the child receives only
            // its path through --config.
            config.Save(ConfigPath(id));
            // Removes files left by an earlier run so the monitor does not read an old status or
            // show an old preview. A missing file or a locked file is ignored.
            try { System.IO.File.Delete(StatusPath(id)); } catch { }
            try { System.IO.File.Delete(PreviewPath(id)); } catch { }
            var dec = new Dec
            {
                Id = id, Name = doc.Name, Stop = stop,
                Monitor = Task.CompletedTask,
                Watermarked = watermarked,
                Heartbeat = AudioDelayHeartbeat.CreateOrOpen(HeartbeatPath(id)),
            };
            if (config.DataChannel)
            {
                // Binds to port 0 on loopback so the OS picks a free port. StartChild later reads
                // that port and passes it with --events.
                dec.EventsSock = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
                _ = Task.Run(() => EventsLoopAsync(dec, stop.Token));
            }
            dec.Monitor = Task.Run(() => SuperviseAsync(dec, stop.Token));
            _decoders[id] = dec;
        }
        _audit.Write(0, "VDECODE_ENABLED", "system", "video-decode-service", $$"""{"decoder":{{id}},"name":"{{doc.Name}}","watermarked":{{watermarked.ToString().ToLowerInvariant()}}}""");
    }

    public async Task DisableAsync(int id)
    {
        Dec? dec;
        lock (_lock)
        {
            // Removing under the lock first means a concurrent Enable of the same id can start a
            // fresh Dec while this one is still shutting down.
            if (!_decoders.Remove(id, out dec)) return;
        }
        await ShutdownAsync(dec);
        _audit.Write(0, "VDECODE_DISABLED", "system", "video-decode-service", $$"""{"decoder":{{id}},"name":"{{dec.Name}}"}""");
    }

    /// <summary>
    /// Does nothing for ids that are not running. Otherwise it disables the decoder and enables it
    /// again, which rewrites the config file with the current database config and seat state.
    /// </summary>
    public async Task ReconfigureAsync(int id)
    {
        bool has;
        lock (_lock) has = _decoders.ContainsKey(id);
        if (!has) return;
        _audit.Write(0, "VDECODE_RECONFIGURED", "system", "video-decode-service", $$"""{"decoder":{{id}}}""");
        await DisableAsync(id);
        Enable(id);
    }

    /// <summary>
    /// Reads the volatile Process field without the lock. The result is false while the child is
    /// between restarts.
    /// </summary>
    public bool Running(int id)
    {
        Dec? dec;
        lock (_lock) _decoders.TryGetValue(id, out dec);
        var p = dec?.Process;
        return p is { HasExited: false };
    }

    /// <summary>Last known state reported by the decode child.</summary>
    public string? ChildState(int id)
    {
        Dec? dec;
        lock (_lock) _decoders.TryGetValue(id, out dec);
        return dec?.LastStatus?.State;
    }

    public VideoDecoderStatusInfo Status(int id)
    {
        Dec? dec;
        lock (_lock) _decoders.TryGetValue(id, out dec);
        // A disabled decoder reports "Disabled", with the watermark flag taken from its current
        // seat state.
        if (dec == null)
            return new VideoDecoderStatusInfo(false, false, null, 0, !Seated(id), "Disabled", false, null, false, null, null, null, null);
        var p = dec.Process;
        bool running = p is { HasExited: false };
        Dictionary<string, long>? baseline;
        // Read under the lock because ResetStats replaces StatsBaseline under the same lock.
        lock (_lock) baseline = dec.StatsBaseline;
        return new VideoDecoderStatusInfo(true, running, running ? (int?)p!.Id : null, dec.Restarts, dec.Watermarked,
            dec.LastStatus?.State ?? "Starting", dec.DownAlarm, dec.DownSinceUtc, dec.StreamAlarmRaised, dec.StreamSinceUtc,
            dec.LastExit, dec.LastError, CounterReset.Apply(dec.LastStatus, baseline));
    }

    public IReadOnlyList<(int Id, string Name, string Alarm, DateTime SinceUtc)> ActiveAlarms()
    {
        var list = new List<(int Id, string Name, string Alarm, DateTime SinceUtc)>();
        lock (_lock)
        {
            // Lists alarms in ascending decoder order, with at most two entries per decoder. A
            // missing since-time falls back to the current time.
            foreach (var dec in _decoders.Values.OrderBy(d => d.Id))
            {
                if (dec.DownAlarm) list.Add((dec.Id, dec.Name, Alarm, dec.DownSinceUtc ?? DateTime.UtcNow));
                if (dec.StreamAlarmRaised) list.Add((dec.Id, dec.Name, StreamAlarm, dec.StreamSinceUtc ?? DateTime.UtcNow));
            }
        }
        return list;
    }

    /// <summary>
    /// Zeros decoder <paramref name="id"/>'s operational counters server-side — live child status is
    /// never rewritten, so later status ticks show deltas since this call via <see cref="CounterReset"/>.
    /// </summary>
    public bool ResetStats(int id)
    {
        lock (_lock)
        {
            if (!_decoders.TryGetValue(id, out var dec)) return false;
            dec.Restarts = 0;
            // Snapshots the child's current counters. Later Status calls pass this snapshot to
            // CounterReset.Apply together with the live status.
            dec.StatsBaseline = CounterReset.Snapshot(dec.LastStatus);
            return true;
        }
    }

    /// <summary>Ids of the decoders that hold a licence seat.</summary>
    public IReadOnlySet<int> LicensedDecoderIds() =>
        EncodeService.EffectiveSeats(
            _db.VideoDecoders.FindAll().Where(d => d.LicenseAssigned).Select(d => d.Id),
            _license.LicensedVideoDecoders);

    /// <summary>
    /// Every call, and every Seated call, queries the database again. The monitor loop calls Seated
    /// on every 500 ms poll.
    /// </summary>
    public (int Used, int Max) SeatUsage() => (LicensedDecoderIds().Count, _license.LicensedVideoDecoders);

    /// <summary>True if this decoder id holds a licence seat; otherwise its output is watermarked.</summary>
    public bool Seated(int id) => LicensedDecoderIds().Contains(id);

    public Task StartAsync(CancellationToken ct)
    {
        // Created before any Enable so that each decoder's linked token can be cancelled by
        // StopAsync.
        _cts = new CancellationTokenSource();
        foreach (var item in _db.VideoDecoders.FindAll().Where(dec => dec.Enabled))
        {
            // A failure for one decoder is logged and does not stop the remaining enabled decoders
            // from starting.
            try { Enable(item.Id); }
            catch (Exception ex) { _log.Warning(ex, "Video decoder start failed for {Id}", item.Id); }
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        // Cancelling first stops every monitor and events loop before the decoders are disabled
        // one at a time.
        _cts?.Cancel();
        List<int> ids;
        // Copies the keys because DisableAsync removes entries from the dictionary.
        lock (_lock) ids = [.. _decoders.Keys];
        foreach (var id in ids) await DisableAsync(id);
    }

    /// <summary>
    /// Reads loopback "events"-port datagrams forwarded by the decode child, reassembles them with
    /// <see cref="TsDataChannel.TryRead"/>, and raises <see cref="DataEventReceived"/>.
    /// </summary>
    private async Task EventsLoopAsync(Dec dec, CancellationToken ct)
    {
        var sock = dec.EventsSock;
        if (sock == null) return;
        while (!ct.IsCancellationRequested)
        {
            byte[] buf;
            try
            {
                // The loop ends when the stop token is cancelled or when ShutdownAsync disposes
                // the socket. A SocketException skips only the current receive.
                var r = await sock.ReceiveAsync(ct);
                buf = r.Buffer;
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (System.Net.Sockets.SocketException) { continue; }

            // Datagrams that TsDataChannel.TryRead rejects are dropped silently.
            if (!TryParseDataEvent(buf, out var kind, out var slot, out var payload)) continue;
            try
            {
                DataEventReceived?.Invoke(dec.Id, kind, slot, payload);
            }
            catch (Exception ex)
            {
                // A throwing subscriber is logged so that later datagrams are still delivered.
                _log.Warning(ex, "vdec {Id}: data-event handler failed", dec.Id);
            }
        }
    }

    private static bool TryParseDataEvent(byte[] buf, out byte kind, out byte slot, out byte[] payload)
    {
        payload = [];
        // The payload span is copied to an array because a span cannot be passed through the
        // event. On failure the payload stays empty.
        if (!TsDataChannel.TryRead(buf, out kind, out slot, out _, out ReadOnlySpan<byte> pl))
            return false;
        payload = pl.ToArray();
        return true;
    }

    private void EmitState(int id, string state)
    {
        try { StateChanged?.Invoke(id, state); }
        catch { /* subscriber errors must not break the watchdog */ }
    }

    /// <summary>
    /// The directory is relative, so it resolves against the current working directory. The full
    /// paths handed to the child therefore do not depend on the child's own working directory.
    /// </summary>
    internal static string BaseDir => "videodecode";
    public static string PreviewPath(int id) => Path.GetFullPath(Path.Combine(BaseDir, $"dec{id}.preview.jpg"));
    private static string ConfigPath(int id) => Path.GetFullPath(Path.Combine(BaseDir, $"dec{id}.json"));
    private static string StatusPath(int id) => Path.GetFullPath(Path.Combine(BaseDir, $"dec{id}.status.json"));
    private static string HeartbeatPath(int id) => Path.GetFullPath(Path.Combine(BaseDir, $"dec{id}.hb"));
    /// <summary>
    /// Uses web defaults, which means camelCase, case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions StatusJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Each outer iteration runs one child lifetime: spawn, poll until exit or stall, then back off
    /// and restart. The loop also ends on cancellation, on exit code 3 and on a seat change.
    /// </summary>
    private async Task SuperviseAsync(Dec dec, CancellationToken ct)
    {
        Process? proc = null;
        int consecutiveFailures = 0;
        while (!ct.IsCancellationRequested)
        {
            Exception? spawnError = null;
            try { proc = StartChild(dec); }
            catch (Exception ex) { spawnError = ex; }
            if (spawnError != null)
            {
                dec.LastExit = "spawn failed: " + spawnError.Message;
                _log.Error(spawnError, "Video decode child spawn failed for decoder {Id}", dec.Id);
                // Spawn failures share the same counter as crashes, so repeated failures wait 1,
                // 2, 4, 8, 16 and then 30 s.
                await Backoff(++consecutiveFailures, ct);
                continue;
            }

            dec.Process = proc;
            _log.Information("Video decode child started for decoder {Id} (pid {Pid})", dec.Id, proc!.Id);

            bool healthy = false;
            // Starts the stall clock at spawn, so a child that never beats is killed after 15 s.
            long staleSinceMs = Environment.TickCount64;
            while (!proc.HasExited && !ct.IsCancellationRequested)
            {
                var age = dec.Heartbeat?.AgeSeconds;
                bool beating = age is { } a && a < HealthyHeartbeatSeconds;
                if (beating)
                {
                    staleSinceMs = Environment.TickCount64;
                    if (!healthy)
                    {
                        healthy = true;
                        // Only a healthy child resets the backoff, so a child that dies before its
                        // first beat keeps backing off longer.
                        consecutiveFailures = 0;
                        ClearDown(dec);
                        _audit.Write(0, "VDECODE_HEALTHY", "system", "video-decode-service", $$"""{"decoder":{{dec.Id}},"name":"{{dec.Name}}","pid":{{proc.Id}},"restarts":{{dec.Restarts}}}""");
                        EmitState(dec.Id, "Running");
                    }
                }
                else
                {
                    // On the transition from healthy to stale, the stall clock restarts. The child
                    // therefore gets a further 15 s before it is killed, while the down alarm is
                    // raised immediately.
                    if (healthy) { healthy = false; staleSinceMs = Environment.TickCount64; RaiseDown(dec); EmitState(dec.Id, "Down"); }
                    if (Environment.TickCount64 - staleSinceMs > StallKillSeconds * 1000)
                    {
                        _log.Warning("Video decode child for decoder {Id} stalled ({Secs}s without heartbeat) — killing for restart", dec.Id, StallKillSeconds);
                        try { proc!.Kill(entireProcessTree: true); } catch { }
                        break;
                    }
                }

                var s = ReadStatusFile(dec.Id);
                // A missing, partial or unparsable status file returns null, and the previous
                // status is kept.
                if (s != null) dec.LastStatus = s;
                var childState = dec.LastStatus?.State ?? "";
                if (childState != dec.LastChildState)
                {
                    // StreamRestored is emitted only when leaving StreamLost for a non-empty
                    // state. Moving to an empty state only updates LastChildState.
                    if (childState == "StreamLost")
                        EmitState(dec.Id, "StreamLost");
                    else if (dec.LastChildState == "StreamLost" && childState.Length > 0)
                        EmitState(dec.Id, "StreamRestored");
                    dec.LastChildState = childState;
                }
                // A stream-lost report is ignored while the heartbeat is stale, so a down child
                // never also carries the stream alarm.
                bool streamLost = healthy && childState == "StreamLost";
                if (streamLost && !dec.StreamAlarmRaised) RaiseStream(dec);
                else if (!streamLost && dec.StreamAlarmRaised) ClearStream(dec);

                // Equality means the seat state has flipped: seated but watermarked, or unseated
                // but unwatermarked. Reconfiguring rewrites the config with the new watermark
                // flag.
                if (Seated(dec.Id) == dec.Watermarked)
                {
                    _log.Information("Video decoder {Id}: licence seat change (watermark {State}), reconfiguring", dec.Id, dec.Watermarked ? "off" : "ON");
                    _ = ReconfigureAsync(dec.Id).ContinueWith(
                        t => _log.Error(t.Exception, "Video decoder {Id}: reconfigure after seat change failed", dec.Id),
                        TaskContinuationOptions.OnlyOnFaulted);
                    // Returning ends this monitor. The reconfigure runs in the background and
                    // starts a new monitor through Enable.
                    return;
                }
                try { await Task.Delay(500, ct); } catch (OperationCanceledException) { break; }
            }
            if (ct.IsCancellationRequested) break;

            // Waits up to 3 s for the killed or exited child so that ExitCode can be read. If it
            // still cannot be read, the code is recorded as 0.
            try { await proc!.WaitForExitAsync(new CancellationTokenSource(3000).Token); } catch { }
            dec.Process = null;
            int code = 0;
            try { code = proc!.ExitCode; } catch { }
            dec.LastExit = $"exit code {code} at {DateTime.UtcNow:HH:mm:ss}Z";
            dec.Restarts++;
            RaiseDown(dec);
            // The stream alarm is meaningful only while a child is running, so it is cleared on
            // every exit.
            if (dec.StreamAlarmRaised) ClearStream(dec);
            EmitState(dec.Id, "Down");
            _audit.Write(0, "VDECODE_CHILD_EXIT", "system", "video-decode-service", $$"""{"decoder":{{dec.Id}},"name":"{{dec.Name}}","exitCode":{{code}},"restarts":{{dec.Restarts}}}""");
            proc.Dispose();
            // Exit code 3 ends supervision with no restart. The decoder stays in the map with its
            // down alarm raised until it is disabled or reconfigured.
            if (code == 3)
            {
                dec.ConfigError = true;
                _log.Warning("Video decode child for decoder {Id} exited with config error — not restarting until reconfigured", dec.Id);
                return;
            }
            _log.Warning("Video decode child for decoder {Id} exited ({Code}) — restarting (attempt {N})", dec.Id, code, dec.Restarts);
            await Backoff(++consecutiveFailures, ct);
            proc = null;
        }
    }

    internal static DecoderStatus? TryParseStatus(string json)
    {
        try { return JsonSerializer.Deserialize<DecoderStatus>(json, StatusJson); } catch { return null; }
    }

    private static DecoderStatus? ReadStatusFile(int id)
    {
        try
        {
            var p = StatusPath(id);
            if (!File.Exists(p)) return null;
            return TryParseStatus(File.ReadAllText(p));
        }
        catch { return null; }
    }

    /// <summary>
    /// Raising is idempotent. A repeated raise keeps the first since-time and writes no second
    /// audit entry, and the same holds for the three methods below.
    /// </summary>
    private void RaiseDown(Dec dec)
    {
        if (dec.DownAlarm) return;
        dec.DownAlarm = true; dec.DownSinceUtc = DateTime.UtcNow;
        _audit.Write(0, "ALARM_RAISED", "system", "video-decode-service", $$"""{"alarm":"{{Alarm}}","decoder":{{dec.Id}},"name":"{{dec.Name}}"}""");
    }

    private void ClearDown(Dec dec)
    {
        if (!dec.DownAlarm) return;
        dec.DownAlarm = false; dec.DownSinceUtc = null;
        _audit.Write(0, "ALARM_CLEARED", "system", "video-decode-service", $$"""{"alarm":"{{Alarm}}","decoder":{{dec.Id}},"name":"{{dec.Name}}"}""");
    }

    private void RaiseStream(Dec dec)
    {
        if (dec.StreamAlarmRaised) return;
        dec.StreamAlarmRaised = true; dec.StreamSinceUtc = DateTime.UtcNow;
        _audit.Write(0, "ALARM_RAISED", "system", "video-decode-service", $$"""{"alarm":"{{StreamAlarm}}","decoder":{{dec.Id}},"name":"{{dec.Name}}"}""");
        _log.Warning("Video decoder {Id} ({Name}): stream lost", dec.Id, dec.Name);
    }

    private void ClearStream(Dec dec)
    {
        if (!dec.StreamAlarmRaised) return;
        dec.StreamAlarmRaised = false; dec.StreamSinceUtc = null;
        _audit.Write(0, "ALARM_CLEARED", "system", "video-decode-service", $$"""{"alarm":"{{StreamAlarm}}","decoder":{{dec.Id}},"name":"{{dec.Name}}"}""");
        _log.Information("Video decoder {Id} ({Name}): stream restored", dec.Id, dec.Name);
    }

    /// <summary>
    /// The shift is clamped to 0..6 before capping. For example, 1 failure gives 1 s, 3 give 4 s, 5
    /// give 16 s, 6 give min(30, 32) = 30 s, and 0 or negative gives 1 s.
    /// </summary>
    internal static int BackoffSeconds(int consecutiveFailures) =>
        (int)Math.Min(MaxBackoffSeconds, 1L << Math.Min(6, Math.Max(0, consecutiveFailures - 1)));

    private static async Task Backoff(int consecutiveFailures, CancellationToken ct)
    {
        // Cancellation ends the wait early without throwing, and the caller's loop condition then
        // exits.
        try { await Task.Delay(TimeSpan.FromSeconds(BackoffSeconds(consecutiveFailures)), ct); }
        catch (OperationCanceledException) { }
    }

    private Process StartChild(Dec dec)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "Airlock.Decode.dll");
        // The child assembly must sit beside the application. If it is missing, the monitor
        // records a spawn failure and retries with backoff.
        if (!File.Exists(exe)) throw new FileNotFoundException("Airlock.Decode.dll not found", exe);
        var psi = ChildProcess.Launcher(exe);
        foreach (var arg in new[] { "--config", ConfigPath(dec.Id), "--decoder-id", dec.Id.ToString(), "--parent-pid", Environment.ProcessId.ToString(), "--status", StatusPath(dec.Id), "--heartbeat", HeartbeatPath(dec.Id) })
            psi.ArgumentList.Add(arg);
        // The socket exists only when the data channel is enabled, so --events is added only in
        // that case.
        if (dec.EventsSock?.Client.LocalEndPoint is System.Net.IPEndPoint ep)
        {
            psi.ArgumentList.Add("--events");
            psi.ArgumentList.Add(ep.Port.ToString());
        }
        var p = Process.Start(psi) ?? throw new InvalidOperationException("Process.Start returned null");
        p.OutputDataReceived += (_, e) => { if (e.Data != null) _log.Debug("[vdec {Id}] {Line}", dec.Id, e.Data); };
        // Keeps only the most recent stderr line as LastError, which is shown in Status.
        p.ErrorDataReceived += (_, e) => { if (e.Data == null) return; dec.LastError = e.Data; _log.Warning("[vdec {Id}] {Line}", dec.Id, e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    private async Task ShutdownAsync(Dec dec)
    {
        // Cancelling before killing stops the monitor loop from treating the kill as a crash and
        // restarting the child.
        dec.Stop.Cancel();
        var p = dec.Process;
        if (p != null)
        {
            try { p.Kill(entireProcessTree: true); await p.WaitForExitAsync(new CancellationTokenSource(3000).Token); } catch { }
        }
        // Waits at most 5 s for the monitor to finish. The socket and heartbeat are disposed
        // afterwards even if it has not finished.
        try { await dec.Monitor.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        dec.EventsSock?.Dispose();
        dec.Heartbeat?.Dispose();
        // Clearing the alarms writes ALARM_CLEARED entries, so a disabled decoder leaves no active
        // alarm behind.
        ClearDown(dec);
        ClearStream(dec);
    }

    /// <summary>
    /// Disposes only the service-wide token source. Running children are stopped by StopAsync, not
    /// here.
    /// </summary>
    public void Dispose() => _cts?.Dispose();

    private sealed class Dec
    {
        public required int Id;
        public required string Name;
        public required CancellationTokenSource Stop;
        public required Task Monitor;
        public AudioDelayHeartbeat? Heartbeat;
        /// <summary>
        /// Loopback UDP port the decode child forwards inbound data datagrams to, received by
        /// <see cref="EventsLoopAsync"/>, reassembled with <see cref="TsDataChannel"/>, and raised as
        /// <see cref="DataEventReceived"/>. Non-null only when this decoder's `DataChannel` is enabled —
        /// <see cref="StartChild"/> passes `--events` only in that case.
        /// </summary>
        public System.Net.Sockets.UdpClient? EventsSock;
        /// <summary>
        /// Fields marked volatile are read by status queries on other threads without taking the
        /// lock.
        /// </summary>
        public volatile Process? Process;
        public int Restarts;
        public string? LastExit;
        public volatile string? LastError;
        public bool Watermarked;
        public volatile bool StreamAlarmRaised;
        public DateTime? StreamSinceUtc;
        public volatile DecoderStatus? LastStatus;
        /// <summary>
        /// A newly enabled decoder counts as down, with its since-time set at creation, until its
        /// first fresh heartbeat.
        /// </summary>
        public volatile bool DownAlarm = true;
        public DateTime? DownSinceUtc = DateTime.UtcNow;
        /// <summary>
        /// Set when the child exits with code 3.
        /// </summary>
        public bool ConfigError;
        /// <summary>
        /// Holds the child state seen at the previous poll, so that StreamLost and StreamRestored
        /// are emitted only on a change.
        /// </summary>
        public string LastChildState = "";
        /// <summary>
        /// Statistics-reset anchor — null until the first reset request for this decoder; status
        /// output subtracts it from the live counters.
        /// </summary>
        public Dictionary<string, long>? StatsBaseline;
    }
}
