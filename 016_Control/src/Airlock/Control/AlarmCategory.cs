namespace Airlock.Control;

/// <summary>
/// A recurring output alarm's category.
/// </summary>
public enum AlarmCategory
{
    /// <summary>
    /// Values follow declaration order, so inserting a member renumbers later ones.
    /// </summary>
    VideoDelay,
    Encoding,
    AudioDelay,
    System,
    AudioEncoding,
    /// <summary>Audio decoding failure.</summary>
    AudioDecoding,
    /// <summary>Video decoding failure.</summary>
    VideoDecoding,
}
