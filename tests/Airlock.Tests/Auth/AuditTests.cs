/*
 * Exercises AuditService directly over a fresh database in a temporary folder. One test writes
 * four entries, then checks paging, the time filter and the alarm history. It then prunes by the
 * retention setting and clears the history, which leaves a single AUDIT_CLEARED entry.
 */
using Airlock.Control;

namespace Airlock.Tests.Auth;

/// <summary>The audit trail's search, alarm history, clear and retention rules, on AuditService itself.</summary>
public sealed class AuditTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so the database starts empty.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("airlock-audit-").FullName;
    private readonly Db _db;
    private readonly AuditService _audit;

    public AuditTests()
    {
        _db = new Db(Path.Combine(_dir, "airlock.db"));
        _audit = new AuditService(_db);
    }

    public void Dispose()
    {
        _db.Dispose();
        // An IOException on delete is ignored.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void Audit_SearchPagesAndFilters_AlarmHistory_ClearAndRetention()
    {
        _audit.Write(3, "ALARM_RAISED", "system", "engine", "{\"alarm\":\"ALARM_SOURCE_LOST\"}");
        _audit.Write(3, "ALARM_RAISED", "system", "engine", "{\"alarm\":\"ALARM_FIFO_OVERFLOW\"}");
        // Written at level 0 through a different Write overload, so the level-3 searches below do
        // not count it.
        _audit.Write(0, "STATS_RESET", 7L, "EVENT");
        _audit.Write(3, "DUMP", "rest", "admin", "{}", depth: 120);

        // Filters on level 3 and takes 2 from offset 0: three entries match (two alarms and DUMP),
        // but only two are returned.
        var page = _audit.Search(null, null, 3, 2, 0);
        Assert.Equal(3, page.Total);
        Assert.Equal(2, page.Items.Count);
        Assert.Equal("DUMP", page.Items[0].Action);    // newest first
        Assert.Equal(120, page.Items[0].Depth);
        // A start time one minute ahead matches no entry yet written.
        Assert.Empty(_audit.Search(DateTime.UtcNow.AddMinutes(1), null, null, 10, 0).Items);

        // Alarm codes are numbered in catalog order from 1: ALARM_SOURCE_LOST is the first.
        var lost = _audit.GetAlarmHistory(3, 1, null, CancellationToken.None);
        Assert.Contains("ALARM_SOURCE_LOST", Assert.Single(lost).Detail);
        // With no filters only the two ALARM_RAISED entries count; STATS_RESET and DUMP are not
        // alarms.
        Assert.Equal(2, _audit.GetAlarmHistory(null, null, null, CancellationToken.None).Count);

        var s = _db.GetSettings();
        s.DataLogRetentionDays = 30;
        _db.Settings.Upsert(s);
        // With 30 days of retention, nothing written just now is old enough to prune.
        Assert.Equal(0, new AuditRetentionService(_audit, _db).PruneOnce(DateTime.UtcNow));
        // Seen from 400 days ahead, all four entries are older than 30 days and are pruned.
        Assert.Equal(4, new AuditRetentionService(_audit, _db).PruneOnce(DateTime.UtcNow.AddDays(400)));
        _audit.Write(0, "X", "system", "t");
        // Only the one entry written just before remains to be cleared, so the count is 1.
        Assert.Equal(1, _audit.ClearHistory(9));
        Assert.Equal("AUDIT_CLEARED", Assert.Single(_audit.Search(null, null, null, 10, 0).Items).Action);
    }
}
