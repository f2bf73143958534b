/*
 * Adapts an IScriptHost into the object scripts call. Nearly every member passes its arguments to
 * the host method of the same purpose and returns the result unchanged. The members that add logic
 * are these: the log level string is mapped to a ScriptLogLevel, trigger overrides become a string
 * dictionary, channel snapshot reads give a fallback when the host returns nothing, and the alarm
 * collection is copied into an array. The bridge keeps only the host reference, so all state lives
 * in the host.
 */
using System.Globalization;

namespace Airlock.Scripting.Js;

/// <summary>
/// The object exposed to scripts as <c>air</c> for the JavaScript runtime.
/// </summary>
public sealed class JsHostBridge
{
    private readonly IScriptHost _host;
    public JsHostBridge(IScriptHost host) => _host = host;

    public void Log(string level, string message) => _host.Log(ParseLevel(level), message);

    public bool Build(int channel) => _host.Build(channel);
    public bool Rollout(int channel) => _host.Rollout(channel);
    public bool Dump(int channel) => _host.Dump(channel);
    public bool SetFreeze(int channel, bool freeze) => _host.SetFreeze(channel, freeze);
    public bool Trigger(int channel, string templateId) => _host.Trigger(channel, templateId);

    /// <summary>
    /// A null overrides value reaches the host as null, but a non-dictionary value such as a number
    /// reaches it as an empty dictionary.
    /// </summary>
    public bool Trigger(int channel, string templateId, object? overrides)
        => _host.Trigger(channel, templateId, ToOverrides(overrides));

    public bool After(int delayMs, string identifier) => _host.After(delayMs, identifier);

    public bool CancelAfter(string identifier) => _host.CancelAfter(identifier);

    // Keys and values are stringified invariant; entries with null values are skipped.
    private static Dictionary<string, string>? ToOverrides(object? o)
    {
        if (o is null) return null;
        var dict = new Dictionary<string, string>();
        // The generic dictionary branch is tried first, so an object that implements both
        // interfaces goes through it. For example, {n: 5, r: 1.5, x: null} becomes {"n": "5", "r":
        // "1.5"}.
        if (o is IDictionary<string, object?> typed)
        {
            foreach (var kv in typed)
                if (kv.Value is not null) dict[kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture)!;
        }
        else if (o is System.Collections.IDictionary plain)
        {
            // The non-generic branch also skips entries whose key is null, and it stringifies the
            // keys too.
            foreach (System.Collections.DictionaryEntry e in plain)
                if (e.Key is not null && e.Value is not null)
                    dict[Convert.ToString(e.Key, CultureInfo.InvariantCulture)!] = Convert.ToString(e.Value, CultureInfo.InvariantCulture)!;
        }
        // Any other object falls through both branches and yields an empty dictionary.
        return dict;
    }

    // Scalar-state snapshots: an unknown channel reads as empty string / -1.
    public string State(int channel) => _host.GetChannel(channel)?.State ?? "";
    public int Depth(int channel) => _host.GetChannel(channel)?.DepthFrames ?? -1;

    public string GetVar(string name) => _host.GetVar(name);
    public void SetVar(string name, string value) => _host.SetVar(name, value);
    public void DeleteVar(string name) => _host.DeleteVar(name);

    public double? GetNumber(string name) => _host.GetNumber(name);
    public bool? GetBool(string name) => _host.GetBool(name);

    // State reads "" when the channel is unknown.
    public bool AudioBuild(int channel) => _host.AudioBuild(channel);
    public bool AudioDump(int channel) => _host.AudioDump(channel);
    public bool AudioDumpAll(int channel) => _host.AudioDumpAll(channel);
    public bool AudioCough(int channel) => _host.AudioCough(channel);
    public bool AudioExit(int channel) => _host.AudioExit(channel);
    public string AudioState(int channel) => _host.GetAudio(channel)?.State ?? "";

    // Running is false for an unknown channel.
    public bool EncoderEnable(int channel) => _host.EncoderEnable(channel);
    public bool EncoderDisable(int channel) => _host.EncoderDisable(channel);
    public bool EncoderReconfigure(int channel) => _host.EncoderReconfigure(channel);
    public bool EncoderRunning(int channel) => _host.GetEncoder(channel)?.Running == true;

    // The two-argument form passes a zero duration.
    public bool AudioEncoderCue(int encoderId, string action, int durationSec) => _host.AudioEncoderCue(encoderId, action, durationSec);
    public bool AudioEncoderCue(int encoderId, string action) => _host.AudioEncoderCue(encoderId, action, 0);

    public string[] Alarms(int channel)
    {
        var list = _host.Alarms(channel);
        // The array is sized from Count and then filled by enumeration, so the two must agree on
        // the number of names.
        var arr = new string[list.Count];
        var i = 0;
        foreach (var name in list) arr[i++] = name;
        return arr;
    }

    /// <summary>
    /// Matching ignores case, so "WARNING" maps to Warn. Null, "info" and any unknown string all
    /// map to Info.
    /// </summary>
    private static ScriptLogLevel ParseLevel(string? level) => level?.ToLowerInvariant() switch
    {
        "debug" => ScriptLogLevel.Debug,
        "warn" or "warning" => ScriptLogLevel.Warn,
        "error" => ScriptLogLevel.Error,
        _ => ScriptLogLevel.Info,
    };
}
