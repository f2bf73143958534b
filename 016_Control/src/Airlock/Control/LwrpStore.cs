using LiteDB;
using Serilog;

namespace Airlock.Control;

/// <summary>LWRP config store. One file, five flat collections.
/// Pattern clones <see cref="CameraStore"/>.</summary>
public sealed class LwrpStore
{
    private readonly Db _db;

    public LwrpStore(Db db)
    {
        _db = db;
    }

    /// <summary>Enforces the GPO exclusivity invariant: an enabled GPO
    /// pin has exactly one owner. A second enabled mapping for the same
    /// device/port/pin is rejected. Disabled docs never conflict, so disabling
    /// both mappings sequentially then re-enabling one is a valid handoff.</summary>
    public bool TryUpsertGpoMapping(LwrpGpoMappingDoc doc, out string? error)
    {
        // A disabled mapping skips the ownership check, so it is always stored, even when another
        // enabled mapping holds the same pin.
        if (doc.Enabled)
        {
            // Excluding the document's own Id lets an already-enabled mapping be saved again
            // without counting as a conflict with itself.
            var owner = _db.LwrpGpoMappings.Exists(m => m.Id != doc.Id
                && m.Enabled
                && m.DeviceId == doc.DeviceId
                && m.Port == doc.Port
                && m.PinIndex == doc.PinIndex);
            if (owner)
            {
                // PinIndex is zero-based, but the message shows it one-based. For example,
                // PinIndex 0 on port 3 prints as "3.1".
                error = $"GPO pin {doc.Port}.{doc.PinIndex + 1} on device {doc.DeviceId} " +
                        "is already owned by an enabled mapping";
                return false;
            }
        }
        _db.LwrpGpoMappings.Upsert(doc);
        error = null;
        return true;
    }

    /// <summary>
    /// GPI mappings have no ownership rule. Several of them may name the same device, port and pin.
    /// </summary>
    public void UpsertGpiMapping(LwrpGpiMappingDoc doc) => _db.LwrpGpiMappings.Upsert(doc);

    /// <summary>Destructive: removes the device, its mappings, and any routing
    /// rule referencing it. Callers (the /cascade endpoints) capture the counts
    /// for the client-facing confirmation.</summary>
    public void DeleteDeviceCascade(string deviceId)
    {
        // The rows that refer to the device are deleted before the device row itself. Rules go if
        // the device is either their source or their destination.
        _db.LwrpGpiMappings.DeleteMany(m => m.DeviceId == deviceId);
        _db.LwrpGpoMappings.DeleteMany(m => m.DeviceId == deviceId);
        _db.LwrpRoutingRules.DeleteMany(r => r.SourceDeviceId == deviceId || r.DestDeviceId == deviceId);
        _db.LwrpDevices.Delete(deviceId);
    }
}

/// <summary>One automap rule on the wire. AddressMode and
/// Enabled/ReassertIntervalSec default when omitted by the client.</summary>
public record LwrpRoutingRuleRequest(
    string SourceDeviceId,
    string DestDeviceId,
    int SourceRangeStart,
    int DestRangeStart,
    int Count,
    int Offset = 0,
    string AddressMode = "ipPort",
    bool Enabled = true,
    int ReassertIntervalSec = 30);

/// <summary>One dynamic pin on the wire.</summary>
public record LwrpPinState(string Kind, int Port, string State);

/// <summary>One device on the GET /api/lwrp list:
/// stored fields, pushed connection state, parsed coupled caps, and the
/// GPI ↔ NGPO capability-coupling status derived from observed pin indices.</summary>
public record LwrpDeviceStatus(
    string Id, string Name, string IpAddress, int Port, bool Enabled,
    bool HasPassword, string? State, LwrpDeviceCaps? Caps,
    int GpiPortsSeen, int GpoPortsSeen,
    string? CapabilityMismatch, bool? GpiWritable);
