namespace Airlock.Control;

/// <summary>
/// One audit record. Writers name either a source and principal ("rest" + user name, "system" +
/// service) or a user id; the other fields stay at their defaults. Depth fields carry the channel's
/// delay depth in frames where the writer knows it.
/// </summary>
public sealed class AuditEntryDoc
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public int Channel { get; set; }
    public string Action { get; set; } = "";
    public string Source { get; set; } = "";
    public string Principal { get; set; } = "";
    public long UserId { get; set; }
    public string? Target { get; set; }
    public string Detail { get; set; } = "{}";
    public int Depth { get; set; }
    public int DepthAfter { get; set; }
}

/// <summary>One page of an audit search, with the number of matches across all pages.</summary>
public sealed record AuditPage(int Total, IReadOnlyList<AuditEntryDoc> Items);
