using System.Threading;

namespace Airlock.Scripting;

/// <summary>
/// One loaded script. Each invocation of <see cref="Invoke"/> gets the same 'host' surface.
/// Instances may keep per-engine state — a persistent <c>MoonSharp</c> script, a V8 isolate,
/// a C# delegate closure — between calls.
///
/// Every method runs on a dedicated scripting thread. Host
/// methods that touch WPF state must marshal via <c>Dispatcher</c> internally without
/// blocking the UI thread.
/// </summary>
public interface IScriptInstance : IDisposable
{
    /// <summary>
    /// Calls the named entry point with the given context. Returns whatever the script
    /// returns, but also receives an Exception via the result rather than a thrown exception
    /// — engines are expected to catch and report failures via <see cref="ScriptRunResult"/>.
    /// </summary>
    ScriptRunResult Invoke(
        string entry,
        ScriptContext context,
        CancellationToken ct);

    /// <summary>
    /// Takes the same entry names as Invoke, so a caller can skip a script that lacks an entry
    /// point instead of reading a failure back from the result.
    /// </summary>
    bool HasEntry(string entry);
}
