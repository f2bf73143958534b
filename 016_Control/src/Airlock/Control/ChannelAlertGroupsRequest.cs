namespace Airlock.Control;

/// <summary>The alert groups (by id) to place a channel in; null or empty clears them.</summary>
public sealed record ChannelAlertGroupsRequest(List<string>? GroupIds);
