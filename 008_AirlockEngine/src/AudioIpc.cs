namespace Airlock.Engine;

/// <summary>Snapshot of the audio core's running counters.</summary>
public readonly record struct AudioDelayCounters(
    long FramesIn,
    long FramesOut,
    int DepthFrames,
    long FramesDumped,
    long Dumps,
    long Underruns,
    long Transitions,
    long Censors);

/// <summary>
/// Contract between the main program and the audio core: a single memory-mapped heartbeat file
/// of 64 bytes. The core PUBLISHES state into it; the main program READS it for the UI and WRITES
/// commands into the command slot.
///
/// Layout (byte offsets): 0 heartbeat ticks (long), 8 state (int), 12 depth ms (int),
/// 16 frames out (long), 24 underruns (long), 32 command seq (long), 40 command kind (int),
/// 44 dump clip seq (long), 52 dump clip frames (int), 56 flags (int), 60 config seq (int).
/// </summary>
public sealed class AudioDelayHeartbeat : IDisposable
{
    /// <summary>
    /// The last field (config seq, an int at 60) ends exactly at byte 64. Adding a field means
    /// growing this, and any existing file of another length is then recreated zeroed.
    /// </summary>
    const int Bytes = 64;

    /// <summary>A cough block is flowing through the path (UI state).</summary>
    public const int FlagCough = 0x1;

    /// <summary>
    /// The flag constants are separate bits that are ORed together into the single flags int at
    /// offset 56, so each new flag needs an unused bit.
    /// </summary>
    public const int FlagCensor = 0x2;

    public const int FlagPostCough = 0x4;

    public const int FlagPostCensor = 0x8;

    readonly System.IO.MemoryMappedFiles.MemoryMappedFile _mmf;
    readonly System.IO.MemoryMappedFiles.MemoryMappedViewAccessor _view;

    AudioDelayHeartbeat(System.IO.MemoryMappedFiles.MemoryMappedFile mmf)
    {
        _mmf = mmf;
        _view = mmf.CreateViewAccessor(0, Bytes);
    }

    /// <summary>Create (or open) the heartbeat file at <paramref name="path"/> and map it.</summary>
    public static AudioDelayHeartbeat CreateOrOpen(string path)
    {
        // A file is reused only when its length is exactly 64. Any other size, or a missing file,
        // goes through FileMode.Create, which truncates it, so every field starts at zero and
        // AgeSeconds reads null until the core beats.
        bool existed = System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length == Bytes;
        var stream = new System.IO.FileStream(path, existed ? System.IO.FileMode.Open : System.IO.FileMode.Create,
            System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
        // Mapping with capacity 0 takes the file's length, and an empty file cannot be mapped, so
        // a new file is sized before CreateFromFile.
        if (!existed) stream.SetLength(Bytes);
        // With leaveOpen false the mapping owns the stream, so disposing _mmf also closes the file
        // handle.
        var mmf = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateFromFile(stream, null, 0,
            System.IO.MemoryMappedFiles.MemoryMappedFileAccess.ReadWrite,
            System.IO.HandleInheritability.None, leaveOpen: false);
        return new AudioDelayHeartbeat(mmf);
    }

    // ---- Core-side publish (called at block cadence) --------------------------------------

    public void Beat(AudioDelayState state, int depthMs, long framesOut, long underruns, int flags = 0)
    {
        _view.Write(0, DateTime.UtcNow.Ticks);
        _view.Write(8, (int)state);
        _view.Write(12, depthMs);
        _view.Write(16, framesOut);
        _view.Write(24, underruns);
        _view.Write(56, flags);
    }

    public long HeartbeatUtcTicks => _view.ReadInt64(0);
    /// <summary>
    /// The int is cast unchecked, so a value outside the enum comes through as a raw number rather
    /// than failing.
    /// </summary>
    public AudioDelayState State => (AudioDelayState)_view.ReadInt32(8);
    public int DepthMs => _view.ReadInt32(12);
    public long FramesOut => _view.ReadInt64(16);
    public long Underruns => _view.ReadInt64(24);
    public int Flags => _view.ReadInt32(56);

    // ---- Main-program side ----------------------------------------------------------------

    public void WriteCommand(AudioCommandKind kind, long seq)
    {
        // Kind is written before seq so a reader that watches CommandSeq for a change finds the
        // matching kind already in place. Keep this order.
        _view.Write(40, (int)kind);
        _view.Write(32, seq);
    }

    public long CommandSeq => _view.ReadInt64(32);
    public AudioCommandKind CommandKind => (AudioCommandKind)_view.ReadInt32(40);

    public void WriteDumpClip(long seq, int frames)
    {
        // Frames go in before seq for the same reason as WriteCommand: the seq change is what
        // marks the clip as ready.
        _view.Write(52, frames);
        _view.Write(44, seq);
    }

    public long DumpClipSeq => _view.ReadInt64(44);
    public int DumpClipFrames => _view.ReadInt32(52);

    /// <summary>
    /// Config bridge: the main program bumps this after rewriting the settings so the core
    /// reloads them.
    /// </summary>
    public void WriteConfigSeq(int seq) => _view.Write(60, seq);
    /// <summary>
    /// This is read by comparing against the last seen value, so only a change matters, not the
    /// number itself.
    /// </summary>
    public int ConfigSeq => _view.ReadInt32(60);

    /// <summary>
    /// Supervision age: seconds since the core last published, or null when it never has.
    /// </summary>
    public double? AgeSeconds
    {
        get
        {
            long ticks = HeartbeatUtcTicks;
            // Zero ticks means nothing has published since the file was zero-filled. The clamp
            // turns a timestamp ahead of this clock into 0 rather than a negative age. For
            // example, a beat written 2.5 s ago gives 2.5.
            return ticks == 0 ? null : Math.Max(0, (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalSeconds);
        }
    }

    public void Dispose()
    {
        // The view is released before the mapping it was created from.
        _view.Dispose();
        _mmf.Dispose();
    }
}

/// <summary>
/// Main-program view of the audio configuration: a flat mirror of the AudioDelayConfig knobs
/// plus the device names the core resolves itself. The optional <see cref="FillId"/> key names
/// a fill file; absent/empty = built-in filler.
/// </summary>
public sealed class AudioDelaySettings
{
    /// <summary>"io" (local audio-io helper) | "alsa" (direct) | "asio" | "sim" (no hardware).</summary>
    public string DeviceBackend { get; set; } = "sim";
    public string DeviceName { get; set; } = "";
    public string? AudioIoInId { get; set; }
    public string? AudioIoOutId { get; set; }
    /// <summary>Reported with the channel's audio settings; stored as the client sets it.</summary>
    public bool PreferLowestChannelCount { get; set; }
    public int InputChannelOffset { get; set; } = 0;
    public int OutputChannelOffset { get; set; } = 0;
    /// <summary>
    /// Channel base of the second output pair for 4-channel ASIO rigs. Effective only when
    /// RolloutReturnEnabled &amp;&amp; backend == "asio"; must be >= OutputChannelOffset + Channels so
    /// the two pairs are disjoint (Validate enforces it).
    /// </summary>
    public int RolloutChannelOffset { get; set; } = 2;
    public bool RolloutReturnEnabled { get; set; }

    /// <summary>
    /// At the default 48000 Hz, 480 frames is a 10 ms device block.
    /// </summary>
    public int BufferFrames { get; set; } = 480;
    public int SampleRate { get; set; } = 48000;
    public int Channels { get; set; } = 2;

    public int DelaySizeMs { get; set; } = 8000;
    public double BuildRatePct { get; set; } = 7.0;
    public double ExitRatePct { get; set; } = 7.0;
    public int DumpSizeMs { get; set; }

    /// <summary>"compress": exit backlog at exit rate (catch-up). "rollout": roll out over <see cref="RolloutOverlapMs"/>.</summary>
    public string ExitMode { get; set; } = "compress";
    public int RolloutOverlapMs { get; set; } = 250;

    public string DumpStrategy { get; set; } = "dump"; // "dump" | "censor"
    /// <summary>"disabled" | "dump" | "dumpall" | "both".</summary>
    public string BuildAfterDump { get; set; } = "disabled";
    /// <summary>"expand" | "insert".</summary>
    public string BuildMode { get; set; } = "expand";
    public string FillStrategy { get; set; } = "squeeze"; // "squeeze" | "silent"
    /// <summary>Persisted fill-file id; "" = built-in prefill.</summary>
    public string FillId { get; set; } = "";

    public string CensorStrategy { get; set; } = "tone"; // "tone" | "silence" | "file"
    /// <summary>Persisted censor-file id; only under "file".</summary>
    public string CensorFileId { get; set; } = "";
    /// <summary>
    /// The files <see cref="FillId"/> and <see cref="CensorFileId"/> name, written by Control for the
    /// core (which has no database to look the ids up in); "" = none.
    /// </summary>
    public string FillPath { get; set; } = "";
    public string CensorFilePath { get; set; } = "";
    public double CensorToneHz { get; set; } = 1000;
    public double CensorToneAmp { get; set; } = 0.5;
    public int CensorSizeMs { get; set; } = 500;
    public int CensorPreMs { get; set; } = 300;
    public int CensorPostMs { get; set; } = 300;
    public int HeldTimeoutMs { get; set; } = 30000;

    /// <summary>Silence watchdog: dBFS threshold.</summary>
    public double SilenceThresholdDbFs { get; set; } = -50;
    /// <summary>Continuous below-threshold duration that alarms.</summary>
    public double SilenceHoldSeconds { get; set; } = 30;
    /// <summary>Hysteresis in dB above the threshold.</summary>
    public double SilenceHysteresisDb { get; set; } = 6;
    public double SilenceRestoreSeconds { get; set; } = 5;

    public int PostCensorOffsetMs { get; set; } = 0;

    public bool Watermarked { get; set; } = false;
    public bool LocalOutputMuted { get; set; } = false;
    public bool SilenceDetectEnabled { get; set; } = false;

    /// <summary>
    /// The match is case-insensitive, and any text other than "rollout" lowers to Compress.
    /// ToCoreConfig maps its other strings the same way, falling back to a default, and does not
    /// call Validate. It also sets MaxBlockFrames to at least 4096: BufferFrames 480 gives 4096,
    /// and 8192 gives 8192.
    /// </summary>
    public AudioExitMode ParsedExitMode =>
        ExitMode.Equals("rollout", StringComparison.OrdinalIgnoreCase) ? AudioExitMode.Rollout : AudioExitMode.Compress;

    /// <summary>Lower to the core config (MaxBlockFrames tracks the device buffer).</summary>
    public AudioDelayConfig ToCoreConfig() => new()
    {
        SampleRate = SampleRate,
        Channels = Channels,
        DelaySizeMs = DelaySizeMs,
        BuildRatePct = BuildRatePct,
        ExitRatePct = ExitRatePct,
        DumpSizeMs = DumpSizeMs,
        ExitMode = ParsedExitMode,
        RolloutReturnEnabled = RolloutReturnEnabled,
        RolloutOverlapMs = RolloutOverlapMs,
        DumpStrategy = DumpStrategy.Equals("censor", StringComparison.OrdinalIgnoreCase)
            ? AudioDumpStrategy.CensorOut : AudioDumpStrategy.DumpOut,
        BuildAfterDump = BuildAfterDump.ToLowerInvariant() switch
        {
            "dump" => AudioBuildAfterDump.Dump,
            "dumpall" => AudioBuildAfterDump.DumpAll,
            "both" => AudioBuildAfterDump.Both,
            _ => AudioBuildAfterDump.Disabled,
        },
        PostCensorOffsetMs = PostCensorOffsetMs,
        Watermarked = Watermarked,
        BuildMode = BuildMode.Equals("insert", StringComparison.OrdinalIgnoreCase)
            ? AudioBuildMode.Insert : AudioBuildMode.Expand,
        FillStrategy = FillStrategy.Equals("silent", StringComparison.OrdinalIgnoreCase)
            ? AudioFillStrategy.Silent : AudioFillStrategy.Insert,
        CensorStrategy = CensorStrategy.ToLowerInvariant() switch
        {
            "silence" => AudioCensorStrategy.Silence,
            "file" => AudioCensorStrategy.File,
            _ => AudioCensorStrategy.Tone,
        },
        CensorToneHz = CensorToneHz,
        CensorToneAmp = CensorToneAmp,
        CensorSizeMs = CensorSizeMs,
        CensorPreMs = CensorPreMs,
        CensorPostMs = CensorPostMs,
        HeldTimeoutMs = HeldTimeoutMs,
        MaxBlockFrames = Math.Max(4096, BufferFrames),
    };

    /// <summary>Validate ranges; null = valid.</summary>
    public string? Validate()
    {
        // Checks run in order and only the first failure is reported. The string comparisons here
        // are exact and case-sensitive, unlike the lowering in ToCoreConfig.
        if (DeviceBackend is not ("sim" or "alsa" or "asio" or "io")) return "deviceBackend must be sim|alsa|asio|io";
        if (DeviceBackend == "io")
        {
            if (string.IsNullOrWhiteSpace(AudioIoInId)) return "audioIoInId is required when deviceBackend is io";
            if (string.IsNullOrWhiteSpace(AudioIoOutId)) return "audioIoOutId is required when deviceBackend is io";
        }
        // The rate must be a whole multiple of 1000 within 8000..192000. For example, 48000 passes
        // and 44100 fails.
        if (SampleRate % 1000 != 0 || SampleRate < 8000 || SampleRate > 192000) return "sampleRate out of range";
        if (Channels is < 1 or > 2) return "channels must be 1 or 2";
        if (BuildMode is not ("expand" or "insert")) return "buildMode must be expand|insert";
        if (FillStrategy is not ("squeeze" or "silent")) return "fillStrategy must be squeeze|silent";
        if (CensorStrategy is not ("tone" or "silence" or "file")) return "censorStrategy must be tone|silence|file";
        if (CensorToneHz < 100 || CensorToneHz > 20000) return "censorToneHz must be 100..20000";
        if (CensorToneAmp < 0 || CensorToneAmp > 1) return "censorToneAmp must be 0..1";
        if (CensorSizeMs is < 0 or > 10000 || CensorPreMs is < 0 or > 5000 || CensorPostMs is < 0 or > 5000)
            return "censor size/pre/post out of range";
        if (HeldTimeoutMs is < 0 or > 600000) return "heldTimeoutMs must be 0..600000";
        if (SilenceThresholdDbFs is < -100 or > 0) return "silenceThresholdDbFs must be -100..0";
        if (SilenceHoldSeconds is < 1 or > 3600) return "silenceHoldSeconds must be 1..3600";
        if (SilenceHysteresisDb is < 0 or > 40) return "silenceHysteresisDb must be 0..40";
        if (SilenceRestoreSeconds is < 0 or > 600) return "silenceRestoreSeconds must be 0..600";
        if (DelaySizeMs is < 100 or > 120000) return "delaySizeMs must be 100..120000";
        // Zero is rejected and 50 is allowed, so the valid range is 0 < pct <= 50.
        if (BuildRatePct is <= 0 or > 50) return "buildRatePct must be 0..50";
        if (ExitRatePct is <= 0 or > 50) return "exitRatePct must be 0..50";
        if (DumpSizeMs is < 0 or > 120000) return "dumpSizeMs out of range";
        if (ExitMode is not ("compress" or "rollout")) return "exitMode must be compress|rollout";
        if (RolloutOverlapMs is < 0 or > 10000) return "rolloutOverlapMs must be 0..10000";
        // Offsets are checked only for sign here. The disjoint-pair rule below applies only to
        // ASIO with rollout return on.
        if (InputChannelOffset < 0 || OutputChannelOffset < 0 || RolloutChannelOffset < 0) return "channel offsets must be >= 0";
        // Only for ASIO: the second pair must be disjoint from the local pair; on other backends
        // the flag is ignored.
        if (RolloutReturnEnabled && DeviceBackend == "asio" && RolloutChannelOffset < OutputChannelOffset + Channels)
            return "rolloutChannelOffset must be at least outputChannelOffset + channels";
        if (DumpStrategy is not ("dump" or "censor")) return "dumpStrategy must be dump|censor";
        if (BuildAfterDump is not ("disabled" or "dump" or "dumpall" or "both")) return "buildAfterDump must be disabled|dump|dumpall|both";
        if (PostCensorOffsetMs is < 0 or > 30000) return "postCensorOffsetMs must be 0..30000";
        // The 8192 cap still fits MaxBlockFrames, which ToCoreConfig raises to BufferFrames when
        // that exceeds 4096.
        if (BufferFrames is < 16 or > 8192) return "bufferFrames must be 16..8192";
        return null;
    }

    /// <summary>
    /// This deep copy is a JSON round trip, so only properties with public setters carry over.
    /// ParsedExitMode is recomputed from ExitMode.
    /// </summary>
    public AudioDelaySettings Clone() => System.Text.Json.JsonSerializer.Deserialize<AudioDelaySettings>(
        System.Text.Json.JsonSerializer.Serialize(this))!;

    /// <summary>
    /// A missing file throws. A file holding literal null yields all defaults, and properties
    /// absent from the JSON keep their initializer values.
    /// </summary>
    public static AudioDelaySettings Load(string path) =>
        System.Text.Json.JsonSerializer.Deserialize<AudioDelaySettings>(System.IO.File.ReadAllText(path)) ?? new();

    /// <summary>
    /// Property names are written as declared, which matches the default case-sensitive reading in
    /// Load.
    /// </summary>
    public void Save(string path) => System.IO.File.WriteAllText(path,
        System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
}
