namespace Airlock.Streaming.Rtp;

/// <summary>Outcome of <see cref="JitterBuffer.Insert"/>.</summary>
public enum JitterInsert
{
    Inserted,
    Duplicate,
    TooOld,
    Reset,
}
