using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LiteDB;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// Runs the data routes. Each enabled route forwards the messages of one
/// receiver to its sends (UDP/TCP senders, other receivers, encoder RTP data),
/// delayed by the depth of the bound channel plus the route's
/// <see cref="DataRouteDoc.PostOffsetMs"/>.
///
/// Arm depth, per route:
///   - audio channel: the audio host's <see cref="AudioDepthInfo.DepthMs"/> plus
///     <see cref="AudioDepthInfo.PostCensorOffsetMs"/> (0 while Idle, dropped while Exiting);
///   - video channel: the video host's <see cref="VideoDepthInfo.DepthMs"/>
///     (0 while Live, dropped while RollingOut);
///   - no channel: released after the offset alone.
///
/// A dump cancels pending messages of the channel in the covered span; a cue
/// cancels all pending messages of the channel.
/// </summary>
public sealed class DataRouteManager : IHostedService
{
    /// <summary>
    /// How often the queue is swept for due messages.
    /// </summary>
    public const int SweepIntervalMs = 25;

    private readonly Db db;
    private readonly DataReceiverLogHub hub;
    private readonly Action<Action<DataReceivedEvent>> subscribeMessages;
    private readonly Action<Action<int, Airlock.Engine.ChannelNotification>> subscribeChannelNotifications;
    private readonly Action<Action<int, Airlock.Engine.AudioCommandKind>> subscribeAudioCommands;
    private readonly Func<int, VideoDepthInfo?> videoDepth;
    private readonly Func<int, AudioDepthInfo?> audioDepth;
    private readonly Func<string, string, bool> sendToReceiver;
    private readonly ILogger log;

    public DataRouteManager(Db db, DataReceiverLogHub hub,
                            Action<Action<DataReceivedEvent>> subscribeMessages,
                            Action<Action<int, Airlock.Engine.ChannelNotification>> subscribeChannelNotifications,
                            Action<Action<int, Airlock.Engine.AudioCommandKind>> subscribeAudioCommands,
                            Func<int, VideoDepthInfo?> videoDepth,
                            Func<int, AudioDepthInfo?> audioDepth,
                            Func<string, string, bool> sendToReceiver, ILogger log)
    {
        this.db = db;
        this.hub = hub;
        this.subscribeMessages = subscribeMessages;
        this.subscribeChannelNotifications = subscribeChannelNotifications;
        this.subscribeAudioCommands = subscribeAudioCommands;
        this.videoDepth = videoDepth;
        this.audioDepth = audioDepth;
        this.sendToReceiver = sendToReceiver;
        this.log = log;
        // The queue holds at most 10000 pending entries across all routes.
        _queue = new DelayedReleaseQueue(10000);
    }

    public event Action<string, string, string, int>? DataDelayed;
    public bool ResetStats(string id)
    {
        RouteRuntime? rt;
        // The lookup is done under the lock. ResetStats returns false for routes that are disabled
        // or not yet reconciled.
        lock (_sync) _running.TryGetValue(id, out rt);
        if (rt is null)
        {
            return false;
        }

        rt.ResetStats();
        return true;
    }

    private sealed class RouteRuntime
    {
        /// <summary>
        /// Reconcile replaces Doc while OnMessage, Sweep and Release read it without the lock, so
        /// each reader sees either the old doc or the new one.
        /// </summary>
        public required volatile DataRouteDoc Doc;
        public required List<(DataSendDoc Doc, IDataSender Sender)> Senders;
        public long Released, Cancelled, Dropped;
        public void ResetStats()
        {
            Interlocked.Exchange(ref Released, 0);
            Interlocked.Exchange(ref Cancelled, 0);
            Interlocked.Exchange(ref Dropped, 0);
        }
    }

    private readonly object _sync = new();
    private readonly Dictionary<string, RouteRuntime> _running = new();
    private readonly DelayedReleaseQueue _queue;
    private System.Threading.Timer? _sweep;

    public Task StartAsync(CancellationToken ct)
    {
        // The subscriptions are made before Reconcile. A message that arrives before any route is
        // running matches no route and is not forwarded.
        subscribeMessages(OnMessage);
        subscribeChannelNotifications(OnChannelNotification);
        subscribeAudioCommands(OnAudioCommand);
        Reconcile();
        // The sweep starts only after the routes exist. Its 25 ms period bounds how late a due
        // message can leave.
        _sweep = new System.Threading.Timer(_ => Sweep(), null, SweepIntervalMs, SweepIntervalMs);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        // Stopping the timer first prevents new sweeps. A sweep already running may still release
        // into senders that are about to be disposed.
        _sweep?.Dispose();
        _sweep = null;
        List<RouteRuntime> stopping;
        lock (_sync)
        {
            stopping = _running.Values.ToList();
            _running.Clear();
        }
        foreach (var (_, sender) in stopping.SelectMany(rt => rt.Senders))
        {
            await sender.DisposeAsync();
        }
    }
    /// <summary>
    /// Reconciles the running senders against the db: new/changed routes start,
    /// removed ones stop.
    /// </summary>
    public void Reconcile()
    {
        var wanted = db.DataRoutes.Find(r => r.Enabled)
                       .ToDictionary(r => r.Id);
        var stopping = new List<RouteRuntime>();
        lock (_sync)
        {
            foreach (var (id, rt) in _running.ToList())
            {
                // Only a change to the send list restarts a route. Channel or offset edits just
                // swap the doc, so open connections and queued messages survive them.
                if (!wanted.TryGetValue(id, out var doc) || SendsChanged(rt.Doc, doc))
                {
                    stopping.Add(rt);
                    _running.Remove(id);
                    continue;
                }
                // keep the latest doc (channel/offset may have changed)
                rt.Doc = doc;
                wanted.Remove(id);
            }
            foreach (var doc in wanted.Values)
            {
                _running[doc.Id] = Start(doc);
            }
        }
        foreach (var (_, sender) in stopping.SelectMany(rt => rt.Senders))
        {
            // Disposal is not awaited and runs outside the lock. Old senders may still be closing
            // while replacements for a changed route are already starting.
            sender.DisposeAsync().AsTask();
        }
    }
    private static bool SendsChanged(DataRouteDoc a, DataRouteDoc b) =>
        a.Sends.Count != b.Sends.Count ||
        a.Sends.Zip(b.Sends).Any(p => p.First.Kind != p.Second.Kind || p.First.Host != p.Second.Host ||
                                       p.First.Port != p.Second.Port || p.First.ReceiverId != p.Second.ReceiverId ||
                                       p.First.InitMessage != p.Second.InitMessage ||
                                       p.First.AppendNewline != p.Second.AppendNewline || p.First.Enabled != p.Second.Enabled || p.First.EncoderId != p.Second.EncoderId || p.First.StreamId != p.Second.StreamId);

    private RouteRuntime Start(DataRouteDoc doc)
    {
        var senders = new List<(DataSendDoc, IDataSender)>();
        // Receiver and rtpData sends get no sender object. Release reads them from the current doc
        // each time, so they are never started or disposed here.
        foreach (var s in doc.Sends.Where(s => s.Enabled && s.Kind != "receiver" && s.Kind != "rtpData"))
        {
            IDataSender sender = s.Kind == "udpOut"
                ? new UdpDataSender(s, log)
                : new TcpDataSender(s, log);
            sender.Start();
            senders.Add((s, sender));
        }
        log.Information("data route {Id} starting: receiver {Receiver} → {Target}, {Sends} send(s)",
            doc.Id, doc.ReceiverId,
            doc.ChannelId is int ch ? $"ch{ch}" : "passthrough", senders.Count);
        return new RouteRuntime { Doc = doc, Senders = senders };
    }

    private void OnMessage(DataReceivedEvent e)
    {
        List<RouteRuntime> routes;
        lock (_sync)
        {
            // The list is taken under the lock, and depth lookups and queueing run outside it, so
            // slow callbacks do not block Reconcile.
            routes = _running.Values.Where(rt => rt.Doc.ReceiverId == e.ReceiverId).ToList();
        }
        foreach (var rt in routes)
        {
            var depth = ArmDepthMs(rt.Doc);
            if (depth is null)
            {
                Interlocked.Increment(ref rt.Dropped);
                continue;
            }
            // Worked example: an audio depth of 8000 ms plus a PostOffsetMs of -500 queues the
            // message for 7500 ms. A negative offset larger than the depth brings the total to
            // zero or below, and the message is released at once.
            var releaseMs = depth.Value + rt.Doc.PostOffsetMs;
            if (releaseMs <= 0)
            {
                // -1 stands for "no channel". Release publishes it as "direct", and no
                // channel-scoped cancel matches it.
                Release(rt, e, rt.Doc.ChannelId ?? -1);
            }
            else if (!_queue.Enqueue(Environment.TickCount64 + (long)releaseMs, rt.Doc.Id, rt.Doc.ChannelId ?? -1, e))
            {
                log.Warning("data route queue at capacity — oldest entry evicted (route {Id})", rt.Doc.Id);
            }
        }
    }

    /// <summary>
    /// Depth to arm a message with (null = drop).
    /// Audio: 0 while Idle, null while Exiting, otherwise the audio host's
    /// <see cref="AudioDepthInfo.DepthMs"/> + <see cref="AudioDepthInfo.PostCensorOffsetMs"/>;
    /// no audio host: 0.
    /// Video: 0 while Live, null while RollingOut, otherwise the video host's
    /// <see cref="VideoDepthInfo.DepthMs"/>; no video host: null.
    /// No channel: 0 (immediate).
    /// </summary>
    private double? ArmDepthMs(DataRouteDoc doc)
    {
        if (doc.ChannelId is not int chId)
        {
            return 0;
        }
        // A channel id missing from the db falls through to the video branch.
        if (db.Channels.FindById(chId)?.Kind == ChannelKind.Audio)
        {
            if (audioDepth(chId) is not { } ainfo)
            {
                // With no audio host the message passes straight through. A video channel with no
                // video host drops it instead.
                return 0;
            }
            return ainfo.State switch
            {
                "Idle" => 0,
                "Exiting" => null,
                _ => ainfo.DepthMs + ainfo.PostCensorOffsetMs,
            };
        }
        if (videoDepth(chId) is not { } info)
        {
            return null;
        }
        return info.State switch
        {
            "Live" => 0,
            "RollingOut" => null,
            _ => info.DepthMs,
        };
    }

    private void Sweep()
    {
        foreach (var e in _queue.TakeDue(Environment.TickCount64))
        {
            RouteRuntime? rt;
            lock (_sync)
            {
                _running.TryGetValue(e.RouteId, out rt);
            }
            // Entries of a route that stopped after queueing are discarded here. They are not
            // counted as released, cancelled or dropped.
            if (rt is not null)
            {
                Release(rt, e.Msg, e.ChannelId);
            }
        }
    }

    /// <summary>
    /// While this returns true, released messages are not sent out (they are
    /// still counted and published).
    /// </summary>
    public Func<bool>? SuppressSends { get; set; }
    /// <summary>
    /// Sends a message up an encoder's RTP data stream — set by hosting glue.
    /// (encoderId, streamId, text).
    /// </summary>
    public Func<int, byte, string, bool>? SendToEncoder { get; set; }

    private void Release(RouteRuntime rt, DataReceivedEvent e, int channelId)
    {
        // When SuppressSends is unset, sends go out. The counters and hub publishing below run in
        // either case.
        if (SuppressSends?.Invoke() != true)
        {
            foreach (var (_, sender) in rt.Senders)
            {
                sender.Send(e.Text);
            }
            foreach (var s in rt.Doc.Sends.Where(s => s.Enabled && s.Kind == "receiver"))
            {
                sendToReceiver(s.ReceiverId, e.Text);
            }
            foreach (var s in rt.Doc.Sends.Where(s => s.Enabled && s.Kind == "rtpData"))
            {
                // The byte cast keeps only the low 8 bits of StreamId. Worked example: 300 becomes
                // 44.
                SendToEncoder?.Invoke(s.EncoderId, (byte)s.StreamId, e.Text);
            }
        }
        Interlocked.Increment(ref rt.Released);
        hub.PublishTx(e.ReceiverId, e.ReceiverName,
            channelId >= 0 ? $"ch{channelId}" : "direct", e.Text);
        DataDelayed?.Invoke(e.ReceiverName, e.Source, e.Text, channelId);
    }

    /// <summary>
    /// A video frame skip drops frames SkipFirst..SkipLast at the current depth;
    /// pending messages in that span are cancelled.
    /// </summary>
    private void OnChannelNotification(int channelId, Airlock.Engine.ChannelNotification n)
    {
        if (n.Event != Airlock.Engine.ChannelEvent.VideoFrameSkip)
        {
            return;
        }
        if (videoDepth(channelId) is not { } info)
        {
            return;
        }
        // A negative SkipFirst means no frames were skipped. Worked example: SkipFirst 10,
        // SkipLast 14 and FrameMs 40 give 5 × 40 = 200 ms.
        var rolledMs = n.SkipFirst >= 0
            ? (n.SkipLast - n.SkipFirst + 1) * info.FrameMs
            : 0;
        if (rolledMs <= 0)
        {
            return;
        }
        // Messages due between now + DepthMs and now + DepthMs + rolledMs line up with the skipped
        // frames.
        CancelSpan(channelId, info.DepthMs, info.DepthMs + rolledMs);
    }

    /// <summary>
    /// Audio-dump cancel: a dump of DumpSizeMs (or the delay size when that is
    /// 0) cancels the messages at depth [DepthMs + PostCensorOffsetMs − dump,
    /// DepthMs + PostCensorOffsetMs]; a cue cancels
    /// all pending messages of the channel. Other commands cancel nothing.
    /// </summary>
    private void OnAudioCommand(int channelId, Airlock.Engine.AudioCommandKind kind)
    {
        if (kind is not (Airlock.Engine.AudioCommandKind.Dump or Airlock.Engine.AudioCommandKind.Cue))
        {
            return;
        }

        if (kind == Airlock.Engine.AudioCommandKind.Cue)
        {
            // A cue clears the channel's pending messages regardless of their due time.
            var all = _queue.CancelAll(channelId);
            if (all > 0)
            {
                NoteCancelled(channelId, all);
            }
            return;
        }
        if (audioDepth(channelId) is not { } info)
        {
            return;
        }
        var spec = db.Channels.FindById(channelId)?.Audio;     // dump depth from the channel's audio settings
        // Worked example: DumpSizeMs 0 with DelaySizeMs 6000 cancels 6000 ms; DumpSizeMs 2000
        // cancels 2000 ms. A channel without audio settings gives 0, and nothing is cancelled.
        var depthMs = spec is not null ? spec.DumpSizeMs > 0 ? spec.DumpSizeMs : spec.DelaySizeMs : 0; // DumpSizeMs, 0 = the delay depth
        if (depthMs <= 0)
        {
            return;
        }
        // The lower bound is clamped to zero. Worked example: with DepthMs 3000, no post-censor
        // offset and a 5000 ms dump, the window is [0, 3000].
        var after = Math.Max(0, info.DepthMs + info.PostCensorOffsetMs - depthMs);
        CancelSpan(channelId, after, info.DepthMs + info.PostCensorOffsetMs);
    }

    /// <summary>
    /// Cancels the channel's pending messages due between now + depthAfterMs
    /// and now + depthBeforeMs.
    /// </summary>
    private void CancelSpan(int channelId, double depthAfterMs, double depthBeforeMs)
    {
        {
            var now = Environment.TickCount64;
            // The casts truncate fractional milliseconds before the window is applied.
            var count = _queue.CancelWindow(channelId, now + (long)depthAfterMs, now + (long)depthBeforeMs);
            if (count > 0)
            {
                NoteCancelled(channelId, count);
            }
        }
    }

    private void NoteCancelled(int channelId, int count)
    {
        log.Information("data routes: {Count} pending message(s) cancelled by dump on ch{Channel}", count, channelId);
        lock (_sync)
        {
            foreach (var rt in _running.Values.Where(rt => rt.Doc.ChannelId == channelId))
            {
                // count is the total for the channel, and every running route bound to that
                // channel has the full count added.
                Interlocked.Add(ref rt.Cancelled, count);
            }
        }
    }

    public IReadOnlyList<DataRouteStatus> Statuses()
    {
        Dictionary<string, RouteRuntime> running;
        lock (_sync)
        {
            running = new Dictionary<string, RouteRuntime>(_running);
        }
        var receiverNames = db.DataReceivers.FindAll().ToDictionary(r => r.Id, r => r.Name);
        return db.DataRoutes.FindAll().OrderBy(r => r.ReceiverId).Select(doc =>
        {
            running.TryGetValue(doc.Id, out var rt);
            var kind = doc.ChannelId is int c
                ? db.Channels.FindById(c)?.Kind == ChannelKind.Audio ? "audio" : "video"
                : "none";
            return new DataRouteStatus(doc.Id, doc.ReceiverId, receiverNames.GetValueOrDefault(doc.ReceiverId, "?"),
                doc.ChannelId, kind,
                doc.PostOffsetMs, doc.Enabled,
                rt is null ? 0 : _queue.CountFor(doc.Id),
                rt?.Released ?? 0, rt?.Cancelled ?? 0, rt?.Dropped ?? 0,
                doc.Sends.Select(s =>
                {
                    if (s.Kind == "receiver")
                        return new DataSendStatus(s.Id, s.Kind, "", 0, s.ReceiverId,
                            receiverNames.GetValueOrDefault(s.ReceiverId, "?"), null, s.AppendNewline, s.Enabled,
                            rt is null || !s.Enabled ? "Disabled" : "Linked", 0, 0);
                    if (s.Kind == "rtpData")
                        return new DataSendStatus(s.Id, s.Kind, "", 0, "", "", null, s.AppendNewline, s.Enabled,
                            rt is null || !s.Enabled ? "Disabled" : "Linked", s.EncoderId, s.StreamId);
                    // When no sender matches, the default tuple's Sender is null, and the send
                    // reports "Disabled".
                    var sender = rt?.Senders.FirstOrDefault(p => p.Doc.Id == s.Id).Sender;
                    return new DataSendStatus(s.Id, s.Kind, s.Host, s.Port, "", "", s.InitMessage,
                        s.AppendNewline, s.Enabled, sender?.State ?? "Disabled", 0, 0);
                }).ToList());
        }).ToList();
    }
}

public class DataRouteDoc
{
    public string Id { get; set; } = "";
    public string ReceiverId { get; set; } = "";
    /// <summary>
    /// Channel whose depth the route follows: audio follows the audio host's
    /// depth, video the video host's depth. Null = no channel binding: messages
    /// are released after PostOffsetMs alone.
    /// </summary>
    public int? ChannelId { get; set; }
    public int PostOffsetMs { get; set; }
    public bool Enabled { get; set; } = true;
    public List<DataSendDoc> Sends { get; set; } = new();
}

public class DataSendDoc
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "tcpOut"; // receiver | udpOut | tcpOut | rtpData
    public string Host { get; set; } = "";
    /// <summary>
    /// Target receiver id for a "receiver" send.
    /// </summary>
    public string ReceiverId { get; set; } = "";
    public int Port { get; set; }
    /// <summary>
    /// RTP data send: the encoder and the stream id the message is sent to.
    /// </summary>
    public int EncoderId { get; set; }
    public int StreamId { get; set; }
    public string? InitMessage { get; set; }
    public bool AppendNewline { get; set; } = true;
    public bool Enabled { get; set; } = true;
}
