namespace Airlock.Scripting;

/// <summary>
/// Engine-agnostic facade the engine's language globals call into. Implementations live in
/// the Scripting module — the engines never touch <c>RouterState</c> or <c>ChannelBus</c>
/// directly. This indirection is what keeps engines swappable and unit-testable.
/// </summary>
public interface IScriptHost
{
    // ── Logging ────────────────────────────────────────────────────────────────
    void Log(ScriptLogLevel level, string message);

    // ── Persistent variables ───────────────────────────────────────────────────
    string?  GetVar(string name);
    /// <summary>
    /// There is no typed setter, so a value meant for GetNumber or GetBool must be written here as
    /// a string.
    /// </summary>
    void     SetVar(string name, string value);
    void     DeleteVar(string name);
    /// <summary>
    /// Null is a separate outcome from 0 or false; a script must check for it rather than treat it
    /// as a default.
    /// </summary>
    double?  GetNumber(string name);
    bool?    GetBool(string name);

    // ── Keying ─────────────────────────────────────────────────────────────────
    /// <summary>Begin a build-in on the channel. Returns false when the channel's DSK is not installed.</summary>
    bool Build(int channel);
    /// <summary>Begin a roll-out on the channel (shared transition-out engine with timer auto-stop).</summary>
    bool Rollout(int channel);
    /// <summary>Instant cut to empty with optional Loop transition-out. Clears Still Store.</summary>
    bool Dump(int channel);
    /// <summary>Set or clear the keyer-freeze flag on the channel's DSK (ignored by AutoClearTimer).</summary>
    bool SetFreeze(int channel, bool freeze);
    /// <summary>Validate, resolve, and hand off a trigger for the channel. Returns false on any rejection.</summary>
    bool Trigger(int channel, string templateId);
    /// <summary>
    /// Overrides are string name/value pairs, read-only to the host; false means a rejection, as
    /// for the two-argument form.
    /// </summary>
    bool Trigger(int channel, string templateId, IReadOnlyDictionary<string, string> overrides);

    // ── Discovery ──────────────────────────────────────────────────────────────
    ChannelInfo?              GetChannel(int channel);
    /// <summary>
    /// GetChannel may return null, so scripts probing a channel number should null-check; this list
    /// gives the numbers worth probing.
    /// </summary>
    IReadOnlyList<ChannelInfo> Channels();

    // ── Audio mixer ────────────────────────────────────────────────────────────
    /// <summary>Target-showing build on the mixer-out face (bug keyer today). Enables Mixer Out on the
    /// channel if needed; a change takes effect at the next render tick.</summary>
    bool AudioBuild(int channel);
    /// <summary>Target-showing dump on the mixer-out face.</summary>
    bool AudioDump(int channel);
    /// <summary>Emergency, unanimated hard-clear of BOTH mixer-out bug buffers.</summary>
    bool AudioDumpAll(int channel);
    /// <summary>Operator "don't turn down" overlay while delay is active. No-op otherwise.</summary>
    bool AudioCough(int channel);
    /// <summary>Emergency full fader-to-zero exit (no-op while bypassed). Unreachable from cue macros.</summary>
    bool AudioExit(int channel);
    /// <summary>
    /// The result is nullable, so scripts must check it before reading fields.
    /// </summary>
    AudioInfo? GetAudio(int channel);

    // ── Encoders ───────────────────────────────────────────────────────────────
    bool            EncoderEnable(int channel);
    /// <summary>
    /// Encoder calls are keyed by channel number, not by the encoderId that AudioEncoderCue takes.
    /// </summary>
    bool            EncoderDisable(int channel);
    bool            EncoderReconfigure(int channel);
    /// <summary>
    /// IntegratedLufs is itself nullable, so a non-null result can still lack a loudness reading.
    /// </summary>
    EncoderInfo?    GetEncoder(int channel);

    // ── Audio encoder cues ────────────────────────────────────────────────────
    /// <summary>
    /// Queue an audio cue on an encoder. Actions: "slate", "applause", "mix_minus", "viz",
    /// "lufs", "clear". The host maps to the matching data-engine cue command. durationSec is
    /// used by "clear" (<c>data-stop,&lt;name&gt;,&lt;durationS&gt;</c>) and ignored otherwise.
    /// </summary>
    bool AudioEncoderCue(int encoderId, string action, int durationSec);

    // ── Timers + notifications ────────────────────────────────────────────────
    /// <summary>Schedule a <see cref="ScriptTriggerKind.Timer"/> dispatch after delayMs. Replaces any pending timer with the same identifier.</summary>
    bool After(int delayMs, string identifier);
    /// <summary>Cancel a previously-scheduled timer. Returns true if one was cancelled.</summary>
    bool CancelAfter(string identifier);

    // ── Alarms (read-only) ────────────────────────────────────────────────────
    IReadOnlyList<string> Alarms(int channel);
}
