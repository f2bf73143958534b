using Airlock.AudioEncode;

namespace Airlock.Control;

/// <summary>
/// Per-encoder auto-cue state: turns the source channel's audio-delay events into cue-out / cue-in
/// decisions according to <see cref="AutoCueConfig.TriggerOn"/>:
/// "censor" (Censor, CensorOn), "dump" (Dump, DumpAll) or "censorOrDump" (either). A cue-out stays
/// open until its duration runs out (open-ended when the duration is 0), a cue-in is sent, or the
/// censor ends (CensorOff / ForceCensorOff, answered with a cue-in); while it is open a further
/// trigger sends nothing.
/// </summary>
public sealed class AutoCueTracker
{
    private readonly object _lock = new();
    private bool _open;
    private DateTime _openUntilUtc;

    /// <summary>"out", "in" or null (nothing to send) for one delay event on <paramref name="channel"/>.
    /// Only events of the encoder's own source channel count.</summary>
    public string? Decide(string eventName, int channel, AudioEncoderConfig cfg, DateTime nowUtc)
    {
        if (cfg.SourceKind != "channel" || cfg.SourceChannel != channel) return null;
        var trigger = cfg.AutoCue.TriggerOn;
        bool censor = trigger is "censor" or "censorOrDump";
        bool dump = trigger is "dump" or "censorOrDump";
        lock (_lock)
        {
            // A timed cue-out that has run its course is closed by the splice itself.
            if (_open && nowUtc >= _openUntilUtc) _open = false;
            bool starts = (censor && eventName is "Censor" or "CensorOn")
                || (dump && eventName is "Dump" or "DumpAll");
            if (starts)
            {
                if (_open) return null;
                _open = true;
                _openUntilUtc = cfg.AutoCue.DefaultDurationSec > 0 ? nowUtc.AddSeconds(cfg.AutoCue.DefaultDurationSec) : DateTime.MaxValue;
                return "out";
            }
            if (censor && _open && eventName is "CensorOff" or "ForceCensorOff")
            {
                _open = false;
                return "in";
            }
        }
        return null;
    }

    /// <summary>The cue-out just decided was refused: the next trigger tries again.</summary>
    public void CueOutFailed()
    {
        lock (_lock) _open = false;
    }

    /// <summary>A cue-in went out (from any source): no cue-out is open any more.</summary>
    public void CueInSent()
    {
        lock (_lock) _open = false;
    }
}
