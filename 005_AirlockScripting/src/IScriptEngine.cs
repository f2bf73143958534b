using System.Text.Json;

namespace Airlock.Scripting;

/// <summary>
/// Plugin contract for a script engine. One implementation per language. The registry
/// holds one engine per language and dispatches by the script's <c>Language</c> field.
/// Validates and runs policy scripts.
/// </summary>
public interface IScriptEngine
{
    /// <summary>
    /// The registry dispatches on this value against a script's Language field and holds one engine
    /// per language, so two engines must never report the same value.
    /// </summary>
    ScriptLanguage Language { get; }

    /// <summary>
    /// Parses the source without invoking it. Used by the editor for live diagnostics.
    /// Read Ok rather than scanning Diagnostics for errors, since a failed result may hold only
    /// warnings or no diagnostics.
    /// </summary>
    ScriptValidationResult Validate(string source);

    /// <summary>
    /// Builds an executable instance. Engines may pre-compile here (Lua) or load lazily
    /// (JavaScript). The <see cref="IScriptHost"/> surface is wired into the engine's
    /// global environment.
    /// </summary>
    IScriptInstance Load(string source, IScriptHost host);

    /// <summary>
    /// Run a tick-trigger script against a read-only snapshot of the channel. <paramref name="kv"/>
    /// provides the <c>kv.get(key)</c> lookup; <paramref name="takeSetQuota"/> limits writes per tick.
    /// <paramref name="source"/> is the tick script's text.
    /// </summary>
    ScriptRunResult RunTick(string source, ScriptMeta meta, in ChannelInfo ch, in AudioInfo? au,
        ScriptContext ctx, ScriptDecisions dec, TimeSpan budget,
        Func<string, string?>? kv = null, Func<bool>? takeSetQuota = null);
}
