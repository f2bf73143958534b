using Jint;
using Jint.Native;
using Jint.Runtime;

namespace Airlock.Scripting.Js;

/// <summary>One parse of one script with its module scope.</summary>
public sealed class JintScriptInstance : IScriptInstance
{
    private readonly Jint.Engine _engine;
    /// <summary>
    /// Written per invocation and read by the constraint, so each call is checked against the token
    /// of the call in progress.
    /// </summary>
    private CancellationToken _ct;

    private static readonly TimeSpan LoadBudget = TimeSpan.FromSeconds(1);

    public JintScriptInstance(string source, IScriptHost host)
    {
        _engine = new Jint.Engine(o =>
        {
            o.LimitRecursion(100);
            // The lambda reads the field at check time; passing the token value here would freeze
            // the default token from construction.
            o.Constraint(new CancelConstraint(() => _ct));
        });

        _engine.SetValue("air", new JsHostBridge(host));
        // Top-level code runs once here, so module state persists across invocations and a
        // throwing script fails the constructor. It gets the one second an invocation gets: a
        // top-level loop that never ends is cancelled and fails the constructor too.
        using var load = new CancellationTokenSource(LoadBudget);
        _ct = load.Token;
        _engine.Execute(source);
    }

    public bool HasEntry(string entry) => _engine.GetValue(entry).IsCallable();

    public ScriptRunResult Invoke(string entry, ScriptContext context, CancellationToken ct)
    {
        // An unknown or non-function entry is a reported failure with zero elapsed time, not an
        // exception.
        if (!_engine.GetValue(entry).IsCallable()) return ScriptRunResult.Failed($"no such entry function '{entry}'", 0);

        // Must be set before the engine runs; the constraint sees whatever token was stored last.
        _ct = ct;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var args = context.Args is null
                ? JsValue.Undefined
                : JsValue.FromObject(_engine, context.Args.ToDictionary(kv => kv.Key, kv => kv.Value));
            // args arrive as a plain dict of strings; trigger/channel/eventName go through.
            _engine.Invoke(entry, context.Trigger.ToString(), context.Channel ?? -1, context.EventName ?? string.Empty, args);
            return ScriptRunResult.Succeeded(sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException)
        {
            // The cancel constraint throws this, so a cancelled run is reported as a timeout.
            return ScriptRunResult.Failed("timeout: script exceeded its time budget", sw.ElapsedMilliseconds);
        }
        catch (JavaScriptException jse)
        {
            return ScriptRunResult.Failed(jse.Message, sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            return ScriptRunResult.Failed(ex.Message, sw.ElapsedMilliseconds);
        }
    }

    public void Dispose() { }

    private sealed class CancelConstraint : Jint.Constraint
    {
        private readonly Func<CancellationToken> _token;
        public CancelConstraint(Func<CancellationToken> token) => _token = token;
        public override void Check()
        {
            if (_token().IsCancellationRequested) throw new OperationCanceledException();
        }
        /// <summary>
        /// Nothing to reset because all state lives in the supplied token.
        /// </summary>
        public override void Reset() { }
    }
}
