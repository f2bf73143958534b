using System.Collections.Generic;
using Airlock.Scripting;

namespace Airlock.Scripting.Lua;

/// <summary>
/// The ONLY airlock surface a script can reach. Registered into the sandboxed VM as the
/// global <c>air</c> — scripts call <c>air.GetVar(...)</c>, <c>air.Trigger(...)</c> and
/// nothing else. Deliberately narrow and typed-flat: NLua marshals method args/returns
/// cleanly when parameters are primitives rather than model objects, and a narrow surface is
/// the safety property — a script can't reach anything it isn't handed here.
///
/// Names are the stable scripting ABI. Renaming one is a breaking change to every user's
/// scripts, so adding is cheap and renaming should be treated as a version bump.
/// </summary>
public sealed class LuaHostBridge
{
    private readonly IScriptHost _host;

    public LuaHostBridge(IScriptHost host) { _host = host; }

    // ---- logging ---------------------------------------------------------

    public void Log(string level, string message) => _host.Log(ParseLevel(level), message);

    // ---- control (route through the operator path) -----------------------

    public bool Build(int channel) => _host.Build(channel);
    public bool Rollout(int channel) => _host.Rollout(channel);
    public bool Dump(int channel) => _host.Dump(channel);
    public bool SetFreeze(int channel, bool freeze) => _host.SetFreeze(channel, freeze);
    public bool Trigger(int channel, string templateId) => _host.Trigger(channel, templateId);

    // NLua turns a Lua table into a LuaTable; there's no overload for a plain dictionary.
    public bool Trigger(int channel, string templateId, NLua.LuaTable overrides)
        => _host.Trigger(channel, templateId, ToOverrides(overrides));

    // ---- timers ----------------------------------------------------------

    public bool After(int delayMs, string identifier) => _host.After(delayMs, identifier);
    public bool CancelAfter(string identifier) => _host.CancelAfter(identifier);

    /// <summary>
    /// A null table yields null, not an empty dictionary. Keys and values are stringified with the
    /// invariant culture, so a Lua 1.5 arrives as "1.5" on any machine locale. Pairs with a null
    /// key or value are dropped. If two keys stringify alike, such as 1 and "1", the one enumerated
    /// last wins.
    /// </summary>
    private static Dictionary<string, string>? ToOverrides(NLua.LuaTable? t)
    {
        if (t is null) return null;
        var d = new Dictionary<string, string>();
        foreach (var key in t.Keys)
        {
            var value = t[key];
            if (key != null && value != null)
                d[System.Convert.ToString(key, System.Globalization.CultureInfo.InvariantCulture)!] =
                    System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!;
        }
        return d;
    }

    // ---- state -----------------------------------------------------------

    public string State(int channel) => _host.GetChannel(channel)?.State ?? "";
    /// <summary>
    /// -1 marks an unknown channel, keeping it distinct from a real depth of 0.
    /// </summary>
    public int Depth(int channel) => _host.GetChannel(channel)?.DepthFrames ?? -1;

    // ---- client variables ------------------------------------------------

    public string? GetVar(string name) => _host.GetVar(name);
    public void SetVar(string name, string value) => _host.SetVar(name, value);
    public void DeleteVar(string name) => _host.DeleteVar(name);
    public double? GetNumber(string name) => _host.GetNumber(name);
    public bool? GetBool(string name) => _host.GetBool(name);

    // ---- audio channel ---------------------------------------------------

    public bool AudioBuild(int channel) => _host.AudioBuild(channel);
    public bool AudioDump(int channel) => _host.AudioDump(channel);
    public bool AudioDumpAll(int channel) => _host.AudioDumpAll(channel);
    public bool AudioCough(int channel) => _host.AudioCough(channel);
    public bool AudioExit(int channel) => _host.AudioExit(channel);
    /// <summary>
    /// An unknown channel reads as an empty state string.
    /// </summary>
    public string AudioState(int channel) => _host.GetAudio(channel)?.State ?? "";

    // ---- video encoder ---------------------------------------------------

    public bool EncoderEnable(int channel) => _host.EncoderEnable(channel);
    public bool EncoderDisable(int channel) => _host.EncoderDisable(channel);
    public bool EncoderReconfigure(int channel) => _host.EncoderReconfigure(channel);
    /// <summary>
    /// An unknown encoder reads as not running, the same as a stopped one.
    /// </summary>
    public bool EncoderRunning(int channel) => _host.GetEncoder(channel)?.Running ?? false;

    // ---- audio encoder -----------------------------------------------------

    // overload so a script can omit the duration: air.AudioEncoderCue(0, "arm")
    public bool AudioEncoderCue(int encoderId, string action, int durationSec)
        => _host.AudioEncoderCue(encoderId, action, durationSec);

    /// <summary>
    /// Same call with a duration of 0.
    /// </summary>
    public bool AudioEncoderCue(int encoderId, string action)
        => _host.AudioEncoderCue(encoderId, action, 0);

    // ---- alarms ----------------------------------------------------------

    public string[] Alarms(int channel)
    {
        // The host's collection is copied into a new array, so the script never holds the host's
        // own collection.
        var a = _host.Alarms(channel);
        var arr = new string[a.Count];
        int i = 0;
        foreach (var s in a) arr[i++] = s;
        return arr;
    }

    /// <summary>
    /// Matching ignores case, so "WARNING" and "warn" both give Warn. A null or unrecognised level
    /// falls back to Info rather than failing the log call.
    /// </summary>
    private static ScriptLogLevel ParseLevel(string level) => level?.ToLowerInvariant() switch
    {
        "debug" => ScriptLogLevel.Debug,
        "warn" or "warning" => ScriptLogLevel.Warn,
        "error" => ScriptLogLevel.Error,
        _ => ScriptLogLevel.Info,
    };
}
