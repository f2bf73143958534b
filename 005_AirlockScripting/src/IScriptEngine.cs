using System.Text.Json;

namespace Airlock.Scripting;

/// <summary>
/// Validates and runs policy scripts.
/// </summary>
public interface IScriptEngine
{
    /// <summary>
    /// Read Ok rather than scanning Diagnostics for errors, since a failed result may hold only
    /// warnings or no diagnostics.
    /// </summary>
    ScriptValidationResult Validate(string source);

    /// <summary>
    /// Run a tick-trigger script against a read-only snapshot of the channel. <paramref name="kv"/>
    /// provides the <c>kv.get(key)</c> lookup; <paramref name="takeSetQuota"/> limits writes per tick.
    /// </summary>
    ScriptRunResult RunTick(ScriptMeta meta, in ChannelInfo ch, in AudioInfo? au,
        ScriptContext ctx, ScriptDecisions dec, TimeSpan budget,
        Func<string, string?>? kv = null, Func<bool>? takeSetQuota = null);
}
