using System.Collections.Generic;

namespace Airlock.Scripting.CSharp;

/// <summary>
/// The globals object a C# tick script runs against: the channel/audio snapshot and the tick's
/// context as plain members (Ch.State, Au?.DepthMs, Ctx.Trigger), and the decision calls
/// SetMode("slate"), Hold("start"), KvGet(key), KvSet(key, value), which write into the tick's
/// <see cref="ScriptDecisions"/>. No host surface: a tick only decides.
/// </summary>
public sealed class CSharpTickGlobals
{
    private readonly ScriptDecisions _dec;
    private readonly Func<string, string?>? _kv;
    private readonly Func<bool>? _takeSetQuota;

    public ChannelInfo Ch;
    /// <summary>Null when no audio channel is attached.</summary>
    public AudioInfo? Au;
    public ScriptContext Ctx;

    public CSharpTickGlobals(ChannelInfo ch, AudioInfo? au, ScriptContext ctx, ScriptDecisions dec,
        Func<string, string?>? kv, Func<bool>? takeSetQuota)
    {
        Ch = ch; Au = au; Ctx = ctx;
        _dec = dec; _kv = kv; _takeSetQuota = takeSetQuota;
    }

    // "freeze_on_error" and "FreezeOnError" name the same mode; an unknown name throws, failing the tick.
    public void SetMode(string mode) => _dec.Mode = Enum.Parse<ScriptMode>(mode.Replace("_", ""), ignoreCase: true);
    public void Hold(string action) => _dec.Hold = Enum.Parse<ScriptHoldAction>(action, ignoreCase: true);

    public string? KvGet(string key) => _kv?.Invoke(key);

    /// <summary>False when the tick's write quota is spent; the write is then dropped.</summary>
    public bool KvSet(string key, string value)
    {
        if (_takeSetQuota?.Invoke() == false) return false;
        _dec.Sets[key] = value;
        return true;
    }
}
