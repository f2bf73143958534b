/*
 * Four levels that IScriptHost.Log accepts, numbered from Debug (0) to Error.
 */
namespace Airlock.Scripting;

public enum ScriptLogLevel
{
    Debug,
    Info,
    Warn,
    Error,
}
