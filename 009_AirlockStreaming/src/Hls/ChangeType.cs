namespace Airlock.Streaming.Hls;

/// <summary>Whether a segment was added to or removed from an encoder's window.</summary>
public enum ChangeType
{
    Added,
    Removed,
}
