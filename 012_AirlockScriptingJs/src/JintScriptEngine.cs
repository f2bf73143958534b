using Jint;

namespace Airlock.Scripting.Js;

/// <summary>
/// JavaScript runtime adapter over Jint. A script evaluates once
/// into module state (consts/lets are effectively static); entry functions run on
/// triggers against a per-invocation <see cref="IScriptHost"/> — sandbox limits
/// (recursion, cancellation) are applied by the instance, not in the host.
/// </summary>
public sealed class JintScriptEngine : IScriptEngine
{
    public ScriptLanguage Language => ScriptLanguage.JavaScript;

    /// <summary>
    /// Failures come back as a result rather than an exception, so callers can validate untrusted
    /// text without a try block.
    /// </summary>
    public ScriptValidationResult Validate(string source)
    {
        try
        {
            // Parse only — no execution, no host needed.
            Jint.Engine.PrepareScript(source);
            return ScriptValidationResult.Success;
        }
        catch (Exception ex)
        {
            // The parser message is kept, but the position is reported as 0,0 for every error, so
            // diagnostics carry no location.
            return ScriptValidationResult.Fail(new[] { new ScriptDiagnostic(0, 0, ex.Message, ScriptDiagnosticSeverity.Error) });
        }
    }

    public IScriptInstance Load(string source, IScriptHost host) => new JintScriptInstance(source, host);

    /// <summary>
    /// Each tick gets a fresh engine: the script runs, then its <c>tick(ch, au, ctx)</c> function,
    /// with the decision globals of <see cref="ScriptTickBridge"/> and no host bridge. Member names
    /// of the snapshot and of <c>kv</c> match without regard to case (<c>ch.state</c>, <c>kv.get</c>).
    /// </summary>
    public ScriptRunResult RunTick(string source, ScriptMeta meta, in ChannelInfo ch, in AudioInfo? au,
        ScriptContext ctx, ScriptDecisions dec, TimeSpan budget,
        Func<string, string?>? kv = null, Func<bool>? takeSetQuota = null)
    {
        using var engine = new Jint.Engine(o =>
        {
            o.LimitRecursion(100);
            o.TimeoutInterval(budget);
            o.Interop.TypeResolver = new Jint.Runtime.Interop.TypeResolver { MemberNameComparer = StringComparer.OrdinalIgnoreCase };
        });
        var bridge = new ScriptTickBridge(dec, kv, takeSetQuota);
        engine.SetValue("set_mode", new Action<string>(bridge.SetMode));
        engine.SetValue("hold", new Action<string>(bridge.Hold));
        engine.SetValue("kv", bridge);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            engine.Execute(source);
            if (!engine.GetValue("tick").IsCallable()) return ScriptRunResult.Failed("no such entry function 'tick'", sw.ElapsedMilliseconds);
            engine.Invoke("tick", ch, au, ctx);
            return ScriptRunResult.Succeeded(sw.ElapsedMilliseconds);
        }
        catch (TimeoutException)
        {
            return ScriptRunResult.Failed("timeout: script exceeded its time budget", sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            return ScriptRunResult.Failed(ex.Message, sw.ElapsedMilliseconds);
        }
    }
}
