namespace Airlock.Scripting;

/// <summary>
/// The decisions a tick script makes, collected during <c>RunTick</c> and applied by the host
/// afterwards. A later decision of the same kind in one tick replaces an earlier one; null means
/// the script made no decision of that kind.
/// </summary>
public sealed class ScriptDecisions
{
    /// <summary>Set by a <c>set_mode</c> decision.</summary>
    public ScriptMode? Mode { get; set; }

    /// <summary>Set by a <c>hold</c> decision.</summary>
    public ScriptHoldAction? Hold { get; set; }

    /// <summary>Keys written by <c>kv.set(key, value)</c> during the tick.</summary>
    public Dictionary<string, string> Sets { get; } = new();
}
