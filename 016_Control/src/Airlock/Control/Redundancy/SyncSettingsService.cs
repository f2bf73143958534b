namespace Airlock.Control.Redundancy;

/// <summary>
/// Hands a saved settings document on at once: published on the config-change bus, it reaches
/// the sync journal (connected backups get the settings collection) and the live reloads.
/// </summary>
public sealed class SyncSettingsService(ConfigChangeBus bus)
{
    public Task PublishNow()
    {
        bus.Publish("settings");
        return Task.CompletedTask;
    }
}
