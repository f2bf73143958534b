using Airlock.Engine;
using Airlock.Scripting;

namespace Airlock.Control;

/// <summary>
/// The program's services as the script host needs them: one call per host operation, each
/// bound by the program over the channel manager, audio delay and encoder services. Command
/// calls take the principal (the script's name) for the audit trail.
/// </summary>
public sealed record HostBindings(
    Func<int, ChannelRuntime?> Runtime,
    Func<int, ChannelInfo?> Channel,
    Func<IReadOnlyList<ChannelInfo>> Channels,
    Func<int, bool> SetFreeze,
    Func<int, AudioCommandKind, string, bool> AudioCommand,
    Func<int, AudioInfo?> Audio,
    Func<int, string, bool> EncoderEnable,
    Func<int, string, bool> EncoderDisable,
    Func<int, string, bool> EncoderReconfigure,
    Func<int, EncoderInfo?> Encoder,
    Func<int, string, int, string, bool> AudioEncoderCue,
    Func<int, IReadOnlyList<string>> Alarms);
