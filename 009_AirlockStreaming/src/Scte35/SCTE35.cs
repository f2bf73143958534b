/*
 * Plain property holders for SCTE-35 splice insert and splice schedule timing values, with no
 * parsing or validation of their own.
 */
namespace Airlock.Streaming.Scte35;

public class SpliceInsertComponent {
    public uint Tag { get; set; }
    public SpliceTime? SpliceTime { get; set; }
}

public class SpliceTime {
    public bool TimeSpecifiedFlag { get; set; }
    public ulong? PTSTime { get; set; }
}

public class SpliceScheduleComponent {
    public byte ComponentTag { get; set; }
    public uint UTCSpliceTime { get; set; }
}

public class SpliceScheduleEventProgram {
    public uint UTCSpliceTime { get; set; }
}
