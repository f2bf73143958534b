using System.Text.Json;
using LiteDB;

namespace Airlock.Control;

/// <summary>
/// Append-only audit trail in the "audit" collection. Every mutation and every alarm edge is written
/// here; the web UI pages through it and the alarm history is read back from it.
/// </summary>
public sealed class AuditService
{
    private readonly ILiteCollection<AuditEntryDoc> _entries;

    public AuditService(Db db)
    {
        _entries = db.Database.GetCollection<AuditEntryDoc>("audit");
        _entries.EnsureIndex(e => e.Timestamp);
        _entries.EnsureIndex(e => e.Channel);
    }

    /// <summary>An entry written by a named source/principal (rest, gpio, panel, system, ...).</summary>
    public void Write(int channel, string action, string source, string principal, string detail = "{}",
        int depth = 0, int depthAfter = 0)
    {
        Insert(new AuditEntryDoc
        {
            Channel = channel, Action = action, Source = source, Principal = principal,
            Detail = detail, Depth = depth, DepthAfter = depthAfter,
        });
    }

    /// <summary>An entry written for a signed-in user by id, naming what was acted on.</summary>
    public void Write(int channel, string action, long userId, string? target = null, string? detail = null)
    {
        Insert(new AuditEntryDoc
        {
            Channel = channel, Action = action, Source = "rest", Principal = userId.ToString(),
            UserId = userId, Target = target, Detail = detail ?? "{}",
        });
    }

    private void Insert(AuditEntryDoc entry)
    {
        entry.Timestamp = DateTime.UtcNow;
        // A failed audit write is logged, never thrown: the action it records has already happened.
        try { _entries.Insert(entry); }
        catch (Exception ex) { Serilog.Log.Logger.Warning(ex, "audit write failed for {Action}", entry.Action); }
    }

    /// <summary>Newest first; from/to bound the timestamp (UTC), channel matches exactly.</summary>
    public AuditPage Search(DateTime? from, DateTime? to, int? channel, int limit, int offset)
    {
        var q = Query.All(nameof(AuditEntryDoc.Timestamp), Query.Descending);
        IEnumerable<AuditEntryDoc> rows = _entries.Find(q);
        if (from is { } f) rows = rows.Where(e => e.Timestamp.ToUniversalTime() >= f.ToUniversalTime());
        if (to is { } t) rows = rows.Where(e => e.Timestamp.ToUniversalTime() <= t.ToUniversalTime());
        if (channel is { } c) rows = rows.Where(e => e.Channel == c);
        var all = rows.ToList();
        limit = Math.Clamp(limit, 1, 1000);
        offset = Math.Max(0, offset);
        return new AuditPage(all.Count, all.Skip(offset).Take(limit).ToList());
    }

    /// <summary>
    /// Deletes every entry, then records the clear itself so the trail shows who emptied it.
    /// Returns the number of entries removed.
    /// </summary>
    public int ClearHistory(long userId)
    {
        int deleted = _entries.DeleteAll();
        Write(0, "AUDIT_CLEARED", userId, detail: $"{{\"deleted\":{deleted}}}");
        return deleted;
    }

    /// <summary>Deletes entries older than the cutoff (UTC); returns how many went.</summary>
    public int PruneOlderThan(DateTime cutoffUtc) => _entries.DeleteMany(e => e.Timestamp < cutoffUtc);

    /// <summary>
    /// ALARM_RAISED / ALARM_CLEARED entries, newest first. Code is the alarm's number in
    /// <see cref="AlarmCatalog.ByCode"/> order, starting at 1.
    /// </summary>
    public IReadOnlyList<AuditEntryDoc> GetAlarmHistory(int? channel, int? code, int? limit, CancellationToken ct)
    {
        string? wanted = code is { } n && n >= 1 && n <= AlarmCatalog.ByCode.Count
            ? AlarmCatalog.ByCode.Keys.ElementAt(n - 1) : null;
        if (code is not null && wanted is null) return Array.Empty<AuditEntryDoc>();
        int max = Math.Clamp(limit ?? 200, 1, 1000);
        var list = new List<AuditEntryDoc>();
        foreach (var e in _entries.Find(Query.All(nameof(AuditEntryDoc.Timestamp), Query.Descending)))
        {
            ct.ThrowIfCancellationRequested();
            if (e.Action is not ("ALARM_RAISED" or "ALARM_CLEARED")) continue;
            if (channel is { } c && e.Channel != c) continue;
            if (wanted is not null && AlarmCodeOf(e) != wanted) continue;
            list.Add(e);
            if (list.Count >= max) break;
        }
        return list;
    }

    private static string? AlarmCodeOf(AuditEntryDoc e)
    {
        try
        {
            using var doc = JsonDocument.Parse(e.Detail);
            return doc.RootElement.TryGetProperty("alarm", out var a) ? a.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
