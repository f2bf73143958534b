/*
 * Defines two immutable alert records with value equality: one channel-specific with timing
 * fields, one plain subject and text.
 */
namespace Airlock.Control;

public sealed record DumpAlert(
    int Channel,
    string ChannelName,
    string Principal,
    string SourceInterface,
    int Frames,
    double DurationSeconds,
    DateTime WhenUtc,
    string ClipId);

public sealed record SystemAlert(string Subject, string Text);
