namespace Airlock.Engine;

/// <summary>SCTE-104 <c>splice_insert_type</c> (values as on the wire).</summary>
public enum SpliceInsertType : byte
{
    SpliceStartNormal = 1,
    SpliceStartImmediate = 2,
    SpliceEndNormal = 3,
    SpliceEndImmediate = 4,
    SpliceCancel = 5,
}

/// <summary>SCTE-104 <c>time_type</c> of a multiple-operation message (values as on the wire).</summary>
public enum Scte104TimeType : byte { None = 0, Utc = 1, Vitc = 2, Gpi = 3 }
