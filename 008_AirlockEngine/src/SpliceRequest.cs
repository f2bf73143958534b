namespace Airlock.Engine;

/// <summary>
/// A splice-insert request decoded from an SCTE-104 event, as handed to the scheduler.
/// </summary>
public readonly record struct SpliceRequest(
    SpliceInsertType InsertType,
    uint SpliceEventId,
    ushort UniqueProgramId,
    ushort PreRollMs,
    ushort BreakDurationTenths,
    byte AvailNum,
    byte AvailsExpected,
    bool AutoReturn);
