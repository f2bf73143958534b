namespace Airlock.Control;

/// <summary>Test hook: false cuts a simulated channel's source, true restores it.</summary>
public record SourcePresentRequest(bool Present);
