/*
 * Forwards every call a script makes to the host, so script code reaches host actions,
 * observations and variables through plain members. The caller writes the invocation context
 * fields before each run. Observation members turn a channel, audio or encoder the host does not
 * return into an empty string, -1 or false. Alarms come back as a fresh array, and log levels are
 * parsed from text.
 */
using System.Collections.Generic;

namespace Airlock.Scripting.CSharp;

/// <summary>
/// The globals object a C# script runs against: set before each invocation,
/// then the script body executes with plain members (Build(0), State(2), ...)
/// no receiver needed. Wraps the host so the action surface matches the
/// host-side API one to one.
/// </summary>
public sealed class CSharpGlobals
{
    /// <summary>
    /// One host for the life of the globals object; every forwarding member calls it.
    /// </summary>
    private readonly IScriptHost _host;

    /// <summary>Current invocation context.</summary>
    public string Trigger;

    /// <summary>-1 = global.</summary>
    public int Channel;
    public string Event;
    public IReadOnlyDictionary<string, string> Args;

    /// <summary>
    /// The defaults give a script that runs before any context is set empty strings and an empty
    /// map, never null.
    /// </summary>
    public CSharpGlobals(IScriptHost host)
    {
        _host = host;
        Trigger = "";
        Channel = -1;
        Event = "";
        Args = EmptyArgs;
    }

    // ---- log ----

    public void Log(string level, string message) => _host.Log(ParseLevel(level), message);

    // ---- actions ----

    public bool Build(int channel) => _host.Build(channel);
    public bool Rollout(int channel) => _host.Rollout(channel);
    public bool Dump(int channel) => _host.Dump(channel);
    public bool SetFreeze(int channel, bool freeze) => _host.SetFreeze(channel, freeze);

    /// <summary>
    /// This is named Trig rather than Trigger because C# does not allow a method to share its name
    /// with the Trigger field.
    /// </summary>
    public bool Trig(int channel, string templateId) => _host.Trigger(channel, templateId);
    public bool Trig(int channel, string templateId, IReadOnlyDictionary<string, string> overrides) =>
        _host.Trigger(channel, templateId, overrides);

    public bool After(int delayMs, string identifier) => _host.After(delayMs, identifier);
    public bool CancelAfter(string identifier) => _host.CancelAfter(identifier);

    // ---- observation ----

    public string State(int channel) => _host.GetChannel(channel)?.State ?? "";
    /// <summary>
    /// Returns -1 when the host returns no channel for this number.
    /// </summary>
    public int Depth(int channel) => _host.GetChannel(channel)?.DepthFrames ?? -1;

    // ---- variables ----

    public string GetVar(string name) => _host.GetVar(name);
    public void SetVar(string name, string value) => _host.SetVar(name, value);
    public void DeleteVar(string name) => _host.DeleteVar(name);
    public double? GetNumber(string name) => _host.GetNumber(name);
    public bool? GetBool(string name) => _host.GetBool(name);

    // ---- audio pipeline + encoders ----

    public bool AudioBuild(int channel) => _host.AudioBuild(channel);
    public bool AudioDump(int channel) => _host.AudioDump(channel);
    public bool AudioDumpAll(int channel) => _host.AudioDumpAll(channel);
    public bool AudioCough(int channel) => _host.AudioCough(channel);
    public bool AudioExit(int channel) => _host.AudioExit(channel);
    public string AudioState(int channel) => _host.GetAudio(channel)?.State ?? "";

    public bool EncoderEnable(int channel) => _host.EncoderEnable(channel);
    public bool EncoderDisable(int channel) => _host.EncoderDisable(channel);
    public bool EncoderReconfigure(int channel) => _host.EncoderReconfigure(channel);
    /// <summary>
    /// The comparison with true turns a missing encoder (null) into false.
    /// </summary>
    public bool EncoderRunning(int channel) => _host.GetEncoder(channel)?.Running == true;

    public bool AudioEncoderCue(int encoderId, string action, int durationSec) =>
        _host.AudioEncoderCue(encoderId, action, durationSec);
    /// <summary>
    /// This overload passes a duration of 0.
    /// </summary>
    public bool AudioEncoderCue(int encoderId, string action) => _host.AudioEncoderCue(encoderId, action, 0);

    // ---- alarms ----

    public string[] Alarms(int channel)
    {
        // Copies the host's alarm collection into a new array sized from Count; for example, three
        // alarms give a three-element array in enumeration order.
        var a = _host.Alarms(channel);
        var o = new string[a.Count];
        var i = 0;
        foreach (var k in a) o[i++] = k;
        return o;
    }

    /// <summary>
    /// Matching ignores case, so "WARNING" maps to Warn; null or any unknown text falls back to
    /// Info.
    /// </summary>
    private static ScriptLogLevel ParseLevel(string level) => level?.ToLowerInvariant() switch
    {
        "debug" => ScriptLogLevel.Debug,
        "warn" or "warning" => ScriptLogLevel.Warn,
        "error" => ScriptLogLevel.Error,
        _ => ScriptLogLevel.Info
    };

    /// <summary>
    /// A single shared empty map; it is internal so the script instance can use the same fallback
    /// when the context has no args.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> EmptyArgs = new Dictionary<string, string>();
}
