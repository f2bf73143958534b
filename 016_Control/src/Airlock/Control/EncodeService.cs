using System.Diagnostics;
using System.Text.Json;
using Airlock.Encode;
using Airlock.Engine;
using LiteDB;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// Owns N <c>Airlock.Encode</c> child processes - one per <c>VideoEncoderDoc</c> row
/// that has <c>Enabled</c> set. Each child reads a shared-memory ring fed by the
/// source channel's encode tap or by an NDI feeder, and is supervised
/// (auto-restart on unexpected exit with backoff).
/// </summary>
public sealed class EncodeService : IHostedService, IDisposable
{
    private readonly ChannelManager _channels;
    private readonly Db _db;
    private readonly AuditService _audit;
    private readonly LicenseService _license;
    private readonly ILogger _log;

    public const string Alarm = "ALARM_ENCODE_DOWN";
    public const string AvOffsetAlarm = "ALARM_AV_OFFSET";
    /// <summary>A/V offset beyond this is out of spec and triggers the alarm.</summary>
    const double AvOffsetLimitMs = 5.0;

    /// <summary>Stamped on an encoder's output when it holds no licence seat.</summary>
    public const string WatermarkText = "AIRLOCK — ENCODE UNLICENSED";

    /// <summary>The consumer heartbeat records encoder health - 3s of silence marks the child wedged.</summary>
    private const int HealthyHeartbeatSeconds = 3;
    private const int MaxBackoffSeconds = 30;

    private readonly Dictionary<int, Child> _children = [];
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;
    private readonly Dictionary<int, (string Source, BoundVideoFormat Format)> _feederFormats = [];

    public EncodeService(ChannelManager channels, Db db, AuditService audit,
        LicenseService license, ILogger log)
    {
        _channels = channels;
        _db = db;
        _audit = audit;
        _license = license;
        _log = log;
    }

    /// <summary>Fired (encoderId, "Running"/"Down") whenever a child transitions,
    /// so the web tier can push it to dashboard cards without polling.</summary>
    public event Action<int, string>? StateChanged;

    /// <summary>Plan-gate check - children spawned while it holds run with outputs
    /// suppressed; a change restarts them.</summary>
    public Func<bool>? SuppressOutputs { get; set; }

    private void EmitState(int encoderId, string state)
    {
        try { StateChanged?.Invoke(encoderId, state); }
        catch { }
    }

    /// <summary>The watermark for an encoder: the unlicensed text unless it holds a seat.</summary>
    private string Watermark(int encoderId) => LicensedEncoderIds().Contains(encoderId) ? "" : WatermarkText;

    /// <summary>IDs of encoders currently licensed to run: assigned ones, lowest ids
    /// winning when assigned encoders exceed the licence limit.</summary>
    public IReadOnlySet<int> LicensedEncoderIds()
    {
        var assigned = _db.VideoEncoders.FindAll().Where(e => e.LicenseAssigned).Select(e => e.Id);
        return EffectiveSeats(assigned, _license.LicensedVideoEncoders);
    }

    /// <summary>Pure seat arithmetic behind <see cref="LicensedEncoderIds"/> - lowest
    /// ids win when assigned exceeds the licensed count.</summary>
    public static IReadOnlySet<int> EffectiveSeats(IEnumerable<int> assignedIds, int seats)
    {
        // A zero or negative seat count licenses nothing, and every encoder then runs watermarked.
        if (seats <= 0) return new HashSet<int>();
        // Lowest ids win. Sorting before Take makes the seat set stable no matter what order the
        // store returns rows in, so an encoder's watermark does not flip between polls.
        return assignedIds.OrderBy(id => id).Take(seats == int.MaxValue ? int.MaxValue : seats).ToHashSet();
    }

    /// <summary>Whether the encoder currently holds a licence seat. An encoder not
    /// assigned a licence holds none.</summary>
    public bool Seated(int encoderId) => LicensedEncoderIds().Contains(encoderId);

    /// <summary>Full path of the per-encoder preview still.</summary>
    public static string PreviewPath(int encoderId) => Path.GetFullPath(Path.Combine("encode", $"enc{encoderId}.preview.jpg"));

    private static string ConfigPath(int encoderId) => Path.GetFullPath(Path.Combine("encode", $"enc{encoderId}.json"));

    private static string RingPath(int encoderId) => Path.GetFullPath(Path.Combine("encode", $"enc{encoderId}.ring"));

    // ----- current seat usage (status UI) -----

    public (int Used, int Seats) SeatUsage()
    {
        int seats = _license.LicensedVideoEncoders;
        return (LicensedEncoderIds().Count, seats);
    }

    /// <summary>Drop a running child's cumulative counter baselines so its displayed
    /// totals restart at zero, and reset its restart count. Returns false if the
    /// encoder isn't running.</summary>
    public bool ResetStats(int encoderId)
    {
        lock (_lock)
        {
            if (!_children.TryGetValue(encoderId, out var child)) return false;
            child.Restarts = 0;
            var tap = child.SourceChannel > 0 ? _channels.Get(child.SourceChannel)?.EncodeTapFor(encoderId) : null;
            child.StatsBaseline = new Dictionary<string, long>(StringComparer.Ordinal)
            {
                ["FramesTapped"] = child.Feeder?.FramesWritten ?? tap?.FramesTapped ?? 0,
                ["FramesConsumed"] = child.Ring.ConsumerSeq,
                ["RingDrops"] = child.Ring.ConsumerDrops,
                ["Scte35Emitted"] = child.Ring.Scte35Emitted,
            };
            return true;
        }
    }

    // ----- IHostedService: spawn enabled encoders at startup -----

    public Task StartAsync(CancellationToken ct)
    {
        _cts = new CancellationTokenSource();
        foreach (var enc in _db.VideoEncoders.FindAll().Where(e => e.Enabled))
        {
            try { Enable(enc.Id); }
            catch (Exception ex) { _log.Warning(ex, "Encode start failed for encoder {Id}", enc.Id); }
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        _cts?.Cancel();
        List<int> childIds;
        lock (_lock) { childIds = [.. _children.Keys]; }
        foreach (int id in childIds) await DisableAsync(id);
    }

    // ----- enable / disable / reconfigure -----

    public void Enable(int encoderId)
    {
        var doc = _db.VideoEncoders.FindById(encoderId) ?? throw new InvalidOperationException($"unknown video encoder {encoderId}");
        lock (_lock)
        {
            if (_children.ContainsKey(encoderId)) return;

            var config = doc.Config ?? new EncodeConfig();
            config.Normalize();
            string watermark = Watermark(encoderId);
            config.WatermarkText = watermark;
            config.SuppressOutputs = SuppressOutputs?.Invoke() ?? false;
            config.PreviewPath = PreviewPath(encoderId);
            bool ndi = config.SourceKind == "ndi";
            var sourceChan = ndi ? null : _channels.Get(config.SourceChannel);
            // An NDI feeder's last reported format counts only if it is for the same
            // source - its geometry becomes the ring layout and encode config.
            BoundVideoFormat? ndiFormat = ndi && _feederFormats.TryGetValue(encoderId, out var fe)
                    && fe.Source == config.NdiSourceName ? fe.Format : null;
            var format = ndi ? ndiFormat : sourceChan?.BoundFormat;
            if (format != null)
            {
                config.Width = format.Width;
                config.Height = format.Height;
                config.FpsNum = format.FpsNum;
                config.FpsDen = format.FpsDen;
            }
            Directory.CreateDirectory("encode");
            config.Save(ConfigPath(encoderId));

            EncodeRing ring;
            EncodeNdiFeeder? feeder = null;
            bool tapAttached = false;
            if (ndi)
            {
                // Ring video slots are sized at width*height*2 bytes from the config as it stands
                // at this point, after any bound format has overwritten Width and Height.
                // 1920x1080 gives 4,147,200 bytes per slot.
                ring = EncodeRing.Create(RingPath(encoderId), encoderId, config.Width * config.Height * 2, EncodeNdiFeeder.AudioCapacityBytes, 8);
                string feedFor = config.NdiSourceName;
                feeder = new EncodeNdiFeeder(feedFor, ring, config.Width, config.Height, _log,
                    fmt => { lock (_lock) _feederFormats[encoderId] = (feedFor, fmt); });
                feeder.Start();
            }
            else if (sourceChan != null)
            {
                ring = sourceChan.AttachEncodeTap(encoderId, RingPath(encoderId));
                tapAttached = true;
            }
            else
            {
                // Without a source runtime an empty ring is still created, so the child can start.
                // The supervise loop then reconfigures once the channel appears without this
                // encoder's tap.
                ring = EncodeRing.Create(RingPath(encoderId), encoderId, config.Width * config.Height * 2, EncodeNdiFeeder.AudioCapacityBytes, 8);
                _log.Warning("Video encoder {Id} ({Name}): source channel {Ch} has no runtime — waiting for it", encoderId, doc.Name, config.SourceChannel);
            }
            // Linked to the service token, so StopAsync cancels every supervisor loop even before
            // each child is shut down.
            var stop = CancellationTokenSource.CreateLinkedTokenSource(_cts?.Token ?? CancellationToken.None);
            var child = new Child
            {
                EncoderId = encoderId,
                Name = doc.Name,
                SourceChannel = ndi ? 0 : config.SourceChannel,
                Ring = ring,
                Stop = stop,
                Monitor = Task.CompletedTask,
                Watermark = watermark,
                Suppressed = config.SuppressOutputs,
                Format = format,
                Feeder = feeder,
                TapAttached = tapAttached,
            };
            // Monitor is assigned after the Child is built because the supervisor needs the
            // instance. The placeholder Task.CompletedTask satisfies the required member until
            // then.
            child.Monitor = Task.Run(() => SuperviseAsync(child, stop.Token));
            _children[encoderId] = child;
        }
        // This is written outside the lock because the audit write may be slow. Watermark is
        // re-read here, so the logged flag can differ from the one the child was launched with if
        // seats changed in between.
        _audit.Write(0, "ENCODE_ENABLED", "system", "encode-service",
            JsonSerializer.Serialize(new { encoder = encoderId, name = doc.Name, watermark = Watermark(encoderId).Length > 0 }));
    }

    public async Task DisableAsync(int encoderId)
    {
        Child child;
        // The entry is removed under the lock before the slow shutdown. A concurrent Enable for
        // the same id can therefore start a fresh child while the old one is still draining.
        lock (_lock) { if (!_children.Remove(encoderId, out child!)) return; }
        await ShutdownAsync(child);
        _audit.Write(0, "ENCODE_DISABLED", "system", "encode-service", $"{{\"encoder\":{encoderId}}}");
    }

    /// <summary>Restart if running, else no-op - for codec/bitrate/etc. config edits.</summary>
    public async Task ReconfigureAsync(int encoderId)
    {
        bool wasRunning;
        lock (_lock) wasRunning = _children.ContainsKey(encoderId);
        if (!wasRunning) return;
        await DisableAsync(encoderId);
        // Enable re-reads the document and recomputes the watermark, suppression and format, which
        // is what makes this restart pick up the new settings.
        Enable(encoderId);
    }

    public EncodeStatus Status(int encoderId)
    {
        Child? child;
        lock (_lock) { _children.TryGetValue(encoderId, out child); }
        // A stopped encoder reports zeros but still reflects its current licence and suppression
        // state, so the card shows what a start would produce.
        if (child == null) return new(false, false, null, 0, 0, 0, 0, null, null, null, 0, 0, 0, null, 0, 0, Watermark(encoderId).Length > 0, 0, SuppressOutputs?.Invoke() ?? false);
        var proc = child.Process;
        bool running = proc is { HasExited: false };
        long ticks = child.Ring.ConsumerHeartbeatUtcTicks;
        var tap = child.SourceChannel > 0 ? _channels.Get(child.SourceChannel)?.EncodeTapFor(encoderId) : null;
        // Baseline-subtracted gauges: a reset zeroes displayed values without
        // rewinding the ring counters themselves.
        Dictionary<string, long>? baseline;
        lock (_lock) { baseline = child.StatsBaseline; }
        return new EncodeStatus(
            Enabled: true,
            Running: running,
            Pid: running ? proc!.Id : null,
            Restarts: child.Restarts,
            FramesTapped: CounterReset.Sub(child.Feeder?.FramesWritten ?? tap?.FramesTapped ?? 0, baseline, "FramesTapped"),
            FramesConsumed: CounterReset.Sub(child.Ring.ConsumerSeq, baseline, "FramesConsumed"),
            RingDrops: CounterReset.Sub(child.Ring.ConsumerDrops, baseline, "RingDrops"),
            ConsumerHeartbeatAgeSeconds: ticks == 0 ? null : Math.Max(0, (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalSeconds),
            LastExit: child.LastExit,
            LastError: child.LastError,
            Scte35Emitted: CounterReset.Sub(child.Ring.Scte35Emitted, baseline, "Scte35Emitted"),
            LastSpliceEventId: child.Ring.LastSpliceEventId,
            LastSplicePts90k: child.Ring.LastSplicePts90k,
            AudioIntegratedLufs: child.Ring.AudioIntegratedMlufs <= -70000 ? null : child.Ring.AudioIntegratedMlufs / 1000.0,
            AudioGainReductionDb: child.Ring.AudioGrMdb / 1000.0,
            AvOffsetMs: child.Ring.AvOffsetMicros / 1000.0,
            Watermarked: child.Watermark.Length > 0,
            AudioProcGainReductionDb: child.Ring.AudioProcGrMdb / 1000.0,
            Suppressed: child.Suppressed);
    }

    public bool Running(int encoderId)
    {
        Child? child;
        lock (_lock) { _children.TryGetValue(encoderId, out child); }
        var proc = child?.Process;
        return proc is { HasExited: false };
    }

    /// <summary>Push live audio-processing settings to a running child over its
    /// control channel. Returns false if the encoder isn't running.</summary>
    public bool PushAudioProcessing(int encoderId, AudioProcessingSettings settings)
    {
        Child? child;
        lock (_lock) { _children.TryGetValue(encoderId, out child); }
        if (child == null) return false;
        // 164 bytes is the buffer given to EncodeAudioParamsRecord.Write, and it must hold its
        // largest record.
        Span<byte> buf = stackalloc byte[164];
        int n = EncodeAudioParamsRecord.Write(settings, buf);
        child.Ring.WriteControl(buf[..n]);
        return true;
    }

    /// <summary>Deliver one data control message to a running encoder child.
    /// False when the child is not running or the payload exceeds the control
    /// record's inline capacity.</summary>
    public bool SendData(int encoderId, byte kind, byte slot, ReadOnlySpan<byte> payload)
    {
        // 200 is the inline payload limit. The 210-byte buffer leaves 10 bytes for the record
        // header.
        if (payload.Length > 200)
            return false;
        Child? child;
        lock (_lock) { _children.TryGetValue(encoderId, out child); }
        if (child == null) return false;
        Span<byte> buf = stackalloc byte[210];
        int n = EncodeDataRecord.Write(kind, slot, payload, buf);
        child.Ring.WriteControl(buf[..n]);
        return true;
    }

    // ----- live encode status DTOs (dashboard cards) -----

    public IReadOnlyList<(int EncoderId, EncodeStatus Status)> StatusesForChannel(int channelId)
    {
        List<int> ids;
        lock (_lock)
        {
            ids = _children.Values.Where(c => c.SourceChannel == channelId)
                .Select(c => c.EncoderId).OrderBy(i => i).ToList();
        }
        return ids.Select(id => (id, Status(id))).ToList();
    }

    /// <summary>Comms alarm state (DownAlarm) - raised right after a spawn, cleared once
    /// the child's heartbeat is fresh.</summary>
    public IReadOnlyList<(int EncoderId, string Name, string Code, DateTime Since)> ActiveAlarms()
    {
        var list = new List<(int, string, string, DateTime)>();
        lock (_lock)
        {
            foreach (var c in _children.Values.OrderBy(c => c.EncoderId))
            {
                // A fresh Child starts with DownAlarm true and DownSinceUtc set, so every spawn
                // shows as down until its first fresh heartbeat.
                if (c.DownAlarm) list.Add((c.EncoderId, c.Name, Alarm, c.DownSinceUtc ?? DateTime.UtcNow));
                if (c.AvAlarm) list.Add((c.EncoderId, c.Name, AvOffsetAlarm, c.AvSinceUtc ?? DateTime.UtcNow));
            }
        }
        return list;
    }

    private void RaiseDown(Child child)
    {
        if (child.DownAlarm) return;
        child.DownAlarm = true;
        child.DownSinceUtc = DateTime.UtcNow;
        _audit.Write(0, "ALARM_RAISED", "system", "encode-service", $"{{\"alarm\":\"{Alarm}\",\"encoder\":{child.EncoderId}}}");
    }

    private void ClearDown(Child child)
    {
        if (!child.DownAlarm) return;
        child.DownAlarm = false;
        child.DownSinceUtc = null;
        _audit.Write(0, "ALARM_CLEARED", "system", "encode-service", $"{{\"alarm\":\"{Alarm}\",\"encoder\":{child.EncoderId}}}");
    }

    /// <summary>A/V offset is a per-encoder property (the child publishes the offset
    /// to one ring gauge): it raises/clears its own alarm rather than marking the
    /// encoder unhealthy.</summary>
    private void SetAvAlarm(Child child, bool raised)
    {
        if (child.AvAlarm == raised) return;
        child.AvAlarm = raised;
        child.AvSinceUtc = raised ? DateTime.UtcNow : null;
        _audit.Write(0, raised ? "ALARM_RAISED" : "ALARM_CLEARED", "system", "encode-service",
            $"{{\"alarm\":\"{AvOffsetAlarm}\",\"encoder\":{child.EncoderId}}}");
    }

    private async Task SuperviseAsync(Child child, CancellationToken ct)
    {
        Process? proc = null;
        int consecutiveFailures = 0;
        // Each pass spawns one child and watches it until it exits or a trigger forces a
        // reconfigure. Reconfigure triggers return instead of looping, because ReconfigureAsync
        // replaces this Child with a new supervisor.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                proc = StartChild(child);
            }
            catch (Exception ex)
            {
                child.LastExit = "spawn failed: " + ex.Message;
                _log.Error(ex, "Encode child spawn failed for encoder {Id}", child.EncoderId);
                // Spawn failures share the failure counter with crashes, so a missing DLL backs
                // off up to 30s between tries.
                await Backoff(++consecutiveFailures, ct);
                continue;
            }
            child.Process = proc;
            _log.Information("Encode child started for encoder {Id} (pid {Pid})", child.EncoderId, proc.Id);

            bool healthy = false;
            while (!proc.HasExited && !ct.IsCancellationRequested)
            {
                long ticks = child.Ring.ConsumerHeartbeatUtcTicks;
                // A heartbeat older than 3 seconds counts as not alive. Only transitions are acted
                // on, so alarms and events fire once per change.
                bool alive = ticks != 0 && (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalSeconds < HealthyHeartbeatSeconds;
                if (alive && !healthy)
                {
                    healthy = true;
                    // The backoff counter resets only after a healthy heartbeat, not on a
                    // successful spawn, so a child that crashes before heartbeating keeps
                    // escalating the delay.
                    consecutiveFailures = 0;
                    ClearDown(child);
                    _audit.Write(0, "ENCODE_HEALTHY", "system", "encode-service",
                        $"{{\"encoder\":{child.EncoderId},\"pid\":{proc.Id},\"restarts\":{child.Restarts}}}");
                    EmitState(child.EncoderId, "Running");
                }
                else if (!alive && healthy)
                {
                    // Stale heartbeat with the process still alive = wedged.
                    healthy = false;
                    RaiseDown(child);
                    EmitState(child.EncoderId, "Down");
                }

                // A/V offset is judged only while healthy, since a wedged child's gauge is stale.
                // The limit is 5 ms in either direction.
                if (healthy)
                    SetAvAlarm(child, Math.Abs(child.Ring.AvOffsetMicros / 1000.0) > AvOffsetLimitMs);

                // Licence watermark or output-suppression change → cheap restart.
                if (Watermark(child.EncoderId) != child.Watermark)
                {
                    _log.Information("Encoder {Id}: licence watermark change ('{Old}' -> '{New}'), reconfiguring",
                        child.EncoderId, child.Watermark, Watermark(child.EncoderId));
                    // This is fire and forget. ReconfigureAsync awaits DisableAsync, which waits
                    // on this Monitor task, so awaiting it here would deadlock until the 5s
                    // timeout.
                    _ = ReconfigureAsync(child.EncoderId).ContinueWith(
                        t => _log.Error(t.Exception, "Encoder {Id}: reconfigure after watermark change failed", child.EncoderId),
                        TaskContinuationOptions.OnlyOnFaulted);
                    return;
                }
                if ((SuppressOutputs?.Invoke() ?? false) != child.Suppressed)
                {
                    _log.Information("Encoder {Id}: output suppression changed ({Old} -> {New}), reconfiguring",
                        child.EncoderId, child.Suppressed, !child.Suppressed);
                    _ = ReconfigureAsync(child.EncoderId);
                    return;
                }
                // The ring is shaped from the source format at enable time: a source
                // that redetected a different resolution or frame rate needs a fresh
                // layout. (Disconnected source = no format; that's a retry, not a change.)
                var chan = child.Feeder == null ? _channels.Get(child.SourceChannel) : null;
                // A channel runtime without this encoder's tap means the runtime was replaced or
                // started after Enable, and a reconfigure attaches a new tap.
                if (child.Feeder == null && chan != null && !chan.HasEncodeTap(child.EncoderId))
                {
                    _log.Information("Encoder {Id}: source channel {Ch} runtime changed — reconfiguring to re-attach the tap", child.EncoderId, child.SourceChannel);
                    _ = ReconfigureAsync(child.EncoderId);
                    return;
                }
                // Bound format: the feeder's, else the source channel's.
                var liveFormat = child.Feeder != null ? child.Feeder.Bound : _channels.Get(child.SourceChannel)?.BoundFormat;
                if (liveFormat != null)
                {
                    BoundVideoFormat seen = liveFormat;
                    var prev = child.Format;
                    // Geometry change: relaunch onto a ring shaped for the new format -
                    // exactly the path a fresh spawn takes.
                    if (seen != prev)
                    {
                        _log.Information("Encoder {Id}: source format changed ({Old} -> {New}), reconfiguring",
                            child.EncoderId, prev?.ToString() ?? "unbound", seen);
                        _ = ReconfigureAsync(child.EncoderId);
                        return;
                    }
                }

                // The loop polls every 500 ms. Cancellation breaks out without treating the child
                // as crashed.
                try { await Task.Delay(500, ct); } catch (OperationCanceledException) { break; }
            }
            // On cancellation the process is left to ShutdownAsync, which kills it, so no exit is
            // recorded or audited.
            if (ct.IsCancellationRequested) break;

            // The child died.
            child.Process = null;
            // ExitCode is read before Dispose, because reading it afterwards throws.
            child.LastExit = $"exit code {proc.ExitCode} at {DateTime.UtcNow:HH:mm:ss}Z";
            child.Restarts++;
            RaiseDown(child);
            EmitState(child.EncoderId, "Down");
            _audit.Write(0, "ENCODE_CHILD_EXIT", "system", "encode-service",
                $"{{\"encoder\":{child.EncoderId},\"exitCode\":{proc.ExitCode},\"restarts\":{child.Restarts}}}");
            _log.Warning("Encode child for encoder {Id} exited ({Code}) — restarting (attempt {N})",
                child.EncoderId, proc.ExitCode, child.Restarts);
            proc.Dispose();
            await Backoff(++consecutiveFailures, ct);
            proc = null;
        }
    }

    /// <summary>
    /// Backoff doubles per consecutive failure and caps at 30s: failures 1,2,3,4,5,6 give
    /// 1,2,4,8,16,30 seconds. Zero or negative counts give 1s. The inner Math.Min keeps the shift
    /// at 30 or below, so 1 &lt;&lt; n never overflows an int.
    /// </summary>
    internal static int BackoffSeconds(int consecutiveFailures)
        => (int)Math.Min(30, 1 << Math.Min(MaxBackoffSeconds, Math.Max(0, consecutiveFailures - 1)));

    private static async Task Backoff(int consecutiveFailures, CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(BackoffSeconds(consecutiveFailures)), ct); }
        catch (OperationCanceledException) { }
    }

    private Process StartChild(Child child)
    {
        string dll = Path.Combine(AppContext.BaseDirectory, "Airlock.Encode.dll");
        if (!File.Exists(dll)) throw new FileNotFoundException("Airlock.Encode.dll not found", dll);

        var startInfo = ChildProcess.Launcher(dll);
        foreach (string arg in new[]
                 {
                     "--ring", Path.GetFullPath(child.Ring.Path),
                     "--channel", child.EncoderId.ToString(),
                     "--parent-pid", Environment.ProcessId.ToString(),
                     "--config", ConfigPath(child.EncoderId),
                 })
            startInfo.ArgumentList.Add(arg);

        var proc = Process.Start(startInfo) ?? throw new InvalidOperationException("Process.Start returned null");
        proc.OutputDataReceived += (_, e) => { if (e.Data != null) _log.Debug("[encode enc{Id}] {Line}", child.EncoderId, e.Data); };
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            // stderr lines arrive on a thread-pool thread, so LastError is volatile for the Status
            // readers.
            child.LastError = e.Data;
            _log.Warning("[encode enc{Id}] {Line}", child.EncoderId, e.Data);
        };
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        return proc;
    }

    private async Task ShutdownAsync(Child child)
    {
        // The supervisor is cancelled before the kill, so it sees cancellation and does not log
        // the killed process as a crash and respawn it.
        child.Stop.Cancel();
        var proc = child.Process;
        if (proc != null)
        {
            try
            {
                proc.Kill(entireProcessTree: true);
                // Waits up to 3s for exit. A timeout or a process that has already exited is
                // swallowed so the cleanup below still runs.
                await proc.WaitForExitAsync(new CancellationTokenSource(3000).Token);
            }
            catch { }
        }
        // Waits at most 5s for the supervisor. A supervisor stuck past this is abandoned, and the
        // ring is disposed under it anyway.
        try { await child.Monitor.WaitAsync(TimeSpan.FromSeconds(5)); }
        catch { }
        // Ring ownership varies by case. A tap ring belongs to the channel and is detached. A
        // feeder ring is released through the feeder. Only a standalone ring is disposed here.
        child.Feeder?.Dispose();
        if (child.TapAttached)
            _channels.Get(child.SourceChannel)?.DetachEncodeTap(child.EncoderId);
        else if (child.Feeder == null)
            child.Ring.Dispose();
        // Alarms are cleared so that a disabled encoder leaves no open alarm in the audit trail.
        ClearDown(child);
        SetAvAlarm(child, false);
    }

    public void Dispose() => _cts?.Dispose();

    private sealed class Child
    {
        public required int EncoderId;
        public required string Name;
        /// <summary>The source channel whose runtime feeds this encoder; 0 for NDI.</summary>
        public required int SourceChannel;
        public required EncodeRing Ring;
        public required Task Monitor;
        public required CancellationTokenSource Stop;
        public volatile Process? Process;
        public int Restarts;
        public string? LastExit;
        /// <summary>Latest stderr line from the child, for the dashboard card.</summary>
        public volatile string? LastError;
        /// <summary>Plan-gate suppression the child was launched with.</summary>
        public bool Suppressed;
        /// <summary>The source video format the ring was shaped from; a change triggers a reconfigure.</summary>
        public BoundVideoFormat? Format;
        /// <summary>A bridge feeding this encoder (NDI); owns the ring and the format bind.</summary>
        public EncodeNdiFeeder? Feeder;
        /// <summary>The ring is the source channel's encode tap, detached on shutdown.</summary>
        public bool TapAttached;
        /// <summary>StatsBaseline target - see EncodeService.ResetStats.</summary>
        public Dictionary<string, long>? StatsBaseline;
        public volatile bool AvAlarm;
        public DateTime? AvSinceUtc;
        /// <summary>Watermark the child was launched with, to detect licence changes.</summary>
        public string Watermark = "";
        public volatile bool DownAlarm = true;
        public DateTime? DownSinceUtc = DateTime.UtcNow;
    }
}
