using Airlock.Scripting;

namespace Airlock.Control;

/// <summary>
/// Validation entry point. Resolves the registered <see cref="IScriptEngine"/> for a language and runs its
/// <see cref="IScriptEngine.Validate"/>; a missing engine or an engine error becomes a diagnostic.
/// </summary>
public sealed class ScriptValidationService
{
    private readonly IReadOnlyDictionary<ScriptLanguage, IScriptEngine> _engines;

    /// <summary>
    /// ToDictionary throws if two engines report the same language, so duplicates fail at
    /// construction.
    /// </summary>
    public ScriptValidationService(IEnumerable<IScriptEngine> engines) =>
        _engines = engines.ToDictionary(e => e.Language);

    public ScriptValidationResult Validate(ScriptLanguage language, string source)
    {
        if (!_engines.TryGetValue(language, out var engine))
            return ScriptValidationResult.Fail(new ScriptDiagnostic(0, 0, $"no engine registered for {language}"));
        try
        {
            // A null source is validated as empty text, so engines never receive null.
            return engine.Validate(source ?? "");
        }
        catch (Exception ex)
        {
            return ScriptValidationResult.Fail(new ScriptDiagnostic(0, 0, ex.Message));
        }
    }
}
