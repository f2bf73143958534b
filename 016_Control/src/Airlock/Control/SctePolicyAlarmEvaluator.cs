namespace Airlock.Control;

/// <summary>
/// Keeps the running channels' SCTE handling (and so the SCTE alarms it raises: dropped absolute
/// cues, orphaned breaks) on each channel's stored policy.
/// </summary>
public sealed class SctePolicyAlarmEvaluator(ChannelManager channels, Db db)
{
    /// <summary>Applies every running channel's stored SCTE policy to its runtime again.</summary>
    public void RefreshActive()
    {
        foreach (var (id, runtime) in channels.Channels)
            if (db.Channels.FindById(id) is { } doc)
                runtime.SetSctePolicy(doc.Scte);
    }
}
