using System;
using System.Collections.Generic;
using System.Linq;
using Airlock.Aes67;

namespace Airlock.Control;

/// <summary>Per-route delayed-release window. FIFO list of (due tick, route id, channel id, DataReceivedEvent) entries waiting to be released once their due tick is reached.</summary>
public sealed class DelayedReleaseQueue
{
    /// <summary>
    /// Shared across all routes and channels, so one busy route can evict another route's oldest
    /// entries.
    /// </summary>
    private readonly int maxEntries;
    private readonly object _sync = new();
    private readonly List<Entry> _entries = new();

    public DelayedReleaseQueue(int maxEntries = 10_000) => this.maxEntries = maxEntries;

    public readonly record struct Entry(long DueTick, string RouteId, int ChannelId, DataReceivedEvent Msg);

    public int Count { get { lock (_sync) return _entries.Count; } }

    public int CountFor(string routeId) { lock (_sync) return _entries.Count(e => e.RouteId == routeId); }

    /// <summary>Enqueue a pending release. Returns false if the bounded entry cap was hit and the oldest entry was dropped to make room. The new entry is always retained.</summary>
    public bool Enqueue(long dueTick, string routeId, int channelId, DataReceivedEvent msg)
    {
        lock (_sync)
        {
            // At the cap the entry at index 0, the earliest enqueued, is evicted, so with
            // maxEntries 10,000 the 10,001st call drops the first and returns false.
            bool dropped = _entries.Count >= maxEntries;
            if (dropped)
            {
                _entries.RemoveAt(0);
            }
            _entries.Add(new Entry(dueTick, routeId, channelId, msg));
            return !dropped;
        }
    }

    /// <summary>Pop entries whose DueTick is at or before <paramref name="nowTick"/>, preserving enqueue order.</summary>
    public List<Entry> TakeDue(long nowTick)
    {
        lock (_sync)
        {
            List<Entry>? due = null;
            // Walking backwards keeps the indices of entries not yet visited valid after RemoveAt.
            // Inserting each due entry at the front restores enqueue order, so the result matches
            // list order even when due ticks are out of order.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                if (_entries[i].DueTick <= nowTick)
                {
                    (due ??= new List<Entry>()).Insert(0, _entries[i]);
                    _entries.RemoveAt(i);
                }
            }
            return due ?? new List<Entry>();
        }
    }

    /// <summary>Removes queued entries for the given channel whose DueTick falls in the interval (<paramref name="dueFromExclusiveTick"/>, <paramref name="dueToInclusiveTick"/>].</summary>
    public int CancelWindow(int channelId, long dueFromExclusiveTick, long dueToInclusiveTick)
    {
        lock (_sync)
        {
            // The window is half-open, so with bounds 100 and 200 an entry due at 100 stays and
            // one due at 200 is removed.
            return _entries.RemoveAll(e => e.ChannelId == channelId && e.DueTick > dueFromExclusiveTick && e.DueTick <= dueToInclusiveTick);
        }
    }

    /// <summary>Purge every queued entry for a channel.</summary>
    public int CancelAll(int channelId)
    {
        lock (_sync)
        {
            return _entries.RemoveAll(e => e.ChannelId == channelId);
        }
    }
}
