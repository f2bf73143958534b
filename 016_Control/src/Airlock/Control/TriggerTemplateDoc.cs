namespace Airlock.Control;

/// <summary>
/// A stream-trigger template (collection "triggerTemplates"): the splice operation and timing a
/// trigger inserts.
/// </summary>
public class TriggerTemplateDoc
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>A <see cref="Airlock.Engine.SpliceInsertType"/> name.</summary>
    public string Operation { get; set; } = "";
    public int PreRollMs { get; set; }
    public double BreakDurationSeconds { get; set; }
    public bool AutoReturn { get; set; } = true;
}
