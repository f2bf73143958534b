using System.Diagnostics;
using Airlock.Engine;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// The audio channels' service, modelled on <see cref="AudioDecodeService"/>: Control never runs the
/// audio delay itself; each enabled audio channel's <see cref="AudioDelayCore"/> runs in its own
/// "Airlock.AudioDelay" child process, configured through <see cref="AudioDelaySettings"/> (the
/// channel's <c>audio/ch{n}.json</c>) and driven through the memory-mapped
/// <see cref="AudioDelayHeartbeat"/> (<c>audio/ch{n}.beat</c>): the core publishes its state there and
/// obeys the commands written into its command slot. The core also writes its input and output into
/// the tap ring (<c>audio/ch{n}.tap</c>), which feeds the meters and the monitor streams here.
///
/// <para>A child that crashes or stops beating is restarted with backoff, raising
/// <see cref="Alarm"/> while it is down. The child is told our process id (<c>--parent-pid</c>) so it
/// dies with us.</para>
/// </summary>
public sealed class AudioDelayService : IHostedService, IDisposable
{
    /// <summary>The supervisor alarm a down core raises.</summary>
    public const string Alarm = "ALARM_AUDIO_DOWN";

    /// <summary>The silence watchdog's alarm.</summary>
    public const string SilenceAlarm = "ALARM_AUDIO_SILENCE";

    /// <summary>A heartbeat younger than this many seconds counts as alive.</summary>
    private const int HealthyHeartbeatSeconds = 3;
    /// <summary>A core gets this long without a heartbeat before it is killed.</summary>
    private const int StallKillSeconds = 15;
    /// <summary>Frames read from each tap lane per monitor pass.</summary>
    private const int MonitorChunkFrames = 960;

    private readonly Db _db;
    private readonly LicenseService _license;
    private readonly AuditService _audit;
    private readonly AudioStreamHub _audioHub;
    private readonly ILogger _log;
    private readonly Dictionary<int, Ch> _channels = new();
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;

    private sealed class Ch
    {
        public required int Id;
        public required string Name;
        public required CancellationTokenSource Stop;
        public required AudioDelayHeartbeat Heartbeat;
        public required AudioTapRing Tap;
        public required AudioDelaySettings Settings;
        public Task Supervise = Task.CompletedTask;
        public Task Monitor = Task.CompletedTask;
        public readonly AudioMeter MeterIn = new();
        public readonly AudioMeter MeterOut = new();
        public OpusTapStreamer? TapIn, TapOut;
        /// <summary>Open <see cref="PreviewStream"/>s of the output.</summary>
        public readonly List<AacPreviewStream> Previews = new();
        public volatile Process? Process;
        public int Restarts;
        public string? LastExit;
        public volatile string? LastError;
        public volatile bool DownAlarm = true;
        public DateTime? DownSinceUtc = DateTime.UtcNow;
        public long CommandSeq;
        public int ConfigSeq;
        // The watermark and mute state last written into the core's settings.
        public bool Watermarked;
        public bool Muted;
        public AudioDelayState LastState = AudioDelayState.Idle;
        public readonly AudioSilenceDetector Silence = new();
        public volatile bool SilenceRaised;
        public DateTime? SilenceSinceUtc;
    }

    public AudioDelayService(Db db, LicenseService license, AuditService audit, AudioStreamHub audioHub, ILogger log)
    {
        _db = db;
        _license = license;
        _audit = audit;
        _audioHub = audioHub;
        _log = log;
    }

    /// <summary>A command was written to a channel's core: (channel, command).</summary>
    public event Action<int, AudioCommandKind>? CommandSent;

    /// <summary>A channel's core published a new delay state: (channel, state).</summary>
    public event Action<int, AudioDelayState>? StateChanged;

    /// <summary>Licence-driven mute of every local output; pushed into the running cores on change.</summary>
    public Func<bool>? SuppressOutputs { get; set; }

    /// <summary>Whether an audio channel's AES67 TX seat is licensed (no resolver counts as seated).</summary>
    public Func<int, bool>? Aes67TxSeatResolver { get; set; }

    /// <summary>Extra watermark condition per channel, on top of the licence's delay seats.</summary>
    public Func<int, bool>? WatermarkResolver { get; set; }

    /// <summary>The leader a channel is locked to (null = free). A locked channel takes commands
    /// only from its leader, through the lock service.</summary>
    public Func<int, int?>? LockedTo { get; set; }

    /// <summary>Where the cores' settings, heartbeats and taps live: <c>audio/</c> in the working dir.</summary>
    internal static string BaseDir => "audio";

    private static string ConfigPath(int id) => Path.GetFullPath(Path.Combine(BaseDir, $"ch{id}.json"));

    private static string HeartbeatPath(int id) => Path.GetFullPath(Path.Combine(BaseDir, $"ch{id}.beat"));

    private static string TapPath(int id) => Path.GetFullPath(Path.Combine(BaseDir, $"ch{id}.tap"));

    private bool Watermark(int id) =>
        _license.DelayWatermarked(id, ChannelKind.Audio) || (WatermarkResolver?.Invoke(id) ?? false);

    /// <summary>On startup launch every persisted-enabled audio channel's core.</summary>
    public Task StartAsync(CancellationToken ct)
    {
        _cts = new CancellationTokenSource();
        foreach (var doc in _db.Channels.Find(c => c.Kind == ChannelKind.Audio && c.Enabled))
        {
            try { Enable(doc.Id); }
            catch (Exception ex) { _log.Warning(ex, "Audio delay start failed for channel {Id}", doc.Id); }
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        _cts?.Cancel();
        List<int> ids;
        lock (_lock) ids = _channels.Keys.ToList();
        foreach (int id in ids) await DisableAsync(id);
    }

    /// <summary>Start the channel's core with its persisted settings; a no-op when it runs already.</summary>
    public void Enable(int id)
    {
        var doc = _db.Channels.FindById(id) ?? throw new InvalidOperationException($"unknown channel {id}");
        if (doc.Kind != ChannelKind.Audio) throw new InvalidOperationException($"channel {id} is not an audio channel");
        var settings = (doc.Audio ?? new AudioDelaySettings()).Clone();
        bool watermarked = Watermark(id);
        bool muted = SuppressOutputs?.Invoke() ?? false;
        lock (_lock)
        {
            if (_channels.ContainsKey(id)) return;
            Directory.CreateDirectory(BaseDir);
            settings.Watermarked = watermarked;
            settings.LocalOutputMuted = muted;
            ResolveFiles(settings);
            // The settings are written before launch, so the new core never reads an old file.
            settings.Save(ConfigPath(id));
            var heartbeat = AudioDelayHeartbeat.CreateOrOpen(HeartbeatPath(id));
            var stop = CancellationTokenSource.CreateLinkedTokenSource(_cts?.Token ?? CancellationToken.None);
            var ch = new Ch
            {
                Id = id,
                Name = doc.Name,
                Stop = stop,
                Heartbeat = heartbeat,
                // One second of the core's in and out PCM for metering and monitoring.
                Tap = AudioTapRing.Create(TapPath(id), settings.SampleRate, settings.Channels, settings.SampleRate),
                Settings = settings,
                Watermarked = watermarked,
                Muted = muted,
                TapIn = new OpusTapStreamer(_audioHub, id, "in"),
                TapOut = new OpusTapStreamer(_audioHub, id, "out"),
                // Our own counters continue from whatever the file holds.
                CommandSeq = heartbeat.CommandSeq,
                ConfigSeq = heartbeat.ConfigSeq,
            };
            ch.Supervise = Task.Run(() => SuperviseAsync(ch, stop.Token));
            ch.Monitor = Task.Run(() => MonitorLoopAsync(ch, stop.Token));
            _channels[id] = ch;
        }
        _audit.Write(id, "AUDIO_DELAY_ENABLED", "system", "audio-delay-service",
            $"{{\"watermarked\":{watermarked.ToString().ToLowerInvariant()}}}");
    }

    /// <summary>Stop the channel's core; a no-op when it is not running.</summary>
    public async Task DisableAsync(int id)
    {
        Ch? ch;
        lock (_lock)
        {
            if (!_channels.Remove(id, out ch)) return;
        }
        await ShutdownAsync(ch);
        _audit.Write(id, "AUDIO_DELAY_DISABLED", "system", "audio-delay-service", "{}");
    }

    /// <summary>Persist the enable flag, then start or stop the core.</summary>
    public async Task SetEnabledAsync(int id, bool enabled)
    {
        var doc = _db.Channels.FindById(id) ?? throw new InvalidOperationException($"unknown channel {id}");
        doc.Enabled = enabled;
        _db.Channels.Update(doc);
        if (enabled) Enable(id);
        else await DisableAsync(id);
    }

    /// <summary>
    /// Persist a channel's audio settings. A running core takes delay-line changes live (the settings
    /// file is rewritten and the config seq bumped); a change of device or format restarts it.
    /// </summary>
    public async Task SetConfigAsync(int id, AudioDelaySettings settings)
    {
        var doc = _db.Channels.FindById(id) ?? throw new InvalidOperationException($"unknown channel {id}");
        doc.Audio = settings.Clone();
        _db.Channels.Update(doc);
        Ch? ch;
        lock (_lock) _channels.TryGetValue(id, out ch);
        if (ch is null) return;
        if (DeviceKey(ch.Settings) != DeviceKey(settings))
        {
            await DisableAsync(id);
            Enable(id);
            return;
        }
        var next = settings.Clone();
        next.Watermarked = ch.Watermarked;
        next.LocalOutputMuted = ch.Muted;
        PushConfig(ch, next);
    }

    /// <summary>What the core opens at start: a change here needs a new core.</summary>
    private static string DeviceKey(AudioDelaySettings s) =>
        $"{s.DeviceBackend}|{s.DeviceName}|{s.AudioIoInId}|{s.AudioIoOutId}|{s.InputChannelOffset}|{s.OutputChannelOffset}|" +
        $"{s.RolloutChannelOffset}|{s.RolloutReturnEnabled}|{s.BufferFrames}|{s.SampleRate}|{s.Channels}";

    /// <summary>The fill and censor ids resolved to their uploaded files, which the core loads.</summary>
    private void ResolveFiles(AudioDelaySettings s)
    {
        string FileOf(string id) =>
            !string.IsNullOrEmpty(id) && _db.AudioFills.FindById(id) is { } fill ? Path.GetFullPath(fill.Path) : "";
        s.FillPath = FileOf(s.FillId);
        s.CensorFilePath = FileOf(s.CensorFileId);
    }

    /// <summary>Rewrite the core's settings and bump the config seq so it reloads them.</summary>
    private void PushConfig(Ch ch, AudioDelaySettings settings)
    {
        lock (ch)
        {
            ch.Settings = settings;
            ResolveFiles(settings);
            settings.Save(ConfigPath(ch.Id));
            ch.Heartbeat.WriteConfigSeq(++ch.ConfigSeq);
        }
    }

    /// <summary>
    /// Write one command into the channel's command slot. False when the channel's core isn't
    /// running, or when the channel is locked to a leader and the command doesn't come through the
    /// lock.
    /// </summary>
    public bool SendCommand(int id, AudioCommandKind kind, string source, string principal)
    {
        Ch? ch;
        lock (_lock) _channels.TryGetValue(id, out ch);
        if (ch is null || ch.Process is not { HasExited: false }) return false;
        if (source != ChannelLockService.Source && LockedTo?.Invoke(id) is { } leader)
        {
            _audit.Write(id, "AUDIO_CMD_REFUSED_LOCKED", source, principal, $"{{\"kind\":\"{kind}\",\"leader\":{leader}}}");
            return false;
        }
        int depth = ch.Heartbeat.DepthMs;
        lock (ch) ch.Heartbeat.WriteCommand(kind, ++ch.CommandSeq);
        _audit.Write(id, "AUDIO_CMD", source, principal, $"{{\"kind\":\"{kind}\"}}", depth);
        try { CommandSent?.Invoke(id, kind); }
        catch (Exception ex) { _log.Warning(ex, "audio command subscriber failed for ch {Id}", id); }
        return true;
    }

    /// <summary>Live meter for one tap ("in" or "out") of a running channel; null otherwise.</summary>
    public AudioMeter? MeterFor(int id, string? tap)
    {
        lock (_lock)
        {
            if (!_channels.TryGetValue(id, out var ch)) return null;
            return tap == "in" ? ch.MeterIn : tap == "out" ? ch.MeterOut : null;
        }
    }

    /// <summary>
    /// The channel's output (the delayed programme, mono) as an ADTS AAC stream for as long as the
    /// reader keeps it open; it ends when the channel stops, at once when it isn't running.
    /// </summary>
    public Stream PreviewStream(int id)
    {
        Ch? ch;
        lock (_lock) _channels.TryGetValue(id, out ch);
        var stream = new AacPreviewStream(ch?.Tap.SampleRate ?? 48000);
        if (ch is null)
        {
            stream.Complete();
            return stream;
        }
        stream.Closed = s => { lock (ch.Previews) ch.Previews.Remove(s); };
        lock (ch.Previews) ch.Previews.Add(stream);
        return stream;
    }

    /// <summary>Supervisor status for one channel, with the core's state from its heartbeat.</summary>
    public AudioDelayStatus Status(int id)
    {
        Ch? ch;
        lock (_lock) _channels.TryGetValue(id, out ch);
        if (ch is null)
            return new AudioDelayStatus(false, false, null, 0, false, AudioDelayState.Idle, 0, null, null, null);
        var proc = ch.Process;
        bool running = proc is { HasExited: false };
        var hb = ch.Heartbeat;
        int flags = hb.Flags;
        return new AudioDelayStatus(true, running, running ? proc!.Id : null, ch.Restarts, ch.DownAlarm,
            hb.State, hb.DepthMs, hb.AgeSeconds, ch.LastExit, ch.LastError,
            CoughActive: (flags & AudioDelayHeartbeat.FlagCough) != 0,
            CensorActive: (flags & AudioDelayHeartbeat.FlagCensor) != 0,
            PostCoughActive: (flags & AudioDelayHeartbeat.FlagPostCough) != 0,
            PostCensorActive: (flags & AudioDelayHeartbeat.FlagPostCensor) != 0,
            SilenceActive: ch.SilenceRaised,
            AlarmSinceUtc: ch.DownAlarm ? ch.DownSinceUtc : null,
            SilenceSinceUtc: ch.SilenceSinceUtc);
    }

    /// <summary>Drop the restart count of one running channel. False when it isn't running.</summary>
    public bool ResetStats(int id)
    {
        lock (_lock)
        {
            if (!_channels.TryGetValue(id, out var ch)) return false;
            ch.Restarts = 0;
            return true;
        }
    }

    /// <summary>The core program's device probe: every device (null name) or one device, as JSON.</summary>
    public async Task<string> ProbeAsync(string? name, CancellationToken ct)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "Airlock.AudioDelay.dll");
        if (!File.Exists(dll)) throw new FileNotFoundException("Airlock.AudioDelay.dll not found", dll);
        var psi = ChildProcess.Launcher(dll);
        psi.ArgumentList.Add("--probe");
        if (!string.IsNullOrEmpty(name)) psi.ArgumentList.Add(name);
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("failed to start Airlock.AudioDelay");
        var stderr = proc.StandardError.ReadToEndAsync(ct);
        string json = await proc.StandardOutput.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        await stderr;
        return json.Trim();
    }

    private void EmitState(int id, AudioDelayState state)
    {
        try { StateChanged?.Invoke(id, state); }
        catch (Exception ex) { _log.Warning(ex, "audio state subscriber failed for ch {Id}", id); }
    }

    private async Task SuperviseAsync(Ch ch, CancellationToken ct)
    {
        int consecutiveFailures = 0;
        while (!ct.IsCancellationRequested)
        {
            Process proc;
            try { proc = StartChild(ch); }
            catch (Exception ex)
            {
                ch.LastExit = $"spawn failed: {ex.Message}";
                _log.Error(ex, "Audio delay core spawn failed for channel {Id}", ch.Id);
                await AudioDecodeService.Backoff(++consecutiveFailures, ct);
                continue;
            }
            ch.Process = proc;
            _log.Information("Audio delay core started for channel {Id} (pid {Pid})", ch.Id, proc.Id);
            // Only beats written after this spawn count.
            long spawnTicks = DateTime.UtcNow.Ticks;
            long staleSinceMs = Environment.TickCount64;
            bool healthy = false;
            while (!proc.HasExited && !ct.IsCancellationRequested)
            {
                try { await Task.Delay(100, ct); } catch (OperationCanceledException) { break; }
                var hb = ch.Heartbeat;
                bool beat = hb.HeartbeatUtcTicks > spawnTicks && hb.AgeSeconds is < HealthyHeartbeatSeconds;
                if (beat)
                {
                    staleSinceMs = Environment.TickCount64;
                    if (!healthy)
                    {
                        healthy = true;
                        consecutiveFailures = 0;
                        ClearDown(ch);
                    }
                    var state = hb.State;
                    if (state != ch.LastState)
                    {
                        ch.LastState = state;
                        EmitState(ch.Id, state);
                    }
                }
                else
                {
                    if (healthy)
                    {
                        healthy = false;
                        staleSinceMs = Environment.TickCount64;
                        RaiseDown(ch);
                    }
                    if (Environment.TickCount64 - staleSinceMs > StallKillSeconds * 1000L)
                    {
                        _log.Warning("Audio delay core for channel {Id} stalled ({Secs}s without heartbeat) — killing for restart", ch.Id, StallKillSeconds);
                        try { proc.Kill(entireProcessTree: true); } catch { /* already gone */ }
                        break;
                    }
                }
                // Licence changes reach the running core through its settings.
                bool watermarked = Watermark(ch.Id), muted = SuppressOutputs?.Invoke() ?? false;
                if (watermarked != ch.Watermarked || muted != ch.Muted)
                {
                    ch.Watermarked = watermarked;
                    ch.Muted = muted;
                    var next = ch.Settings.Clone();
                    next.Watermarked = watermarked;
                    next.LocalOutputMuted = muted;
                    PushConfig(ch, next);
                }
            }
            if (ct.IsCancellationRequested) break;
            try { await proc.WaitForExitAsync(ct); } catch (OperationCanceledException) { break; }
            ch.LastExit = $"exit {proc.ExitCode}";
            ch.Restarts++;
            RaiseDown(ch);
            // Exit 3 is a bad config: stay down rather than crash-loop on it.
            if (proc.ExitCode == 3)
            {
                _log.Error("Audio delay core for channel {Id} refused its settings: {Error}", ch.Id, ch.LastError);
                break;
            }
            _log.Warning("Audio delay core for channel {Id} exited ({Exit}) — restarting", ch.Id, ch.LastExit);
            await AudioDecodeService.Backoff(++consecutiveFailures, ct);
        }
    }

    private Process StartChild(Ch ch)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "Airlock.AudioDelay.dll");
        if (!File.Exists(dll)) throw new FileNotFoundException("Airlock.AudioDelay.dll not found", dll);
        var psi = ChildProcess.Launcher(dll);
        foreach (var arg in new[]
                 {
                     "--config", ConfigPath(ch.Id), "--heartbeat", HeartbeatPath(ch.Id), "--tap", TapPath(ch.Id),
                     "--parent-pid", Environment.ProcessId.ToString(),
                 })
            psi.ArgumentList.Add(arg);
        var proc = Process.Start(psi) ?? throw new InvalidOperationException("Process.Start returned null");
        // The core prints one line per delay event (dumps, builds, exits).
        proc.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null) _log.Information("[audio ch{Id}] {Line}", ch.Id, e.Data);
        };
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            ch.LastError = e.Data;
            _log.Warning("[audio ch{Id}] {Line}", ch.Id, e.Data);
        };
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        return proc;
    }

    /// <summary>
    /// Drains the core's tap lanes into the meters and the monitor streams, and runs the silence
    /// watchdog on the input.
    /// </summary>
    private async Task MonitorLoopAsync(Ch ch, CancellationToken ct)
    {
        var tap = ch.Tap;
        int n = tap.Channels;
        var interleaved = new float[MonitorChunkFrames * n];
        var mono = new float[MonitorChunkFrames];
        var peak = new float[n];
        var rms = new float[n];
        while (!ct.IsCancellationRequested)
        {
            bool any = false;
            foreach (var lane in new[] { "in", "out" })
            {
                int frames = tap.Read(lane, interleaved, MonitorChunkFrames);
                if (frames <= 0) continue;
                any = true;
                float maxPeak = AudioMeter.Measure(interleaved, frames, n, peak, rms, mono);
                if (lane == "in")
                {
                    ch.MeterIn.Update(n, tap.SampleRate, peak, rms);
                    ch.TapIn?.PushMono(mono.AsSpan(0, frames), tap.SampleRate);
                    Silence(ch, maxPeak);
                }
                else
                {
                    ch.MeterOut.Update(n, tap.SampleRate, peak, rms);
                    ch.TapOut?.PushMono(mono.AsSpan(0, frames), tap.SampleRate);
                    lock (ch.Previews)
                        foreach (var preview in ch.Previews) preview.Push(mono.AsSpan(0, frames));
                }
            }
            if (!any)
            {
                try { await Task.Delay(5, ct); } catch (OperationCanceledException) { break; }
            }
        }
    }

    private void Silence(Ch ch, float peak)
    {
        var s = ch.Settings;
        var cfg = new SilenceDetectSettings
        {
            Enabled = s.SilenceDetectEnabled, ThresholdDbFs = s.SilenceThresholdDbFs, HoldSeconds = s.SilenceHoldSeconds,
            HysteresisDb = s.SilenceHysteresisDb, RestoreSeconds = s.SilenceRestoreSeconds,
        };
        switch (ch.Silence.Feed(Environment.TickCount64, peak, cfg, false))
        {
            case AudioSilenceDetector.Transition.Raised:
                ch.SilenceRaised = true;
                ch.SilenceSinceUtc = DateTime.UtcNow;
                _audit.Write(ch.Id, "ALARM_RAISED", "system", "audio-delay-service", $"{{\"alarm\":\"{SilenceAlarm}\"}}");
                break;
            case AudioSilenceDetector.Transition.Cleared:
                ch.SilenceRaised = false;
                ch.SilenceSinceUtc = null;
                _audit.Write(ch.Id, "ALARM_CLEARED", "system", "audio-delay-service", $"{{\"alarm\":\"{SilenceAlarm}\"}}");
                break;
        }
    }

    private void RaiseDown(Ch ch)
    {
        if (ch.DownAlarm) return;
        ch.DownAlarm = true;
        ch.DownSinceUtc = DateTime.UtcNow;
        _audit.Write(ch.Id, "ALARM_RAISED", "system", "audio-delay-service", $"{{\"alarm\":\"{Alarm}\"}}");
    }

    private void ClearDown(Ch ch)
    {
        if (!ch.DownAlarm) return;
        ch.DownAlarm = false;
        ch.DownSinceUtc = null;
        _audit.Write(ch.Id, "ALARM_CLEARED", "system", "audio-delay-service", $"{{\"alarm\":\"{Alarm}\"}}");
    }

    private async Task ShutdownAsync(Ch ch)
    {
        // Cancel first, so the supervise loop treats the kill below as shutdown.
        ch.Stop.Cancel();
        var proc = ch.Process;
        if (proc != null)
        {
            try
            {
                proc.Kill(entireProcessTree: true);
                await proc.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(3)).Token);
            }
            catch { /* already gone */ }
        }
        try { await Task.WhenAll(ch.Supervise, ch.Monitor).WaitAsync(TimeSpan.FromSeconds(5)); }
        catch { /* bounded wait */ }
        ch.TapIn?.Dispose();
        ch.TapOut?.Dispose();
        lock (ch.Previews)
            foreach (var preview in ch.Previews) preview.Complete();
        ch.Tap.Dispose();
        ch.Heartbeat.Dispose();
        try { File.Delete(TapPath(ch.Id)); } catch { /* absent */ }
        ClearDown(ch);
        ch.Stop.Dispose();
    }

    public void Dispose()
    {
        _cts?.Dispose();
    }
}
