using Airlock.Control.Redundancy;
using Airlock.Engine;
using Airlock.Scripting;

namespace Airlock.Control;

/// <summary>
/// The services a script's host calls land on. The program wires each call to its service
/// (channels through the command gate, audio delay, encoders, the log hub); the dispatcher
/// adds the one-shot timer calls when it starts. <see cref="AirlockScriptApi"/> is the
/// per-script view over these.
/// </summary>
public sealed class ScriptHostServices
{
    public ChannelCommandGate Gate { get; init; } = null!;
    public Func<int, ChannelInfo?> GetChannel { get; init; } = null!;
    public Func<IReadOnlyList<ChannelInfo>> ListChannels { get; init; } = null!;
    public Func<int, bool> SetFreeze { get; init; } = null!;
    /// <summary>Channel, command, principal.</summary>
    public Func<int, AudioCommandKind, string, bool> AudioCommand { get; init; } = null!;
    public Func<int, AudioInfo?> GetAudio { get; init; } = null!;
    /// <summary>Encoder, principal.</summary>
    public Func<int, string, bool> EncoderEnable { get; init; } = null!;
    public Func<int, string, bool> EncoderDisable { get; init; } = null!;
    public Func<int, string, bool> EncoderReconfigure { get; init; } = null!;
    public Func<int, EncoderInfo?> GetEncoder { get; init; } = null!;
    /// <summary>Encoder, action, duration in seconds, principal.</summary>
    public Func<int, string, int, string, bool> AudioEncoderCue { get; init; } = null!;
    public Func<int, IReadOnlyList<string>> Alarms { get; init; } = null!;
    public Db Db { get; init; } = null!;
    public ILogger Log { get; init; } = null!;
    /// <summary>Script name, level, message: the live script log.</summary>
    public Action<string, ScriptLogLevel, string> Publish { get; init; } = (_, _, _) => { };
    public ConfigChangeBus? Bus { get; init; }
    public AuditService? Audit { get; init; }

    /// <summary>Delay in ms, identifier, script name. Set by the dispatcher while it runs.</summary>
    public Func<int, string, string, bool> ScheduleAfter { get; set; } = (_, _, _) => false;
    /// <summary>Identifier, script name.</summary>
    public Func<string, string, bool> CancelPendingAfter { get; set; } = (_, _) => false;
}
