/*
 * Helpers that the endpoints and service wiring share: reading the signed-in user for audit rows,
 * building the GPO driver and the delay relay from the running services, serving the receiver-log
 * WebSocket, checking alert targets, listing the SNMP MIB and rendering Prometheus metrics. The
 * two factories lean on each other: the relay takes the driver's FirePulse and Converge, while the
 * driver reaches the relay only through a lambda that resolves it when called. Because of that,
 * resolving either one does not loop. Each factory's subscribe callback hooks NotificationRaised
 * on the channels that exist when the callback runs.
 */
using System.Net.Mail;
using System.Security.Claims;
using System.Text;
using Airlock.Control;
using Airlock.Engine;

partial class Program
{
    /// <summary>The signed-in user's name (the token's "name" claim), as the audit log records the principal.</summary>
    internal static string Actor(ClaimsPrincipal user) => user.Identity?.Name ?? "unknown";

    /// <summary>The signed-in user's numeric key (the token's "sub" claim), as the audit log records the user.</summary>
    internal static long UserId(ClaimsPrincipal user) => long.Parse(user.FindFirst("sub")!.Value);

    /// <summary>
    /// The GPO driver, reading channel state, delay depth and audio flags from the running services.
    /// The delay relay is resolved on first use, since it is itself built on this driver.
    /// </summary>
    private static LwrpGpoDriver CreateLwrpGpoDriver(IServiceProvider sp)
    {
        // Both are captured by the lambdas below, so the driver reads live channel and audio state
        // on each call and no snapshot is taken here.
        var ch = sp.GetRequiredService<ChannelManager>();
        var audioDelay = sp.GetRequiredService<AudioDelayService>();
        // An unknown channel gives a null state, and an audio channel that is not running gives
        // null state and flags, so the driver can tell "no value" from a real state.
        return new LwrpGpoDriver(
            sp.GetRequiredService<Db>(),
            sp.GetRequiredService<AuditService>(),
            id => ch.Get(id)?.ActiveCore.State,
            id => audioDelay.Status(id) is { Running: true } s ? s.State : null,
            () => sp.GetRequiredService<AlarmSnapshotProvider>().Snapshot().Count > 0,
            sp.GetRequiredService<LwrpDeviceManager>().TrySend,
            handler =>
            {
                // Only channels present when the driver invokes this callback get the handler.
                foreach (var runtime in ch.Channels.Values)
                {
                    runtime.NotificationRaised += handler;
                }
            },
            sp.GetRequiredService<Serilog.ILogger>(),
            (id, index) => sp.GetRequiredService<GpioDelayRelay>().StaticActive(id, index),
            subscribeAudioState: handler => audioDelay.StateChanged += handler,
            subscribeAudioCommands: handler => audioDelay.CommandSent += handler,
            audioFlags: id => audioDelay.Status(id) is { Running: true } s
                ? (s.CoughActive, s.CensorActive, s.PostCoughActive, s.PostCensorActive)
                : null);
    }

    /// <summary>
    /// The delay relay is built on the driver, so resolving it here resolves the driver first; the
    /// driver's own lambda into the relay resolves lazily, which keeps the two from recursing.
    /// </summary>
    private static GpioDelayRelay CreateGpioDelayRelay(IServiceProvider sp)
    {
        var ch = sp.GetRequiredService<ChannelManager>();
        var audioDelay = sp.GetRequiredService<AudioDelayService>();
        var database = sp.GetRequiredService<Db>();
        // Resolved eagerly: FirePulse and Converge are bound as method groups on this instance.
        var driver = sp.GetRequiredService<LwrpGpoDriver>();
        // Video depth in ms is Depth / EffectiveFps * 1000; for example, 150 frames at 25 fps
        // gives 6000. A missing channel or an fps of zero gives null, which also avoids dividing
        // by zero. A channel with no audio config has a post-censor offset of 0.
        return new GpioDelayRelay(
            database,
            sp.GetRequiredService<AuditService>(),
            id => ch.Get(id)?.ActiveCore.State,
            id => ch.Get(id) is { } runtime && runtime.EffectiveFps > 0
                ? (int)(runtime.ActiveCore.Depth / runtime.EffectiveFps * 1000d)
                : null,
            audioDelay.Status,
            id => database.Channels.FindById(id)?.Audio?.PostCensorOffsetMs ?? 0,
            driver.FirePulse,
            driver.Converge,
            handler =>
            {
                foreach (var runtime in ch.Channels.Values)
                {
                    runtime.NotificationRaised += handler;
                }
            },
            sp.GetRequiredService<Serilog.ILogger>());
    }

    /// <summary>/ws/receivers/log: subscribes the WebSocket to <see cref="DataReceiverLogHub"/>'s receiver events.</summary>
    private static async Task<IResult> ServeReceiverLogSocket(HttpContext http, DataReceiverLogHub hub)
    {
        // A plain HTTP request gets 200 with no socket, not an error.
        if (!http.WebSockets.IsWebSocketRequest) return Results.Ok();
        using var ws = await http.WebSockets.AcceptWebSocketAsync();
        // Returns only when the hub stops serving or the request aborts; the socket is disposed
        // after that.
        await hub.ServeAsync(ws, http.RequestAborted);
        // The WebSocket has already written the response, so nothing more is sent.
        return Results.Empty;
    }

    /// <summary>Checks an alert group's targets: every e-mail address must parse, every webhook must be an http(s) URL.</summary>
    internal static class AlertTargets
    {
        /// <summary>
        /// Returns null when every target passes, or the message for the first bad one. A null list
        /// counts as empty.
        /// </summary>
        public static string? Validate(IEnumerable<string>? emails, IEnumerable<string>? webhookUrls)
        {
            foreach (var e in emails ?? [])
            {
                if (!MailAddress.TryCreate(e, out _)) return $"invalid e-mail address '{e}'";
            }
            foreach (var u in webhookUrls ?? [])
            {
                if (!Uri.TryCreate(u, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    return $"invalid webhook URL '{u}'";
            }
            return null;
        }
    }

    /// <summary>The read-only management information base the SNMP agent serves under its root OID.</summary>
    internal static class AirlockMib
    {
        /// <summary>
        /// Appends the leaf arcs to the agent's root, so Oid(10, 1, 4) is the root followed by
        /// ".10.1.4".
        /// </summary>
        private static string Oid(params uint[] leaf) => string.Join('.', SnmpAgentService.OidRoot.Concat(leaf));

        /// <summary>
        /// Scalars end in .0, and per-channel columns sit under 10.1.n. Only lockState is listed as
        /// read-write.
        /// </summary>
        public static readonly IReadOnlyList<object> Definitions =
        [
            new { oid = Oid(1, 0), name = "alarmCount", type = "Integer32" },
            new { oid = Oid(2, 0), name = "criticalAlarmCount", type = "Integer32" },
            new { oid = Oid(3, 0), name = "warningAlarmCount", type = "Integer32" },
            new { oid = Oid(4, 0), name = "overallState", type = "Integer32", values = "0 ok, 1 warning, 2 critical" },
            new { oid = Oid(5, 0), name = "redundancyRole", type = "Integer32", values = "0 standalone, 1 primary, 2 backup" },
            new { oid = Oid(6, 0), name = "licenseValid", type = "Integer32" },
            new { oid = Oid(7, 0), name = "watchdogState", type = "Integer32" },
            new { oid = Oid(10, 1, 1), name = "channelName", type = "OctetString" },
            new { oid = Oid(10, 1, 2), name = "channelKind", type = "Integer32", values = "0 video, 1 audio" },
            new { oid = Oid(10, 1, 3), name = "channelState", type = "Integer32" },
            new { oid = Oid(10, 1, 4), name = "delayDepthMs", type = "Integer32" },
            new { oid = Oid(10, 1, 5), name = "channelAlarmCount", type = "Integer32" },
            new { oid = Oid(10, 1, 6), name = "channelAlarmState", type = "Integer32" },
            new { oid = Oid(10, 1, 7), name = "channelAlarmCodes", type = "OctetString" },
            new { oid = Oid(10, 1, 8), name = "censorActive", type = "Integer32" },
            new { oid = Oid(10, 1, 9), name = "coughActive", type = "Integer32" },
            new { oid = Oid(10, 1, 10), name = "encodeState", type = "Integer32" },
            new { oid = Oid(10, 1, 11), name = "delayHighWater", type = "Integer32" },
            new { oid = Oid(10, 1, 12), name = "lockState", type = "Integer32", access = "read-write" },
        ];
    }

    /// <summary>Production metrics in the Prometheus text format: per-channel counters and the delay depth gauge.</summary>
    internal static class MetricsService
    {
        /// <summary>
        /// Each channel's counters are snapshotted once, in channel-id order, so every metric in
        /// one render reads the same snapshot.
        /// </summary>
        public static string Render(ChannelManager channels)
        {
            var sb = new StringBuilder();
            var rows = channels.Channels.OrderBy(kv => kv.Key)
                .Select(kv => (Id: kv.Key, Core: kv.Value.ActiveCore))
                .Select(c => (c.Id, Snap: c.Core.Counters.Snapshot(c.Core.Depth)))
                .ToList();
            // Writes the TYPE line, then one sample per channel, for example:
            // airlock_drops_total{channel="3"} 12.
            void Metric(string name, string type, Func<CounterSnapshot, long> value)
            {
                sb.Append("# TYPE airlock_").Append(name).Append(' ').Append(type).Append('\n');
                foreach (var r in rows)
                    sb.Append("airlock_").Append(name).Append("{channel=\"").Append(r.Id).Append("\"} ").Append(value(r.Snap)).Append('\n');
            }
            Metric("frames_in_total", "counter", c => c.FramesIn);
            Metric("frames_out_total", "counter", c => c.FramesOut);
            Metric("audio_frames_in_total", "counter", c => c.AudioFramesIn);
            Metric("audio_frames_out_total", "counter", c => c.AudioFramesOut);
            Metric("drops_total", "counter", c => c.Drops);
            Metric("hold_repeats_total", "counter", c => c.HoldRepeats);
            // A gauge counted in frames, not milliseconds, taken from the active core's depth at
            // snapshot time.
            Metric("pipeline_depth_frames", "gauge", c => c.DepthFrames);
            return sb.ToString();
        }
    }
}
