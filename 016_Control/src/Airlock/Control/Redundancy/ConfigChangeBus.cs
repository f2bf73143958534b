namespace Airlock.Control.Redundancy;

/// <summary>
/// Config-change pub-sub: every write to a replicated collection publishes the collection's name, so
/// listeners (sync journal, live reloads, the panel listener) react without polling the database.
/// </summary>
public sealed class ConfigChangeBus
{
    /// <summary>Raised with the collection name after it changed.</summary>
    public event Action<string>? CollectionChanged;

    /// <summary>
    /// Each listener runs in turn on the publisher's thread; one that throws is skipped so the
    /// others and the publisher still go on.
    /// </summary>
    public void Publish(string collection)
    {
        if (CollectionChanged is not { } handlers) return;
        foreach (Action<string> h in handlers.GetInvocationList())
        {
            try { h(collection); }
            catch (Exception ex) { Serilog.Log.Logger.Warning(ex, "config change listener failed for {Collection}", collection); }
        }
    }
}
