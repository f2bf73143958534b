namespace Airlock.Engine;

/// <summary>
/// Result of <see cref="Scte104Decoder.Decode"/>. A quasi-parser, not a strict validator: the
/// payload arrives already RS-corrected by Reed-Solomon upstream, so malformed input here means
/// "unrecognised" / padding, never a recoverable error. <see cref="IsValid"/> is true only for a
/// recognised MOM (or a recognised lone non-multiple object).
///
/// The first parsed splice op of a message is kept, so one message carries at most one relevant op;
/// <see cref="OperationCount"/> mirrors the header's <c>num_ops</c>.
/// </summary>
public readonly record struct Scte104Cue(
    bool IsValid,
    bool IsMultiple,
    int OperationCount,
    Scte104TimeType TimeType,
    bool HasSplice,
    SpliceRequest Splice)
{
    /// <summary>True when the message carries a timestamp (time_type other than none).</summary>
    public bool HasAbsoluteTimestamp => TimeType != Scte104TimeType.None;

    /// <summary>True when the spliced op is an OUT-starting insert (normal/immediate start).</summary>
    public bool IsBreakStart => HasSplice &&
        (Splice.InsertType is SpliceInsertType.SpliceStartNormal or SpliceInsertType.SpliceStartImmediate);

    /// <summary>True when the spliced op is an IN-ending insert (normal/immediate end).</summary>
    public bool IsBreakEnd => HasSplice &&
        (Splice.InsertType is SpliceInsertType.SpliceEndNormal or SpliceInsertType.SpliceEndImmediate);
}
