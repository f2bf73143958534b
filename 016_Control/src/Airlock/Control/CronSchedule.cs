/*
 * Parses five-field cron expressions into per-field tables of allowed values, then tests a local
 * time against them. TryParse fills each table through Fill and returns null if any field is
 * malformed or out of range. Matches only indexes the tables.
 */
namespace Airlock.Control;

/// <summary>
/// Standard five-field cron mini-grammar for channel auto-start schedules:
/// minute hour day-of-month month day-of-week (0..7, Sunday either way),
/// each supporting '*', lists, ranges and '/step'. No month/day name aliases.
/// Empty and invalid expressions yield null from <see cref="TryParse"/>.
/// </summary>
public sealed class CronSchedule
{
    /// <summary>
    /// Each array is indexed by the value itself, so index 0 goes unused for day-of-month and
    /// month.
    /// </summary>
    readonly bool[] _min = new bool[60], _hour = new bool[24], _dom = new bool[32], _month = new bool[13], _dow = new bool[7];

    bool _domAny, _dowAny;

    CronSchedule() {}

    public static CronSchedule? TryParse(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression)) return null;
        var f = expression.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (f.Length != 5) return null;
        var s = new CronSchedule();
        s._domAny = f[2].StartsWith('*');
        s._dowAny = f[4].StartsWith('*');
        if (!Fill(f[0], 0, 59, s._min)) return null;
        if (!Fill(f[1], 0, 23, s._hour)) return null;
        if (!Fill(f[2], 1, 31, s._dom)) return null;
        if (!Fill(f[3], 1, 12, s._month)) return null;
        if (!Fill(f[4], 0, 7, s._dow, dowWrap: true)) return null; // 7 = Sunday alias
        return s;
    }

    /// <summary>
    /// When either day field starts with '*', both day fields must match; otherwise either may. So
    /// "0 9 1 * 1" fires at 09:00 on the 1st and on every Monday.
    /// </summary>
    public bool Matches(DateTime local) =>
        _min[local.Minute] && _hour[local.Hour] && _month[local.Month] &&
        (_domAny || _dowAny
            ? _dom[local.Day] && _dow[(int)local.DayOfWeek]
            : _dom[local.Day] || _dow[(int)local.DayOfWeek]);

    static bool Fill(string field, int lo, int hi, bool[] set, bool dowWrap = false)
    {
        foreach (var part in field.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            int step = 1;
            var p = part;
            int slash = p.IndexOf('/');
            if (slash >= 0)
            {
                if (!int.TryParse(p[(slash + 1)..], out step) || step <= 0) return false;
                p = p[..slash];
            }
            int from, to;
            if (p == "*") { from = lo; to = hi; }
            else if (p.Contains('-'))
            {
                var r = p.Split('-');
                if (r.Length != 2 || !int.TryParse(r[0], out from) || !int.TryParse(r[1], out to)) return false;
            }
            else
            {
                if (!int.TryParse(p, out from)) return false;
                // A bare start with a step runs to the top of the field, so "5/15" in minutes sets
                // 5, 20, 35 and 50.
                to = slash >= 0 ? hi : from;
            }
            if (from < lo || to > hi || from > to) return false;
            for (int v = from; v <= to; v += step)
                set[dowWrap && v == 7 ? 0 : v] = true;
        }
        return true;
    }
}
