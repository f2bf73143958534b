using System.Collections.Concurrent;
using System.Reflection;
using Airlock.Streaming;

namespace Airlock.Control;

/// <summary>
/// Whole-channel counter resets (<c>POST /api/channels/{id}/counters/reset</c>).
/// Status DTOs carry the numbers an operator watches — the decode counters, the encode
/// counters, and the per-output stream counters — and all of them grow monotonically
/// while the chain runs, with no other way to zero them except restarting the channel.
/// The wire payload has to stay unchanged for existing clients, so the reset keeps its
/// own baseline map instead — what an operator sees is the change since the reset was
/// requested.
/// </summary>
public static class CounterReset
{
    /// <summary>
    /// Reflection results per DTO type are cached, since status reads can be frequent.
    /// </summary>
    static readonly ConcurrentDictionary<Type, PropertyInfo[]> Cache = new();

    /// <summary>
    /// Integer diagnostics that are NOT running totals. `LastSpliceEventId` /
    /// `LastSplicePts90k` identify the last splice the transport actually applied —
    /// zeroing them would be wrong.
    /// </summary>
    public static readonly IReadOnlySet<string> NotCounters = new HashSet<string>(StringComparer.Ordinal)
    {
        "EncodeStatus.LastSpliceEventId",
        "EncodeStatus.LastSplicePts90k",
    };

    /// <summary>The long-typed (counter) properties of a status DTO.</summary>
    public static PropertyInfo[] CountersOf(Type t) => Cache.GetOrAdd(t, type =>
    {
        var all = new List<PropertyInfo>();
        all.AddRange(type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.PropertyType == typeof(long) && p.CanRead)
            .Where(p => !NotCounters.Contains(type.Name + "." + p.Name)));
        return all.ToArray();
    });

    /// <summary>Captures the current counter values of a status DTO as a reset baseline.</summary>
    public static Dictionary<string, long> Snapshot(object? status)
    {
        var baseline = new Dictionary<string, long>(StringComparer.Ordinal);
        if (status is null) return baseline;
        foreach (var p in CountersOf(status.GetType()))
            baseline[p.Name] = (long)(p.GetValue(status) ?? 0L);
        return baseline;
    }

    /// <summary>
    /// Returns a copy of <paramref name="status"/> with every counter reduced by
    /// <paramref name="baseline"/>. If any counter has fallen below its baseline (a request
    /// landing while a chain is rebuild-down, when the counter the baseline was captured
    /// from and the one now read are two different totals), the status passes through
    /// unchanged.
    /// </summary>
    public static T Apply<T>(T status, Dictionary<string, long> baseline) where T : class
    {
        // An empty baseline means no reset has been requested.
        if (status is null || baseline is null || baseline.Count == 0) return status;
        var props = CountersOf(status.GetType());
        // A counter below its baseline means the chain was rebuilt after the reset:
        // the current values are passed through untouched.
        foreach (var p in props)
            if (baseline.TryGetValue(p.Name, out long b) && ((long?)p.GetValue(status) ?? 0L) < b) return status;
        // Needs a public parameterless constructor on the runtime type; properties without a
        // setter keep that constructor's defaults in the copy.
        var copy = (T)Activator.CreateInstance(status.GetType())!;
        foreach (var p in status.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!p.CanRead || !p.CanWrite) continue;
            object? v = p.GetValue(status);
            if (p.PropertyType == typeof(long) && baseline.TryGetValue(p.Name, out long base_))
                v = ((long?)v ?? 0L) - base_;
            p.SetValue(copy, v);
        }
        return copy;
    }

    /// <summary>Applies one named baseline value to a captured counter value (test seam).</summary>
    public static long Sub(long current, Dictionary<string, long>? baseline, string name) =>
        baseline is not null && baseline.TryGetValue(name, out long b) && current >= b ? current - b : current;

    /// <summary>
    /// The per-output counters are keyed by output kind + name, not name alone — the same
    /// configured label can exist once as UDP and once as SRT, and the two are independent
    /// totals.
    /// </summary>
    static string OutputKey(OutputMonitoringStatus o) => o.Kind + "|" + o.Name;

    /// <summary>
    /// Per-output stream counters, captured for the same purpose as the channel-wide
    /// baseline. `Reconnects` is carried along with bytes and errors — it is the same kind
    /// of cumulative counter and zeroing it alongside the rest is the honest reading of
    /// "the outputs' counts were cleared".
    /// </summary>
    public readonly record struct OutputCounters(long BytesSent, int ErrorCount, int Reconnects);

    /// <param name="outputs">The aggregator's current per-output view for one channel.</param>
    public static Dictionary<string, OutputCounters> SnapshotOutputs(IEnumerable<OutputMonitoringStatus> outputs)
    {
        var map = new Dictionary<string, OutputCounters>(StringComparer.Ordinal);
        // A null sequence yields an empty map, which later disables output adjustment.
        foreach (var o in outputs ?? [])
            map[OutputKey(o)] = new OutputCounters(o.BytesSent, o.ErrorCount, o.Reconnects);
        return map;
    }

    /// <summary>
    /// Subtraction against the captured per-output totals. A counter that has fallen below
    /// its baseline, or an output that has no baseline entry, passes through untouched —
    /// matching <see cref="Apply{T}"/>'s channel-wide behaviour of leaving current values
    /// intact until reality catches up.
    /// </summary>
    public static IReadOnlyList<OutputMonitoringStatus> ApplyOutputs(
        IReadOnlyList<OutputMonitoringStatus> outputs,
        Dictionary<string, OutputCounters> baseline)
    {
        if (baseline is null || baseline.Count == 0 || outputs.Count == 0) return outputs;
        var list = new List<OutputMonitoringStatus>(outputs.Count);
        foreach (var o in outputs)
        {
            // Checked per output, unlike Apply, so one rebuilt output leaves its neighbours
            // adjusted.
            if (!baseline.TryGetValue(OutputKey(o), out var b)
                || o.BytesSent < b.BytesSent
                || o.ErrorCount < b.ErrorCount
                || o.Reconnects < b.Reconnects)
            {
                list.Add(o);
                continue;
            }
            // Every non-counter field is copied by hand; a field added to OutputMonitoringStatus
            // and not listed here is lost on reset outputs.
            list.Add(new OutputMonitoringStatus
            {
                Kind = o.Kind,
                Name = o.Name,
                State = o.State,
                Connected = o.Connected,
                BitrateKbps = o.BitrateKbps,
                BytesSent = o.BytesSent - b.BytesSent,
                LastSuccessUtc = o.LastSuccessUtc,
                LastErrorUtc = o.LastErrorUtc,
                LastError = o.LastError,
                ErrorCount = o.ErrorCount - b.ErrorCount,
                Reconnects = o.Reconnects - b.Reconnects,
            });
        }
        return list;
    }
}
