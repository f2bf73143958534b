namespace Airlock.Control;

/// <summary>Abstraction over persisted daypart rows.</summary>
public interface IDaypartRow
{
    bool Enabled { get; }
    int DaysMask { get; }
    /// <summary>
    /// Start and end are minute counts; DaysMask holds days as bits.
    /// </summary>
    int StartMinute { get; }
    int EndMinute { get; }
}
