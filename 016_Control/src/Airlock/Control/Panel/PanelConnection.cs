namespace Airlock.Control.Panel;

/// <summary>One authed panel client: its address, name and version, when it connected and the label of its token.</summary>
public sealed record PanelConnection(string Peer, string Client, string ClientVersion, DateTime ConnectedAt, string Token);
