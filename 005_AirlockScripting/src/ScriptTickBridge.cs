namespace Airlock.Scripting;

/// <summary>
/// What a tick script reaches besides its snapshot: registered into the tick's VM or engine (Lua,
/// JavaScript) as the globals <c>set_mode(mode)</c>, <c>hold(action)</c>, <c>kv.get(key)</c> and
/// <c>kv.set(key, value)</c>, each writing into the tick's <see cref="ScriptDecisions"/>.
/// </summary>
public sealed class ScriptTickBridge
{
    private readonly ScriptDecisions _dec;
    private readonly Func<string, string?>? _kv;
    private readonly Func<bool>? _takeSetQuota;

    public ScriptTickBridge(ScriptDecisions dec, Func<string, string?>? kv, Func<bool>? takeSetQuota)
    {
        _dec = dec; _kv = kv; _takeSetQuota = takeSetQuota;
    }

    // "freeze_on_error" and "FreezeOnError" name the same mode; an unknown name is a script error.
    public void SetMode(string mode) => _dec.Mode = Enum.Parse<ScriptMode>(mode.Replace("_", ""), ignoreCase: true);
    public void Hold(string action) => _dec.Hold = Enum.Parse<ScriptHoldAction>(action, ignoreCase: true);

    public string? Get(string key) => _kv?.Invoke(key);

    /// <summary>False when the tick's write quota is spent; the write is then dropped.</summary>
    public bool Set(string key, string value)
    {
        if (_takeSetQuota?.Invoke() == false) return false;
        _dec.Sets[key] = value;
        return true;
    }
}
