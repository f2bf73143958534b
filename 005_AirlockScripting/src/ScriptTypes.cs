namespace Airlock.Scripting;

/// <summary>What a <c>set_mode</c> decision asks the host to change.</summary>
public enum ScriptMode
{
    Normal,
    FreezeOnError,
    Slate,
}

/// <summary>What a <c>hold</c> decision asks the host to do.</summary>
public enum ScriptHoldAction
{
    Start,
    Stop,
}

/// <summary>
/// One diagnostic from <c>Validate</c>.
/// </summary>
public readonly record struct ScriptDiagnostic(
    int Line,
    int Column,
    string Message,
    ScriptDiagnosticSeverity Severity = ScriptDiagnosticSeverity.Error)
{
    /// <summary>
    /// Only Error counts here; Warning and Info never make IsError true.
    /// </summary>
    public bool IsError => Severity == ScriptDiagnosticSeverity.Error;
}

/// <summary>Result of a <c>Validate</c> call.</summary>
public sealed record ScriptValidationResult(
    bool Ok,
    IReadOnlyList<ScriptDiagnostic> Diagnostics)
{
    /// <summary>
    /// One shared instance whose diagnostics list is empty, never null.
    /// </summary>
    public static readonly ScriptValidationResult Success =
        new(true, Array.Empty<ScriptDiagnostic>());

    /// <summary>
    /// Ok is always false, whatever severities are passed, so a call with only warnings or no
    /// arguments still fails. The array is kept as the list as is.
    /// </summary>
    public static ScriptValidationResult Fail(params ScriptDiagnostic[] d) =>
        new(false, d);
}

/// <summary>How a script is presented to an operator.</summary>
public sealed record ScriptMeta
{
    /// <summary>
    /// Defaults are empty rather than null, so a meta built with no initializers can be read
    /// without null checks.
    /// </summary>
    public string Name { get; init; } = "";
    public string Desc { get; init; } = "";
    public string Trigger { get; init; } = "";
    public List<string> Vars { get; init; } = new();
}

/// <summary>Per-invocation context handed to a script hook.</summary>
public sealed record ScriptContext(
    ScriptTriggerKind Trigger,
    int? Channel = null,
    string? EventName = null,
    IReadOnlyDictionary<string, string>? Args = null);

/// <summary>Result returned from a single script invocation.</summary>
public sealed record ScriptRunResult(bool Ok, string? Error, long ElapsedMs)
{
    public static ScriptRunResult Succeeded(long ms) => new(true, null, ms);
    public static ScriptRunResult Failed(string error, long ms) => new(false, error, ms);
}
