using System;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace Airlock.Scripting.CSharp;

/// <summary>
/// C# script engine on the Roslyn scripting API. The script compiles against
/// CSharpGlobals (the action surface is reached through plain members) and the
/// default context imports System / System.Linq / System.Collections.Generic
/// for light logic.
/// </summary>
public sealed class CSharpScriptEngine : IScriptEngine
{
    /// <summary>
    /// Static so every validate and load reuses the same references and imports.
    /// </summary>
    private static readonly ScriptOptions Options = ScriptOptions.Default
        .AddReferences(typeof(object).Assembly)              // System
        .AddReferences(typeof(Enumerable).Assembly)          // System.Linq
        .AddReferences(typeof(IScriptHost).Assembly)         // Airlock.Scripting
        .AddReferences(typeof(CSharpGlobals).Assembly)       // this assembly
        .AddImports("System", "System.Linq", "System.Collections.Generic");

    public ScriptLanguage Language => ScriptLanguage.CSharp;

    public ScriptValidationResult Validate(string source)
    {
        // Only errors count; warnings never make a script invalid.
        var diagnostics = CSharpScript.Create(source, Options, typeof(CSharpGlobals))
            .Compile()
            .Where(d => d.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error)
            .Select(ToDiagnostic)
            .ToList();
        return diagnostics.Count == 0 ? ScriptValidationResult.Success : new(false, diagnostics);
    }

    public IScriptInstance Load(string source, IScriptHost host)
    {
        var script = CSharpScript.Create(source, Options, typeof(CSharpGlobals));
        // Compiling here surfaces errors as an exception at load time instead of on the first
        // invocation.
        var errors = script.Compile().Where(d => d.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error).ToList();
        if (errors.Count > 0)
            throw new ArgumentException("C# compile failed: " + string.Join("; ", errors.Select(e => e.GetMessage())));
        return new CSharpScriptInstance(script.CreateDelegate(), new CSharpGlobals(host));
    }

    /// <summary>
    /// Compiled tick scripts by source text, so a script compiles once rather than every tick.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ScriptRunner<object>> _ticks = new();

    /// <summary>
    /// Runs the whole script against <see cref="CSharpTickGlobals"/>, as <see cref="CSharpScriptInstance"/>
    /// runs it on every invocation; the budget is a cancellation token, as there.
    /// </summary>
    public ScriptRunResult RunTick(string source, ScriptMeta meta, in ChannelInfo ch, in AudioInfo? au,
        ScriptContext ctx, ScriptDecisions dec, TimeSpan budget,
        Func<string, string?>? kv = null, Func<bool>? takeSetQuota = null)
    {
        ScriptRunner<object> run;
        try
        {
            run = _ticks.GetOrAdd(source, src => CSharpScript.Create(src, Options, typeof(CSharpTickGlobals)).CreateDelegate());
        }
        catch (CompilationErrorException ex)
        {
            return ScriptRunResult.Failed("C# compile failed: " + string.Join("; ", ex.Diagnostics.Select(d => d.GetMessage())), 0);
        }
        var g = new CSharpTickGlobals(ch, au, ctx, dec, kv, takeSetQuota);
        using var cts = new CancellationTokenSource(budget);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            run(g, cts.Token).GetAwaiter().GetResult();
            return ScriptRunResult.Succeeded(sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException)
        {
            return ScriptRunResult.Failed("timeout: script exceeded its time budget", sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            return ScriptRunResult.Failed((ex.InnerException ?? ex).Message, sw.ElapsedMilliseconds);
        }
    }

    private static ScriptDiagnostic ToDiagnostic(Microsoft.CodeAnalysis.Diagnostic d)
    {
        var lp = d.Location.GetLineSpan().StartLinePosition;
        // Roslyn positions are zero-based; adding one gives editor-style 1-based line and column.
        return new ScriptDiagnostic(lp.Line + 1, lp.Character + 1, d.GetMessage(), ScriptDiagnosticSeverity.Error);
    }
}

public sealed class CSharpScriptInstance : IScriptInstance
{
    private readonly Microsoft.CodeAnalysis.Scripting.ScriptRunner<object> _run;
    private readonly CSharpGlobals _g;

    public CSharpScriptInstance(Microsoft.CodeAnalysis.Scripting.ScriptRunner<object> runner, CSharpGlobals globals)
    {
        _run = runner;
        _g = globals;
    }

    // There is no named-function registry: every invocation runs the whole
    // script and events are matched in code, so every entry is reported present.
    public bool HasEntry(string entry) => true;

    public ScriptRunResult Invoke(string entry, ScriptContext context, CancellationToken ct)
    {
        // The single globals object is overwritten per call, so concurrent Invoke calls on one
        // instance would see each other's context.
        _g.Trigger = context.Trigger.ToString();
        _g.Channel = context.Channel ?? -1;
        _g.Event = context.EventName ?? "";
        _g.Args = context.Args ?? CSharpGlobals.EmptyArgs;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Blocks synchronously on the script task; the token is the only way a long-running
            // script is stopped.
            _run(_g, ct).GetAwaiter().GetResult();
            return ScriptRunResult.Succeeded(sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException)
        {
            // Any cancellation is reported as a timeout, including one raised from inside the
            // script itself.
            return ScriptRunResult.Failed("timeout: script exceeded its time budget", sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            // Script exceptions are often wrapped, so the inner message is preferred when present.
            return ScriptRunResult.Failed((ex.InnerException ?? ex).Message, sw.ElapsedMilliseconds);
        }
    }

    public void Dispose()
    {
    }
}
