using System;
using System.Collections.Generic;

namespace Airlock.Control;

/// <summary>
/// One alarm-state change the notifier must act on. ActiveDurationSeconds is set on a restore and
/// null on an assert; a restore with a null duration means episode-start tracking was lost across
/// a Control service restart, so the mail can only rely on the fresh onset time.
/// </summary>
public sealed record AlarmTransition(int Channel, string Code, bool Active, double? ActiveDurationSeconds);

/// <summary>
/// Debounces alarm-state transitions for the notifier: an alarm asserts only after it has been
/// continuously present for a holdoff, restores only after it has been continuously absent for a
/// stability period, and once an episode is announced its next email waits out the cooldown. The
/// state is per (channel, code) and lives in memory only — a restart clears it, which is why a
/// restore can arrive with no recorded episode start.
/// </summary>
public sealed class AlarmDebouncer
{
    private sealed class KeyState
    {
        public long EpisodeStartMs;
        public bool AnnouncedActive;
        /// <summary>
        /// Minus one means "not currently in this phase"; the present and absent timestamps are
        /// never both set, since entering one phase resets the other.
        /// </summary>
        public long PresentSinceMs = -1;
        public long AbsentSinceMs = -1;
        /// <summary>
        /// Starting at half of long.MinValue keeps nowMs minus this value from overflowing while
        /// still exceeding any cooldown, so the first assert is never held back.
        /// </summary>
        public long LastActiveEmailMs = long.MinValue / 2; // no cooldown on the first email
    }

    private readonly Dictionary<(int Channel, string Code), KeyState> _keys = new();

    /// <summary>One notifier pass: the set of (channel, code) pairs asserted right now.</summary>
    public List<AlarmTransition> Tick(long nowMs,
        IReadOnlyCollection<(int Channel, string Code)> active, AlarmEmailSettings cfg)
    {
        var transitions = new List<AlarmTransition>();
        // Copying into a set collapses duplicate pairs, such as two services reporting the same
        // code on channel 0, into one key.
        var present = new HashSet<(int, string)>(active);
        foreach (var key in present)
            if (!_keys.ContainsKey(key)) _keys[key] = new KeyState();

        List<(int, string)>? toRemove = null;
        foreach (var (key, st) in _keys)
        {
            if (present.Contains(key))
            {
                if (st.PresentSinceMs < 0) { st.PresentSinceMs = nowMs; st.AbsentSinceMs = -1; }
                // Both the holdoff and the cooldown must pass; with a 5 s holdoff and 60 s
                // cooldown, an alarm that clears and returns 20 s after its last email waits until
                // 60 s after that email, even if it has been present longer than 5 s.
                if (!st.AnnouncedActive
                    && nowMs - st.PresentSinceMs >= cfg.ActiveHoldoffSeconds * 1000L
                    && nowMs - st.LastActiveEmailMs >= cfg.CooldownSeconds * 1000L)
                {
                    st.AnnouncedActive = true;
                    // The episode is dated from first sight, not from the announcement, so the
                    // reported duration includes the holdoff.
                    st.EpisodeStartMs = st.PresentSinceMs;
                    st.LastActiveEmailMs = nowMs;
                    transitions.Add(new AlarmTransition(key.Channel, key.Code, true, null));
                }
            }
            else
            {
                // Restore stability counts from the first tick of absence; any reappearance clears
                // AbsentSinceMs and the count starts over.
                if (st.AbsentSinceMs < 0) { st.AbsentSinceMs = nowMs; st.PresentSinceMs = -1; }
                if (st.AnnouncedActive
                    && nowMs - st.AbsentSinceMs >= cfg.RestoredStableSeconds * 1000L)
                {
                    st.AnnouncedActive = false;
                    // Duration runs from first presence to first absence and excludes the
                    // stability wait; for example, present at 10 000 ms and absent at 70 000 ms
                    // gives 60.0 seconds.
                    transitions.Add(new AlarmTransition(key.Channel, key.Code, false,
                        Math.Max(0, st.AbsentSinceMs - st.EpisodeStartMs) / 1000.0));
                }
                // drop a fully idle entry; its cooldown is long expired by the next assert
                if (!st.AnnouncedActive && nowMs - st.LastActiveEmailMs >= cfg.CooldownSeconds * 1000L)
                    (toRemove ??= new List<(int, string)>()).Add(key);
            }
        }
        // Removal is deferred because the dictionary cannot be modified while it is being
        // enumerated.
        if (toRemove != null) foreach (var key in toRemove) _keys.Remove(key);
        return transitions;
    }
}
