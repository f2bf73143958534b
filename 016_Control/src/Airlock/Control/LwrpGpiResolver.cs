/*
 * Turns GPI pin changes reported by LWRP devices into channel actions. OnIndication looks up the
 * enabled mappings for the reporting device and port, decides for each mapping whether the change
 * counts, and raises relay, held, script, audio or channel-command events. The last state seen per
 * device and port is stored so that "high", "low" and relay-release changes can compare against
 * it, and OnSessionStarted clears it for a device. Pulse commands go through Fire, which debounces
 * through edge filters and audits video-channel commands before raising CommandResolved or
 * VideoCensorResolved.
 */
using Airlock.Engine;
using Airlock.Lwrp;

namespace Airlock.Control;

/// <summary>
/// Raised through ScriptResolved; Principal holds the device/port.pin reference built in Fire, and
/// Rising is true for risingEdge and high mappings.
/// </summary>
public readonly record struct ScriptTrigger(int ScriptId, string DeviceId, int Port, int PinIndex, bool Rising, string Principal);

public sealed class LwrpGpiResolver
{
    /// <summary>
    /// Commands an audio channel accepts from a pulse mapping; Fire drops any other command on an
    /// audio channel.
    /// </summary>
    private static readonly HashSet<string> AudioCommands =
        new() { "build", "dump", "dumpall", "exit", "exitcompress", "exitrollout", "cough", "censor", "forcecensoroff" };

    /// <summary>
    /// Commands allowed with activeOn "held"; OnIndication appends "on" or "off" to them as the pin
    /// asserts or releases.
    /// </summary>
    public static readonly string[] HeldCommands =
        { "cough", "censor", "coughpost", "censorpost", "censorboth", "slate" };

    private Db _db;
    private AuditService _audit;
    private Func<int, bool> _channelExists;
    private Func<int, bool>? _isAudioChannel;
    private readonly GpioEdgeFilter _filter = new(50);
    /// <summary>
    /// Kept apart from _filter because it is keyed by script id, while _filter is keyed by channel
    /// id.
    /// </summary>
    private readonly GpioEdgeFilter _scriptFilter = new(50);
    private readonly object _sync = new();
    /// <summary>
    /// Last settled state per device and port, read and replaced under _sync in one step so each
    /// indication sees the state that came before it.
    /// </summary>
    private readonly Dictionary<(string Device, int Port), PortState> _prev = new();
    /// <summary>
    /// Last on/off value sent per held mapping Id; a missing entry counts as released, so a first
    /// low reading emits "on" and a first high reading emits nothing.
    /// </summary>
    private readonly Dictionary<string, bool> _heldCommanded = new();

    public LwrpGpiResolver(Db db, AuditService audit, Func<int, bool> channelExists, Func<int, bool>? isAudioChannel = null)
    {
        _db = db; _audit = audit; _channelExists = channelExists; _isAudioChannel = isAudioChannel;
    }

    public event Action<int, ChannelCommand>? CommandResolved;
    public event Action<int, string, string>? AudioCommandResolved;
    public event Action<int, string, string>? VideoCensorResolved;
    public event Action<int, string, bool>? RelayResolved;
    public event Action<ScriptTrigger>? ScriptResolved;

    /// <summary>
    /// Risingedge and high are active-high and every other mode is active-low; for example,
    /// activeOn "fallingEdge" with pinHigh false returns true.
    /// </summary>
    public static bool AssertedAt(string activeOn, bool pinHigh)
    {
        var active = activeOn is "risingEdge" or "high";
        return active ? pinHigh : !pinHigh;
    }

    /// <summary>
    /// Delay-relay commands and runscript fit both channel types, and audio channels also accept
    /// coughpost and censorpost on top of AudioCommands.
    /// </summary>
    public static bool CommandValidFor(string command, bool isAudioChannel) =>
        GpioDelayRelay.TryParse(command, out _, out _)
        || command == "runscript"
        || (isAudioChannel
            ? AudioCommands.Contains(command) || command is "coughpost" or "censorpost"
            : command is "build" or "rollout" or "dump" or "trigger" or "censor" or "censorpost" or "censorboth" or "slate" or "forcecensoroff");

    /// <summary>
    /// Clearing the device's stored states means the first indication of a new session has no
    /// previous state, so level and relay-release changes are not measured against a state from
    /// before the reconnect.
    /// </summary>
    public void OnSessionStarted(string deviceId)
    {
        lock (_sync)
            foreach (var key in _prev.Keys.Where(k => k.Device == deviceId).ToList())
                _prev.Remove(key);
    }

    public void OnIndication(string deviceId, GpioLine ind)
    {
        if (ind.Kind != GpioKind.Gpi) return;
        PortState? prev;
        // Prev stays null on the first indication for this port since the session began.
        lock (_sync) { prev = _prev.TryGetValue((deviceId, ind.Port), out var p) ? p : null; _prev[(deviceId, ind.Port)] = ind.State.Settled; }

        foreach (var m in _db.LwrpGpiMappings.Find(x => x.Enabled && x.DeviceId == deviceId && x.Port == ind.Port))
        {
            // Only pin indexes 0 to 4 are handled.
            if (m.PinIndex is < 0 or >= 5) continue;
            if (GpioDelayRelay.TryParse(m.Command, out var on, out _))
            {
                // Relay commands whose parsed flag is set fire only on the mapping's edge. The
                // others follow every level change against the previous state and report true when
                // the pin went low, so they need a previous state.
                if (on) { if (Edge(m, ind, prev)) RelayResolved?.Invoke(m.ChannelId, m.Command, true); }
                else if (prev is { } pp && pp.IsHigh(m.PinIndex) != ind.State.IsHigh(m.PinIndex))
                    RelayResolved?.Invoke(m.ChannelId, m.Command, ind.State.IsLow(m.PinIndex));
                continue;
            }
            if (m.ActiveOn == "held")
            {
                if (!HeldCommands.Contains(m.Command)) continue;
                // Without an audio-channel callback, every channel is treated as non-audio.
                var audio = _isAudioChannel?.Invoke(m.ChannelId) == true;
                // Non-audio channels drop the held cough variants, and audio channels drop
                // censorboth and slate.
                if (!audio && m.Command is "cough" or "coughpost") continue;
                if (audio && m.Command is "censorboth" or "slate") continue;
                var asserted = ind.State.IsLow(m.PinIndex);
                bool changed;
                // Emits only when the value differs from the last one commanded, so repeated
                // indications with the pin unchanged send nothing.
                lock (_sync) { changed = asserted != (_heldCommanded.TryGetValue(m.Id, out var last) && last); if (changed) _heldCommanded[m.Id] = asserted; }
                if (!changed) continue;
                var cmd = m.Command + (asserted ? "on" : "off");
                // The pin number is 1-based: device d1, port 3 and pin index 0 give d1/3.1.
                var pinRef = $"{deviceId}/{m.Port}.{m.PinIndex + 1}";
                if (audio) AudioCommandResolved?.Invoke(m.ChannelId, cmd, pinRef);
                else VideoCensorResolved?.Invoke(m.ChannelId, cmd, pinRef);
                continue;
            }
            if (!Edge(m, ind, prev)) continue;
            Fire(m, deviceId);
        }
    }

    /// <summary>
    /// Level modes compare against the stored previous state, so they cannot fire on a port's first
    /// indication.
    /// </summary>
    private static bool Edge(LwrpGpiMappingDoc m, GpioLine ind, PortState? prev) => m.ActiveOn switch
    {
        "fallingEdge" => ind.State.IsFalling(m.PinIndex),
        "risingEdge" => ind.State.IsRising(m.PinIndex),
        "high" => prev is { } pp && !pp.IsHigh(m.PinIndex) && ind.State.IsHigh(m.PinIndex),
        "low" => prev is { } pp2 && pp2.IsHigh(m.PinIndex) && ind.State.IsLow(m.PinIndex),
        _ => false,
    };

    private void Fire(LwrpGpiMappingDoc m, string deviceId)
    {
        var pinRef = $"{deviceId}/{m.Port}.{m.PinIndex + 1}";
        if (m.Command == "runscript")
        {
            if (m.ScriptId is not { } sid) return;
            // Debounced per script id rather than per channel.
            if (!_scriptFilter.AcceptEdge(sid, false, Environment.TickCount64)) return;
            var rising = m.ActiveOn == "risingEdge" || m.ActiveOn == "high";
            ScriptResolved?.Invoke(new ScriptTrigger(sid, deviceId, m.Port, m.PinIndex, rising, pinRef));
            return;
        }
        // On an audio channel, commands are handled entirely in this branch and never audited.
        var isAudio = _isAudioChannel?.Invoke(m.ChannelId) == true;
        var kind = m.Command switch
        {
            "build" => CommandKind.Build,
            "rollout" => CommandKind.Rollout,
            "dump" => CommandKind.Dump,
            "trigger" => CommandKind.Trigger,
            _ => (CommandKind?)null,
        };
        if (isAudio)
        {
            if (!AudioCommands.Contains(m.Command)) return;
            // Dump and dumpall pass true as the filter's edge flag, and the other audio commands
            // pass false.
            var edge = m.Command is "dump" or "dumpall";
            if (!_filter.AcceptEdge(m.ChannelId, edge, Environment.TickCount64)) return;
            AudioCommandResolved?.Invoke(m.ChannelId, m.Command, pinRef);
            return;
        }
        if (m.Command is "censor" or "forcecensoroff")
        {
            // Video censor commands need an existing channel and are debounced per channel and
            // audited before the event.
            if (!_channelExists(m.ChannelId)) return;
            if (!_filter.AcceptEdge(m.ChannelId, m.Command == "forcecensoroff", Environment.TickCount64)) return;
            _audit.Write(m.ChannelId, m.Command.ToUpperInvariant(), "gpio", pinRef, "{}", 0, 0);
            VideoCensorResolved?.Invoke(m.ChannelId, m.Command, pinRef);
            return;
        }
        // Only build, rollout, dump and trigger get a kind, so any other command on a video
        // channel raises nothing here.
        if (kind is null || !_channelExists(m.ChannelId)) return;
        if (!_filter.Accept(m.ChannelId, kind.Value, Environment.TickCount64)) return;
        _audit.Write(m.ChannelId, kind.Value.ToString().ToUpperInvariant(), "gpio", pinRef, "{}", 0, 0);
        // Trigger commands carry a TriggerRequest for the mapping's template, falling back to
        // "adbreak".
        CommandResolved?.Invoke(m.ChannelId, kind.Value == CommandKind.Trigger
            ? new ChannelCommand(kind.Value, new TriggerRequest(m.TriggerTemplateId ?? "adbreak", null, false), "gpio", pinRef)
            : new ChannelCommand(kind.Value, null, "gpio", pinRef));
    }

    /// <summary>
    /// Yields four mappings per channel, with the port equal to the channel id and pins 0 to 3
    /// mapped to build, rollout, dump and trigger. Ids are the first 8 hex digits of a new Guid, so
    /// each enumeration produces fresh Ids.
    /// </summary>
    public static IEnumerable<LwrpGpiMappingDoc> DefaultTemplate(string deviceId, IEnumerable<int> channelIds)
    {
        var commands = new[] { "build", "rollout", "dump", "trigger" };
        foreach (var ch in channelIds)
            for (var pin = 0; pin < commands.Length; pin++)
                yield return new LwrpGpiMappingDoc
                {
                    Id = Guid.NewGuid().ToString("n")[..8], DeviceId = deviceId, Port = ch,
                    PinIndex = pin, ChannelId = ch, Command = commands[pin],
                    TriggerTemplateId = commands[pin] == "trigger" ? "adbreak" : null,
                };
    }
}
