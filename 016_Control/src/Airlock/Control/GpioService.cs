using Airlock.Control;
using Airlock.Engine;
using Airlock.Lwrp;
using Microsoft.Extensions.Hosting;

namespace Airlock.Control;

// The protocol-agnostic half of GPIO: hardware-button presses become the same queued
// commands the panel sends. Inputs from LwrpDeviceManager are interpreted through
// LwrpGpiResolver. Dump commands skip the debounce; every other command is filtered
// by a per-channel edge debounce.
public sealed class GpioService(ChannelManager channels, AuditService audit, Db db,
    LwrpDeviceManager lwrp, AudioDelayService audioDelay, GpioDelayRelay relay, ChannelLockService locks) : IHostedService
{
    public const int DebounceMs = 50;

    private readonly GpioEdgeFilter _filter = new(DebounceMs);
    private LwrpGpiResolver? _resolver;

    public LwrpGpiResolver Resolver => _resolver ??= CreateResolver();

    /// <summary>
    /// Built lazily on first use of Resolver, so StartAsync's first subscription is what wires
    /// every resolver event below to its handler.
    /// </summary>
    private LwrpGpiResolver CreateResolver()
    {
        var resolver = new LwrpGpiResolver(
            db,
            audit,
            channelExists: ch => channels.Get(ch) != null,
            // Audio-delay mappings only apply while the channel's audio delay is enabled.
            isAudioChannel: ch => audioDelay.Status(ch).Enabled);
        // Maps a resolved audio verb onto AudioCommandKind. The inner default covers only
        // "censoroff", because the outer pattern has already narrowed the verb set. Any verb
        // outside that set is sent as AudioCommandKind.None rather than dropped.
        resolver.AudioCommandResolved += (ch, command, principal) =>
            audioDelay.SendCommand(ch, command switch
            {
                "build" or "dump" or "dumpall" or "exit" or "exitcompress" or "exitrollout"
                    or "censor" or "coughon" or "coughoff" or "censoron" or "censoroff"
                    or "coughposton" or "coughpostoff" or "censorposton" or "censorpostoff"
                    or "forcecensoroff" => command switch
                {
                    "build" => AudioCommandKind.Build,
                    "dump" => AudioCommandKind.Dump,
                    "dumpall" => AudioCommandKind.DumpAll,
                    "exit" => AudioCommandKind.Exit,
                    "exitcompress" => AudioCommandKind.ExitCompress,
                    "exitrollout" => AudioCommandKind.ExitRollout,
                    "censor" => AudioCommandKind.Censor,
                    "coughon" => AudioCommandKind.CoughOn,
                    "coughoff" => AudioCommandKind.CoughOff,
                    "censoron" => AudioCommandKind.CensorOn,
                    "coughposton" => AudioCommandKind.CoughPostOn,
                    "coughpostoff" => AudioCommandKind.CoughPostOff,
                    "censorposton" => AudioCommandKind.CensorPostOn,
                    "censorpostoff" => AudioCommandKind.CensorPostOff,
                    "forcecensoroff" => AudioCommandKind.ForceCensorOff,
                    _ => AudioCommandKind.CensorOff,
                },
                _ => AudioCommandKind.None,
            }, "gpio", principal);
        resolver.CommandResolved += (ch, cmd) =>
        {
            // Lock enforcement, central: the GPIO will keep firing whether or not the UI
            // disabled its buttons, so a locked member's command is dropped here with an
            // audit line of its own.
            if (locks.LeaderOf(ch) is { } leader)
            {
                // The detail is a small JSON object naming the refused command kind and the lock
                // leader's value. A refused command is never enqueued.
                audit.Write(ch, "CMD_REFUSED_LOCKED", "gpio", cmd.Principal,
                    $"{{\"command\":\"{cmd.Kind}\",\"leader\":{leader}}}");
                return;
            }
            channels.Get(ch)?.Core.Enqueue(cmd);
        };
        resolver.VideoCensorResolved += (ch, verb, principal) =>
        {
            // Slate verbs toggle the channel's slate flag directly and never reach the
            // frame-censor queue below.
            if (verb is "slateon" or "slateoff")
            {
                if (locks.LeaderOf(ch) is { } leader)
                {
                    audit.Write(ch, "CMD_REFUSED_LOCKED", "gpio", principal,
                        $"{{\"command\":\"{verb}\",\"leader\":{leader}}}");
                    return;
                }
                audit.Write(ch, verb == "slateon" ? "SLATE_ON" : "SLATE_OFF", "gpio", principal, "{}");
                channels.Get(ch)?.SetSlateActive(verb == "slateon");
                return;
            }
            // Any verb not listed, including "forcecensoroff", falls through to
            // ForceCensorOff.
            var c = verb switch
            {
                "censor" => Airlock.Engine.FrameCensorCommand.Censor,
                "censoron" => Airlock.Engine.FrameCensorCommand.CensorOn,
                "censoroff" => Airlock.Engine.FrameCensorCommand.CensorOff,
                "censorposton" => Airlock.Engine.FrameCensorCommand.CensorPostOn,
                "censorpostoff" => Airlock.Engine.FrameCensorCommand.CensorPostOff,
                "censorbothon" => Airlock.Engine.FrameCensorCommand.CensorBothOn,
                "censorbothoff" => Airlock.Engine.FrameCensorCommand.CensorBothOff,
                _ => Airlock.Engine.FrameCensorCommand.ForceCensorOff,
            };
            // The verb is mapped before the lock check, but a locked channel still gets only the
            // refusal line and nothing is queued.
            if (locks.LeaderOf(ch) is { } videoLeader)
            {
                audit.Write(ch, "CMD_REFUSED_LOCKED", "gpio", principal,
                    $"{{\"command\":\"{verb}\",\"leader\":{videoLeader}}}");
                return;
            }
            // "censor" and "forcecensoroff" get no audit line of their own here.
            if (verb != "censor" && verb != "forcecensoroff") audit.Write(ch, verb.ToUpperInvariant(), "gpio", principal, "{}");
            channels.Get(ch)?.EnqueueCensor(c);
        };
        // Relay verbs ("pulse N" / "static N") go to the delay relay, which decides whether to
        // fire now, hold or drop.
        resolver.RelayResolved += relay.OnRelayInput;
        resolver.ScriptResolved += t => ScriptRunRequested?.Invoke(t);
        return resolver;
    }

    // Raw hardware input edges, for observers.
    public event Action<int, bool>? InputEdgeObserved;

    /// <summary>
    /// Arguments are the device id, "gpi" or "gpo", the port, the pin index (0 to 4) and true for a
    /// rising edge.
    /// </summary>
    public event Action<string, string, int, int, bool>? LwrpInputEdgeObserved;

    // A resolved `script` mapping target, for the script runner.
    public event Action<ScriptTrigger>? ScriptRunRequested;

    // Only edges are reported; a pin that did not change raises nothing.
    private void OnLwrpIndication(string deviceId, GpioLine ind)
    {
        var kind = ind.Kind == GpioKind.Gpi ? "gpi" : "gpo";
        // Five pins per indication are inspected. A pin that is neither rising nor falling raises
        // nothing.
        for (var pin = 0; pin < 5; pin++)
        {
            if (ind.State.IsRising(pin))
                LwrpInputEdgeObserved?.Invoke(deviceId, kind, ind.Port, pin, true);
            else if (ind.State.IsFalling(pin))
                LwrpInputEdgeObserved?.Invoke(deviceId, kind, ind.Port, pin, false);
        }
    }

    public void OnInputEdge(int gpi, bool rising)
    {
        // Observers see both edges, but only a rising edge becomes a command.
        InputEdgeObserved?.Invoke(gpi, rising);
        if (!rising) return;

        // Four inputs per channel: gpi index i belongs to channel i/4+1.
        int channel = gpi / 4 + 1;
        // An input mapped to a channel that does not exist is ignored, before any debounce state
        // is touched.
        var rt = channels.Get(channel);
        if (rt == null) return;

        // The input's position within its group of four picks the command. For example, gpi 6
        // gives channel 2 and position 2, which is Dump.
        var kind = (gpi % 4) switch
        {
            0 => CommandKind.Build,
            1 => CommandKind.Rollout,
            2 => CommandKind.Dump,
            _ => CommandKind.Trigger,
        };

        // dump commands bypass the debounce; everything else must be 50 ms apart
        if (!_filter.Accept(channel, kind, Environment.TickCount64)) return;

        // This audit line is written before the lock check, so a press on a locked channel leaves
        // both this line and the refusal line.
        audit.Write(channel, kind.ToString().ToUpperInvariant(), "gpio", $"gpi{gpi}", "{}");
        // Only the trigger button carries a trigger request, for "adbreak". The detail "gpiN"
        // records which input fired.
        var cmd = kind == CommandKind.Trigger
            ? new ChannelCommand(kind, new TriggerRequest("adbreak"), "gpio", $"gpi{gpi}")
            : new ChannelCommand(kind, Source: "gpio", Principal: $"gpi{gpi}");
        // Lock enforcement, central: the hardware button keeps firing regardless, so a
        // locked member's command drops here with its own audit line.
        if (locks.LeaderOf(channel) is { } leader)
        {
            audit.Write(channel, "CMD_REFUSED_LOCKED", "gpio", cmd.Principal,
                $"{{\"command\":\"{kind}\",\"leader\":{leader}}}");
            return;
        }
        rt.Core.Enqueue(cmd);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The resolver is subscribed before the raw edge reporter, so it sees each indication
        // first. Neither handler is unsubscribed in StopAsync.
        lwrp.IndicationReceived += Resolver.OnIndication;
        lwrp.IndicationReceived += OnLwrpIndication;
        lwrp.DeviceSessionStarted += Resolver.OnSessionStarted;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
