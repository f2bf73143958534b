using System.Collections.Generic;

namespace Airlock.Control;

/// <summary>
/// Operator overlay state for the live alarm set. Entirely additive and derived: the live alarm
/// set is owned by the runtime producers and this service never modifies runtime state — it overlays a
/// view onto it. Two independent per-(channel, channel name, code) sets, held in memory only: ACK marks
/// a row as acknowledged (recording principal and time); DISMISS hides the row entirely. Both are tied
/// to the exact raise they were made against (its SinceUtc marker), so an ack or dismissal from a prior
/// raise never applies to a fresh raise of the same alarm.
/// </summary>
public sealed class AlarmOverlayService
{
    /// <summary>
    /// One lock guards both dictionaries, so the cleanup sweep and the row projection in Apply see
    /// one consistent overlay state.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<(int Channel, string ChannelName, string Code), (string Principal, DateTime AtUtc, DateTime SinceUtc)> _acks = new();
    private readonly Dictionary<(int Channel, string ChannelName, string Code), DateTime> _dismissals = new();

    /// <summary>
    /// A round-tripped <c>SinceUtc</c> can differ slightly from the in-memory value, so "the alarm I
    /// just acted on is still the same raise" is compared with a tolerance of one second, not exact
    /// equality.
    /// </summary>
    private static bool SameRaise(DateTime a, DateTime b) =>
        (a - b).Duration().TotalMilliseconds < 1000;

    /// <summary>
    /// ACK this alarm for <paramref name="principal"/> — valid only for the exact raise this snapshot
    /// reported (<paramref name="sinceUtc"/> must still match <paramref name="current"/>'s marker).
    /// Re-acking replaces the earlier record (latest principal and timestamp win).
    /// </summary>
    public bool Ack(ActiveAlarm current, DateTime sinceUtc, string principal)
    {
        // A stale snapshot fails here: if the alarm was raised again after the operator's view was
        // built, the marker differs by a second or more and nothing is recorded.
        if (!SameRaise(sinceUtc, current.SinceUtc))
            return false;
        lock (_lock)
            _acks[(current.Channel, current.ChannelName, current.Code)] = (principal, DateTime.UtcNow, current.SinceUtc);
        return true;  // valid for the exact raise passed in
    }

    /// <summary>
    /// DISMISS this alarm — hides its row entirely. Valid only for the exact raise this snapshot
    /// reported (<paramref name="sinceUtc"/> must still match <paramref name="current"/>'s marker).
    /// Also clears any ACK for this key, so a stale ack never carries over to a later raise.
    /// </summary>
    public bool Dismiss(ActiveAlarm current, DateTime sinceUtc)
    {
        if (!SameRaise(sinceUtc, current.SinceUtc))
            return false;
        lock (_lock)
        {
            var key = (current.Channel, current.ChannelName, current.Code);
            // A repeat dismissal of the same raise just overwrites the marker with an equal value.
            _dismissals[key] = current.SinceUtc;
            _acks.Remove(key);  // a dismissed alarm shows no acked state; a stale ack must not apply to a new raise
        }
        return true;  // valid for the exact raise passed in
    }

    /// <summary>
    /// Whether this specific (channel, channel name, code) raise is visible: it is visible unless it has
    /// been dismissed for this exact raise (same <paramref name="sinceUtc"/> marker).
    /// </summary>
    public bool IsVisible(int channel, string channelName, string code, DateTime sinceUtc)
    {
        lock (_lock)
            return !_dismissals.TryGetValue((channel, channelName, code), out var d) || !SameRaise(d, sinceUtc);
    }

    /// <summary>
    /// Which of these alarm codes on one channel are currently visible, each judged against its own
    /// <c>SinceUtc</c> with the same rule as <see cref="IsVisible"/>.
    /// </summary>
    public IReadOnlyList<string> VisibleCodes(int channel, string channelName, IReadOnlyList<(string Code, DateTime Since)> alarms)
    {
        // An empty input returns the shared empty array rather than allocating a list.
        if (alarms.Count == 0)
            return System.Array.Empty<string>();
        var visible = new List<string>(alarms.Count);
        foreach (var (code, since) in alarms)
            if (IsVisible(channel, channelName, code, since))
                visible.Add(code);
        return visible;
    }

    /// <summary>
    /// Project a full snapshot through the overlay state for display. Also a cleanup sweep, all under
    /// one lock: ack and dismissal entries are dropped once their alarm is no longer in the snapshot or
    /// has been raised again (marker no longer matches within the <see cref="SameRaise"/> tolerance).
    /// Dismissed alarms are left out of the rows and not counted; the returned count is of visible rows.
    /// </summary>
    public (IReadOnlyList<ActiveAlarmView> Rows, int ChipVisibleCount) Apply(IReadOnlyList<ActiveAlarm> snapshot)
    {
        lock (_lock)
        {
            // key is (channel, channel name, code); the first occurrence of a key in the snapshot wins.
            var live = new Dictionary<(int, string, string), DateTime>();
            // A later duplicate key in the snapshot is ignored here, so a repeated alarm is judged
            // only by its first SinceUtc.
            foreach (var a in snapshot)
                live.TryAdd((a.Channel, a.ChannelName, a.Code), a.SinceUtc);
            // The keys are copied with ToList before removal because a dictionary cannot be
            // modified while it is being enumerated.
            foreach (var k in _acks.Keys.Where(k => !live.TryGetValue(k, out var since) || !SameRaise(since, _acks[k].SinceUtc)).ToList())
                _acks.Remove(k);
            foreach (var k in _dismissals.Keys.Where(k => !live.TryGetValue(k, out var since) || !SameRaise(since, _dismissals[k])).ToList())
                _dismissals.Remove(k);

            var rows = new List<ActiveAlarmView>(snapshot.Count);
            var chip = 0;
            foreach (var a in snapshot)
            {
                var key = (a.Channel, a.ChannelName, a.Code);
                // After the sweep every remaining dismissal matches its live raise, so presence
                // alone is enough. Duplicate snapshot entries under a visible key each add to
                // the count.
                if (_dismissals.ContainsKey(key))
                {
                    continue;             // dismissed: no row, not counted
                }
                chip++;                   // visible: counted
                // Every snapshot row with an acked key shows the ack, including duplicates of that
                // key.
                var acked = _acks.TryGetValue(key, out var ack);
                rows.Add(new ActiveAlarmView(a.Channel, a.ChannelName, a.Code, a.FriendlyName, a.Category, a.Severity, a.SinceUtc,
                    acked, acked ? ack.Principal : null, acked ? ack.AtUtc : null));
            }
            return (rows, chip);
        }
    }
}
