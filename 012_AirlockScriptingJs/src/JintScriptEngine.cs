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
}
