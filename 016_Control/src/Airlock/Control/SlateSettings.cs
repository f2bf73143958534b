namespace Airlock.Control;

/// <summary>
/// The channel slate: the managed fill whose still is shown (null/empty = black) and whether the
/// audio is muted while the slate is up.
/// </summary>
public sealed class SlateSettings
{
    public string? FillId { get; set; }
    public bool MuteAudio { get; set; } = true;

    /// <summary>Null = valid. The fill id names a managed fill; the caller checks it exists.</summary>
    public string? Validate() => FillId is { Length: > 64 } ? "fillId too long" : null;
}
