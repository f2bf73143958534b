namespace Airlock.AudioIo;

/// <summary>
/// One announced AES67 session: origin address + parsed SDP, with the
/// announcement cadence used to decide expiry.
/// </summary>
public sealed record Aes67Source(
    string Key,
    string Origin,
    Aes67SdpSession Session,
    string Sdp,
    DateTime FirstSeenUtc,
    DateTime LastSeenUtc,
    int AnnounceCount);

/// <summary>
/// A SAP announcer's session table (RFC 2974 section 4): announcements add or
/// refresh sessions and a deletion removes one. Thread-safe - SAP announcements
/// arrive on the receive thread while the API materializes snapshots.
/// </summary>
public sealed class Aes67SourceTable
{
    private readonly Func<DateTime> _now;
    private readonly object _lock = new();
    private readonly Dictionary<string, Entry> _sources = new();

    public Aes67SourceTable(Func<DateTime>? clock = null)
    {
        _now = clock ?? (() => DateTime.UtcNow);
    }

    private sealed class Entry
    {
        public required Aes67Source Source;
        public DateTime PreviousSeenUtc;
    }

    public int Count
    {
        get
        {
            lock (_lock)
            {
                return _sources.Count;
            }
        }
    }

    /// <summary>
    /// Apply one SAP packet. Announcements whose payload isn't a valid AES67
    /// SDP (e.g. v=0-only test announcements) are ignored; deletions remove
    /// the session only when the origin + msg id hash match.
    /// </summary>
    public void Apply(SapMessage message)
    {
        // The key combines origin and message id hash, so the same hash from two origins gives two
        // entries.
        var key = $"{message.OriginatingSource}|{message.MessageIdHash}";

        // A deletion needs no SDP. Deleting an unknown key does nothing.
        if (message.Deletion)
        {
            lock (_lock)
            {
                _sources.Remove(key);
            }
            return;
        }

        // An unparsable announcement does not refresh an existing entry, so that entry can still
        // expire.
        var session = Aes67SdpSession.TryParse(message.Sdp, out var parseError);
        if (session == null)
        {
            return;
        }

        var now = _now();
        lock (_lock)
        {
            if (_sources.TryGetValue(key, out var entry))
            {
                // The previous sighting is kept so that Snapshot can measure this source's
                // announce interval.
                entry.PreviousSeenUtc = entry.Source.LastSeenUtc;
                entry.Source = entry.Source with
                {
                    Session = session,
                    Sdp = message.Sdp,
                    LastSeenUtc = now,
                    AnnounceCount = entry.Source.AnnounceCount + 1,
                };
            }
            else
            {
                // PreviousSeenUtc equals LastSeenUtc, so a source seen once has a zero interval
                // and gets the 60 s floor.
                _sources[key] = new Entry
                {
                    Source = new Aes67Source(key, message.OriginatingSource.ToString(), session, message.Sdp, now, now, 1),
                    PreviousSeenUtc = now,
                };
            }
        }
    }

    /// <summary>
    /// Snapshot of announced sessions, expiring ones silent for three announce
    /// intervals (RFC 2974 section 4.3; the interval is measured per source)
    /// and deleted ones are already gone.
    /// </summary>
    public IReadOnlyList<Aes67Source> Snapshot()
    {
        var now = _now();
        lock (_lock)
        {
            var expired = new List<string>();
            foreach (var (key, entry) in _sources)
            {
                var interval = entry.Source.LastSeenUtc - entry.PreviousSeenUtc;
                // Sources announcing every 30 s time out after 90 s. Sources announcing every 10 s
                // still get 60 s.
                var timeout = TimeSpan.FromSeconds(Math.Max(60, interval.TotalSeconds * 3));
                // The comparison is strict: a source exactly at its timeout survives this
                // snapshot.
                if (now - entry.Source.LastSeenUtc > timeout)
                {
                    expired.Add(key);
                }
            }
            // Keys are collected first because the dictionary cannot be modified while it is being
            // enumerated.
            foreach (var key in expired)
            {
                _sources.Remove(key);
            }

            // A new list is returned, sorted case-insensitively by session name, so callers never
            // hold the locked dictionary.
            return _sources.Values.Select(e => e.Source).OrderBy(s => s.Session.SessionName, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
