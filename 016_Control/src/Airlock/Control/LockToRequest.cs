namespace Airlock.Control;

/// <summary>The leader channel to lock to; null unlocks.</summary>
public record LockToRequest(int? ChannelId);
