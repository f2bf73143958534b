using System.Collections.Generic;

namespace Airlock.Control;

/// <summary>
/// The runtime status of one data route: its configuration, its send counters
/// and the planned sends currently queued for it.
/// </summary>
/// <param name="Id">The route identifier.</param>
/// <param name="ReceiverId">The receiver the route drives.</param>
/// <param name="ReceiverName">The receiver's display name.</param>
/// <param name="ChannelId">The trigger channel, or null when the route has none.</param>
/// <param name="ChannelKind">The kind of trigger channel.</param>
/// <param name="PostOffsetMs">The configured delay, in milliseconds, added after each source fires.</param>
/// <param name="Enabled">Whether the route is enabled.</param>
/// <param name="QueuedCount">The number of sends currently queued.</param>
/// <param name="ReleasedCount">The number of sends released.</param>
/// <param name="CancelledCount">The number of sends cancelled.</param>
/// <param name="DroppedCount">The number of sends dropped.</param>
/// <param name="Sends">The planned sends currently queued.</param>
public record DataRouteStatus(
    string Id,
    string ReceiverId,
    string ReceiverName,
    int? ChannelId,
    string ChannelKind,
    int PostOffsetMs,
    bool Enabled,
    int QueuedCount,
    long ReleasedCount,
    long CancelledCount,
    long DroppedCount,
    IReadOnlyList<DataSendStatus> Sends);
