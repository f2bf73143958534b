namespace Airlock.Control;

/// <summary>
/// Ack/dismiss of one live alarm: the (channel, channel name, code) key and the raise marker
/// (SinceUtc) the operator's page showed.
/// </summary>
public record AlarmActionRequest(int Channel, string ChannelName, string Code, DateTime SinceUtc);
