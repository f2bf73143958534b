namespace Airlock.Control;

/// <summary>
/// Silence watchdog over a stream of block peaks: below the threshold for the hold time raises;
/// above threshold + hysteresis for the restore time clears. Reports only the edges.
/// </summary>
public sealed class AudioSilenceDetector
{
    public enum Transition { None, Raised, Cleared }

    private bool _raised;
    private long _quietSinceMs = -1;
    private long _loudSinceMs = -1;

    public bool Raised => _raised;

    /// <summary>
    /// Feed one peak (linear). While the source is lost the fed zeros mean no new audio, not
    /// silence, so they are ignored. Disabled detection clears a raised alarm.
    /// </summary>
    public Transition Feed(long nowMs, float peak, SilenceDetectSettings cfg, bool sourceLost)
    {
        if (!cfg.Enabled)
        {
            _quietSinceMs = _loudSinceMs = -1;
            if (!_raised) return Transition.None;
            _raised = false;
            return Transition.Cleared;
        }
        if (sourceLost) return Transition.None;

        double db = AudioMeter.ToDb(peak);
        if (db < cfg.ThresholdDbFs)
        {
            _loudSinceMs = -1;
            if (_quietSinceMs < 0) _quietSinceMs = nowMs;
            if (!_raised && nowMs - _quietSinceMs >= cfg.HoldSeconds * 1000)
            {
                _raised = true;
                return Transition.Raised;
            }
        }
        else
        {
            _quietSinceMs = -1;
            // Between the threshold and threshold + hysteresis neither timer runs.
            if (db < cfg.ThresholdDbFs + cfg.HysteresisDb) { _loudSinceMs = -1; return Transition.None; }
            if (_loudSinceMs < 0) _loudSinceMs = nowMs;
            if (_raised && nowMs - _loudSinceMs >= cfg.RestoreSeconds * 1000)
            {
                _raised = false;
                return Transition.Cleared;
            }
        }
        return Transition.None;
    }
}
