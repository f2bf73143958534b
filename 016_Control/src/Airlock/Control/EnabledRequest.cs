namespace Airlock.Control;

/// <summary>Body of the enable/disable routes (channels, encoders, decoders, API clients, panel tokens).</summary>
public record EnabledRequest(bool Enabled);
