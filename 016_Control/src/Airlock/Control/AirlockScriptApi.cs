using System.Globalization;
using Airlock.Engine;
using Airlock.Scripting;

namespace Airlock.Control;

/// <summary>
/// One script's host: the <see cref="IScriptHost"/> calls an engine makes, carried out on
/// <see cref="ScriptHostServices"/>. Every command goes the operator's way (the command gate,
/// the audio delay, the encoder services) with source "script" and the script's name as the
/// principal, so the audit trail names the script.
/// </summary>
public sealed class AirlockScriptApi : IScriptHost
{
    private const string Source = "script";
    private readonly ScriptHostServices _s;
    private readonly string _name;

    public AirlockScriptApi(ScriptHostServices services, string scriptName)
    {
        _s = services;
        _name = scriptName;
    }

    public void Log(ScriptLogLevel level, string message)
    {
        switch (level)
        {
            case ScriptLogLevel.Debug: _s.Log.Debug("[script {Name}] {Message}", _name, message); break;
            case ScriptLogLevel.Warn: _s.Log.Warning("[script {Name}] {Message}", _name, message); break;
            case ScriptLogLevel.Error: _s.Log.Error("[script {Name}] {Message}", _name, message); break;
            default: _s.Log.Information("[script {Name}] {Message}", _name, message); break;
        }
        _s.Publish(_name, level, message);
    }

    // ---- persistent variables (the same rows /api/script-vars edits) ----

    public string? GetVar(string name) => _s.Db.ScriptVars.FindById(name)?.Value;

    public void SetVar(string name, string value)
    {
        // A variable the operator typed keeps its type; the script only replaces the value.
        var type = _s.Db.ScriptVars.FindById(name)?.Type ?? "string";
        _s.Db.ScriptVars.Upsert(new ScriptVarDoc { Id = name, Value = value ?? "", Type = type, UpdatedAt = DateTime.UtcNow });
        _s.Bus?.Publish("scriptVars");
    }

    public void DeleteVar(string name)
    {
        if (_s.Db.ScriptVars.Delete(name)) _s.Bus?.Publish("scriptVars");
    }

    public double? GetNumber(string name) =>
        double.TryParse(GetVar(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    public bool? GetBool(string name) => bool.TryParse(GetVar(name), out var v) ? v : null;

    // ---- keying ----

    public bool Build(int channel) => Enqueue(channel, CommandKind.Build);
    public bool Rollout(int channel) => Enqueue(channel, CommandKind.Rollout);
    public bool Dump(int channel) => Enqueue(channel, CommandKind.Dump);

    /// <summary>The host can only set a freeze; clearing one is refused.</summary>
    public bool SetFreeze(int channel, bool freeze) => freeze && _s.SetFreeze(channel);

    public bool Trigger(int channel, string templateId) =>
        _s.Gate.Trigger(channel, templateId, null, Source, _name) == ChannelCommandGate.Outcome.Accepted;

    public bool Trigger(int channel, string templateId, IReadOnlyDictionary<string, string> overrides) =>
        _s.Gate.Trigger(channel, templateId, overrides, Source, _name) == ChannelCommandGate.Outcome.Accepted;

    private bool Enqueue(int channel, CommandKind kind) =>
        _s.Gate.Enqueue(channel, kind, Source, _name) == ChannelCommandGate.Outcome.Accepted;

    // ---- discovery ----

    public ChannelInfo? GetChannel(int channel) => _s.GetChannel(channel);
    public IReadOnlyList<ChannelInfo> Channels() => _s.ListChannels();

    // ---- audio ----

    public bool AudioBuild(int channel) => _s.AudioCommand(channel, AudioCommandKind.Build, _name);
    public bool AudioDump(int channel) => _s.AudioCommand(channel, AudioCommandKind.Dump, _name);
    public bool AudioDumpAll(int channel) => _s.AudioCommand(channel, AudioCommandKind.DumpAll, _name);
    public bool AudioCough(int channel) => _s.AudioCommand(channel, AudioCommandKind.Cough, _name);
    public bool AudioExit(int channel) => _s.AudioCommand(channel, AudioCommandKind.Exit, _name);
    public AudioInfo? GetAudio(int channel) => _s.GetAudio(channel);

    // ---- encoders ----

    public bool EncoderEnable(int channel) => _s.EncoderEnable(channel, _name);
    public bool EncoderDisable(int channel) => _s.EncoderDisable(channel, _name);
    public bool EncoderReconfigure(int channel) => _s.EncoderReconfigure(channel, _name);
    public EncoderInfo? GetEncoder(int channel) => _s.GetEncoder(channel);
    public bool AudioEncoderCue(int encoderId, string action, int durationSec) =>
        _s.AudioEncoderCue(encoderId, action, durationSec, _name);

    // ---- timers, alarms ----

    public bool After(int delayMs, string identifier) => _s.ScheduleAfter(delayMs, identifier, _name);
    public bool CancelAfter(string identifier) => _s.CancelPendingAfter(identifier, _name);
    public IReadOnlyList<string> Alarms(int channel) => _s.Alarms(channel);
}
