/*
 * Three severity levels for script diagnostics, numbered upward from Info (0) to Error.
 */
namespace Airlock.Scripting;

public enum ScriptDiagnosticSeverity
{
    Info,
    Warning,
    Error,
}
