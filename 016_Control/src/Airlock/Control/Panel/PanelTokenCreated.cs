namespace Airlock.Control.Panel;

/// <summary>
/// A newly created panel API token; <see cref="Token"/> is the plaintext, returned only once.
/// </summary>
public sealed record PanelTokenCreated(string Id, string Token, string Label);
