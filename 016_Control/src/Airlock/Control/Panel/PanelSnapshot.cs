namespace Airlock.Control.Panel;

/// <summary>The panel listener as the UI shows it: listening, the bound port, and the authed clients.</summary>
public sealed record PanelSnapshot(bool Listening, int? Port, IReadOnlyList<PanelConnection> Connections);
