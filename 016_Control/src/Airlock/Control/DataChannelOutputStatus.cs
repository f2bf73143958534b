namespace Airlock.Control;

/// <summary>
/// One data output row as the UI/API sees it: the persisted config fields
/// (Slot/Kind/Host/Port/Enabled/AppendNewline) merged with runtime state
/// (Id/State/Clients/MessagesSent). State is Disabled / Listening /
/// Connecting / Connected / Error. Config fields are required, mirroring
/// <see cref="RouteStatus"/> + <see cref="ReceiverStatus"/>.
/// </summary>
public record DataChannelOutputStatus(
    string Id, int Slot, string Kind, string Host, int Port,
    bool AppendNewline, bool Enabled, string State,
    IReadOnlyList<DataReceiverClient> Clients, long MessagesSent,
    int BoundPort = 0);
