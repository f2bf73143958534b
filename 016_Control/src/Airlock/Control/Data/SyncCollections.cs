namespace Airlock.Control.Data;

/// <summary>
/// The collections a primary replicates to its backups, in the order a snapshot applies them
/// (what others refer to first). Node-local collections (users' sessions, audit, licence state,
/// the redundancy configuration itself) are not among them.
/// </summary>
public static class SyncCollections
{
    public static readonly IReadOnlyList<string> ApplyOrder = new[]
    {
        "settings", "users", "alertGroups", "audioIo", "fills", "audioFills", "triggerTemplates",
        "channels", "audioFillSchedules", "censorSchedules", "videoFillSchedules",
        "videoEncoders", "audioEncoders", "audioDecoders", "videoDecoders",
        "dataReceivers", "dataRoutes",
        "lwrpDevices", "lwrpGpiMappings", "lwrpGpoMappings", "lwrpRoutingRules",
        "scripts", "scriptVersions", "scriptVars", "panelTokens",
    };

    private static readonly HashSet<string> Synced = new(ApplyOrder);

    public static bool IsSynced(string collection) => Synced.Contains(collection);
}
