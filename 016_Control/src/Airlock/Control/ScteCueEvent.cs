using Airlock.Engine;

namespace Airlock.Control;

/// <summary>
/// A decoded SCTE-104 cue, ready to hand to scripts.
///
/// <para>Two phases share this one shape: the cue as received (<see cref="Aired"/> false)
/// and the same cue once it actually played out (<see cref="Aired"/> true).</para>
///
/// <para>Plain data, no engine type reaches a script: the cue type travels as a string
/// so the value is the same in every script language.</para>
/// </summary>
public readonly record struct ScteCueEvent(
    int Channel,
    bool Aired,
    string CueType,
    bool Immediate,
    uint SpliceEventId,
    ushort UniqueProgramId,
    int PreRollMs,
    double BreakDurationSeconds,
    bool AutoReturn,
    bool Absolute)
{
    /// <summary>
    /// Build from the decoded cue. <i>Aired</i> marks the phase: false when received,
    /// true when the break plays out.
    /// </summary>
    public static ScteCueEvent From(int channel, in Scte104Cue cue, bool aired)
    {
        var kind = cue.Splice.InsertType switch
        {
            SpliceInsertType.SpliceStartImmediate or SpliceInsertType.SpliceStartNormal => "spliceStart",
            SpliceInsertType.SpliceEndImmediate or SpliceInsertType.SpliceEndNormal => "spliceEnd",
            SpliceInsertType.SpliceCancel => "spliceCancel",
            _ => "unknown",
        };
        // Only the two Immediate insert types set this; cancel and scheduled types are false.
        var immediate = cue.Splice.InsertType is SpliceInsertType.SpliceStartImmediate or SpliceInsertType.SpliceEndImmediate;
        return new ScteCueEvent(channel, aired, kind, immediate,
            cue.Splice.SpliceEventId, cue.Splice.UniqueProgramId,
            cue.Splice.PreRollMs, cue.Splice.BreakDurationTenths / 10.0,
            cue.Splice.AutoReturn, cue.HasAbsoluteTimestamp);
    }

    /// <summary>
    /// The script-runtime trigger-kind string. The aired phase gets its own kind so a
    /// script chooses which phase fires it: <c>scteReceived</c> means "this cue came
    /// in", <c>scteAired</c> means "it started playing out".
    /// </summary>
    public string TriggerKind => Aired ? "scteAired" : "scteReceived";
}
