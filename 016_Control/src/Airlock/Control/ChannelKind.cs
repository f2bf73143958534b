namespace Airlock.Control;

/// <summary>
/// Which output pipeline a command targets.
/// </summary>
public enum ChannelKind
{
    /// <summary>
    /// Video is declared first, so it is this enum's default value.
    /// </summary>
    Video,
    Audio,
}
