using Airlock.Lwrp;
using LiteDB;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Airlock.Control;

/// <summary>Snake engine + shared-session client. Single tick loop below the
/// 1 Hz spec rate. Pattern clones <see cref="ScheduleEngine"/>.</summary>
public sealed class LwrpSnakeEngine : IHostedService
{
    private readonly Db _db;
    private readonly Func<string, string, bool> _send;   // (deviceId, wire) → sent
    private readonly ILogger _log;
    private readonly object _sync = new();
    private readonly HashSet<string> _burstAborted = new();

    /// <summary>Operator policy: append the func=follow modifier on
    /// every automap write. Fixed for the build.</summary>
    public bool AppendFuncFollow { get; init; } = true;

    private CancellationTokenSource? _cts;
    private Task? _tickLoop;

    public LwrpSnakeEngine(
        Db db, AuditService audit, Func<string, string, bool> send, ILogger log)
    {
        _db = db;
        _send = send;
        _log = log;
    }

    public Task StartAsync(CancellationToken ct)
    {
        _cts = new CancellationTokenSource();
        // The loop runs on its own task, so StartAsync returns at once. The first pass happens
        // only after the first wait.
        _tickLoop = Task.Run(() => TickLoopAsync(_cts.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        _cts?.Cancel();
        if (_tickLoop != null)
        {
            // Cancellation ends the loop through NextTick or here. Swallowing it lets StopAsync
            // complete normally.
            try { await _tickLoop; } catch (OperationCanceledException) { }
        }
    }

    private async Task TickLoopAsync(CancellationToken ct)
    {
        while (true)
        {
            if (!await NextTick(ct)) return;
            // Un-abort on every re-apply pass so a device that recovered is
            // written again on the next tick.
            lock (_sync) _burstAborted.Clear();
            ApplyAll();
        }
    }

    private async Task<bool> NextTick(CancellationToken ct)
    {
        // The wait is the smallest ReassertIntervalSec among enabled rules, or 30 when none are
        // enabled, and never less than 5 seconds. For example, rules at 10 and 2 give a 5 s wait.
        // It is read again before every wait, so an edited interval takes effect on the next
        // cycle.
        var interval = _db.LwrpRoutingRules
            .Find(r => r.Enabled)
            .Select(r => r.ReassertIntervalSec)
            .DefaultIfEmpty(30)
            .Min();
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(5, interval)), ct);
            return true;
        }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>Documented re-sync hook; not automatically invoked — the tick
    /// loop re-applies (with burst-abort reset) every cycle. Exposed so the
    /// supervisor/API can request an immediate pass.</summary>
    public void OnSessionStarted(string deviceId)
    {
        // Only this device's abort flag is cleared. Only rules whose destination is this device
        // are applied again.
        lock (_sync) _burstAborted.Remove(deviceId);
        foreach (var rule in _db.LwrpRoutingRules.Find(r => r.Enabled && r.DestDeviceId == deviceId))
            Apply(rule);
    }

    public void OnLine(string deviceId, LwrpLine line)
    {
        // Only error codes 1000, 1001 and 1002 mark the destination as aborted. Other lines are
        // ignored here.
        if (line is ErrorLine { Code: 1000 or 1001 or 1002 })
        {
            lock (_sync) _burstAborted.Add(deviceId);
            _log.Warning("lwrp snake: device {Device} rejected a CFG GPO write; aborting burst, retry next tick",
                deviceId);
        }
    }

    /// <summary>One pass over every enabled rule. A failing rule (bounds,
    /// unknown device) is skipped — it must never starve the other rules.</summary>
    public void ApplyAll()
    {
        foreach (var rule in _db.LwrpRoutingRules.Find(r => r.Enabled))
            Apply(rule);
    }

    /// <summary>Materialise one rule: for each offset,
    /// SRCA = f(source.ip, sourceRangeStart+i), CFG GPO DestRangeStart+i,
    /// abort if the destination session died mid-burst. A SRCA formatter that
    /// yields null (gpiPort &lt; 1) stops the burst without a send.</summary>
    public void Apply(LwrpRoutingRuleDoc rule)
    {
        if (Validate(rule) != null) return;   // unknown device etc → skip quietly
        var src = _db.LwrpDevices.FindById(rule.SourceDeviceId);
        if (src == null) return;              // device deleted since validation
        for (int i = 0; i < rule.Count; i++)
        {
            // The flag is checked before every write. A rejection that arrives mid-burst stops the
            // remaining pins of this rule. It also stops every later rule aimed at the same
            // destination until the next tick clears the set.
            lock (_sync) { if (_burstAborted.Contains(rule.DestDeviceId)) break; }
            int dstIdx = rule.DestRangeStart + i;
            // Offset shifts only the source side. With SourceRangeStart 1, Offset 2,
            // DestRangeStart 5 and Count 2, GPO 5 gets GPI 3 and GPO 6 gets GPI 4.
            int gpiPort = rule.SourceRangeStart + i + rule.Offset;
            string? srca = FormatSrca(rule.AddressMode, src.IpAddress, gpiPort);
            if (srca == null) break;          // gpiPort < 1 — stop without a send
            // A failed send ends this rule's burst only. ApplyAll still runs the following rules.
            if (!_send(rule.DestDeviceId,
                    LwrpCommands.CfgGpoSrca(dstIdx, srca, AppendFuncFollow))) break;
        }
    }

    /// <summary>The SRCA string for a GPI pin → the destination GPO's SRCA.
    /// "ipPort" = "&lt;ip&gt;/&lt;gpiPort&gt;" (Axon 4.7.1
    /// form); "channel" = the bare port number, device lwrpchannel= range
    /// 1–32767. A gpiPort &lt; 1 yields null → caller stops the burst, no send.</summary>
    public static string? FormatSrca(string addressMode, string? sourceIp, int srcIndex) => addressMode switch
    {
        "ipPort" when srcIndex >= 1 => $"{sourceIp}/{srcIndex}",
        "channel" when srcIndex is >= 1 and <= 32767 => srcIndex.ToString(),
        _ => null,
    };

    /// <summary>Rule validation, also used by the HTTP layer's 400 path.
    /// Returns null when valid.</summary>
    public string? Validate(LwrpRoutingRuleDoc r)
    {
        if (r.Count < 1) return "count must be ≥ 1";
        if (r.AddressMode is not ("ipPort" or "channel")) return "invalid address mode — SRCA must be 'ipPort' " +
            "(<ip>/<gpiPort>) or 'channel' (1–32767)";
        var src = _db.LwrpDevices.FindById(r.SourceDeviceId);
        var dst = _db.LwrpDevices.FindById(r.DestDeviceId);
        if (src == null || dst == null) return "unknown source or destination device";
        // This uses the same offset arithmetic as Apply. For example, start 4, offset -2 and count
        // 3 check source indices 2–4.
        int srcStart = r.SourceRangeStart + r.Offset, srcEnd = srcStart + r.Count - 1;
        if (srcStart < 1) return "source range + offset drops below index 1";
        // A capability count of 0 or less skips the upper-bound check. Channel mode is checked
        // against 32767 instead of NGPI.
        if (r.AddressMode == "ipPort" && src.Caps.Ngpi > 0 && srcEnd > src.Caps.Ngpi)
            return $"source GPI range {srcStart}–{srcEnd} exceeds NGPI:{src.Caps.Ngpi}";
        if (r.AddressMode == "channel" && srcEnd > 32767)
            return "source channel range exceeds 32767";
        int dstEnd = r.DestRangeStart + r.Count - 1;
        if (r.DestRangeStart < 1) return "destination range below port 1";
        // The destination range ignores Offset, matching dstIdx in Apply.
        if (dst.Caps.Ngpo > 0 && dstEnd > dst.Caps.Ngpo)
            return $"destination GPO range {r.DestRangeStart}–{dstEnd} exceeds NGPO:{dst.Caps.Ngpo}";
        return null;
    }
}
