namespace Airlock.Control;

/// <summary>Body of POST /api/channels: the new channel's name and its video/audio inputs.</summary>
public record CreateChannelRequest(string Name, string? VideoInputUrl = null, string? AudioInputUrl = null);
