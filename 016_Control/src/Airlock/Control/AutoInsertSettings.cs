namespace Airlock.Control;

/// <summary>
/// Auto-insert rules of a channel: fire the trigger template when a hold-fill session starts
/// (OnBuild) and when the channel splices back (OnReturn).
/// </summary>
public sealed class AutoInsertSettings
{
    public string? TemplateId { get; set; }
    public bool OnBuild { get; set; }
    public bool OnReturn { get; set; }
}
