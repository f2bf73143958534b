using Airlock.Engine;

namespace Airlock.Control;

/// <summary>
/// The single door for video channel commands from every interface (REST, panel, SNMP, GPIO, the
/// lock mirror): it finds the channel's running core, refuses a follower's own commands (a locked
/// channel takes commands only from its leader, through <see cref="ChannelLockService"/>), and
/// queues the command for the core's next frame. The core itself judges the command against its
/// state and reports a refusal as a notification.
/// </summary>
public sealed class ChannelCommandGate
{
    public enum Outcome { Accepted, NotFound, InvalidState, LicenseDenied, Locked, UnknownTemplate }

    private readonly ChannelManager _channels;
    private readonly AudioDelayService _audio;

    public ChannelCommandGate(ChannelManager channels, AudioDelayService audio)
    {
        _channels = channels;
        _audio = audio;
    }

    public Outcome Enqueue(int channel, CommandKind kind, string source = "unknown", string name = "unknown") =>
        Enqueue(channel, kind, source, name, out _, out _);

    /// <summary>
    /// <paramref name="current"/> is the channel's state when the command was queued;
    /// <paramref name="reason"/> says why a command was refused.
    /// </summary>
    public Outcome Enqueue(int channel, CommandKind kind, string source, string name,
        out ChannelState current, out string? reason) =>
        Queue(channel, new ChannelCommand(kind, null, source, name), out current, out reason);

    /// <summary>Fire a trigger template on the channel; its overrides replace the template's parameters.</summary>
    public Outcome Trigger(int channel, string templateId, IReadOnlyDictionary<string, string>? overrides,
        string source, string name)
    {
        if (_channels.Get(channel) is null) return Outcome.NotFound;
        if (!_channels.Triggers.Exists(templateId)) return Outcome.UnknownTemplate;
        return Queue(channel, new ChannelCommand(CommandKind.Trigger, new TriggerRequest(templateId, overrides), source, name),
            out _, out _);
    }

    private Outcome Queue(int channel, in ChannelCommand cmd, out ChannelState current, out string? reason)
    {
        current = ChannelState.Live;
        reason = null;
        var rt = _channels.Get(channel);
        if (rt is null) return Outcome.NotFound;
        var core = rt.ActiveCore;
        current = core.State;
        if (cmd.Source != ChannelLockService.Source && _audio.LockedTo?.Invoke(channel) is { } leader)
        {
            reason = $"channel locked to channel {leader}";
            return Outcome.Locked;
        }
        core.Enqueue(cmd);
        return Outcome.Accepted;
    }
}
