using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Airlock.Aes67;
using Airlock.AudioDecode;
using Airlock.AudioIo;
using Airlock.Engine;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Airlock.Control;

/// <summary>The supervisor for audio-decode child processes, modelled on <see cref="DecodeService"/>: Control (here) never
/// owns the heavy engine; each "Airlock.AudioDecode" process runs the decode chain for one <i>enabled</i>
/// <see cref="AudioDecoderDoc"/>.
///
/// <para>A child that crashes or hangs exits →
/// restart with backoff, raising a <see cref="Alarm">down alarm</see>. Admin "disable" is the one operator action that
/// genuinely stops a decoder (nothing else may).</para>
///
/// <para><b>Seats and watermarking</b>: decoders within the licensed AudioDecoders seats
/// (<c>LicensedAudioDecoders</c>) run unrestricted. Decoders beyond the seats still run; they are started with the
/// watermark flag set. Each decoder is its own process, so a crash (or seat change) in one can never reach past
/// <i>its</i> own pipeline.</para>
///
/// <para>The child is told our process id (<c>--parent-pid</c>) so it dies with us.</para>
/// </summary>
public sealed class AudioDecodeService : IHostedService, IDisposable
{
    /// <summary>The supervisor alarm a down child raises: <c>ALARM_ADECODE_DOWN</c>.</summary>
    public const string Alarm = "ALARM_ADECODE_DOWN";

    /// <summary>Uplink-loss alarm, raised while a healthy child reports State=StreamLost.</summary>
    public const string StreamAlarm = "ALARM_ADECODE_STREAM";

    /// <summary>2022-7 path-degraded alarm: exactly one leg dark on a healthy child.</summary>
    public const string PathAlarm = "ALARM_ADECODE_PATH";

    /// <summary>Base of the <see cref="AudioStreamHub"/> keys the decoders' monitor streams publish under (base + decoder id).</summary>
    public const int MonitorKeyBase = 20000;

    /// <summary>
    /// A heartbeat younger than this many seconds counts as alive; the supervise loop polls every
    /// 500 ms.
    /// </summary>
    private const int HealthyHeartbeatSeconds = 3;
    /// <summary>
    /// A child gets this long without a heartbeat before it is killed, whether it never beat after
    /// spawn or went quiet later.
    /// </summary>
    private const int StallKillSeconds = 15;
    /// <summary>
    /// Caps the restart delay from BackoffSeconds and also caps the shift count there, so the 1L
    /// shift never exceeds 30 bits.
    /// </summary>
    private const int MaxBackoffSeconds = 30;
    /// <summary>
    /// One 2022-7 leg must be silent for longer than this before PathAlarmRule counts it as dark.
    /// </summary>
    private const double PathDegradedSeconds = 10d;
    /// <summary>
    /// Frames read from the tap per monitor pass; each buffer below is sized from this times the
    /// tap's channel count.
    /// </summary>
    private const int MonitorChunkFrames = 960;

    private readonly Db Db;
    private readonly LicenseService License;
    private readonly AuditService Audit;
    private readonly AudioStreamHub AudioHub;
    private readonly ILogger Log;
    private readonly Dictionary<int, Dec> _decoders = new();
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;

    private sealed class Dec
    {
        public required int Id;
        public required string Name;

        public readonly AudioMeter Meter = new();
        public required CancellationTokenSource Stop;
        public required Task Monitor;
        public AudioDelayHeartbeat? Heartbeat;
        public AudioTapRing? Tap;
        public OpusTapStreamer? TapStreamer;     // OPUS sink for 'out' (MONITOR subscribers)
        public UdpClient? EventsSock;            // loopback UDP receiver for the chain's data-event packets
        public volatile Process? Process;
        public int Restarts;
        public string? LastExit;
        public volatile string? LastError;
        /// <summary>
        /// Starts raised, with DownSinceUtc set, so a fresh decoder reports down until its first
        /// heartbeat. The RaiseDown call at supervise start therefore writes no audit entry.
        /// </summary>
        public volatile bool DownAlarm = true;
        public DateTime? DownSinceUtc = DateTime.UtcNow;
        // watermark state captured at child spawn; a seat-state change means the child respawns
        public bool Watermarked;
        // config generation currently written to the sidecar — bumped per successful push
        public int ConfigSeq;
        // uplink-loss alarm (ALARM_ADECODE_STREAM): set by the supervisor while the chain's status file reports
        // State=StreamLost on a healthy child — kept on the instance so repeated polls don't spam the audit chain
        public volatile bool StreamAlarmRaised;
        public DateTime? StreamSinceUtc;
        // 2022-7 degraded-path alarm (ALARM_ADECODE_PATH): exactly one leg past PathDegradedSeconds on a healthy child
        public volatile bool PathAlarmRaised;
        public DateTime? PathSinceUtc;
        // last parsed live status (child state + per-path packet timestamps) + the child's last seen state string
        public volatile DecoderStatus? LastStatus;
        /// <summary>
        /// Empty until the first status file is read; used for edge detection, so the StreamLost
        /// and StreamRestored events fire once per transition.
        /// </summary>
        public string LastChildState = "";
        public Dictionary<string, long>? StatsBaseline;
        /// <summary>
        /// Once set, the supervise loop has returned and only a disable/enable (reconfigure) starts
        /// the child again.
        /// </summary>
        public bool ConfigError;                 // child exited 3 (bad config): leave down rather than crash-loop forever
        // AES67 output: the decoder→TX PCM ring, its feeder and the TX child
        public EncodeRing? Aes67Ring;            // the decoder→TX PCM ring (the child drains it)
        public AudioDeviceFeeder? Aes67Feeder;   // feeds the ring from the chain's 'out' tap ring
        public Process? Aes67Proc;
        public int Aes67Restarts;
        public long Aes67LastStartTick;
        public volatile string? Aes67ConfigError;
        // watermark state captured at spawn for the AES67 TX sidecar (it lives outside the child)
        public bool Aes67Watermarked;
        // mute state last pushed to the AES67 TX sidecar (the supervise loop re-pushes on change)
        public bool Aes67SentSuppress;
        // playout rate/channels used for the TX sidecar
        public volatile int PlayoutSampleRate = 48000;
        public volatile int PlayoutChannels = 2;
    }

    public AudioDecodeService(Db db, LicenseService license, AuditService audit, AudioStreamHub audioHub, ILogger log)
    {
        Db = db;
        License = license;
        Audit = audit;
        AudioHub = audioHub;
        Log = log;
    }

    /// <summary>Enabled-decoder state change: "Running", "Down", "StreamLost" and "StreamRestored".</summary>
    public event Action<int, string>? StateChanged;

    /// <summary>Fired per valid data-event packet from a decoder's chain, synchronously on the events socket's receive
    ///   loop: (decoderId, kind, slot, audioTimestamp, payload). Handlers must not block.</summary>
    public event Action<int, byte, byte, uint, byte[]>? DataEventReceived;

    /// <summary>
    /// Runs until the decoder's stop token fires or the socket is disposed in ShutdownAsync. Socket
    /// errors on a single receive are skipped so one bad datagram can't end the channel.
    /// </summary>
    private async Task EventsLoopAsync(Dec dec, CancellationToken ct)
    {
        UdpClient? sock = dec.EventsSock;
        if (sock == null)
        {
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            byte[] buf;
            try
            {
                buf = (await sock.ReceiveAsync(ct)).Buffer;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (System.Net.Sockets.SocketException)
            {
                continue;
            }

            if (!TryParseEvent(buf, out byte kind, out byte slot, out uint audioTs, out byte[] payload))
            {
                continue;
            }

            try
            {
                // A throwing subscriber is logged and the loop carries on, so one handler can't
                // stop event delivery for the decoder.
                DataEventReceived?.Invoke(dec.Id, kind, slot, audioTs, payload);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "adec {Id}: data-event handler failed", dec.Id);
            }
        }
    }

    /// <summary>Parse one data-event datagram into (kind, slot, timestamp, payload) via the shared reader; false when
    ///   the reader rejects it.</summary>
    private static bool TryParseEvent(byte[] buf, out byte kind, out byte slot, out uint audioTs, out byte[] payload)
    {
        Airlock.Streaming.Rtp.RtpDataEventView ev = default;
        if (Airlock.Streaming.Rtp.RtpDataChannel.TryReadEvent(buf, out ev) == 0)
        {
            kind = 0;
            slot = 0;
            audioTs = 0;
            payload = System.Array.Empty<byte>();
            return false;
        }

        kind = ev.Kind;
        slot = ev.Slot;
        audioTs = ev.AudioTimestamp;
        // Copied out of the view so handlers keep the payload after the receive buffer is gone.
        payload = ev.Payload.ToArray();
        return true;
    }

    private void EmitState(int id, string state)
    {
        try
        {
            StateChanged?.Invoke(id, state);
        }
        catch
        {
            // a subscriber must never take the supervisor down
        }
    }

    /// <summary>Where the child's config + status files live: the <c>audiodecode/</c> directory in the runtime working
    ///   dir.</summary>
    internal static string BaseDir => "audiodecode";

    /// <summary>Points the config at the device an IO-object output names.</summary>
    private static void ApplyIoOutput(AudioDecoderConfig config, AudioIoDoc outIo)
    {
        if (outIo.Backend.Equals("aes67", StringComparison.OrdinalIgnoreCase))
        {
            // The chain writes to the sim sink and the AES67 TX child reads the audio from the
            // tap ring instead. Device name is blanked so no hardware device is opened.
            config.DeviceBackend = "sim";
            config.DeviceName = "";
        }
        else
        {
            config.DeviceBackend = outIo.Backend;
            config.DeviceName = outIo.DeviceName;
            // the IO object's channel offset and sample rate are authoritative
            config.OutputChannelOffset = outIo.BaseOffset;
            config.DeviceSampleRate = outIo.SampleRate;
        }
    }

    private static string ConfigPath(int id) => Path.GetFullPath(Path.Combine(BaseDir, $"dec{id}.json"));

    private static string StatusPath(int id) => Path.GetFullPath(Path.Combine(BaseDir, $"dec{id}.status.json"));

    private static string HeartbeatPath(int id) => Path.GetFullPath(Path.Combine(BaseDir, $"dec{id}.hb"));

    private static string TapPath(int id) => Path.GetFullPath(Path.Combine(BaseDir, $"dec{id}.tap"));

    /// <summary>Re-baseline the restart/stats counters for one decoder chain: drop the supervisor child-restart count and
    ///   snapshot the chain's status counters, so /status only reports counts from here on (the process is untouched).
    ///   False when the decoder isn't enabled.</summary>
    public bool ResetStats(int id)
    {
        lock (_lock)
        {
            if (!_decoders.TryGetValue(id, out Dec? dec))
            {
                return false;
            }

            dec.Restarts = 0;
            dec.StatsBaseline = CounterReset.Snapshot(dec.LastStatus);
            return true;
        }
    }

    // ----------------------------------------------------------------- seats + watermarking

    /// <summary>Ids of the decoders currently <b>seated</b>: the decoders with a licence assigned, capped at
    ///   <c>LicensedAudioDecoders</c> by <see cref="EncodeService.EffectiveSeats"/>.</summary>
    public IReadOnlySet<int> LicensedDecoderIds() => EncodeService.EffectiveSeats(
        Db.AudioDecoders.FindAll().Where(d => d.LicenseAssigned).Select(d => d.Id), License.LicensedAudioDecoders);

    /// <summary>Seat usage card feed: (seated, licensed).</summary>
    public (int Enabled, int Licensed) SeatUsage() => (LicensedDecoderIds().Count, License.LicensedAudioDecoders);

    /// <summary>Whether a decoder currently occupies a licensed seat (vs being watermarked).</summary>
    public bool Seated(int id) => LicensedDecoderIds().Contains(id);

    /// <summary>On startup re-launch every persisted-enabled decoder (each in its own child process).</summary>
    public Task StartAsync(CancellationToken ct)
    {
        // Created before any Enable so every decoder's stop token is linked to it and StopAsync's
        // Cancel reaches them all.
        _cts = new CancellationTokenSource();
        foreach (AudioDecoderDoc doc in Db.AudioDecoders.FindAll().Where(d => d.Enabled))
        {
            try
            {
                Enable(doc.Id);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Audio decoder start failed for {Id}", doc.Id);
            }
        }

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        _cts?.Cancel();
        List<int> ids;
        lock (_lock)
        {
            // Snapshot the ids under the lock; DisableAsync removes entries and awaits, so the
            // dictionary can't be enumerated directly.
            ids = _decoders.Keys.ToList();
        }

        foreach (int id in ids)
        {
            await DisableAsync(id);
        }
    }

    public void Enable(int id)
    {
        AudioDecoderDoc doc = Db.AudioDecoders.FindById(id)
                              ?? throw new InvalidOperationException($"unknown audio decoder {id}");
        // Computed before taking _lock because it reads the database. The flag is fixed into this
        // child's config, and the supervise loop respawns the child when seating later disagrees.
        bool watermarked = !Seated(id);
        lock (_lock)
        {
            // Already enabled: a second Enable is a no-op, so a decoder never gets two
            // supervisors.
            if (_decoders.ContainsKey(id))
            {
                return;
            }

            // the child's config: the persisted decoder config, normalised
            AudioDecoderConfig config = doc.Config ?? new AudioDecoderConfig();
            config.Normalize();
            // output resolution (decode TO IO objects): a device IO object is driven by the chain directly; an Aes67
            // object is a different transport — the decoder keeps feeding 'out' (sim sink) and a Control-owned TX child
            // carries the audio onto the wire. An IO-object ID the DB doesn't have (deleted out from under a saved
            // output) refuses the enable — silently decoding to nowhere would lose the operator's audio.
            AudioIoDoc? aes67Out = null;
            if (string.Equals(config.DeviceBackend, "io", StringComparison.OrdinalIgnoreCase))
            {
                AudioIoDoc outIo = Db.AudioIo.FindById(config.AudioIoOutId ?? "")
                                   ?? throw new InvalidOperationException(
                                       $"audio decoder {id}: output IO object not found ({config.AudioIoOutId})");
                if (outIo.Backend.Equals("aes67", StringComparison.OrdinalIgnoreCase))
                {
                    aes67Out = outIo;
                }
                ApplyIoOutput(config, outIo);
            }

            // Linked to the service token so both DisableAsync (per decoder) and StopAsync (all
            // decoders) stop these loops.
            CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(_cts?.Token ?? CancellationToken.None);
            config.Watermarked = watermarked;
            Directory.CreateDirectory(BaseDir);
            // Written before the child is spawned by the supervise loop below, because the child
            // reads this file at start.
            config.Save(ConfigPath(id));
            // clear a stale status file from a previous run so the console doesn't see an old snapshot
            try
            {
                File.Delete(StatusPath(id));
            }
            catch
            {
            }

            var dec = new Dec
            {
                Id = id,
                Name = doc.Name,
                Stop = stop,
                Monitor = Task.CompletedTask,
                Watermarked = watermarked,
                Heartbeat = AudioDelayHeartbeat.CreateOrOpen(HeartbeatPath(id)),
                Tap = AudioTapRing.Create(TapPath(id), config.DeviceSampleRate, config.Channels,
                    config.DeviceSampleRate), // 1 s of the chain's out PCM for monitoring
                TapStreamer = new OpusTapStreamer(AudioHub, MonitorKeyBase + id, "out"),
            };
            // Data-event channel: a loopback receiver for the chain's data-event packets; its port is handed to the
            // child by --events
            if (config.DataChannel)
            {
                // Port 0 lets the OS pick a free loopback port; StartChild reads it back from
                // LocalEndPoint for --events.
                dec.EventsSock = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                _ = Task.Run(() => EventsLoopAsync(dec, stop.Token));
            }

            _ = Task.Run(() => MonitorLoopAsync(dec, stop.Token));
            // Only the supervise task is kept in Monitor, because ShutdownAsync waits on it. The
            // monitor and events loops end through the stop token instead.
            dec.Monitor = Task.Run(() => SuperviseAsync(dec, stop.Token));

            // AES67 output: a Control-owned TX sidecar child carries the chain's playout onto the wire
            if (aes67Out is not null)
            {
                dec.PlayoutSampleRate = config.DeviceSampleRate;
                dec.PlayoutChannels = config.Channels;
                try
                {
                    StartAes67Tx(dec, aes67Out);
                }
                catch (Exception ex)
                {
                    // An AES67 start failure doesn't refuse the enable; the decoder runs, the
                    // error is kept for status, and SuperviseAes67Async retries.
                    dec.Aes67ConfigError = ex.Message;
                    Log.Warning("Audio decoder {Id}: AES67 output not started — {Error}", id, ex.Message);
                }

                _ = Task.Run(() => SuperviseAes67Async(dec, aes67Out.Id, stop.Token));
            }

            // Published last, so readers never see a half-built decoder. SuperviseAes67Async
            // treats a missing or different entry as "stop".
            _decoders[id] = dec;
        }

        Audit.Write(0, "ADECODE_ENABLED", "system", "audio-decode-service",
            $"{{\"decoder\":{id},\"name\":{JsonSerializer.Serialize(doc.Name)},\"watermarked\":{watermarked.ToString().ToLowerInvariant()}}}");
    }

    public async Task DisableAsync(int id)
    {
        Dec? dec;
        lock (_lock)
        {
            // Removed under the lock before teardown, so SuperviseAes67Async and a concurrent
            // Enable see the decoder as gone at once.
            if (!_decoders.Remove(id, out dec))
            {
                return;
            }
        }

        await ShutdownAsync(dec);
        Audit.Write(0, "ADECODE_DISABLED", "system", "audio-decode-service",
            $"{{\"decoder\":{id},\"name\":{JsonSerializer.Serialize(dec.Name)}}}");
    }

    /// <summary>Restart an enabled decoder with its current persisted config (disable + enable); no-op when it is not
    ///   enabled.</summary>
    public async Task ReconfigureAsync(int id)
    {
        bool enabled;
        lock (_lock)
        {
            enabled = _decoders.ContainsKey(id);
        }

        if (!enabled)
        {
            return;
        }

        Audit.Write(0, "ADECODE_RECONFIGURED", "system", "audio-decode-service", $"{{\"decoder\":{id}}}");
        await DisableAsync(id);
        // Enable reads the persisted config and the current seating again, so the new child gets
        // both the new settings and the correct watermark flag.
        Enable(id);
    }

    /// <summary>True while the child process is up (the per-decoder Running indicator).</summary>
    public bool Running(int id)
    {
        lock (_lock)
        {
            _decoders.TryGetValue(id, out Dec? dec);
            return dec?.Process is { HasExited: false };
        }
    }

    /// <summary>The chain's own reported state (e.g. "StreamLost"), or null when unknown.</summary>
    public string? ChildState(int id)
    {
        lock (_lock)
        {
            _decoders.TryGetValue(id, out Dec? dec);
            return dec?.LastStatus?.State;
        }
    }

    /// <summary>Live meter data for one enabled decoder (null when disabled).</summary>
    public AudioMeter? MeterFor(int id)
    {
        lock (_lock)
        {
            _decoders.TryGetValue(id, out Dec? dec);
            return dec?.Meter;
        }
    }

    /// <summary>Runtime status for one decoder: enabled/watermarked plus the supervisor's live observations — process
    ///   liveness, restart count, the last status-file snapshot and the supervisor alarm conditions.</summary>
    public AudioDecoderStatusInfo Status(int id)
    {
        lock (_lock)
        {
            if (!_decoders.TryGetValue(id, out Dec? dec))
            {
                return new AudioDecoderStatusInfo(false, false, null, 0, !Seated(id), "Disabled",
                    false, null, false, null, false, null, null, null, null);
            }

            Process? proc = dec.Process;
            bool running = proc is { HasExited: false };
            Dictionary<string, long>? baseline = dec.StatsBaseline;
            // The pid is read only while the process is up; the status counters are shown relative
            // to the ResetStats baseline, if there is one.
            return new AudioDecoderStatusInfo(true, running, running ? proc!.Id : null, dec.Restarts, dec.Watermarked,
                dec.LastStatus?.State ?? "Starting", dec.DownAlarm, dec.DownSinceUtc,
                dec.StreamAlarmRaised, dec.StreamSinceUtc, dec.PathAlarmRaised, dec.PathSinceUtc,
                dec.LastExit, dec.LastError, CounterReset.Apply(dec.LastStatus, baseline));
        }
    }

    /// <summary>Every decoder alarm currently active (down child + uplink loss + 2022-7 path degradation), for the
    ///   Control alarms snapshot.</summary>
    public IReadOnlyList<(int DecoderId, string DecoderName, string Alarm, DateTime SinceUtc)> ActiveAlarms()
    {
        var alarms = new List<(int, string, string, DateTime)>();
        lock (_lock)
        {
            foreach (Dec dec in _decoders.Values.OrderBy(d => d.Id))
            {
                if (dec.DownAlarm)
                {
                    // SinceUtc is normally set with the flag; the current time is only a fallback.
                    alarms.Add((dec.Id, dec.Name, Alarm, dec.DownSinceUtc ?? DateTime.UtcNow));
                }

                if (dec.StreamAlarmRaised)
                {
                    alarms.Add((dec.Id, dec.Name, StreamAlarm, dec.StreamSinceUtc ?? DateTime.UtcNow));
                }

                if (dec.PathAlarmRaised)
                {
                    alarms.Add((dec.Id, dec.Name, PathAlarm, dec.PathSinceUtc ?? DateTime.UtcNow));
                }
            }
        }

        return alarms;
    }

    /// <summary>Persist the full processing block (master enable + gain + EQ + dynamics) and apply it to a running
    ///   decoder live (sidecar config rewrite + config-seq bump). Returns the validation error, or an error when the
    ///   decoder is unknown.</summary>
    public (bool Ok, string? Error, bool AppliedLive) SetAudioProcessing(
        int id, Engine.AudioProcessingSettings? settings, string source, string principal)
    {
        AudioDecoderDoc? doc = Db.AudioDecoders.FindById(id);
        if (doc == null)
        {
            return (false, "unknown audio decoder", false);
        }

        string? validation = settings?.Validate();
        if (validation != null)
        {
            return (false, validation, false);
        }

        (doc.Config ??= new AudioDecoderConfig()).AudioProcessing = settings;
        Db.AudioDecoders.Update(doc);
        bool applied = PushAudioProcessing(id, doc.Config);
        var appliedSettings = settings ?? new Engine.AudioProcessingSettings();
        Audit.Write(0, "ADECODE_AUDIOPROC", source, principal,
            $"{{\"decoder\":{id},\"name\":{JsonSerializer.Serialize(doc.Name)},\"enabled\":{appliedSettings.Enabled.ToString().ToLowerInvariant()},\"gainDb\":{appliedSettings.GainDb},\"eq\":{appliedSettings.EqEnabled.ToString().ToLowerInvariant()},\"comp\":{appliedSettings.Compressor.Enabled.ToString().ToLowerInvariant()},\"live\":{applied.ToString().ToLowerInvariant()}}}");
        return (true, null, applied);
    }

    /// <summary>Live apply: write the child's sidecar config + bump its config-seq so the child re-reads the sidecar.
    ///   Returns whether a live child took it.</summary>
    private bool PushAudioProcessing(int id, AudioDecoderConfig persisted)
    {
        Dec? dec;
        lock (_lock)
        {
            _decoders.TryGetValue(id, out dec);
        }

        if (dec?.Heartbeat == null)
        {
            return false; // disabled: applies at next enable
        }

        AudioDecoderConfig apply = persisted;
        apply.Normalize();
        // resolve an IO-object output the same way Enable does, so the child's sidecar names a real device backend
        if (string.Equals(apply.DeviceBackend, "io", StringComparison.OrdinalIgnoreCase))
        {
            AudioIoDoc? outIo = Db.AudioIo.FindById(apply.AudioIoOutId ?? "");
            if (outIo == null)
            {
                return false;
            }

            ApplyIoOutput(apply, outIo);
        }

        // The persisted config doesn't hold seating; the flag captured at spawn is reapplied so a
        // live reload can't change the watermark.
        apply.Watermarked = dec.Watermarked;
        apply.Save(ConfigPath(id));
        // Bumped only after Save, so a child that sees the new sequence number reads the complete
        // file.
        dec.ConfigSeq++;
        dec.Heartbeat.WriteConfigSeq(dec.ConfigSeq);
        // True only if a child is running now; a child started later reads the file at its own
        // start anyway.
        return dec.Process is { HasExited: false };
    }

    // --------------------------------------------------------------------------------- supervisor loop

    private async Task SuperviseAsync(Dec dec, CancellationToken ct)
    {
        int consecutiveFailures = 0;
        // Normally a no-op, because a new Dec starts with DownAlarm raised.
        RaiseDown(dec); // nothing running yet — alarm until the child heartbeats
        while (!ct.IsCancellationRequested)
        {
            Process proc;
            try
            {
                proc = StartChild(dec);
            }
            catch (Exception ex)
            {
                dec.LastExit = $"spawn failed: {ex.Message}";
                Log.Error(ex, "Audio decode child spawn failed for decoder {Id}", dec.Id);
                await Backoff(++consecutiveFailures, ct);
                continue;
            }

            dec.Process = proc;
            Log.Information("Audio decode child started for decoder {Id} (pid {Pid})", dec.Id, proc.Id);
            bool healthy = false;
            // Counts from spawn, so a child that never heartbeats is killed after
            // StallKillSeconds.
            long staleSinceMs = Environment.TickCount64;
            while (!proc.HasExited && !ct.IsCancellationRequested)
            {
                bool beat = dec.Heartbeat?.AgeSeconds is < HealthyHeartbeatSeconds;
                if (beat)
                {
                    staleSinceMs = Environment.TickCount64;
                    if (!healthy)
                    {
                        healthy = true;
                        consecutiveFailures = 0;
                        ClearDown(dec);
                        Audit.Write(0, "ADECODE_HEALTHY", "system", "audio-decode-service",
                            $"{{\"decoder\":{dec.Id},\"name\":{JsonSerializer.Serialize(dec.Name)},\"pid\":{proc.Id},\"restarts\":{dec.Restarts}}}");
                        EmitState(dec.Id, "Running");
                    }
                }
                else
                {
                    if (healthy)
                    {
                        healthy = false;
                        // The stall window starts at the moment the heartbeat was lost, not at the
                        // last good beat; killing happens StallKillSeconds after this edge.
                        staleSinceMs = Environment.TickCount64;
                        RaiseDown(dec);
                        EmitState(dec.Id, "Down");
                    }
                    // a child that stops heartbeating is killed and the loop restarts it
                    if (Environment.TickCount64 - staleSinceMs > StallKillSeconds * 1000L)
                    {
                        Log.Warning("Audio decode child for decoder {Id} stalled ({Secs}s without heartbeat) — killing for restart", dec.Id, StallKillSeconds);
                        try
                        {
                            proc.Kill(entireProcessTree: true);
                        }
                        catch
                        {
                        }

                        // Leaves the poll loop; the exit handling below counts this as a restart.
                        break;
                    }
                }

                // live status: child state edges as StateChanged + the supervisor's own uplink/path alarms
                DecoderStatus? status = ReadStatusFile(dec.Id);
                if (status is not null)
                {
                    // A missing or half-written status file keeps the previous snapshot rather
                    // than clearing the state.
                    dec.LastStatus = status;
                }

                string childState = dec.LastStatus?.State ?? "";
                if (childState != dec.LastChildState)
                {
                    if (childState == "StreamLost")
                    {
                        EmitState(dec.Id, "StreamLost");
                    }
                    else if (dec.LastChildState == "StreamLost" && childState.Length > 0)
                    {
                        EmitState(dec.Id, "StreamRestored");
                    }

                    dec.LastChildState = childState;
                }

                // The uplink alarm only applies while the child heartbeats; a down child is
                // covered by the down alarm instead.
                bool lost = healthy && childState == "StreamLost";
                if (lost && !dec.StreamAlarmRaised)
                {
                    RaiseStream(dec);
                }
                else if (!lost && dec.StreamAlarmRaised)
                {
                    ClearStream(dec);
                }

                bool degraded = healthy && PathAlarmRule(dec.LastStatus, PathDegradedSeconds);
                if (degraded && !dec.PathAlarmRaised)
                {
                    RaisePath(dec);
                }
                else if (!degraded && dec.PathAlarmRaised)
                {
                    ClearPath(dec);
                }

                // seat change: a seat taken/returned elsewhere flips the watermark flag → respawn the child
                if (Seated(dec.Id) == dec.Watermarked)
                {
                    Log.Information("Audio decoder {Id}: licence seat change (watermark {State}), reconfiguring",
                        dec.Id, dec.Watermarked ? "off" : "ON");
                    // Fire-and-forget: ReconfigureAsync disables this decoder, which waits on this
                    // very supervise task, so this task must return rather than await it.
                    _ = ReconfigureAsync(dec.Id).ContinueWith(
                        t => Log.Error(t.Exception, "Audio decoder {Id}: reconfigure after seat change failed", dec.Id),
                        TaskContinuationOptions.OnlyOnFaulted);
                    return;
                }

                try
                {
                    await Task.Delay(500, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            // On cancellation ShutdownAsync owns the kill; no restart, alarm or exit audit happens
            // here.
            if (ct.IsCancellationRequested)
            {
                break;
            }

            // child exited on its own (crash / hang-kill) → restart with backoff
            try
            {
                // Waits up to 3 s so ExitCode can be read; if it can't, the exit is logged as code
                // 0.
                await proc.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(3)).Token);
            }
            catch
            {
            }

            // Cleared before the alarms and events so Running and Status report the child as gone.
            dec.Process = null;
            int exitCode = 0;
            try
            {
                exitCode = proc.ExitCode;
            }
            catch
            {
            }

            dec.LastExit = $"exit code {exitCode} at {DateTime.UtcNow:HH:mm:ss}Z";
            dec.Restarts++;
            RaiseDown(dec);
            if (dec.StreamAlarmRaised)
            {
                ClearStream(dec); // the condition is gone with the child process
            }

            if (dec.PathAlarmRaised)
            {
                ClearPath(dec); // same for the 2022-7 path-degraded alarm
            }

            EmitState(dec.Id, "Down");
            Audit.Write(0, "ADECODE_CHILD_EXIT", "system", "audio-decode-service",
                $"{{\"decoder\":{dec.Id},\"name\":{JsonSerializer.Serialize(dec.Name)},\"exitCode\":{exitCode},\"restarts\":{dec.Restarts}}}");
            proc.Dispose();
            // Exit code 3 means a bad or missing config, which a restart can't fix; the decoder
            // stays enabled and down until reconfigured.
            if (exitCode == 3) // bad/missing config file — restarting can't help
            {
                dec.ConfigError = true;
                Log.Warning("Audio decode child for decoder {Id} exited with config error — not restarting until reconfigured", dec.Id);
                return;
            }

            Log.Warning("Audio decode child for decoder {Id} exited ({Code}) — restarting (attempt {N})", dec.Id, exitCode, dec.Restarts);
            // consecutiveFailures only resets after a heartbeat. A child that keeps dying before
            // its first beat waits 1, 2, 4, 8, 16, then 30 s.
            await Backoff(++consecutiveFailures, ct);
        }
    }

    /// <summary>Alarm rule for 2022-7 path degradation: exactly one leg dark (no packet age, or past the threshold),
    ///   the other healthy. Both dark, or both healthy, never alarms.</summary>
    internal static bool PathAlarmRule(DecoderStatus? status, double thresholdSeconds = PathDegradedSeconds)
    {
        List<DecoderPathStatus>? paths = status?.Paths;
        // A single-path stream has no redundant leg, so it can't be degraded.
        if (paths == null || paths.Count < 2)
        {
            return false;
        }

        int dark = 0, healthy = 0;
        // Only the first two paths are compared.
        foreach (DecoderPathStatus path in paths.Take(2))
        {
            double? age = path.LastPacketAgeSeconds;
            if (age is null || age > thresholdSeconds)
            {
                dark++;
            }
            else if (age < 2)
            {
                healthy++;
            }
        }

        return dark == 1 && healthy == 1;
    }

    /// <summary>Decoder status file parse (best-effort; null if torn): the JSON shape of <see cref="DecoderStatus"/>.</summary>
    internal static DecoderStatus? TryParseStatus(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<DecoderStatus>(json, StatusJson);
        }
        catch
        {
            return null; // empty, or a torn mid-write read
        }
    }

    private static readonly JsonSerializerOptions StatusJson = new(JsonSerializerDefaults.Web);

    private static DecoderStatus? ReadStatusFile(int id)
    {
        try
        {
            string path = StatusPath(id);
            // Any read failure returns null, which the caller treats as "keep the previous
            // snapshot".
            return File.Exists(path) ? TryParseStatus(File.ReadAllText(path)) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Drains this decoder's playout tap (the decoded output) into its meter and the monitoring OPUS stream
    ///   (<see cref="MonitorKeyBase"/>+id); the tap ring is written by the child and read here. When the child
    ///   dies/restarts the tap stops delivering frames.</summary>
    private async Task MonitorLoopAsync(Dec dec, CancellationToken ct)
    {
        // Tap is always set in Enable before this loop starts.
        AudioTapRing tap = dec.Tap!;
        int ch = tap.Channels;
        float[] interleaved = new float[MonitorChunkFrames * ch];
        float[] mono = new float[MonitorChunkFrames];
        float[] peak = new float[ch];
        float[] rms = new float[ch];
        while (!ct.IsCancellationRequested)
        {
            // Nothing read (for example the child is down) means a 5 ms sleep, so an idle tap
            // doesn't spin.
            int frames = tap.Read("out", interleaved, MonitorChunkFrames);
            if (frames <= 0)
            {
                try { await Task.Delay(5, ct); } catch (OperationCanceledException) { break; }
                continue;
            }

            Array.Clear(peak);
            Array.Clear(rms);
            for (int f = 0; f < frames; f++)
            {
                float sum = 0;
                for (int c = 0; c < ch; c++)
                {
                    float s = interleaved[(f * ch) + c];
                    sum += s;
                    float abs = Math.Abs(s);
                    if (abs > peak[c])
                    {
                        peak[c] = abs;
                    }

                    rms[c] += s * s;
                }

                // The monitor stream is mono: each frame is the average of its channels. Example:
                // stereo samples 0.4 and 0.2 give 0.3.
                mono[f] = sum / ch;
            }

            for (int c = 0; c < ch; c++)
            {
                // RMS per channel over this chunk only. Example: 960 frames whose squares sum to
                // 9.6 give sqrt(0.01) = 0.1.
                rms[c] = MathF.Sqrt(rms[c] / frames);
            }

            dec.Meter.Update(ch, tap.SampleRate, peak, rms);
            dec.TapStreamer?.PushMono(mono.AsSpan(0, frames), tap.SampleRate);
        }
    }

    private void RaiseDown(Dec dec)
    {
        // Raise and Clear are no-ops when nothing changes, so repeated polls write at most one
        // audit entry per transition.
        if (dec.DownAlarm)
        {
            return;
        }

        dec.DownAlarm = true;
        dec.DownSinceUtc = DateTime.UtcNow;
        Audit.Write(0, "ALARM_RAISED", "system", "audio-decode-service",
            $"{{\"alarm\":\"{Alarm}\",\"decoder\":{dec.Id},\"name\":{JsonSerializer.Serialize(dec.Name)}}}");
    }

    private void ClearDown(Dec dec)
    {
        if (!dec.DownAlarm)
        {
            return;
        }

        dec.DownAlarm = false;
        dec.DownSinceUtc = null;
        Audit.Write(0, "ALARM_CLEARED", "system", "audio-decode-service",
            $"{{\"alarm\":\"{Alarm}\",\"decoder\":{dec.Id},\"name\":{JsonSerializer.Serialize(dec.Name)}}}");
    }

    private void RaiseStream(Dec dec)
    {
        if (dec.StreamAlarmRaised)
        {
            return;
        }

        dec.StreamAlarmRaised = true;
        dec.StreamSinceUtc = DateTime.UtcNow;
        Audit.Write(0, "ALARM_RAISED", "system", "audio-decode-service",
            $"{{\"alarm\":\"{StreamAlarm}\",\"decoder\":{dec.Id},\"name\":{JsonSerializer.Serialize(dec.Name)}}}");
        Log.Warning("Audio decoder {Id} ({Name}): stream lost", dec.Id, dec.Name);
    }

    private void ClearStream(Dec dec)
    {
        if (!dec.StreamAlarmRaised)
        {
            return;
        }

        dec.StreamAlarmRaised = false;
        dec.StreamSinceUtc = null;
        Audit.Write(0, "ALARM_CLEARED", "system", "audio-decode-service",
            $"{{\"alarm\":\"{StreamAlarm}\",\"decoder\":{dec.Id},\"name\":{JsonSerializer.Serialize(dec.Name)}}}");
        Log.Information("Audio decoder {Id} ({Name}): stream restored", dec.Id, dec.Name);
    }

    private void RaisePath(Dec dec)
    {
        if (dec.PathAlarmRaised)
        {
            return;
        }

        dec.PathAlarmRaised = true;
        dec.PathSinceUtc = DateTime.UtcNow;
        Audit.Write(0, "ALARM_RAISED", "system", "audio-decode-service",
            $"{{\"alarm\":\"{PathAlarm}\",\"decoder\":{dec.Id},\"name\":{JsonSerializer.Serialize(dec.Name)}}}");
        Log.Warning("Audio decoder {Id} ({Name}): 2022-7 path degraded (one leg dark)", dec.Id, dec.Name);
    }

    private void ClearPath(Dec dec)
    {
        if (!dec.PathAlarmRaised)
        {
            return;
        }

        dec.PathAlarmRaised = false;
        dec.PathSinceUtc = null;
        Audit.Write(0, "ALARM_CLEARED", "system", "audio-decode-service",
            $"{{\"alarm\":\"{PathAlarm}\",\"decoder\":{dec.Id},\"name\":{JsonSerializer.Serialize(dec.Name)}}}");
    }

    /// <summary>
    /// Exponential in the failure count, capped at MaxBackoffSeconds. Examples: 1 gives 1 s, 3
    /// gives 4 s, 6 gives 30 s (32 capped); 0 or less gives 1 s.
    /// </summary>
    internal static int BackoffSeconds(int consecutiveFailures) =>
        (int)Math.Min(MaxBackoffSeconds, 1L << Math.Min(MaxBackoffSeconds, Math.Max(0, consecutiveFailures - 1)));

    internal static async Task Backoff(int consecutiveFailures, CancellationToken ct)
    {
        try
        {
            // Cancellation ends the wait early without throwing; the caller's loop then sees the
            // token and exits.
            await Task.Delay(TimeSpan.FromSeconds(BackoffSeconds(consecutiveFailures)), ct);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private Process StartChild(Dec dec)
    {
        string childDll = Path.Combine(AppContext.BaseDirectory, "Airlock.AudioDecode.dll");
        if (!File.Exists(childDll))
        {
            throw new FileNotFoundException("Airlock.AudioDecode.dll not found", childDll);
        }

        var psi = ChildProcess.Launcher(childDll);
        foreach (string a in new[]
                 {
                     "--config", ConfigPath(dec.Id), "--decoder-id", dec.Id.ToString(),
                     "--parent-pid", Environment.ProcessId.ToString(),
                     "--status", StatusPath(dec.Id), "--heartbeat", HeartbeatPath(dec.Id),
                     "--tap", TapPath(dec.Id),
                 })
        {
            psi.ArgumentList.Add(a);
        }

        // --events is passed only when the data channel socket exists, so the child runs without
        // events otherwise.
        if (dec.EventsSock?.Client.LocalEndPoint is IPEndPoint eventsEp)
        {
            psi.ArgumentList.Add("--events");
            psi.ArgumentList.Add(eventsEp.Port.ToString());
        }

        Process proc = Process.Start(psi) ?? throw new InvalidOperationException("Process.Start returned null");
        proc.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                Log.Debug("[adec {Id}] {Line}", dec.Id, e.Data);
            }
        };
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                // Only the last stderr line is kept, to show in status.
                dec.LastError = e.Data;
                Log.Warning("[adec {Id}] {Line}", dec.Id, e.Data);
            }
        };
        // Both streams must be read, or the redirected pipes could fill and block the child.
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        return proc;
    }

    // ----------------------------------------------------------------- AES67 output

    private static string TxRingPath(int id) => Path.GetFullPath(Path.Combine(BaseDir, $"dec{id}-tx.ring"));

    private static string Aes67ConfigPath(int id) => Path.GetFullPath(Path.Combine(BaseDir, $"dec{id}-aes67.json"));

    public static string Aes67StatusPath(int id) => Path.GetFullPath(Path.Combine(BaseDir, $"dec{id}-aes67.status.json"));

    /// <summary>Suppress predicate for the decoders' AES67 outputs; read at TX start and by the AES67 supervise loop,
    ///   which pushes changes into the TX ring as mute records.</summary>
    public Func<bool>? SuppressOutputs { get; set; }

    /// <summary>Seat lookup for a decoder's AES67 TX sidecar: the sidecar lives outside the chain process, so its
    ///   watermark rides its own config — decided at spawn and re-checked by the supervise loop (a change respawns the
    ///   TX child with the new flag).</summary>
    public Func<int, bool>? Aes67TxSeatResolver { get; set; }

    /// <summary>Bring the per-decoder AES67 TX up: the decoder→TX PCM ring (created once), a feeder that drains the
    ///   chain's 'out' tap ring into it (created and started once), and the Airlock.Aes67 TX child on the ring.
    ///   Rate/channels are the chain's playout (PlayoutSampleRate/PlayoutChannels).</summary>
    private void StartAes67Tx(Dec dec, AudioIoDoc outp)
    {
        // the TX sidecar's PTP clock settings come from the global AES67 PTP settings
        Aes67PtpSettings ptp = Db.GetSettings().Aes67Ptp ?? new Aes67PtpSettings();
        // Created once per enabled decoder and kept across TX restarts. Size scales with channel
        // count, for example 2 × 4096 × 4 = 32768.
        dec.Aes67Ring ??= EncodeRing.Create(TxRingPath(dec.Id), dec.Id, 0, dec.PlayoutChannels * 4096 * 4, 8);
        // The feeder is started only once; a TX child restart reuses it, so the ring keeps being
        // filled.
        if (dec.Aes67Feeder == null)
        {
            dec.Aes67Feeder = new AudioDeviceFeeder(
                () => new TapOutCaptureDevice(TapPath(dec.Id), dec.PlayoutSampleRate, dec.PlayoutChannels),
                dec.Aes67Ring, dec.PlayoutSampleRate, dec.PlayoutChannels, Log);
            dec.Aes67Feeder.Start();
        }

        // Watermarked if the chain is, or if the resolver reports no seat. No resolver counts as
        // seated.
        dec.Aes67Watermarked = dec.Watermarked || !(Aes67TxSeatResolver?.Invoke(dec.Id) ?? true);
        // The current mute state is baked into the config so a new TX child starts in it; later
        // changes go through ring control records.
        dec.Aes67SentSuppress = SuppressOutputs?.Invoke() ?? false;
        var cfg = new Aes67TxConfig
        {
            SourceName = outp.Name.Length > 0 ? outp.Name : dec.Name,
            Address = outp.Aes67Address,
            Port = outp.Aes67Port,
            MulticastInterface = outp.Aes67Interface,
            Profile = outp.Aes67Profile,
            Ttl = 32,
            PayloadType = 96,
            Encoding = "L24",
            Channels = Math.Min(outp.Channels, dec.PlayoutChannels),
            RingSampleRate = dec.PlayoutSampleRate,
            SapAnnounce = outp.Aes67SapAnnounce,
            OriginAddress = AudioEncodeService.ResolveOriginAddress(outp.Aes67Interface),
            SessionId = 2_000_000L + dec.Id,
            ClockMode = ptp.Enabled ? "ptp" : "free-run",
            PtpDomain = ptp.Domain,
            PtpInterface = ptp.Interface ?? "",
            Watermarked = dec.Aes67Watermarked,
            Suppressed = dec.Aes67SentSuppress,
        };
        string? cfgError = cfg.Validate();
        if (cfgError != null)
        {
            throw new InvalidOperationException($"aes67 output '{outp.Name}': {cfgError}");
        }

        cfg.Save(Aes67ConfigPath(dec.Id));
        try
        {
            // Cleared so status readers don't show the previous TX child's snapshot.
            File.Delete(Aes67StatusPath(dec.Id));
        }
        catch
        {
        }

        string ownChild = Path.Combine(AppContext.BaseDirectory, "Airlock.Aes67.dll");
        if (!File.Exists(ownChild))
        {
            throw new FileNotFoundException("Airlock.Aes67.dll not found", ownChild);
        }

        var psi = ChildProcess.Launcher(ownChild);
        psi.ArgumentList.Add("--mode");
        psi.ArgumentList.Add("tx");
        psi.ArgumentList.Add("--config");
        psi.ArgumentList.Add(Aes67ConfigPath(dec.Id));
        psi.ArgumentList.Add("--ring");
        psi.ArgumentList.Add(TxRingPath(dec.Id));
        psi.ArgumentList.Add("--status");
        psi.ArgumentList.Add(Aes67StatusPath(dec.Id));
        psi.ArgumentList.Add("--parent-pid");
        psi.ArgumentList.Add(Environment.ProcessId.ToString());
        Process proc = Process.Start(psi) ?? throw new InvalidOperationException("failed to start Airlock.Aes67");
        proc.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                Log.Debug("aes67tx dec{Id}: {Line}", dec.Id, e.Data);
            }
        };
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                Log.Warning("aes67tx dec{Id}: {Line}", dec.Id, e.Data);
            }
        };
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        dec.Aes67Proc = proc;
        // Marks the start time for the 5 s restart guard in SuperviseAes67Async.
        dec.Aes67LastStartTick = Environment.TickCount64;
        dec.Aes67ConfigError = null;
        Log.Information("AES67 TX child up for audio decoder {Id}: {Dest}", dec.Id, $"{outp.Aes67Address}:{outp.Aes67Port}");
    }

    /// <summary>Push a mute control record into the decoder's TX ring.</summary>
    private void PushAes67Suppress(Dec dec, bool suppress)
    {
        Span<byte> rec = stackalloc byte[8];
        int size = EncodeSuppressRecord.Write(suppress, rec);
        // Aes67Ring is set in StartAes67Tx before any push; the caller also checks it.
        dec.Aes67Ring!.WriteControl(rec[..size]);
        Log.Information("Audio decoder {Id}: AES67 output {State} (ASUP pushed)",
            dec.Id, suppress ? "SUPPRESSED" : "unsuppressed");
    }

    /// <summary>Per-decoder AES67 TX supervisor: restarts the TX child when it exits or its watermark state changes,
    ///   parks a child that rejected its config, and pushes suppress changes as ring control records.</summary>
    private async Task SuperviseAes67Async(Dec dec, string outDocId, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(2000, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // The whole pass runs under _lock, so it can't overlap a disable or reconfigure of the
            // same decoder.
            lock (_lock)
            {
                // decoder disabled or replaced (reconfigure): stop; the final teardown is ShutdownAsync's
                if (!_decoders.TryGetValue(dec.Id, out Dec? current) || !ReferenceEquals(current, dec))
                {
                    break;
                }

                // suppress-state change: push a mute record into the ring
                bool suppress = SuppressOutputs?.Invoke() ?? false;
                if (suppress != dec.Aes67SentSuppress && dec.Aes67Ring != null)
                {
                    dec.Aes67SentSuppress = suppress;
                    PushAes67Suppress(dec, suppress);
                }

                // seat change: the TX sidecar's watermark rides its own config — a change respawns just this TX child
                bool wantWatermark = dec.Watermarked || !(Aes67TxSeatResolver?.Invoke(dec.Id) ?? true);
                // Only a running child counts as changed; a dead one is picked up by the restart
                // path below.
                bool watermarkChanged = dec.Aes67Proc is { HasExited: false } && wantWatermark != dec.Aes67Watermarked;

                bool dead = dec.Aes67Proc is null || dec.Aes67Proc.HasExited;
                // a TX child that rejected its config (exit 3) stays parked until the decoder is reconfigured
                if (dead && dec.Aes67Proc is { } exited && exited.ExitCode == 3)
                {
                    if (dec.Aes67ConfigError == null)
                    {
                        dec.Aes67ConfigError = "config rejected (exit 3)";
                        Log.Warning("Audio decoder {Id}: AES67 TX child rejected its config — parked until reconfigure", dec.Id);
                    }

                    continue;
                }

                // At most one restart per 5 s since the last start, which bounds a crash loop to
                // one spawn every 5 s at this 2 s poll rate.
                if ((dead || watermarkChanged) && Environment.TickCount64 - dec.Aes67LastStartTick > 5000)
                {
                    if (watermarkChanged)
                    {
                        try
                        {
                            dec.Aes67Proc!.Kill(true);
                        }
                        catch
                        {
                        }
                    }

                    // The IO object is read again on each restart so address and profile edits
                    // take effect. A deleted or retyped object ends TX supervision for this
                    // decoder.
                    AudioIoDoc? outp = Db.AudioIo.FindById(outDocId);
                    if (outp is null || !outp.Backend.Equals("aes67", StringComparison.OrdinalIgnoreCase))
                    {
                        break; // object deleted or retyped: no AES67 TX for this decoder
                    }

                    dec.Aes67Restarts++;
                    try
                    {
                        StartAes67Tx(dec, outp);
                    }
                    catch (Exception ex)
                    {
                        dec.Aes67ConfigError = ex.Message;
                        Log.Warning("Audio decoder {Id}: AES67 TX restart failed — {Error}", dec.Id, ex.Message);
                    }
                }
            }
        }
    }

    private async Task ShutdownAsync(Dec dec)
    {
        // Cancel first, so the supervise loop treats the kill below as shutdown and doesn't
        // restart the child.
        dec.Stop.Cancel();
        Process? proc = dec.Process;
        if (proc != null)
        {
            try
            {
                proc.Kill(entireProcessTree: true);
                await proc.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(3)).Token);
            }
            catch
            {
            }
        }

        try
        {
            // Bounded wait: when the caller is the supervise task's own fire-and-forget
            // reconfigure, this gives up after 5 s instead of hanging.
            await dec.Monitor.WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch
        {
        }

        // the TX sidecar (if any) goes with the chain
        Process? txProc = dec.Aes67Proc;
        if (txProc is not null)
        {
            try
            {
                txProc.Kill(entireProcessTree: true);
                await txProc.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(3)).Token);
            }
            catch
            {
            }
        }

        // The feeder goes before the ring it writes into, and the ring after the TX child that
        // reads it has been killed.
        dec.Aes67Feeder?.Dispose();
        dec.Aes67Ring?.Dispose();
        dec.EventsSock?.Dispose();
        dec.TapStreamer?.Dispose();
        dec.Tap?.Dispose();
        dec.Heartbeat?.Dispose();
        try
        {
            // The tap file is removed so the next enable creates a fresh ring.
            File.Delete(TapPath(dec.Id));
        }
        catch
        {
        }

        // the decoder is gone: its alarms go with it
        ClearDown(dec);
        ClearStream(dec);
        ClearPath(dec);
    }

    public void Dispose()
    {
        _cts?.Dispose();
    }
}
