using System.Collections.Generic;
using System.Linq;

namespace Airlock.Control;

/// <summary>
/// One alarm from the wire catalog: the exact code string, the UAR-aligned
/// category, the operator-facing name, and whether it is momentary (self-clearing
/// per occurrence) or latched (cleared by reset).
/// </summary>
public sealed record AlarmInfo(
    string Code, AlarmCategory Category, string FriendlyName, string Severity,
    bool Momentary = false, int AutoClearSeconds = 0);

/// <summary>
/// The 2110 delay-channel alarms.
/// Momentary vs latched: genuinely pulse-shaped events auto-clear after 30s
/// (FIFO_OVERFLOW, SCTE_IN_SKIP, METADATA_QUEUE); everything that represents a real
/// sustained condition stays latched until an operator presses Reset, preserving
/// the UAR's original meaning.
/// </summary>
public static class AlarmCatalog
{
    /// <summary>
    /// Severity is carried as a plain string, so these two constants are the only values the
    /// catalog itself produces; the fallback for unknown codes uses Warning.
    /// </summary>
    public const string Critical = "critical";
    public const string Warning = "warning";

    /// <summary>
    /// Keyed by the exact wire code; ToDictionary throws at type initialization if two entries
    /// share a code, so a duplicate breaks the whole catalog rather than silently shadowing one
    /// entry.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, AlarmInfo> ByCode =
        new AlarmInfo[]
        {
            new("ALARM_SOURCE_LOST", AlarmCategory.VideoDelay, "Source lost", Critical),
            new("ALARM_FIFO_OVERFLOW", AlarmCategory.VideoDelay, "Delay FIFO overflow",
                Warning, Momentary: true, AutoClearSeconds: 30),
            new("ALARM_SCTE_IN_SKIP", AlarmCategory.VideoDelay, "SCTE marker dropped in skip",
                Warning, Momentary: true, AutoClearSeconds: 30),
            new("ALARM_METADATA_QUEUE", AlarmCategory.VideoDelay, "Metadata queue overflow",
                Warning, Momentary: true, AutoClearSeconds: 30),
            new("ALARM_NDI_ENGINE", AlarmCategory.VideoDelay, "Delay engine fault", Critical),
            new("ALARM_NDI_CREATE_FAILED", AlarmCategory.VideoDelay, "NDI create failed", Critical),
            new("ALARM_MEMORY_ADMISSION", AlarmCategory.VideoDelay, "Memory admission refused", Critical),
            new("ALARM_SCTE_ABSOLUTE", AlarmCategory.VideoDelay,
                "SCTE absolute-time cue dropped", Warning, Momentary: true, AutoClearSeconds: 30),
            new("ALARM_SCTE_BREAK_ORPHAN", AlarmCategory.VideoDelay,
                "Blocked SCTE return forced to air", Warning, Momentary: true, AutoClearSeconds: 30),
            new("ALARM_SCTE_PREROLL_SHORT", AlarmCategory.Encoding,
                "Inbound SCTE pre-roll below the mux floor", Warning, Momentary: true, AutoClearSeconds: 30),
            new("ALARM_VIDEO_SILENCE", AlarmCategory.VideoDelay, "Input audio silence", Critical),
            // depth-erosion and fill-source problems stay latched until an operator presses Reset, so an operator is told delay is gone and cannot silently lose it
            new("ALARM_DEPTH_EROSION", AlarmCategory.VideoDelay, "Delay depth eroded", Warning),
            new("ALARM_FILL_SOURCE_LOST", AlarmCategory.VideoDelay, "Fill source lost", Warning),
            new("ALARM_FILL_FORMAT", AlarmCategory.VideoDelay, "Fill source format mismatch", Warning),
            new("ALARM_AUX_AUDIO_LOST", AlarmCategory.VideoDelay, "Aux audio track lost", Warning),
            new("ALARM_AUDIO_IO_LOST", AlarmCategory.System, "Audio IO device failed", Critical),
            new("ALARM_ENCODE_DOWN", AlarmCategory.Encoding, "Encoder down", Critical),
            new("ALARM_AV_OFFSET", AlarmCategory.Encoding, "A/V offset drift", Warning),
            // both the router processor and the encoder fed-and-processed audio: every downstream consumer now hears double processing
            new("ALARM_ENCODE_DOUBLE_PROC", AlarmCategory.Encoding,
                "PGM and encoder audio processing both enabled", Warning),
            new("ALARM_AUDIO_DOWN", AlarmCategory.AudioDelay, "Audio delay down", Critical),
            new("ALARM_AUDIO_SILENCE", AlarmCategory.AudioDelay, "Audio silence", Critical),
            new("ALARM_AENCODE_DOWN", AlarmCategory.AudioEncoding, "Audio encoder down", Critical),
            new("ALARM_AENCODE_RTMP", AlarmCategory.AudioEncoding, "Audio encoder RTMP output disconnected", Critical),
            new("ALARM_AENCODE_SILENCE", AlarmCategory.AudioEncoding, "Audio encoder input silence", Critical),
            new("ALARM_AENCODE_HLS", AlarmCategory.AudioEncoding, "Audio encoder HLS output failing", Critical),
            new("ALARM_AENCODE_ICECAST", AlarmCategory.AudioEncoding, "Audio encoder Icecast output disconnected", Critical),
            new("ALARM_ADECODE_DOWN", AlarmCategory.AudioDecoding, "Audio decoder down", Critical),
            new("ALARM_ADECODE_STREAM", AlarmCategory.AudioDecoding, "Audio decoder stream lost", Critical),
            new("ALARM_ADECODE_PATH", AlarmCategory.AudioDecoding, "Audio decoder 2022-7 path degraded", Warning),
            new("ALARM_VDECODE_DOWN", AlarmCategory.VideoDecoding, "Video decoder down", Critical),
            new("ALARM_VDECODE_STREAM", AlarmCategory.VideoDecoding, "Video decoder stream lost", Critical),
        }.ToDictionary(a => a.Code);

    /// <summary>Unknown codes get a generic record rather than crashing the notifier.</summary>
    public static AlarmInfo Get(string code) =>
        ByCode.TryGetValue(code, out var info) ? info : new AlarmInfo(code, AlarmCategory.System, code, Warning);

    /// <summary>Wire-format uar key (AlarmCategory.UarKey), indexed by the enum.</summary>
    public static readonly string[] CategoryKeys =
        { "videoDelay", "encoding", "audioDelay", "system", "audioEncoding", "audioDecoding", "videoDecoding" };

    /// <summary>
    /// Indexes CategoryKeys by the enum's underlying value, so the array order must match
    /// AlarmCategory's declaration order exactly; a new enum member without a matching key throws
    /// IndexOutOfRangeException here.
    /// </summary>
    public static string CategoryKey(AlarmCategory c) => CategoryKeys[(int)c];
}
